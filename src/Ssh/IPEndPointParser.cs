/*
 * Turns a user-supplied "host" or "host:port" string into an IPEndPoint that can be dialed.
 * GetAddressOrHost and GetPort split the string. ResolveRemoteAddressAsync either parses a literal
 * IP or falls back to a DNS lookup with a time limit. IsConnectable then rejects null, wildcard
 * and broadcast results, so callers get null instead of an unusable endpoint. Lookup failures do
 * not throw; they come back as a null address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xamarin.Messaging.Threading;

namespace Xamarin.Messaging.Ssh
{
    public static class IPEndPointParser
    {
        /// <summary>
        /// Host and port both come from address; tcpPort is used only when address has no valid
        /// port. For example, "mac:2222" gives 2222, while "mac" gives tcpPort.
        /// </summary>
        public static async Task<IPEndPoint> GetEndpointAsync(string address, int tcpPort)
        {
            var addressOrHost = GetAddressOrHost(address);
            var port = GetPort(address, tcpPort);
            var ip = await ResolveRemoteAddressAsync(addressOrHost).ConfigureAwait(false);
            return IsConnectable(ip) ? new IPEndPoint(ip, port) : null;
        }

        public static async Task<IPEndPoint> GetRemoteEndpointAsync(string address, int sshPort = 0)
        {
            var addressOrHost = GetAddressOrHost(address);
            // A zero sshPort means no explicit fallback, so GetPort uses its own default SSH port
            // rather than 0.
            var port = sshPort == 0 ? GetPort(address) : GetPort(address, sshPort);
            var ip = await ResolveRemoteAddressAsync(addressOrHost).ConfigureAwait(false);
            return IsConnectable(ip) ? new IPEndPoint(ip, port) : null;
        }

        public static async Task<bool> CanResolveRemoteAddressAsync(string address)
        {
            var ip = await ResolveRemoteAddressAsync(address).ConfigureAwait(false);
            return ip != null;
        }

        public static async Task<IPAddress> ResolveRemoteAddressAsync(string address)
        {
            IPAddress ip = null;

            if (string.IsNullOrEmpty(address))
                return ip;

            // Literal addresses skip DNS; the trim applies only to this parse, and the lookup
            // below gets the untrimmed string.
            if (IPAddress.TryParse(address.Trim(), out ip))
                return ip;

            const int timeout = 5000;

            var addresses = await FastDnsResolveAsync(address, timeout).ConfigureAwait(false);
            // Only IPv4 or IPv6 entries qualify and the first match wins; the result is null when
            // DNS returned nothing usable.
            ip = addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork || x.AddressFamily == AddressFamily.InterNetworkV6);

            return ip;
        }

        public static string GetAddressOrHost(string address)
        {
            if (string.IsNullOrEmpty(address))
                return address;

            // Only exactly one colon counts as host:port; "::1" splits into three pieces and is
            // returned whole.
            var addressPort = address.Split(':');
            return addressPort.Count() != 2 ? address : addressPort.First();
        }

        public static int GetPort(string address, int defaultPortNumber = MessagingContext.SSHDefaultPort)
        {
            if (string.IsNullOrEmpty(address))
                return defaultPortNumber;

            var port = 0;
            // Empty pieces are dropped, so "host:" falls back to the default, as does a
            // non-numeric port like "host:ssh".
            var addressPort = address.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (addressPort.Count() == 2)
            {
                if (!int.TryParse(addressPort.Last(), out port))
                    port = defaultPortNumber;
            }
            else
            {
                port = defaultPortNumber;
            }

            return port;
        }

        private static async Task<IEnumerable<IPAddress>> FastDnsResolveAsync(string address, int timeout = 5000)
        {
            try
            {
                var entry = await GetHostEntryAsync(address).Timeout(timeout).ConfigureAwait(false);
                return entry?.AddressList?.Where(a => a is object) ?? Enumerable.Empty<IPAddress>();
            }
            catch
            {
                // Any failure, including the timeout, becomes an empty result, so the caller sees
                // a null address instead of an exception.
                return Enumerable.Empty<IPAddress>();
            }
        }

        private static async Task<IPHostEntry> GetHostEntryAsync(string address)
        {
            try
            {
                return await Dns.GetHostEntryAsync(address).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool IsConnectable(IPAddress address)
        {
            // Wildcard, none and broadcast addresses cannot be dialed, so they count as a failed
            // resolution.
            return address != null && !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.Broadcast) &&
                   !address.Equals(IPAddress.IPv6Any) && !address.Equals(IPAddress.IPv6None) && !address.Equals(IPAddress.None);
        }
    }
}
