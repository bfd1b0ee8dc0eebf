/*
 * Reads one integer-valued SNMP object from a device with an SNMPv1 GET on UDP port 161,
 * defaulting to the "public" community and a 3000 ms timeout. ReadIntValueAsync turns every
 * failure, timeout or non-numeric reply into null. TestConnectionAsync counts any non-null read of
 * a fixed OID as reachable.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace AlroDor.Core.Services
{
    public class SnmpTonerReader
    {
        private const int DefaultTimeout = 3000;
        private const int DefaultPort = 161;
        private const string DefaultCommunity = "public";

        public async Task<int?> ReadIntValueAsync(string ipAddress, string oid, string community = DefaultCommunity, int timeout = DefaultTimeout)
        {
            try
            {
                // IPAddress.Parse throws on a malformed address; the outer catch turns that, and a
                // bad OID string, into null.
                var endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), DefaultPort);
                var communityString = new OctetString(community);
                var objectId = new ObjectIdentifier(oid);

                // Messenger.Get blocks until a reply or the timeout, so it runs on the thread pool
                // to keep the caller's thread free.
                return await Task.Run(() =>
                {
                    try
                    {
                        var result = Messenger.Get(
                            VersionCode.V1,
                            endpoint,
                            communityString,
                            new List<Variable> { new Variable(objectId) },
                            timeout);

                        if (result.Count > 0 && result[0].Data != null)
                        {
                            var data = result[0].Data;
                            
                            // Only these four numeric SNMP types are accepted; strings and other
                            // types fall through to null. In an unchecked context, unsigned values
                            // above int.MaxValue wrap when cast.
                            if (data is Integer32 int32)
                                return int32.ToInt32();
                            else if (data is Counter32 counter32)
                                return (int)counter32.ToUInt32();
                            else if (data is Gauge32 gauge32)
                                return (int)gauge32.ToUInt32();
                            else if (data is Counter64 counter64)
                                return (int)counter64.ToUInt64();
                        }
                    }
                    catch
                    {
                        return default(int?);
                    }
                    
                    return default(int?);
                });
            }
            catch
            {
                return default(int?);
            }
        }

        public async Task<bool> TestConnectionAsync(string ipAddress, string community = DefaultCommunity)
        {
            try
            {
                // A 1000 ms timeout makes an unreachable host fail fast; the catch is a second
                // guard, since ReadIntValueAsync already returns null on error.
                return await ReadIntValueAsync(ipAddress, "1.3.6.1.2.1.1.7.0", community, 1000) != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
