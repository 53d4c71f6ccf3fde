/*
 * Creates and tracks outgoing TCP channels in a map keyed by address-and-port text, guarded by
 * channelGate. Each ConnectChannel call builds an unconnected TcpClient of a suitable address
 * family and a TChannel around it, then registers the channel and returns it for the caller to
 * Start. Disposal copies and clears the map, then disposes every channel outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using VContainerFramework;

namespace VContainerFramework.Framework
{
    public sealed class TService : AService
    {
        private readonly object channelGate = new object();
        private readonly Dictionary<string, TChannel> idChannels = new Dictionary<string, TChannel>();
        public TService()
        {
        }
        public override AChannel ConnectChannel(IPEndPoint ipEndPoint)
        {
            lock (this.channelGate)
            {
                if (this.IsDisposed)
                {
                    throw new ObjectDisposedException(nameof(TService));
                }

                string connectionKey = ipEndPoint.ToString();
                if (this.idChannels.ContainsKey(connectionKey))
                {
                    // A second channel for the same key is refused. NetworkProxy.CreateCore
                    // catches this, logs it and returns null.
                    throw new InvalidOperationException(connectionKey + " is already connected.");
                }

                // The client's address family matches the endpoint, so an IPv4 endpoint gets an
                // IPv4 socket.
                TcpClient tcpClient = new TcpClient(ipEndPoint.AddressFamily);
                TChannel channel = new TChannel(tcpClient, ipEndPoint, this);
                // Registered under the channel's own IpPort, the key that GetChannel and Remove
                // look up.
                this.idChannels.Add(channel.IpPort, channel);
                return channel;
            }
        }

        public override AChannel ConnectChannel(string host, int port, bool useSecureWebSocket)
        {
            lock (this.channelGate)
            {
                if (this.IsDisposed)
                {
                    throw new ObjectDisposedException(nameof(TService));
                }

                // The helper's host-and-port text is used as the duplicate key.
                string connectionKey = NetworkHelper.FormatHostPort(host, port);
                if (this.idChannels.ContainsKey(connectionKey))
                {
                    throw new InvalidOperationException(connectionKey + " is already connected.");
                }

                TcpClient tcpClient = CreateTcpClientForHost(host);
                TChannel channel = new TChannel(tcpClient, host, port, this);
                this.idChannels.Add(channel.IpPort, channel);
                return channel;
            }
        }
        private static TcpClient CreateTcpClientForHost(string host)
        {
            // A raw address uses its exact AddressFamily. DNS names use dual-mode IPv6 when the
            // platform supports it, otherwise a default TcpClient is used.
            if (IPAddress.TryParse(NetworkHelper.TrimIpv6Brackets(host), out IPAddress parsedAddress))
            {
                return new TcpClient(parsedAddress.AddressFamily);
            }

            TcpClient tcpClient = null;
            try
            {
                tcpClient = new TcpClient(AddressFamily.InterNetworkV6);
                tcpClient.Client.DualMode = true;
                return tcpClient;
            }
            catch (Exception e) when (
                e is SocketException ||
                e is NotSupportedException)
            {
                // Releases the partly built IPv6 client before falling back to a default one.
                tcpClient?.Dispose();
                return new TcpClient();
            }
        }
        protected override void DisposeCore()
        {
            List<TChannel> channelsToDispose;
            lock (this.channelGate)
            {
                // The map is copied and cleared under the lock and then disposed from the copy
                // outside it. The loop therefore works on a fixed list even if a disposal reaches
                // Remove.
                channelsToDispose = new List<TChannel>(this.idChannels.Values);
                this.idChannels.Clear();
            }

            foreach (TChannel channel in channelsToDispose)
            {
                channel.Dispose();
            }

            base.DisposeCore();
        }
        public override AChannel GetChannel(string ipPort)
        {
            lock (this.channelGate)
            {
                this.idChannels.TryGetValue(ipPort, out TChannel channel);
                return channel;
            }
        }

        public override void Remove(string ipPort)
        {
            lock (this.channelGate)
            {
                // Drops the entry whichever channel it holds.
                this.idChannels.Remove(ipPort);
            }
        }

        internal override void Remove(string ipPort, AChannel expectedChannel)
        {
            lock (this.channelGate)
            {
                // Drops the entry only if it still holds this channel, so a stale channel cannot
                // evict a newer one with the same key.
                if (this.idChannels.TryGetValue(ipPort, out TChannel currentChannel) &&
                    ReferenceEquals(currentChannel, expectedChannel))
                {
                    this.idChannels.Remove(ipPort);
                }
            }
        }
    }
}
