/*
 * Adapts a WebSocket client to the channel abstraction. Start connects once, and socket events
 * drive the connect, close, error and receive callbacks. lifecycleGate guards connect and dispose
 * state, receiveGate serialises buffering and parsing, and sendGate guards the outgoing queue and
 * pump flag. Send enqueues a frame, and whichever caller starts the pump drains the queue through
 * SendAsync. A dispose that arrives during the socket's connect call defers the close until that
 * call returns.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Reflection;
using UnityWebSocket;

namespace VContainerFramework.Framework
{
	public class WebChannel: AChannel
	{
		private readonly PacketParser parser;
		private readonly WebSocket webSocket;
		private bool connectInvocationInProgress;
		/// <summary>
		/// Set by DisposeCore when connectInvocationInProgress is true; ConnectAsync's finally
		/// block reads it, resets it, and then closes the socket.
		/// </summary>
		private bool closeAfterConnectInvocation;
		/// <summary>
		/// Guarded by sendGate; while true, exactly one thread is draining sendQueue.
		/// </summary>
		private bool sendPumpRunning;
		private int started;
		private readonly object receiveGate = new object();
		private readonly object lifecycleGate = new object();
		private readonly object sendGate = new object();
		private readonly NetworkReceiveBuffer recvBuffer = new NetworkReceiveBuffer();
		private readonly Queue<byte[]> sendQueue = new Queue<byte[]>();

		public WebChannel(WebSocket webSocket, IPEndPoint ipEndPoint, WebService service) : base(service, ipEndPoint, ChannelType.Connect)
		{
			this.webSocket = webSocket;
			this.parser = new PacketParser(this.recvBuffer);
			this.RemoteAddress = ipEndPoint;
		}
		
		public WebChannel(WebSocket webSocket, string host, int port, WebService service) : base(service, host, port, ChannelType.Connect)
		{
			this.webSocket = webSocket;
			this.parser = new PacketParser(this.recvBuffer);
		}

		public override void Start()
		{
			// Exchange returns the previous value, so any later call sees 1 and returns; the flag
			// stays set even if disposed below.
			if (Interlocked.Exchange(ref this.started, 1) != 0)
			{
				return;
			}

			lock (this.lifecycleGate)
			{
				if (this.IsDisposed)
				{
					return;
				}
			}

			this.ConnectAsync();
		}

		private static readonly MethodInfo AbortMethod = typeof(WebSocket).GetMethod("Abort", BindingFlags.Instance | BindingFlags.NonPublic);
		
		// 监听WebSocket的连接状态
		public void SocketOnClose(object obj, CloseEventArgs args)
		{
			if (this.IsDisposed)
			{
				return;
			}

			// An empty reason is replaced by one built from the status code; a Normal close logs
			// as info, anything else as an error.
			string reason = string.IsNullOrEmpty(args.Reason) ? $"WebSocket closed ({args.StatusCode})." : args.Reason;
			if (args.StatusCode == CloseStatusCode.Normal)
			{
				NetworkLog.Info(reason);
			}
			else
			{
				NetworkLog.Error(reason);
			}

			this.DispatchNetEvent(NetEventDef.Close, reason, 0);
		}

		// 监听WebSocket的连接状态
		public void SocketOnError(object obj, ErrorEventArgs args)
		{
			if (this.IsDisposed)
			{
				return;
			}

			string reason = string.IsNullOrEmpty(args.Message) ? "WebSocket error." : args.Message;
			NetworkLog.Error(reason);
			this.DispatchNetEvent(NetEventDef.ReadWrite, reason);
		}
		
		// 监听WebSocket的连接状态
		public void ConnectSucceeded(object obj, OpenEventArgs args)
		{
			// Leftover bytes and queued frames from before this open are dropped under
			// lifecycleGate, so a concurrent dispose cannot interleave; Connect is dispatched
			// after the locks are released.
			lock (this.lifecycleGate)
			{
				if (this.IsDisposed)
				{
					return;
				}

				lock (this.receiveGate)
				{
					this.recvBuffer.Clear();
				}

				lock (this.sendGate)
				{
					this.sendQueue.Clear();
					this.sendPumpRunning = false;
				}
			}

			this.DispatchNetEvent(NetEventDef.Connect, 1);
		}

		private void BindWebSocketEvents()
		{
			if (this.webSocket == null)
			{
				return;
			}

			// Unbinding first keeps handlers from being attached twice if this runs again.
			this.UnbindWebSocketEvents();
			this.webSocket.OnOpen += this.ConnectSucceeded;
			this.webSocket.OnMessage += this.StartRecv;
			this.webSocket.OnClose += this.SocketOnClose;
			this.webSocket.OnError += this.SocketOnError;
		}

		private void UnbindWebSocketEvents()
		{
			if (this.webSocket == null)
			{
				return;
			}

			this.webSocket.OnOpen -= this.ConnectSucceeded;
			this.webSocket.OnMessage -= this.StartRecv;
			this.webSocket.OnClose -= this.SocketOnClose;
			this.webSocket.OnError -= this.SocketOnError;
		}

		private void ConnectAsync()
		{
			lock (this.lifecycleGate)
			{
				if (this.IsDisposed)
				{
					return;
				}

				this.BindWebSocketEvents();
				this.connectInvocationInProgress = true;
			}

			try
			{
				this.webSocket?.ConnectAsync();
			}
			finally
			{
				bool closeNow;
				lock (this.lifecycleGate)
				{
					this.connectInvocationInProgress = false;
					// Closes now if DisposeCore deferred its close, or if disposal happened while
					// the call ran.
					closeNow = this.closeAfterConnectInvocation || this.IsDisposed;
					this.closeAfterConnectInvocation = false;
				}

				if (closeNow)
				{
					this.TryCloseClientSocket();
				}
			}
		}

		private void TryCloseClientSocket()
		{
			try
			{
				this.webSocket?.CloseAsync();
			}
			catch (Exception e)
			{
				NetworkLog.Error($"Failed to close WebSocket client {this.IpPort}: {e.Message}");
			}
		}

		protected override void DisposeCore()
		{
			lock (this.sendGate)
			{
				this.sendPumpRunning = false;
				this.sendQueue.Clear();
			}

			try
			{
				bool deferClose;
				lock (this.lifecycleGate)
				{
					this.UnbindWebSocketEvents();
					// While the connect call is still running, closing is left to ConnectAsync's
					// finally block.
					deferClose = this.connectInvocationInProgress;
					if (deferClose)
					{
						this.closeAfterConnectInvocation = true;
					}
				}

				if (!deferClose)
				{
					this.TryCloseClientSocket();
				}
			}
			catch (Exception e)
			{
				NetworkLog.Error($"Failed to close WebSocket channel {this.IpPort}: {e.Message}");
			}
			finally
			{
				// In finally, so base disposal runs even if closing threw.
				base.DisposeCore();
			}
		}

		public override void Send(List<byte[]> buffers)
		{
			byte[] frame = AChannel.BuildFrame(buffers);

			lock (this.sendGate)
			{
				if (this.IsDisposed)
				{
					throw new ObjectDisposedException(nameof(WebChannel));
				}

				this.sendQueue.Enqueue(frame);
			}

			this.EnsureSendPump();
		}

		private void EnsureSendPump()
		{
			bool shouldStart = false;
			lock (this.sendGate)
			{
				// Only the caller that flips sendPumpRunning from false to true drains the queue;
				// others just leave their frame for it.
				if (!this.IsDisposed && this.sendQueue.Count > 0 && !this.sendPumpRunning)
				{
					this.sendPumpRunning = true;
					shouldStart = true;
				}
			}

			if (!shouldStart)
			{
				return;
			}

			this.RunClientSendPump();
		}

		private bool TryDequeueFrame(out byte[] frame)
		{
			lock (this.sendGate)
			{
				if (this.IsDisposed || this.sendQueue.Count == 0)
				{
					// Clearing the flag under the same lock that found the queue empty means a
					// concurrent Send either enqueues before this check or sees the pump stopped
					// and starts it.
					this.sendPumpRunning = false;
					frame = null;
					return false;
				}

				frame = this.sendQueue.Dequeue();
				return true;
			}
		}

		private void RunClientSendPump()
		{
			try
			{
				while (this.TryDequeueFrame(out byte[] frame))
				{
					// If the socket isn't open, this dequeued frame is dropped, the pump stops and
					// a ReadWrite event is raised; remaining frames wait for the next Send to
					// restart the pump.
					if (this.webSocket == null || this.webSocket.ReadyState != WebSocketState.Open)
					{
						lock (this.sendGate)
						{
							this.sendPumpRunning = false;
						}

						this.DispatchNetEvent(NetEventDef.ReadWrite, "The WebSocket is not open.");
						return;
					}

					this.webSocket.SendAsync(frame);
				}
			}
			catch (Exception e)
			{
				lock (this.sendGate)
				{
					this.sendPumpRunning = false;
				}

				if (!this.IsDisposed)
				{
					NetworkLog.Error(e.ToString());
					this.DispatchNetEvent(NetEventDef.ReadWrite, e.Message);
				}
			}
		}
		
		private void StartRecv(object obj, MessageEventArgs args)
		{
			if (this.IsDisposed)
			{
				return;
			}

			try
			{
				byte[] messageByte = args.RawData;
				if (this.webSocket.ReadyState != WebSocketState.Open || messageByte.Length == 0)
				{
					//服务器断开
					return;
				}

				// Appending and parsing share one lock so messages cannot interleave their bytes;
				// one message may complete zero or several packets, and the loop handles every
				// complete one.
				lock (this.receiveGate)
				{
					if (this.IsDisposed)
					{
						return;
					}

					this.recvBuffer.Append(messageByte);
					while (!this.IsDisposed && this.parser.Parse())
					{
						Packet message = this.parser.GetPacket();
						this.ParsePacket(message);
					}
				}
			}
            catch (Exception e)
            {
                if (!this.IsDisposed)
                {
                    this.DispatchNetEvent(NetEventDef.ReadWrite, e.Message);
                }
            }
		}
	}
}
