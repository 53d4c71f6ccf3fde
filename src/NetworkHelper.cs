/*
 * Shared host-string helpers that strip IPv6 brackets, rewrite IP literals in canonical form, and
 * format or resolve host and port pairs. NormalizeHost is the first step of the other methods, so
 * bracketed and bare IPv6 forms produce the same text.
 */
using System.Net;
using System.Net.Sockets;

namespace VContainerFramework.Framework
{
    public static class NetworkHelper
    {
        /// <summary>
        /// IP literals are parsed directly; any other name goes through a blocking DNS lookup, and
        /// the first returned address is used.
        /// </summary>
        public static IPEndPoint ToIPEndPoint(string host, int port)
        {
            string normalizedHost = NormalizeHost(host);
            if (IPAddress.TryParse(normalizedHost, out var address))
            {
                return new IPEndPoint(address, port);
            }

            return new IPEndPoint(Dns.GetHostAddresses(normalizedHost)[0], port);
        }

        public static string TrimIpv6Brackets(string host)
        {
            // Strips only when both the first and last characters are brackets, so [::1] becomes
            // ::1 while [::1 is returned unchanged.
            if (!string.IsNullOrEmpty(host) && host[0] == '[' && host[host.Length - 1] == ']')
            {
                return host.Substring(1, host.Length - 2);
            }

            return host;
        }

        public static string NormalizeHost(string host)
        {
            string trimmed = TrimIpv6Brackets(host);
            // IP literals are rewritten in the address's own text form, so 0:0:0:0:0:0:0:1 becomes
            // ::1; host names pass through with only brackets removed.
            if (IPAddress.TryParse(trimmed, out var address))
            {
                return address.ToString();
            }
            return trimmed;
        }

        public static string FormatHostPort(string host, int port)
        {
            string normalizedHost = NormalizeHost(host);
            // IPv6 needs brackets so the port colon stays distinct: ::1 with port 80 gives
            // [::1]:80, while an IPv4 address or a name gives host:80.
            if (IPAddress.TryParse(normalizedHost, out var address) && address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return $"[{normalizedHost}]:{port}";
            }

            return $"{normalizedHost}:{port}";
        }
    }
}
