// Stand-in for the game's server, which is not part of this project: a console program that
// listens on loopback only, on a TCP port and a WebSocket port, and sends every frame (TCP: a
// u16 little-endian length and that many bytes) or binary message (WebSocket) that it gets back
// unchanged to its sender, until stopped.
//
//   dotnet run --project stubs/GameServer -- <tcpPort> <webSocketPort>
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GameServer
{
    public sealed class EchoServer : IDisposable
    {
        private readonly TcpListener tcp;
        private readonly TcpListener web;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly ConcurrentDictionary<TcpClient, bool> clients = new ConcurrentDictionary<TcpClient, bool>();

        public EchoServer(int tcpPort, int webSocketPort)
        {
            tcp = new TcpListener(IPAddress.Loopback, tcpPort);
            web = new TcpListener(IPAddress.Loopback, webSocketPort);
        }

        public int TcpPort => ((IPEndPoint)tcp.LocalEndpoint).Port;
        public int WebSocketPort => ((IPEndPoint)web.LocalEndpoint).Port;

        public void Start()
        {
            tcp.Start();
            web.Start();
            // The loops run on the pool, not on the caller's synchronization context.
            _ = Task.Run(() => AcceptAsync(tcp, EchoFramesAsync));
            _ = Task.Run(() => AcceptAsync(web, EchoWebSocketAsync));
        }

        private async Task AcceptAsync(TcpListener listener, Func<NetworkStream, Task> serve)
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stop.Token); }
                catch (Exception) { return; }
                clients[client] = true;
                _ = Task.Run(async () =>
                {
                    try { await serve(client.GetStream()); }
                    catch (Exception) { }
                    finally
                    {
                        clients.TryRemove(client, out _);
                        client.Dispose();
                    }
                });
            }
        }

        private async Task EchoFramesAsync(NetworkStream stream)
        {
            var header = new byte[2];
            while (true)
            {
                await stream.ReadExactlyAsync(header, stop.Token);
                var frame = new byte[2 + (header[0] | header[1] << 8)];
                header.CopyTo(frame, 0);
                await stream.ReadExactlyAsync(frame.AsMemory(2), stop.Token);
                await stream.WriteAsync(frame, stop.Token);
            }
        }

        private async Task EchoWebSocketAsync(NetworkStream stream)
        {
            // The opening handshake of RFC 6455: answer the client's key, then speak frames.
            var request = new StringBuilder();
            var one = new byte[1];
            while (!request.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if (await stream.ReadAsync(one, stop.Token) == 0) return;
                request.Append((char)one[0]);
            }

            string key = null;
            foreach (var line in request.ToString().Split("\r\n"))
            {
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = line.Substring(18).Trim();
            }

            if (key == null)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n"), stop.Token);
                return;
            }

            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"), stop.Token);

            using var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.Zero });
            var buffer = new byte[64 * 1024];
            while (true)
            {
                int count = 0;
                ValueWebSocketReceiveResult result;
                do
                {
                    if (count == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
                    result = await socket.ReceiveAsync(buffer.AsMemory(count), stop.Token);
                    count += result.Count;
                }
                while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, stop.Token);
                    return;
                }

                await socket.SendAsync(buffer.AsMemory(0, count), result.MessageType, true, stop.Token);
            }
        }

        /// <summary>Stops listening and drops every connection.</summary>
        public void Dispose()
        {
            if (stop.IsCancellationRequested) return;
            stop.Cancel();
            tcp.Stop();
            web.Stop();
            foreach (var client in clients.Keys) client.Dispose();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int tcpPort) || !int.TryParse(args[1], out int webSocketPort))
            {
                Console.Error.WriteLine("usage: GameServer <tcpPort> <webSocketPort>");
                return 2;
            }

            using var server = new EchoServer(tcpPort, webSocketPort);
            server.Start();
            Console.WriteLine($"GameServer: echoing TCP on 127.0.0.1:{server.TcpPort} and WebSocket on 127.0.0.1:{server.WebSocketPort}");
            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                done.Set();
            };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => done.Set();
            done.Wait();
            return 0;
        }
    }
}
