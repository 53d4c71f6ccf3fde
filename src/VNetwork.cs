/*
 * Base types for a channel-and-service network layer. NetBase makes Dispose run DisposeCore once,
 * even when calls race. AChannel frames outgoing buffers behind a two-byte length, hands incoming
 * packets to ParsePacketEvent subscribers, dispatches network events, and runs its registered
 * terminal handler at most once, on a Close or ReadWrite event or on disposal. On disposal a
 * channel also removes itself from its service, but only while the service still maps its address
 * to that same channel.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace VContainerFramework.Framework
{
    // ==================== 基础类 ====================
    public class NetBase : IDisposable
    {
        /// <summary>
        /// 0 while live and 1 once Dispose has started; changed only through Interlocked, so
        /// exactly one caller wins.
        /// </summary>
        private int disposeState;

        public string IpPort;

        public bool IsDisposed => Volatile.Read(ref disposeState) != 0;

        public void Dispose()
        {
            // Only the first caller sees 0 and goes on; later or racing calls return at once, so
            // DisposeCore never runs twice.
            if (Interlocked.Exchange(ref disposeState, 1) != 0)
            {
                return;
            }

            DisposeCore();
            GC.SuppressFinalize(this);
        }

        protected virtual void DisposeCore()
        {
        }
    }

    // ==================== 通道（一个连接 = 一个通道）====================
    public abstract class AChannel : NetBase
    {
        private Action terminalHandler;
        protected AService service;
        private readonly object eventGate = new();

        public abstract void Send(List<byte[]> buffers);

        public ChannelType ChannelType { get; }
        public IPEndPoint RemoteAddress { get; protected set; }
        public Core.Event Events { get; } = new();

        protected AChannel(AService service, IPEndPoint ipEndPoint, ChannelType channelType)
        {
            this.IpPort = ipEndPoint.ToString();
            this.ChannelType = channelType;
            this.service = service;
        }

        protected AChannel(AService service, string host, int port, ChannelType channelType)
        {
            IpPort = NetworkHelper.FormatHostPort(host, port);
            this.ChannelType = channelType;
            this.service = service;

            // Brackets are stripped before parsing, so [::1] counts as an IP literal; a host name
            // leaves RemoteAddress null in this constructor.
            if (IPAddress.TryParse(NetworkHelper.TrimIpv6Brackets(host), out var address))
            {
                RemoteAddress = new IPEndPoint(address, port);
            }
        }

        /// <summary>
        /// Builds a two-byte length followed by the buffers joined together: buffers of 3 and 4
        /// bytes give a 9-byte frame with length 7 at the front.
        /// </summary>
        protected static byte[] BuildFrame(List<byte[]> buffers)
        {
            if (buffers == null)
            {
                throw new ArgumentNullException(nameof(buffers));
            }

            int length = 0;
            for (int i = 0; i < buffers.Count; i++)
            {
                var buffer = buffers[i] ?? throw new ArgumentException("Packet buffers cannot contain null.", nameof(buffers));
                // Written as length > max - buffer.Length so the check itself cannot overflow; a
                // body over 65535 bytes throws before anything is allocated.
                if (length > ushort.MaxValue - buffer.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(buffers), "Packet body exceeds the transport limit.");
                }

                length += buffer.Length;
            }

            byte[] frame = new byte[2 + length];
            PacketBinary.WriteUInt16((ushort)length, frame, 0);
            int offset = 2;
            for (int i = 0; i < buffers.Count; i++)
            {
                var buffer = buffers[i];
                Buffer.BlockCopy(buffer, 0, frame, offset, buffer.Length);
                offset += buffer.Length;
            }

            return frame;
        }

        public virtual void Start()
        {
        }

        private event EventHandler<Packet> m_ParsePacketEvent;

        public event EventHandler<Packet> ParsePacketEvent
        {
            // Subscriptions made after disposal are dropped without error, so a handler attached
            // late is never called.
            add
            {
                lock (eventGate)
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    m_ParsePacketEvent += value;
                }
            }

            remove
            {
                lock (eventGate)
                {
                    m_ParsePacketEvent -= value;
                }
            }
        }

        /// <summary>
        /// The handler is read under the lock and invoked outside it, so subscriber code never runs
        /// while eventGate is held; packets that arrive after disposal are ignored.
        /// </summary>
        public void ParsePacket(Packet packet)
        {
            EventHandler<Packet> handler;
            lock (eventGate)
            {
                if (IsDisposed)
                {
                    return;
                }

                handler = m_ParsePacketEvent;
            }

            handler?.Invoke(this, packet);
        }

        /// <summary>
        /// Only one terminal handler may be registered, and a second registration throws. If the
        /// channel is already disposed, the handler runs at once on the caller's thread, because
        /// disposal has already passed the point where it would have run.
        /// </summary>
        internal void SetTerminalHandler(Action handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            bool disposed;
            lock (eventGate)
            {
                disposed = IsDisposed;
                if (!disposed)
                {
                    if (terminalHandler != null)
                    {
                        throw new InvalidOperationException("A terminal channel handler is already registered.");
                    }

                    terminalHandler = handler;
                }
            }

            if (disposed)
            {
                InvokeTerminalHandler(handler);
            }
        }

        /// <summary>
        /// Subscriber exceptions are logged and swallowed; for Close and ReadWrite events the
        /// terminal handler runs in finally, so it runs even when a subscriber threw.
        /// </summary>
        protected void DispatchNetEvent(NetEventDef eventType, params object[] args)
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                Events.DispatchEvent(eventType, args);
            }
            catch (Exception exception)
            {
                NetworkLog.Error($"Network event {eventType} subscriber failed: {exception}");
            }
            finally
            {
                if (IsTerminalEvent(eventType))
                {
                    InvokeTerminalHandler(TakeTerminalHandler());
                }
            }
        }

        protected override void DisposeCore()
        {
            Action handler;
            lock (eventGate)
            {
                // Clearing subscribers and taking the handler under eventGate orders disposal
                // against concurrent subscribe and ParsePacket calls, which check IsDisposed under
                // the same lock.
                m_ParsePacketEvent = null;
                Events.Dispose();
                handler = TakeTerminalHandler();
            }

            // service is cleared before Remove, and this channel is passed along, so the service
            // skips removal if the address now maps to a different channel.
            var owner = service;
            service = null;
            owner?.Remove(IpPort, this);

            // The handler runs last, after the channel has left the service, and outside the lock.
            InvokeTerminalHandler(handler);
            base.DisposeCore();
        }

        /// <summary>
        /// The atomic take makes the handler run at most once when disposal and a terminal event
        /// race on different threads.
        /// </summary>
        private Action TakeTerminalHandler() => Interlocked.Exchange(ref terminalHandler, null);

        private static bool IsTerminalEvent(NetEventDef eventType)
            => eventType == NetEventDef.Close || eventType == NetEventDef.ReadWrite;

        /// <summary>
        /// Cleanup failures are logged and not rethrown, so Dispose and event dispatch still
        /// complete.
        /// </summary>
        private static void InvokeTerminalHandler(Action handler)
        {
            if (handler == null)
            {
                return;
            }

            try
            {
                handler();
            }
            catch (Exception exception)
            {
                NetworkLog.Error($"Network terminal cleanup failed: {exception}");
            }
        }
    }

    // ==================== 服务（管理所有通道）====================
    public abstract class AService : NetBase
    {
        // 通过 IP+端口 获取通道
        public abstract AChannel GetChannel(string ipPort);

        // 创建【出站连接】（客户端主动连服务器调用）
        public abstract AChannel ConnectChannel(IPEndPoint ipEndPoint);
        /// <summary>
        /// Variant that takes a host string and port instead of a resolved address.
        /// </summary>
        public abstract AChannel ConnectChannel(string host, int port, bool useSecureWebSocket);

        // 销毁通道
        public abstract void Remove(string ipPort);

        /// <summary>
        /// Removes only while the service still maps ipPort to expectedChannel, so a stale channel
        /// disposing late cannot remove a newer channel registered at the same address.
        /// </summary>
        internal virtual void Remove(string ipPort, AChannel expectedChannel)
        {
            if (GetChannel(ipPort) == expectedChannel)
            {
                Remove(ipPort);
            }
        }
    }
}
