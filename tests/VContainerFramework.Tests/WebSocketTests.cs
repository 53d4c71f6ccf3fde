/*
 * Drives NetOuterProxy over a WebService transport against a local EchoServer. Record captures
 * each raise of a channel event as its argument array, Player frames pump the connection, and a
 * RecordingDispatcher collects the messages the proxy hands back. One test sends through the echo
 * and then stops the server; the other connects to a port with no listener and expects a ReadWrite
 * failure.
 */
using System.Collections.Generic;
using GameServer;
using UnityEngine;
using VContainerFramework.Framework;
using Xunit;

namespace VContainerFramework.Tests
{
    public class WebSocketTests
    {
        /// <summary>
        /// Subscribes the list's Add, so every raise of eventType is stored as its argument array,
        /// in order.
        /// </summary>
        internal static List<object[]> Record(VContainerFramework.Core.Event events, NetEventDef eventType)
        {
            var raised = new List<object[]>();
            events.AddListener(eventType, raised.Add);
            return raised;
        }

        [Fact]
        public void WebSocketSessionEchoesThroughTheStandInServerAndEndsWithIt()
        {
            var server = new EchoServer(0, 0);
            server.Start();
            var dispatcher = new RecordingDispatcher();
            var proxy = new NetOuterProxy(new WebService()) { MessageDispatcher = dispatcher };
            try
            {
                Player.Start();
                var session = proxy.Create("127.0.0.1", server.WebSocketPort, false);
                var connected = Record(session.Channel.Events, NetEventDef.Connect);
                var closed = Record(session.Channel.Events, NetEventDef.Close);
                var failed = Record(session.Channel.Events, NetEventDef.ReadWrite);
                Player.RunUntil(() => connected.Count > 0);
                // The first Connect event carries 1 as its first argument.
                Assert.Equal(1, (int)connected[0][0]);

                // Three sends; only the two whose first argument is 0 come back through the
                // dispatcher, in send order.
                session.Send(0, 0x0102, 9, new byte[] { 5, 6, 7 });
                session.Send(1, 0x0103, 9, new byte[] { 8 });
                session.Send(0, 0x0104, 9, new byte[] { 9 });
                Player.RunUntil(() => dispatcher.Received.Count >= 2);
                var first = dispatcher.Next();
                Assert.Equal(0x0102, first.opcode);
                Assert.Equal(new byte[] { 5, 6, 7 }, first.payload);
                Assert.Equal(0x0104, dispatcher.Next().opcode);
                Assert.Same(session, proxy.Get(session.IpPort));

                // Stopping the server disposes the session; it raises Close or ReadWrite exactly
                // once, and the proxy drops it from its lookup.
                server.Dispose();
                Player.RunUntil(() => session.IsDisposed);
                Assert.Single(closed.Count > 0 ? closed : failed);
                Assert.Null(proxy.Get(session.IpPort));
            }
            finally
            {
                proxy.Dispose();
                server.Dispose();
            }
        }

        [Fact]
        public void WebSocketConnectToAClosedPortReportsReadWriteAndLeavesNoSession()
        {
            var proxy = new NetOuterProxy(new WebService()) { MessageDispatcher = new RecordingDispatcher() };
            Player.Start();
            // The connect to FreePort's port fails: no Connect event, a single ReadWrite whose
            // first argument is a string, and the session is disposed and removed from the proxy.
            var session = proxy.Create("127.0.0.1", FileServer.FreePort(), false);
            var connected = Record(session.Channel.Events, NetEventDef.Connect);
            var failed = Record(session.Channel.Events, NetEventDef.ReadWrite);
            Player.RunUntil(() => session.IsDisposed);
            Assert.Empty(connected);
            Assert.IsType<string>(Assert.Single(failed)[0]);
            Assert.Null(proxy.Get(session.IpPort));
            proxy.Dispose();
        }
    }
}
