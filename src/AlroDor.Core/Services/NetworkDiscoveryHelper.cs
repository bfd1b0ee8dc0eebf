/*
 * Picks the local IPv4 address and mask of the preferred physical network interface and expands
 * that address's subnet into the list of host addresses to scan. GetLocalIpAndMask filters
 * interfaces with IsVirtualAdapter, ranks the rest with GetNetworkPriority and keeps the best;
 * GetIpRange then takes that address and mask and caps oversized subnets at the address's own /24.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace AlroDor.Core.Services
{
    public static class NetworkDiscoveryHelper
    {
        public static (IPAddress? LocalIp, IPAddress? SubnetMask) GetLocalIpAndMask()
        {
            var candidates = new List<(IPAddress Ip, IPAddress Mask, int Priority, string InterfaceName)>();

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // 활성화되고 루프백이 아니며 가상 어댑터가 아닌 경우만 선택
                if (ni.OperationalStatus == OperationalStatus.Up && !IsVirtualAdapter(ni))
                {
                    var props = ni.GetIPProperties();
                    var hasGateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork);

                    // Only the first non-loopback IPv4 address of each interface is considered.
                    var unicastAddr = props.UnicastAddresses
                        .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(u.Address));

                    if (unicastAddr != null)
                    {
                        int priority = GetNetworkPriority(ni.NetworkInterfaceType, hasGateway);
                        candidates.Add((unicastAddr.Address, unicastAddr.IPv4Mask, priority, ni.Name));
                    }
                }
            }

            if (!candidates.Any()) return (null, null);

            // Lower priority wins; OrderBy is stable, so ties keep the order the interfaces were
            // enumerated in.
            var best = candidates.OrderBy(c => c.Priority).First();
            Console.WriteLine($"[NetworkDiscoveryHelper] 선택된 네트워크: {best.InterfaceName} ({best.Ip}/{best.Mask})");
            
            return (best.Ip, best.Mask);
        }

        public static bool IsVirtualAdapter(NetworkInterface ni)
        {
            string name = ni.Name.ToLowerInvariant();
            string desc = ni.Description.ToLowerInvariant();

            var virtualKeywords = new[] {
                "virtual", "vmware", "virtualbox", "hyper-v", "vethernet", 
                "docker", "wsl", "loopback", "pseudo", "tunnel", "vpn",
                "tap-", "tun-", "vbox", "vmnet"
            };

            // Substring match on lower-cased name and description, so any adapter whose text
            // contains a keyword such as "vpn" is excluded.
            return virtualKeywords.Any(keyword => name.Contains(keyword) || desc.Contains(keyword));
        }

        public static int GetNetworkPriority(NetworkInterfaceType type, bool hasGateway)
        {
            int priority = type switch
            {
                NetworkInterfaceType.Ethernet => 1,
                NetworkInterfaceType.GigabitEthernet => 1,
                NetworkInterfaceType.Wireless80211 => 2,
                NetworkInterfaceType.FastEthernetT => 3,
                _ => 10
            };

            // The +100 penalty makes any interface with an IPv4 gateway beat every one without:
            // wired with a gateway scores 1, wired without one 101.
            return hasGateway ? priority : priority + 100;
        }

        private const int MaxScanIpCount = 254; // /24 (e.g. 192.168.1.1 - 192.168.1.254)

        public static IPAddress[] GetIpRange(IPAddress baseIp, IPAddress mask)
        {
            byte[] ipBytes = baseIp.GetAddressBytes();
            byte[] maskBytes = mask.GetAddressBytes();

            byte[] networkBytes = new byte[4];
            byte[] broadcastBytes = new byte[4];

            for (int i = 0; i < 4; i++)
            {
                networkBytes[i] = (byte)(ipBytes[i] & maskBytes[i]);
                broadcastBytes[i] = (byte)(networkBytes[i] | ~maskBytes[i]);
            }

            uint startUint = BitConverter.ToUInt32(networkBytes.Reverse().ToArray(), 0);
            uint endUint = BitConverter.ToUInt32(broadcastBytes.Reverse().ToArray(), 0);

            int totalCount = (int)(endUint - startUint) - 1; // exclude network and broadcast

            // 스캔 범위가 너무 큰 경우 (Class A/B) 현재 IP가 속한 C 대역으로 강제 제한 (성능 보호)
            if (totalCount > MaxScanIpCount)
            {
                Console.WriteLine($"[NetworkDiscoveryHelper] IP 대역이 너무 큼 ({totalCount}개). 현재 IP 기준 /24 대역으로 제한합니다.");
                
                // 현재 IP 기준 C 대역으로 재설정
                networkBytes[0] = ipBytes[0];
                networkBytes[1] = ipBytes[1];
                networkBytes[2] = ipBytes[2];
                networkBytes[3] = 1;
                
                broadcastBytes[0] = ipBytes[0];
                broadcastBytes[1] = ipBytes[1];
                broadcastBytes[2] = ipBytes[2];
                broadcastBytes[3] = 254;

                startUint = BitConverter.ToUInt32(networkBytes.Reverse().ToArray(), 0);
                endUint = BitConverter.ToUInt32(broadcastBytes.Reverse().ToArray(), 0);
                totalCount = (int)(endUint - startUint) + 1;
            }
            else
            {
                // Excludes network and broadcast; a /30 leaves 2 hosts, while /31 and /32 leave a
                // count of 0 or less.
                startUint++;
                endUint--;
                totalCount = (int)(endUint - startUint) + 1;
            }

            // A count of zero or less, as for /31 and /32, returns an empty array.
            if (totalCount <= 0) return Array.Empty<IPAddress>();

            return Enumerable.Range((int)startUint, totalCount)
                .Select(i => new IPAddress(BitConverter.GetBytes(i).Reverse().ToArray()))
                .ToArray();
        }
    }
}
