// Small working replacement of the UnityWebSocket library: the members WebChannel and WebService
// call, handed on to System.Net.WebSockets.ClientWebSocket. A message is delivered whole, and the
// events are raised on the synchronization context of the thread that connected, when it has one
// (the player's main thread), as the library raises them on the engine's main thread.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityWebSocket
{
    public enum WebSocketState : ushort
    {
        Connecting = 0,
        Open = 1,
        Closing = 2,
        Closed = 3
    }

    public enum CloseStatusCode : ushort
    {
        Unknown = 65534,
        Normal = 1000,
        Away = 1001,
        ProtocolError = 1002,
        UnsupportedData = 1003,
        Undefined = 1004,
        NoStatus = 1005,
        Abnormal = 1006,
        InvalidData = 1007,
        PolicyViolation = 1008,
        TooBig = 1009,
        MandatoryExtension = 1010,
        ServerError = 1011,
        TlsHandshakeFailure = 1015
    }

    public class OpenEventArgs : EventArgs
    {
    }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(byte[] rawData, bool isBinary)
        {
            RawData = rawData;
            IsBinary = isBinary;
        }

        public byte[] RawData { get; }
        public bool IsBinary { get; }
        public bool IsText => !IsBinary;
        public string Data => System.Text.Encoding.UTF8.GetString(RawData);
    }

    public class CloseEventArgs : EventArgs
    {
        public CloseEventArgs(CloseStatusCode statusCode, string reason)
        {
            StatusCode = statusCode;
            Reason = reason;
        }

        public CloseStatusCode StatusCode { get; }
        public string Reason { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string message, Exception exception = null)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }
        public Exception Exception { get; }
    }

    public sealed class WebSocket
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly object sendGate = new object();
        private Task sendChain = Task.CompletedTask;
        private SynchronizationContext context;
        private int closeRaised;

        public WebSocket(string address)
        {
            Address = address;
        }

        public string Address { get; }
        public WebSocketState ReadyState { get; private set; } = WebSocketState.Closed;

        public event EventHandler<OpenEventArgs> OnOpen;
        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler<CloseEventArgs> OnClose;
        public event EventHandler<ErrorEventArgs> OnError;

        public void ConnectAsync()
        {
            if (ReadyState != WebSocketState.Closed || socket.State != System.Net.WebSockets.WebSocketState.None)
            {
                throw new InvalidOperationException("WebSocket is already connecting or connected.");
            }

            context = SynchronizationContext.Current;
            ReadyState = WebSocketState.Connecting;
            _ = RunAsync();
        }

        public void SendAsync(byte[] data)
        {
            if (ReadyState != WebSocketState.Open) throw new InvalidOperationException("WebSocket is not open.");
            lock (sendGate)
            {
                // Sends go out one at a time, in call order.
                sendChain = sendChain.ContinueWith(
                    _ => socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, cancel.Token),
                    TaskScheduler.Default).Unwrap();
                sendChain.ContinueWith(t => Fail(t.Exception?.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        public void CloseAsync()
        {
            if (ReadyState == WebSocketState.Open)
            {
                ReadyState = WebSocketState.Closing;
                _ = socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None)
                    .ContinueWith(t => Fail(t.Exception?.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
            }
            else if (ReadyState == WebSocketState.Connecting)
            {
                ReadyState = WebSocketState.Closing;
                cancel.Cancel();
            }
        }

        private async Task RunAsync()
        {
            try
            {
                await socket.ConnectAsync(new Uri(Address), cancel.Token).ConfigureAwait(false);
                Raise(() =>
                {
                    if (ReadyState != WebSocketState.Connecting) return;
                    ReadyState = WebSocketState.Open;
                    OnOpen?.Invoke(this, new OpenEventArgs());
                });

                var buffer = new byte[8192];
                using var message = new MemoryStream();
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (socket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
                        }

                        RaiseClose((CloseStatusCode)(ushort)(result.CloseStatus ?? WebSocketCloseStatus.Empty), result.CloseStatusDescription);
                        return;
                    }

                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    byte[] data = message.ToArray();
                    bool binary = result.MessageType == WebSocketMessageType.Binary;
                    message.SetLength(0);
                    Raise(() => OnMessage?.Invoke(this, new MessageEventArgs(data, binary)));
                }
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        private void Fail(Exception e)
        {
            if (e == null) return;
            if (e is OperationCanceledException && ReadyState == WebSocketState.Closing)
            {
                RaiseClose(CloseStatusCode.Normal, string.Empty);
                return;
            }

            string text = e.InnerException != null ? e.Message + " " + e.InnerException.Message : e.Message;
            Raise(() => OnError?.Invoke(this, new ErrorEventArgs(text, e)));
            RaiseClose(CloseStatusCode.Abnormal, text);
        }

        private void RaiseClose(CloseStatusCode code, string reason)
        {
            if (Interlocked.Exchange(ref closeRaised, 1) != 0) return;
            Raise(() =>
            {
                ReadyState = WebSocketState.Closed;
                OnClose?.Invoke(this, new CloseEventArgs(code, reason));
            });
            cancel.Cancel();
        }

        private void Raise(Action action)
        {
            // With no context captured in ConnectAsync, the handler runs inline on whatever
            // thread-pool thread finished the await, not on the main thread where the library
            // raises its events.
            if (context != null) context.Post(_ => action(), null);
            else action();
        }
    }
}
