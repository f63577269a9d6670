/*
 * Collects this machine's private IPv4 addresses, ranked so that those on an interface with an
 * IPv4 gateway come before the rest. Interfaces that are down, and loopback interfaces, are
 * skipped. Every candidate address passes through Add, which keeps only private IPv4 addresses and
 * skips repeats within a list. When the interface scan leaves both lists empty, the host name's
 * resolved addresses are tried instead. The merged result is capped at MaxAddresses.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CyleMex.Net
{
    /// <summary>
    /// This machine's private IPv4 addresses, those on an interface with a gateway first.
    /// </summary>
    public static class LocalAddresses
    {
        /// <summary>
        /// The cap on the merged list; gateway addresses claim the slots first.
        /// </summary>
        public const int MaxAddresses = 4;

        public static List<IPAddress> PrivateIPv4()
        {
            var withGateway = new List<IPAddress>();
            var withoutGateway = new List<IPAddress>();
            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus != OperationalStatus.Up
                        || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    var properties = networkInterface.GetIPProperties();
                    bool hasGateway = false;
                    foreach (var gateway in properties.GatewayAddresses)
                    {
                        if (gateway.Address.AddressFamily == AddressFamily.InterNetwork
                            && !gateway.Address.Equals(IPAddress.Any))
                        {
                            hasGateway = true;
                        }
                    }

                    foreach (var unicast in properties.UnicastAddresses)
                    {
                        Add(unicast.Address, hasGateway ? withGateway : withoutGateway);
                    }
                }
            }
            catch (Exception)
            {
                // Interfaces that can't be listed leave the host name's addresses below.
            }

            // The host-name lookup runs only when both lists are empty, whether the scan found
            // nothing or threw before adding anything.
            if (withGateway.Count == 0 && withoutGateway.Count == 0)
            {
                try
                {
                    foreach (var address in Dns.GetHostAddresses(Dns.GetHostName()))
                    {
                        Add(address, withoutGateway);
                    }
                }
                catch (Exception)
                {
                    // No addresses at all is an answer too.
                }
            }

            // Two passes keep gateway addresses ahead of the rest. The Contains check drops an
            // address that turned up on both kinds of interface, and with five gateway addresses
            // only the first four are returned.
            var result = new List<IPAddress>();
            foreach (var address in withGateway)
            {
                if (result.Count < MaxAddresses && !result.Contains(address))
                {
                    result.Add(address);
                }
            }

            foreach (var address in withoutGateway)
            {
                if (result.Count < MaxAddresses && !result.Contains(address))
                {
                    result.Add(address);
                }
            }

            return result;
        }

        /// <summary>10.0.0.0/8, 172.16.0.0/12 or 192.168.0.0/16.</summary>
        public static bool IsPrivate(IPAddress address)
        {
            // Each mask keeps one range's prefix length (8, 12 or 16 bits) of the key and compares
            // that prefix with the range's network bits.
            uint key = IPv4.Key(address);
            return (key & 0xFF000000u) == 0x0A000000u
                || (key & 0xFFF00000u) == 0xAC100000u
                || (key & 0xFFFF0000u) == 0xC0A80000u;
        }

        public static bool IsLocal(IPAddress address)
        {
            // Uses the same key as IsPrivate but hands the range test to IPv4.IsPrivateOrLoopback.
            return IPv4.IsPrivateOrLoopback(IPv4.Key(address));
        }

        private static void Add(IPAddress address, List<IPAddress> into)
        {
            // Null, non-IPv4 and non-private addresses stop here, so both lists only ever hold
            // private IPv4 entries.
            if (address == null || address.AddressFamily != AddressFamily.InterNetwork || !IsPrivate(address))
            {
                return;
            }

            if (!into.Contains(address))
            {
                into.Add(address);
            }
        }
    }
}
