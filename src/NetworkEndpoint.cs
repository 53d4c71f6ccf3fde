using System;
using System.Net.Sockets;

namespace VContainerFramework.Framework
{
    /// <summary>Immutable, explicit client endpoint resolved from Launcher configuration.</summary>
    public readonly struct NetworkEndpoint : IEquatable<NetworkEndpoint>
    {
        public string Host { get; }
        public int Port { get; }
        public NetworkProtocol Protocol { get; }
        public bool UseSecureWebSocket { get; }

        /// <summary>
        /// Private, so any instance other than default comes from TryCreate after all of its checks
        /// have passed.
        /// </summary>
        private NetworkEndpoint(string host, int port, NetworkProtocol protocol, bool useSecureWebSocket)
        {
            Host = host;
            Port = port;
            Protocol = protocol;
            UseSecureWebSocket = useSecureWebSocket;
        }

        public static bool TryCreate(string host, int port, NetworkProtocol protocol, out NetworkEndpoint endpoint,
            out string error)
        {
            // The out parameters are set first, so every early return leaves endpoint as default
            // and error non-null.
            endpoint = default;
            error = string.Empty;
            // Launcher currently distinguishes WEB from TCP. TCP keeps its raw transport; WEB is WebSocket transport.
            if (protocol != NetworkProtocol.TCP && protocol != NetworkProtocol.WEB)
            {
                error = $"unsupported protocol {protocol}";
                return false;
            }

            // The null-conditional Trim turns a null host into null, which then fails the empty
            // check below.
            string value = host?.Trim();
            if (string.IsNullOrEmpty(value))
            {
                error = "host is empty";
                return false;
            }

            string resolvedHost;
            // A bare host keeps the caller's port; a URI replaces it with the URI's own port
            // below.
            int resolvedPort = port;
            bool secure = false;
            if (value.IndexOf("://", StringComparison.Ordinal) >= 0)
            {
                if (protocol != NetworkProtocol.WEB || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
                    || !string.Equals(uri.Scheme, "ws", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(uri.Scheme, "wss", StringComparison.OrdinalIgnoreCase))
                {
                    error = $"unsupported endpoint URI {value}";
                    return false;
                }

                // Only a bare authority is kept, because only host, port and scheme are stored: a
                // root path passes, while any other path, a query, a fragment or user credentials
                // are rejected.
                if (!string.IsNullOrEmpty(uri.AbsolutePath) && uri.AbsolutePath != "/"
                    || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)
                    || !string.IsNullOrEmpty(uri.UserInfo))
                {
                    error = "WebSocket endpoint paths, query strings, fragments and credentials are not supported";
                    return false;
                }

                resolvedHost = NetworkHelper.NormalizeHost(uri.Host);
                resolvedPort = uri.Port;
                secure = string.Equals(uri.Scheme, "wss", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // Without a scheme, any slash or backslash means a path was given, such as
                // host/api, which a bare host cannot carry.
                if (value.IndexOf('/') >= 0 || value.IndexOf('\\') >= 0)
                {
                    error = "invalid host " + value;
                    return false;
                }

                resolvedHost = NetworkHelper.NormalizeHost(value);
            }

            // Checked again after normalization, since a value like [] has its brackets stripped
            // and becomes empty.
            if (string.IsNullOrWhiteSpace(resolvedHost))
            {
                error = "host is empty";
                return false;
            }

            // Ports 1 to 65535 pass; 0, negatives and values such as 70000 are rejected, and the
            // message names the offending value.
            if (resolvedPort <= 0 || resolvedPort > ushort.MaxValue)
            {
                error = $"port {resolvedPort} is outside 1-{ushort.MaxValue}";
                return false;
            }

            endpoint = new NetworkEndpoint(resolvedHost, resolvedPort, protocol, secure);
            return true;
        }

        /// <summary>
        /// The host is compared case-insensitively, matching GetHashCode, so host names that differ
        /// only in letter case count as the same endpoint.
        /// </summary>
        public bool Equals(NetworkEndpoint other)
            => string.Equals(Host, other.Host, StringComparison.OrdinalIgnoreCase) && Port == other.Port
               && Protocol == other.Protocol && UseSecureWebSocket == other.UseSecureWebSocket;

        public override bool Equals(object obj) => obj is NetworkEndpoint endpoint && Equals(endpoint);

        public override int GetHashCode()
        {
            unchecked
            {
                // Uses the same case-insensitive comparer as Equals so equal endpoints hash
                // equally; a null host, as in a default struct, hashes as empty.
                int hash = StringComparer.OrdinalIgnoreCase.GetHashCode(Host ?? string.Empty);
                // Each field is folded in by multiplying the running hash and XORing the field;
                // unchecked lets the product wrap instead of throwing.
                hash = (hash * 397) ^ Port;
                hash = (hash * 397) ^ (int)Protocol;
                return (hash * 397) ^ UseSecureWebSocket.GetHashCode();
            }
        }

        public static bool operator ==(NetworkEndpoint left, NetworkEndpoint right) => left.Equals(right);

        public static bool operator !=(NetworkEndpoint left, NetworkEndpoint right) => !left.Equals(right);

        public override string ToString() =>
            (Protocol == NetworkProtocol.WEB ? (UseSecureWebSocket ? "wss://" : "ws://") : string.Empty)
            + NetworkHelper.FormatHostPort(Host, Port);
    }
}
