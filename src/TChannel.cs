/*
 * TCP transport for one connection, either dialed out (the two Connect constructors) or already
 * accepted. Start runs once. A dialing channel connects asynchronously before marking itself
 * connected, while an accepted one is connected at once; then the send pump and receive loop
 * begin. Send frames and queues data, and a single pump drains the queue onto the stream one frame
 * at a time. Frames queued before the connection completes are written once it does. Received
 * bytes fill a NetworkReceiveBuffer that PacketParser cuts into packets, and failures raise
 * Connect or ReadWrite net events.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using VContainerFramework;

namespace VContainerFramework.Framework
{
    public class TChannel : AChannel
    {
        private TcpClient tcpClient;
        private readonly object lifecycleGate = new object();
        /// <summary>
        /// Guards sendQueue, sendPumpRunning and isConnected. Where both locks are held,
        /// lifecycleGate is taken first.
        /// </summary>
        private readonly object sendGate = new object();
        private readonly NetworkReceiveBuffer recvBuffer = new NetworkReceiveBuffer();
        private readonly Queue<byte[]> sendQueue = new Queue<byte[]>();
        private bool sendPumpRunning;
        private PacketParser parser;
        private bool isConnected;
        /// <summary>
        /// Stays 0 until Start runs, then becomes 1. It is swapped atomically so the body of Start
        /// runs only once.
        /// </summary>
        private int started;
        private readonly string connectHost;
        private readonly int connectPort;
        public TChannel(TcpClient tcpClient, IPEndPoint ipEndPoint, TService service)
            : base(service, ipEndPoint, ChannelType.Connect)
        {
            this.tcpClient = tcpClient;
            this.parser = new PacketParser(this.recvBuffer);
            this.RemoteAddress = ipEndPoint;
            // Kept so Start dials the address this endpoint names.
            this.connectHost = ipEndPoint.Address.ToString();
            this.connectPort = ipEndPoint.Port;
        }

        public TChannel(TcpClient tcpClient, string host, int port, TService service)
                : base(service, host, port, ChannelType.Connect)
        {
            this.tcpClient = tcpClient;
            this.parser = new PacketParser(this.recvBuffer);
            // Brackets around an IPv6 literal are stripped before the host reaches
            // TcpClient.ConnectAsync.
            this.connectHost = NetworkHelper.TrimIpv6Brackets(host);
            this.connectPort = port;
        }

        public TChannel(TcpClient tcpClient, TService service)
            : base(service, (IPEndPoint)tcpClient.Client.RemoteEndPoint, ChannelType.Accept)
        {
            this.tcpClient = tcpClient;
            this.parser = new PacketParser(this.recvBuffer);
            this.RemoteAddress = (IPEndPoint)this.tcpClient.Client.RemoteEndPoint;
        }

        public override void Start()
        {
            if (Interlocked.Exchange(ref this.started, 1) != 0)
            {
                return;
            }

            bool shouldConnect;
            lock (this.lifecycleGate)
            {
                if (this.IsDisposed)
                {
                    return;
                }

                shouldConnect = this.ChannelType == ChannelType.Connect;
            }

            if (shouldConnect)
            {
                // Not awaited: ConnectAsync is async void and reports its outcome through the
                // Connect net event.
                this.ConnectAsync(this.connectHost, this.connectPort);
            }
            else
            {
                this.OnAccepted();
            }
        }

        private async void ConnectAsync(string host, int port)
        {
            try
            {
                await this.tcpClient.ConnectAsync(host, port);
                if (this.IsDisposed)
                {
                    return;
                }

                lock (this.lifecycleGate)
                {
                    // Checked again under lifecycleGate, because DisposeCore closes the client
                    // under that lock.
                    if (this.IsDisposed)
                    {
                        return;
                    }

                    this.RemoteAddress = this.tcpClient.Client.RemoteEndPoint as IPEndPoint;
                    lock (this.sendGate)
                    {
                        this.isConnected = true;
                    }
                }

                // Flushes anything Send queued before the connection existed.
                this.EnsureSendPump();
                this.StartRecv();
                // 1 marks success; the catch below dispatches 0.
                this.DispatchNetEvent(NetEventDef.Connect, 1);
            }
            catch (Exception e)
            {
                if (this.IsDisposed)
                {
                    return;
                }

                NetworkLog.Error("Connect failed: " + e.Message);
                this.DispatchNetEvent(NetEventDef.Connect, 0);
            }
        }

        protected override void DisposeCore()
        {
            lock (this.sendGate)
            {
                // Clearing the flags makes a running pump exit at its next check.
                this.isConnected = false;
                this.sendPumpRunning = false;
                this.sendQueue.Clear();
            }

            try
            {
                lock (this.lifecycleGate)
                {
                    // Closed under lifecycleGate so it cannot overlap the post-connect setup in
                    // ConnectAsync.
                    this.tcpClient.Close();
                }
            }
            catch (Exception e)
            {
                NetworkLog.Error("Failed to close TCP channel " + this.IpPort + ": " + e.Message);
            }
            finally
            {
                // Runs even if Close throws.
                base.DisposeCore();
            }
        }

        private void OnAccepted()
        {
            lock (this.sendGate)
            {
                this.isConnected = true;
            }
            this.EnsureSendPump();
            this.StartRecv();
        }

        public override void Send(List<byte[]> buffers)
        {
            // Framing is done before taking the lock, so the lock is held only for the enqueue.
            byte[] sendBuffer = AChannel.BuildFrame(buffers);
            lock (this.sendGate)
            {
                if (this.IsDisposed)
                {
                    throw new ObjectDisposedException(nameof(TChannel));
                }

                this.sendQueue.Enqueue(sendBuffer);
            }

            this.EnsureSendPump();
        }

        private void EnsureSendPump()
        {
            bool start = false;
            lock (this.sendGate)
            {
                // A pump starts only when connected, something is queued and none is running. The
                // flag is set under the same lock, so two callers cannot both start one.
                if (!this.IsDisposed && this.isConnected && this.sendQueue.Count > 0 && !this.sendPumpRunning)
                {
                    this.sendPumpRunning = true;
                    start = true;
                }
            }

            if (start)
            {
                // The returned task is not awaited; RunSendPumpAsync catches its own errors.
                this.RunSendPumpAsync();
            }
        }

        private async Task RunSendPumpAsync()
        {
            try
            {
                NetworkStream stream = this.tcpClient.GetStream();
                while (true)
                {
                    byte[] sendBuffer;
                    lock (this.sendGate)
                    {
                        if (this.IsDisposed || !this.isConnected)
                        {
                            this.sendPumpRunning = false;
                            return;
                        }

                        // The flag is cleared under the same lock Send enqueues under. A frame
                        // queued after this check therefore finds no pump running and starts a new
                        // one.
                        if (this.sendQueue.Count == 0)
                        {
                            this.sendPumpRunning = false;
                            return;
                        }

                        sendBuffer = this.sendQueue.Dequeue();
                    }

                    if (!stream.CanWrite)
                    {
                        lock (this.sendGate)
                        {
                            this.sendPumpRunning = false;
                        }
                        this.DispatchNetEvent(NetEventDef.ReadWrite, "The network stream is not writable.");
                        return;
                    }

                    // Writes run outside the lock, so Send can keep queuing meanwhile. Frames go
                    // out in queue order because only one pump runs.
                    await stream.WriteAsync(sendBuffer, 0, sendBuffer.Length);
                    if (this.IsDisposed)
                    {
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                lock (this.sendGate)
                {
                    this.sendPumpRunning = false;
                }

                if (this.IsDisposed)
                {
                    return;
                }

                NetworkLog.Error(e.ToString());
                this.DispatchNetEvent(NetEventDef.ReadWrite, "Failed to send a TCP packet.");
            }
        }

        private async void StartRecv()
        {
            try
            {
                NetworkStream stream = this.tcpClient.GetStream();
                while (true)
                {
                    if (this.IsDisposed)
                    {
                        return;
                    }

                    if (!stream.CanRead)
                    {
                        this.DispatchNetEvent(NetEventDef.ReadWrite, "The network stream is not readable.");
                        return;
                    }

                    // Each read adds at most the free space left in the buffer's tail array.
                    int byteRead = await this.recvBuffer.ReadFromAsync(stream);
                    if (this.IsDisposed)
                    {
                        return;
                    }
                    else if (byteRead == 0)
                    {
                        // Zero bytes read means the peer closed the stream.
                        this.DispatchNetEvent(NetEventDef.ReadWrite, "读的长度为0！");
                        return;
                    }
                    // One read may complete several packets, or none if a packet is still partial.
                    while (this.parser.Parse())
                    {
                        if (this.IsDisposed)
                        {
                            return;
                        }

                        // The packet shares the parser's array, so it is handled before the loop
                        // parses the next one.
                        Packet packet = this.parser.GetPacket();
                        this.ParsePacket(packet);
                    }
                }
            }
            catch (Exception e)
            {
                if (this.IsDisposed)
                {
                    return;
                }

                NetworkLog.Error(e.ToString());
                this.DispatchNetEvent(NetEventDef.ReadWrite, "接收消息异常！");
            }
        }
    }
}
