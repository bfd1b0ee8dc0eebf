// Stand-in for Lextm.SharpSnmpLib (not served by any registry): SNMP v1/v2c Get, GetNext, GetBulk and Walk over UDP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lextm.SharpSnmpLib.Messaging
{
    /// <summary>Default walks on to the end of the agent's MIB view; WithinSubtree stops on leaving the subtree.</summary>
    public enum WalkMode
    {
        Default,
        WithinSubtree
    }

    public interface ISnmpPdu
    {
        Integer32 ErrorStatus { get; }

        IList<Variable> Variables { get; }
    }

    public interface ISnmpMessage
    {
        ISnmpPdu Pdu();
    }

    /// <summary>The agent did not answer within the timeout.</summary>
    public class TimeoutException : SnmpException
    {
        public TimeoutException(string message)
            : base(message)
        {
        }
    }

    /// <summary>The agent answered with an error status.</summary>
    public class ErrorException : SnmpException
    {
        private ErrorException(string message, ISnmpMessage body)
            : base(message)
        {
            Body = body;
        }

        public ISnmpMessage Body { get; }

        public static ErrorException Create(string message, IPAddress agent, ISnmpMessage body)
        {
            Integer32 status = body?.Pdu().ErrorStatus;
            string detail = status == null ? string.Empty : $": {status.ToErrorCode()} ({status})";
            return new ErrorException($"{message}{detail} from agent {agent}", body);
        }
    }

    public sealed class GetNextRequestMessage
    {
        private readonly Func<int, IPEndPoint, ISnmpMessage> _send;

        public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        {
            _send = Wire.Prepare(version, community, SnmpType.GetNextRequestPdu, requestId, 0, 0, variables);
        }

        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) => _send(timeout, receiver);
    }

    public sealed class GetBulkRequestMessage
    {
        private readonly Func<int, IPEndPoint, ISnmpMessage> _send;

        public GetBulkRequestMessage(int requestId, VersionCode version, OctetString community, int nonRepeaters, int maxRepetitions, IList<Variable> variables)
        {
            if (version == VersionCode.V1)
            {
                throw new NotSupportedException("GETBULK needs SNMP v2c");
            }

            _send = Wire.Prepare(version, community, SnmpType.GetBulkRequestPdu, requestId, nonRepeaters, maxRepetitions, variables);
        }

        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) => _send(timeout, receiver);
    }

    public static class Messenger
    {
        private static int _requestId = Random.Shared.Next(1, 1 << 30);

        public static int NextRequestId => Interlocked.Increment(ref _requestId);

        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            ISnmpMessage response = Wire.Prepare(version, community, SnmpType.GetRequestPdu, NextRequestId, 0, 0, variables)(timeout, endpoint);
            ISnmpPdu pdu = response.Pdu();
            if (pdu.ErrorStatus.ToErrorCode() != ErrorCode.NoError)
            {
                throw ErrorException.Create("error in response", endpoint.Address, response);
            }

            return pdu.Variables;
        }

        /// <summary>GETNEXT walk from <paramref name="table"/>; each request waits up to <paramref name="timeout"/> ms.</summary>
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
        {
            int added = 0;
            ObjectIdentifier current = table;
            while (true)
            {
                ISnmpMessage response = Wire.Prepare(version, community, SnmpType.GetNextRequestPdu, NextRequestId, 0, 0, new[] { new Variable(current) })(timeout, endpoint);
                ISnmpPdu pdu = response.Pdu();
                ErrorCode error = pdu.ErrorStatus.ToErrorCode();
                if (error == ErrorCode.NoSuchName)
                {
                    break; // v1 agents signal the end of their MIB view this way
                }

                if (error != ErrorCode.NoError)
                {
                    throw ErrorException.Create("error in response", endpoint.Address, response);
                }

                Variable next = pdu.Variables.FirstOrDefault();
                if (next == null || next.Data is EndOfMibView || next.Data is NoSuchObject || next.Data is NoSuchInstance)
                {
                    break;
                }

                // An agent that does not move forward would loop for ever.
                if (next.Id.CompareTo(current) <= 0 || (mode == WalkMode.WithinSubtree && !next.Id.IsBelow(table)))
                {
                    break;
                }

                list.Add(next);
                added++;
                current = next.Id;
            }

            return added;
        }
    }

    internal sealed class ResponseMessage : ISnmpMessage, ISnmpPdu
    {
        public ResponseMessage(int requestId, Integer32 errorStatus, IList<Variable> variables)
        {
            RequestId = requestId;
            ErrorStatus = errorStatus;
            Variables = variables;
        }

        public int RequestId { get; }

        public Integer32 ErrorStatus { get; }

        public IList<Variable> Variables { get; }

        public ISnmpPdu Pdu() => this;
    }

    /// <summary>Message layout SEQUENCE { version, community, PDU } and the UDP exchange.</summary>
    internal static class Wire
    {
        /// <summary>Encodes the request (retrieval requests carry NULL values) and returns its sender.</summary>
        public static Func<int, IPEndPoint, ISnmpMessage> Prepare(VersionCode version, OctetString community, SnmpType type, int requestId, int second, int third, IList<Variable> variables)
        {
            if (version != VersionCode.V1 && version != VersionCode.V2)
            {
                throw new NotSupportedException($"SNMP {version} is not supported");
            }

            byte[][] bindings = variables
                .Select(v => Ber.Tlv(SnmpType.Sequence, Ber.Oid(v.Id), Ber.Tlv(SnmpType.Null)))
                .ToArray();
            byte[] pdu = Ber.Tlv(type, Ber.Integer(requestId), Ber.Integer(second), Ber.Integer(third), Ber.Tlv(SnmpType.Sequence, bindings));
            byte[] request = Ber.Tlv(SnmpType.Sequence, Ber.Integer((int)version), Ber.Tlv(SnmpType.OctetString, community.GetRaw()), pdu);
            return (timeout, receiver) => Exchange(request, requestId, timeout, receiver);
        }

        /// <summary>Reads a v1/v2c Response; anything else is an SnmpException.</summary>
        public static ResponseMessage Decode(byte[] buffer, int count)
        {
            var message = Inside(Ber.Items(buffer, count), 0, SnmpType.Sequence); // version, community, PDU
            var pdu = Inside(message, 2, SnmpType.ResponsePdu); // request-id, error-status, error-index, bindings
            if (message[0].Tag != SnmpType.Integer32 || pdu.Count != 4 || pdu.Take(3).Any(item => item.Tag != SnmpType.Integer32))
            {
                throw new SnmpException("malformed SNMP response");
            }

            var bindings = Inside(pdu, 3, SnmpType.Sequence);
            var variables = new List<Variable>();
            for (int i = 0; i < bindings.Count; i++)
            {
                var pair = Inside(bindings, i, SnmpType.Sequence);
                if (pair.Count != 2 || pair[0].Tag != SnmpType.ObjectIdentifier)
                {
                    throw new SnmpException("malformed variable binding");
                }

                variables.Add(new Variable((ObjectIdentifier)Ber.Decode(pair[0]), Ber.Decode(pair[1])));
            }

            return new ResponseMessage((int)Ber.Signed(pdu[0].Content), new Integer32((int)Ber.Signed(pdu[1].Content)), variables);
        }

        private static List<(SnmpType Tag, byte[] Content)> Inside(List<(SnmpType Tag, byte[] Content)> items, int index, SnmpType tag)
        {
            if (index >= items.Count || items[index].Tag != tag)
            {
                throw new SnmpException("malformed SNMP response");
            }

            return Ber.Items(items[index].Content, items[index].Content.Length);
        }

        /// <summary>
        /// Sends over a UDP socket connected to the agent (so an ICMP port unreachable fails fast with a
        /// SocketException) and waits until <paramref name="timeout"/> ms have passed for the matching response.
        /// </summary>
        public static ISnmpMessage Exchange(byte[] request, int requestId, int timeout, IPEndPoint receiver)
        {
            using (var socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Connect(receiver);
                socket.Send(request);
                long deadline = Environment.TickCount64 + timeout;
                byte[] buffer = new byte[65535];
                while (true)
                {
                    long remaining = deadline - Environment.TickCount64;
                    if (remaining <= 0)
                    {
                        throw new TimeoutException($"request to {receiver} timed out after {timeout} ms");
                    }

                    socket.ReceiveTimeout = (int)Math.Min(remaining, int.MaxValue);
                    try
                    {
                        ResponseMessage response = Decode(buffer, socket.Receive(buffer));
                        // A datagram with another request-id, or one that fails to decode, is
                        // dropped and the wait goes on until the deadline, whereas SharpSnmpLib
                        // throws an OperationException for a wrong response sequence or response
                        // type.
                        if (response.RequestId == requestId)
                        {
                            return response;
                        }
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                    {
                        // the deadline check above decides
                    }
                    catch (SnmpException)
                    {
                        // not a response we can read: keep waiting
                    }
                }
            }
        }
    }
}
