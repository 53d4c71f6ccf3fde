/*
 * Tests the network layer without the Player: a TCP session against a loopback listener, the
 * parsing of endpoint settings, and the inner proxy's cache of one session per address.
 * RecordingDispatcher collects each dispatched packet as its opcode and a copy of its payload, and
 * Wait turns a channel event into a task. Frame builds the wire layout that the session is
 * expected to send and accept, so the test compares bytes in both directions.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using VContainerFramework.Framework;
using Xunit;

namespace VContainerFramework.Tests
{
    /// <summary>Collects what a session dispatches, copying the packet's reused bytes.</summary>
    public sealed class RecordingDispatcher : IMessageDispatcher
    {
        /// <summary>
        /// Filled from the channel's thread and emptied by Next.
        /// </summary>
        public readonly BlockingCollection<(ushort opcode, byte[] payload)> Received = new();

        public void Dispatch(Session session, Packet packet)
        {
            // The payload runs from PayloadIndex up to Length, so bytes of the reused buffer
            // beyond the packet are left out.
            Received.Add((packet.Opcode(), packet.Bytes.Skip(Packet.PayloadIndex).Take(packet.Length - Packet.PayloadIndex).ToArray()));
        }

        public (ushort opcode, byte[] payload) Next()
        {
            // Fails the test when nothing arrives within ten seconds.
            Assert.True(Received.TryTake(out var item, TimeSpan.FromSeconds(10)), "nothing was dispatched");
            return item;
        }
    }

    public class NetworkTests
    {
        /// <summary>These run off the player: a thread that played frames keeps its context.</summary>
        public NetworkTests() => System.Threading.SynchronizationContext.SetSynchronizationContext(null);

        internal static async Task<object[]> Wait(VContainerFramework.Core.Event events, NetEventDef eventType)
        {
            // Continuations run asynchronously, so the awaiting test code doesn't run inline on
            // the thread that raises the event.
            var done = new TaskCompletionSource<object[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult stops later raises of the same event from throwing.
            events.AddListener(eventType, args => done.TrySetResult(args));
            // WaitAsync throws TimeoutException after ten seconds.
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Layout: a 2-byte length, a flag byte, a 2-byte opcode, a 4-byte serial, then the
        /// payload, with the length counting the 7 bytes after it plus the payload; for a 3-byte
        /// payload the frame is 12 bytes and the length is 10.
        /// </summary>
        private static byte[] Frame(byte flag, ushort opcode, int serial, byte[] payload)
        {
            var frame = new byte[9 + payload.Length];
            BitConverter.GetBytes((ushort)(7 + payload.Length)).CopyTo(frame, 0);
            frame[2] = flag;
            BitConverter.GetBytes(opcode).CopyTo(frame, 3);
            BitConverter.GetBytes(serial).CopyTo(frame, 5);
            payload.CopyTo(frame, 9);
            return frame;
        }

        [Fact]
        public async Task TcpSessionSendsFramesReceivesWholePacketsAndEndsWithThePeer()
        {
            // Port 0 lets the system pick a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var dispatcher = new RecordingDispatcher();
            var proxy = new NetOuterProxy(new TService()) { MessageDispatcher = dispatcher };
            try
            {
                var session = proxy.Create("127.0.0.1", port, false, false);
                // Both waits are attached before Start, so neither event can fire unseen.
                var connected = Wait(session.Channel.Events, NetEventDef.Connect);
                var readWrite = Wait(session.Channel.Events, NetEventDef.ReadWrite);
                session.Channel.Start();
                using var peer = await listener.AcceptTcpClientAsync();
                // The Connect event carries 1 as its first argument when the connection succeeds.
                Assert.Equal(1, (int)(await connected)[0]);

                session.Send(0, 0x1234, 77, new byte[] { 9, 8, 7 });
                var stream = peer.GetStream();
                // 12 bytes: the 9 header bytes plus the 3-byte payload.
                var sent = new byte[12];
                await stream.ReadExactlyAsync(sent);
                Assert.Equal(Frame(0, 0x1234, 77, new byte[] { 9, 8, 7 }), sent);

                // Writing the same frame back makes the session dispatch it as one packet.
                await stream.WriteAsync(sent);
                var echoed = dispatcher.Next();
                Assert.Equal(0x1234, echoed.opcode);
                Assert.Equal(new byte[] { 9, 8, 7 }, echoed.payload);

                // A flagged frame, then two ordinary ones in one write, then one split over two.
                var two = Frame(1, 5, 0, new byte[] { 1 }).Concat(Frame(0, 6, 0, new byte[] { 2 })).Concat(Frame(0, 7, 0, new byte[] { 3, 3 })).ToArray();
                await stream.WriteAsync(two);
                var split = Frame(0, 8, 0, new byte[300]);
                // The first 5 bytes don't hold the whole 9-byte header, and the delay makes the
                // session read them alone before the other 304 bytes of the 309-byte frame arrive.
                await stream.WriteAsync(split.AsMemory(0, 5));
                await stream.FlushAsync();
                await Task.Delay(50);
                await stream.WriteAsync(split.AsMemory(5));
                // The flagged frame with opcode 5 is not dispatched, so the first packet seen is
                // opcode 6.
                Assert.Equal(6, dispatcher.Next().opcode);
                Assert.Equal(new byte[] { 3, 3 }, dispatcher.Next().payload);
                var whole = dispatcher.Next();
                Assert.Equal(8, whole.opcode);
                // All 300 payload bytes come out as a single packet.
                Assert.Equal(300, whole.payload.Length);

                peer.Close();
                // The peer closing raises ReadWrite with a string as its first argument.
                Assert.IsType<string>((await readWrite)[0]);
                // The session's cleanup runs on the channel's thread right after the event.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => session.IsDisposed && proxy.Get(session.IpPort) == null, 5000));
                // The close itself dispatched nothing.
                Assert.Empty(dispatcher.Received);
            }
            finally
            {
                proxy.Dispose();
                listener.Stop();
            }
        }

        /// <summary>
        /// Each case names the exact text TryCreate gives as its reason for refusing.
        /// </summary>
        [Theory]
        [InlineData("", 80, NetworkProtocol.TCP, "host is empty")]
        [InlineData("  ", 80, NetworkProtocol.WEB, "host is empty")]
        [InlineData("example.org", 0, NetworkProtocol.TCP, "port 0 is outside 1-65535")]
        [InlineData("example.org", 65536, NetworkProtocol.TCP, "port 65536 is outside 1-65535")]
        [InlineData("ws://example.org:81", 80, NetworkProtocol.TCP, "unsupported endpoint URI ws://example.org:81")]
        [InlineData("http://example.org", 80, NetworkProtocol.WEB, "unsupported endpoint URI http://example.org")]
        [InlineData("ws://example.org/chat", 80, NetworkProtocol.WEB, "WebSocket endpoint paths, query strings, fragments and credentials are not supported")]
        [InlineData("ws://example.org/?a=1", 80, NetworkProtocol.WEB, "WebSocket endpoint paths, query strings, fragments and credentials are not supported")]
        [InlineData("ws://user:pw@example.org", 80, NetworkProtocol.WEB, "WebSocket endpoint paths, query strings, fragments and credentials are not supported")]
        [InlineData("example.org/chat", 80, NetworkProtocol.TCP, "invalid host example.org/chat")]
        [InlineData("example.org", 80, (NetworkProtocol)7, "unsupported protocol 7")]
        public void EndpointRefusesWithItsReason(string host, int port, NetworkProtocol protocol, string error)
        {
            // TryCreate returns false and reports the reason through its last out parameter.
            Assert.False(NetworkEndpoint.TryCreate(host, port, protocol, out _, out var actual));
            Assert.Equal(error, actual);
        }

        /// <summary>
        /// Cases: the host is trimmed; wss defaults to port 443 and secure; a port in the URI
        /// overrides the port argument; IPv6 brackets are dropped from Host and restored in
        /// ToString; 0:0::1 is written as ::1.
        /// </summary>
        [Theory]
        [InlineData(" example.org ", 80, NetworkProtocol.TCP, "example.org", 80, false, "example.org:80")]
        [InlineData("wss://example.org", 80, NetworkProtocol.WEB, "example.org", 443, true, "wss://example.org:443")]
        [InlineData("ws://example.org:81/", 80, NetworkProtocol.WEB, "example.org", 81, false, "ws://example.org:81")]
        [InlineData("[::1]", 9000, NetworkProtocol.TCP, "::1", 9000, false, "[::1]:9000")]
        [InlineData("ws://[0:0::1]:82", 80, NetworkProtocol.WEB, "::1", 82, false, "ws://[::1]:82")]
        public void EndpointAcceptsAndNormalizes(string host, int port, NetworkProtocol protocol, string expectedHost, int expectedPort, bool secure, string text)
        {
            Assert.True(NetworkEndpoint.TryCreate(host, port, protocol, out var endpoint, out var error), error);
            Assert.Equal(expectedHost, endpoint.Host);
            Assert.Equal(expectedPort, endpoint.Port);
            Assert.Equal(secure, endpoint.UseSecureWebSocket);
            Assert.Equal(text, endpoint.ToString());
        }

        [Fact]
        public async Task InnerProxyKeepsOneLiveSessionPerAddress()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = (IPEndPoint)listener.LocalEndpoint;
            var proxy = new NetInnerProxy(new TService());
            try
            {
                var first = proxy.Get(address);
                Assert.NotNull(first);
                // A separate but equal IPEndPoint finds the same session.
                Assert.Same(first, proxy.Get(new IPEndPoint(IPAddress.Loopback, address.Port)));
                // The connection is accepted before the first session is disposed, and the
                // accepted client is closed right after that.
                using (await listener.AcceptTcpClientAsync())
                {
                    first.Dispose();
                }

                // Once the session is disposed, the same address gets a new one.
                var second = proxy.Get(address);
                Assert.NotNull(second);
                Assert.NotSame(first, second);
                // Looking up by the session's own IpPort returns that same session.
                Assert.Same(second, proxy.Get(second.IpPort));
            }
            finally
            {
                proxy.Dispose();
                listener.Stop();
            }
        }
    }
}
