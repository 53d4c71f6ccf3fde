/*
 * Creates and tracks WebSocket channels keyed by host:port, with all map access under one lock.
 * ConnectChannel builds a ws or wss URL, creates an unconnected channel and registers it, throwing
 * if that key already has a channel. Disposal empties the map and then disposes each channel
 * outside the lock.
 */
using System;
using System.Net;
using System.Collections.Generic;
using UnityWebSocket;
namespace VContainerFramework.Framework
{
	public sealed class WebService : AService
	{
		private readonly object channelGate = new object();
		private readonly Dictionary<string, WebChannel> idChannels = new Dictionary<string, WebChannel>();

		public override AChannel ConnectChannel(IPEndPoint ipEndPoint)
		{
			return this.ConnectChannel(ipEndPoint.Address.ToString(), ipEndPoint.Port, false);
		}

		public override AChannel ConnectChannel(string host, int port, bool useSecureWebSocket = false)
		{
			lock (this.channelGate)
			{
				if (this.IsDisposed)
				{
					throw new ObjectDisposedException(nameof(WebService));
				}

				string ipPort = NetworkHelper.FormatHostPort(host, port);
				if (this.idChannels.ContainsKey(ipPort))
				{
					throw new InvalidOperationException($"{ipPort} is already connected.");
				}

				string scheme = useSecureWebSocket ? "wss" : "ws";
				Uri serverUrl = new UriBuilder(scheme, NetworkHelper.TrimIpv6Brackets(host), port).Uri;
				string url = serverUrl.AbsoluteUri;
				// The socket is only constructed here; nothing connects until the channel's Start
				// is called.
				WebSocket socket = new WebSocket(url);
				WebChannel channel = new WebChannel(socket, host, port, this);
				this.idChannels.Add(channel.IpPort, channel);
				return channel;	
			}
		}

		protected override void DisposeCore()
		{
			List<WebChannel> channels;
			lock (this.channelGate)
			{
				channels = new List<WebChannel>(this.idChannels.Values);
				this.idChannels.Clear();
			}

			// Channels are disposed after channelGate is released, so the lock is not held while
			// sockets close.
			foreach (WebChannel channel in channels)
			{
				channel.Dispose();
			}

			base.DisposeCore();
		}
		
		public override AChannel GetChannel(string ipPort)
		{
			lock (this.channelGate)
			{
				this.idChannels.TryGetValue(ipPort, out WebChannel channel);
				return channel;
			}
		}

		public override void Remove(string ipPort)
		{
			lock (this.channelGate)
			{
				this.idChannels.Remove(ipPort);
			}
		}

		internal override void Remove(string ipPort, AChannel expectedChannel)
		{
			lock (this.channelGate)
			{
				// Removes only if the entry is still that exact channel, so a stale channel cannot
				// evict a newer one registered under the same key.
				if (this.idChannels.TryGetValue(ipPort, out WebChannel channel) && ReferenceEquals(channel, expectedChannel))
				{
					this.idChannels.Remove(ipPort);
				}
			}
		}
	}
}
