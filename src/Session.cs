/*
 * Wraps one channel for one peer. Incoming packets arrive through the channel's ParsePacketEvent
 * and go to the proxy's MessageDispatcher. Send turns a flag, opcode, serial number and payload
 * into a frame on the channel. Disposal detaches from and disposes the channel, unregisters from
 * its NetworkProxy by identity, and tells any bound IPlayer that it quit. Awake must run before
 * packets or sends, because Channel, RemoteAddress and ChannelType all read the channel it sets.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace VContainerFramework.Framework
{
    public sealed class Session : NetBase
    {
        private readonly object sendGate = new object();
        private readonly byte[] flagBuffer = new byte[1];
        private readonly byte[] opcodeBuffer = new byte[2];
        private readonly byte[] serialNumberBuffer = new byte[4];
        private AChannel channel;
        /// <summary>
        /// Holds the four parts of an outgoing packet in wire order. The first three arrays are
        /// reused across sends, and the fourth is swapped for each payload.
        /// </summary>
        private readonly List<byte[]> byteses;
        public AChannel Channel { get { return channel; } }
        public NetworkProxy Network;
        public object BindInfo;
        public Session()
        {
                byteses = new List<byte[]>(4)
                {
                        flagBuffer,
                        opcodeBuffer,
                        serialNumberBuffer,
                        Array.Empty<byte>(),
                };
        }

        public T GetBindInfo<T>() where T : class
        {
            return BindInfo as T;
        }

        public void Awake(NetworkProxy net, AChannel c)
        {

            Network = net;
            channel = c;
            // Unsubscribing first keeps the handler from being attached twice if Awake runs again
            // on the same channel.
            c.ParsePacketEvent -= ParsePacket;
            c.ParsePacketEvent += ParsePacket;
        }
        protected override void DisposeCore()
        {
            string failedIpPort = IpPort;
            AChannel currentChannel = channel;
            if (currentChannel != null)
            {
                currentChannel.ParsePacketEvent -= ParsePacket;
                currentChannel.Dispose();
            }

            // Passing this makes the proxy remove its entry only if the entry still maps to this
            // session.
            Network?.Remove(failedIpPort, this);

            if (BindInfo != null)
            {
                // A failing quit callback is logged, so the rest of disposal still runs.
                try
                {
                    GetBindInfo<IPlayer>()?.PlayerQuit();
                }
                catch (Exception e)
                {
                    NetworkLog.Error("Player quit callback failed for " + failedIpPort + ": " + e.Message);
                }
            }
            base.DisposeCore();
        }
        public IPEndPoint RemoteAddress => channel.RemoteAddress;

        public ChannelType ChannelType => channel.ChannelType;

        private void ParsePacket(object sender, Packet packet)
        {
            if (IsDisposed)
            {
                return;
            }

            // A packet too short for the header closes the session instead of being dispatched.
            if (packet.Length < Packet.MinSize)
            {
                NetworkLog.Error(string.Format("message error length < {0}, ip: {1}", Packet.MinSize, RemoteAddress));
                Dispose();
                return;
            }

            byte flag = packet.Flag();

            // Only packets with bit 0 of the flag clear are dispatched; others are ignored here.
            if ((flag & 0b00000001) == 0)
            {
                // 普通消息
                Network.MessageDispatcher.Dispatch(this, packet);
            }
        }


        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="flag">第0位：0-非可靠UDP,1-可靠UDP。第1位：0-非压缩，1-压缩。第二位，0-输出日志，1-不输出日志</param>
        /// <param name="opcode">消息类型</param>
        /// <param name="serialNumber">序列号,用于序列化和反序列化数据</param>
        /// <param name="bytes">消息数据</param>
        public void Send(byte flag, ushort opcode, int serialNumber, byte[] bytes)
        {
            // The header arrays are shared, so filling them and handing the list to the channel
            // happen under one lock. This keeps concurrent sends from mixing their fields.
            lock (sendGate)
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException(nameof(Session));
                }

                flagBuffer[0] = flag;
                PacketBinary.WriteUInt16(opcode, opcodeBuffer);
                PacketBinary.WriteInt32(serialNumber, serialNumberBuffer);
                // A null payload is sent as an empty one.
                byteses[3] = bytes ?? Array.Empty<byte>();
                channel.Send(byteses);
            }
        }
    }
}
