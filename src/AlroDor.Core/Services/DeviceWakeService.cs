/*
 * Tries to wake a printer, or check that it is reachable, by probing its address. TCP ports are
 * tried one by one and the first connection that succeeds ends the search. Only when every port
 * fails does it send SNMP reads under two community strings. Each attempt is logged in the
 * result's Attempts list in the order it was made.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    public class DeviceWakeService : IDeviceWakeService
    {
        /// <summary>
        /// Tried in this order; at 700 ms each, the TCP phase can take about 2.8 seconds before
        /// SNMP starts.
        /// </summary>
        private static readonly int[] WakePorts = new[] { 9100, 80, 443, 631 };
        private static readonly string[] WakeSnmpCommunities = new[] { "public", "public2" };
        private const int TcpWakeTimeoutMilliseconds = 700;
        private const int SnmpWakeTimeoutMilliseconds = 500;

        private readonly SnmpCommunicationService _snmpCommunicationService;

        public DeviceWakeService(SnmpCommunicationService? snmpCommunicationService = null)
        {
            _snmpCommunicationService = snmpCommunicationService ?? new SnmpCommunicationService();
        }

        /// <summary>
        /// An address that won't parse returns at once with Success false and no attempts.
        /// </summary>
        public virtual async Task<DeviceWakeResult> TryWakeAsync(string ipAddress, CancellationToken cancellationToken = default)
        {
            var result = new DeviceWakeResult { IpAddress = ipAddress ?? string.Empty };
            if (!IPAddress.TryParse(ipAddress, out var parsedIp))
            {
                result.DiagnosticMessage = "잘못된 IP 주소";
                return result;
            }

            foreach (var port in WakePorts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var success = await TryTcpConnectAsync(parsedIp, port, cancellationToken);
                // Any failure, including a refused connection or an error, is logged as "timeout",
                // because TryTcpConnectAsync returns false for all of them.
                result.Attempts.Add($"TCP:{port}:{(success ? "success" : "timeout")}");
                if (success)
                {
                    result.Success = true;
                    result.DiagnosticMessage = $"TCP {port} 연결 응답";
                    return result;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            var snmpSuccess = await TrySnmpWakeAsync(parsedIp, cancellationToken);
            result.Attempts.Add("SNMP:" + (snmpSuccess ? "success" : "timeout"));
            result.Success = snmpSuccess;
            result.DiagnosticMessage = snmpSuccess ? "SNMP 응답 확인" : "응답 없음";
            return result;
        }

        /// <summary>
        /// Races the connect against a delay on a linked token, so either the timeout or outer
        /// cancellation ends the wait with false instead of an exception.
        /// </summary>
        private static async Task<bool> TryTcpConnectAsync(IPAddress ipAddress, int port, CancellationToken cancellationToken)
        {
            using var tcpClient = new TcpClient();
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(TcpWakeTimeoutMilliseconds);

            try
            {
                var connectTask = tcpClient.ConnectAsync(ipAddress, port);
                var delayTask = Task.Delay(Timeout.InfiniteTimeSpan, timeoutCts.Token);
                var completed = await Task.WhenAny(connectTask, delayTask);
                if (completed != connectTask)
                {
                    return false;
                }

                // Awaiting the finished task brings out a connect error, which the catch turns
                // into false.
                await connectTask;
                return tcpClient.Connected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the SNMP GET calls on a thread-pool thread. It uses only the first model-name OID
        /// candidate and queries port 161, the standard SNMP port.
        /// </summary>
        private async Task<bool> TrySnmpWakeAsync(IPAddress ipAddress, CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                var endpoint = new IPEndPoint(ipAddress, 161);
                var oid = PrinterOidConstants.Standard.ModelNameGetCandidates.FirstOrDefault();
                if (string.IsNullOrWhiteSpace(oid))
                {
                    return false;
                }

                foreach (var community in WakeSnmpCommunities)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var value = _snmpCommunicationService.GetSnmpValue(
                        endpoint,
                        new OctetString(community),
                        oid,
                        SnmpWakeTimeoutMilliseconds);
                    // Any reply that isn't blank counts as the device being awake, whatever the
                    // value.
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return true;
                    }
                }

                return false;
            }, cancellationToken);
        }
    }
}
