// Stand-in for Fleck (WebSocket server): a TcpListener answering the HTTP upgrade, frames handled by System.Net.WebSockets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    public enum LogLevel { Debug, Info, Warn, Error }

    public static class FleckLog
    {
        /// <summary>
        /// Nothing in this stub reads Level or logs anything, unlike Fleck, whose FleckLog writes
        /// the messages at or above this level.
        /// </summary>
        public static LogLevel Level = LogLevel.Info;
    }

    public interface IWebSocketConnectionInfo
    {
        string Path { get; }
        IDictionary<string, string> Headers { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<byte[]> OnBinary { get; set; }
        Action<Exception> OnError { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        Task Send(string message);
        Task Send(byte[] message);
        void Close();
    }

    public sealed class ListenerOptions
    {
        public bool NoDelay { get; set; }
    }

    public sealed class WebSocketServer : IDisposable
    {
        readonly TcpListener listener;
        volatile bool disposed;
        public ListenerOptions ListenerSocket { get; } = new ListenerOptions();

        /// <summary>
        /// supportDualStack is ignored in this stub, unlike Fleck, which uses it to make its
        /// listening socket accept IPv4 as well as IPv6.
        /// </summary>
        public WebSocketServer(string location, bool supportDualStack = true)
        {
            var uri = new Uri(location);
            listener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (!disposed)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                    catch { if (disposed) return; continue; }
                    client.NoDelay = ListenerSocket.NoDelay;
                    _ = new Connection(client).Run(config);
                }
            });
        }

        public void Dispose() { disposed = true; listener.Stop(); }

        sealed class Info : IWebSocketConnectionInfo
        {
            public string Path { get; set; }
            public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        sealed class Connection : IWebSocketConnection
        {
            readonly TcpClient client;
            readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
            readonly TaskCompletionSource ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            readonly Info info = new Info();
            WebSocket socket;
            int closing, closed;
            bool opened;

            public Action OnOpen { get; set; } = () => { };
            public Action OnClose { get; set; } = () => { };
            public Action<string> OnMessage { get; set; } = _ => { };
            public Action<byte[]> OnBinary { get; set; } = _ => { };
            public Action<Exception> OnError { get; set; } = _ => { };
            public IWebSocketConnectionInfo ConnectionInfo => info;

            public Connection(TcpClient client) { this.client = client; }

            public async Task Run(Action<IWebSocketConnection> config)
            {
                try
                {
                    var stream = client.GetStream();
                    string key = await ReadRequest(stream).ConfigureAwait(false);
                    if (key == null)
                    {
                        var refusal = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
                        await stream.WriteAsync(refusal).ConfigureAwait(false);
                        return;
                    }
                    config(this);
                    string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n")).ConfigureAwait(false);
                    socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(20) });
                    if (Volatile.Read(ref closing) == 1) return;
                    opened = true;
                    OnOpen();
                    await Receive().ConfigureAwait(false);
                }
                catch (Exception e) { if (opened && Volatile.Read(ref closing) == 0) OnError(e); }
                finally
                {
                    ended.TrySetResult();
                    socket?.Abort(); client.Dispose();
                    if (opened && Interlocked.Exchange(ref closed, 1) == 0) OnClose();
                }
            }

            async Task<string> ReadRequest(NetworkStream stream)
            {
                var head = new MemoryStream(); var one = new byte[1];
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                while (head.Length < 16384)
                {
                    if (await stream.ReadAsync(one, limit.Token).ConfigureAwait(false) == 0) return null;
                    head.WriteByte(one[0]);
                    if (head.Length >= 4 && EndsWithBlankLine(head)) break;
                }
                var lines = Encoding.UTF8.GetString(head.ToArray()).Split("\r\n");
                var request = lines[0].Split(' ');
                if (request.Length != 3 || request[0] != "GET") return null;
                info.Path = request[1];
                for (int i = 1; i < lines.Length; i++)
                {
                    int colon = lines[i].IndexOf(':');
                    if (colon > 0) info.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
                return info.Headers.TryGetValue("Sec-WebSocket-Key", out var key) && key.Length > 0 ? key : null;
            }

            static bool EndsWithBlankLine(MemoryStream head)
            {
                var bytes = head.GetBuffer(); long n = head.Length;
                return bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n';
            }

            async Task Receive()
            {
                var buffer = new byte[8192]; var message = new MemoryStream();
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (Interlocked.Exchange(ref closing, 1) == 0) await Write(s => s.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None)).ConfigureAwait(false);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var bytes = message.ToArray(); message.SetLength(0);
                    if (result.MessageType == WebSocketMessageType.Text) OnMessage(Encoding.UTF8.GetString(bytes));
                    else OnBinary(bytes);
                }
            }

            async Task Write(Func<WebSocket, Task> send)
            {
                await sending.WaitAsync().ConfigureAwait(false);
                try { await send(socket).ConfigureAwait(false); }
                finally { sending.Release(); }
            }

            /// <summary>
            /// Sending before the handshake, or once closing has begun, drops the data and returns
            /// a completed task, unlike Fleck, which throws InvalidOperationException before the
            /// handshake and returns a task faulted with ConnectionNotAvailableException after
            /// close.
            /// </summary>
            Task Send(byte[] bytes, WebSocketMessageType type)
            {
                if (socket == null || Volatile.Read(ref closing) == 1) return Task.CompletedTask;
                return Write(s => s.SendAsync(new ArraySegment<byte>(bytes), type, true, CancellationToken.None));
            }

            public Task Send(string message) => Send(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text);
            public Task Send(byte[] message) => Send(message, WebSocketMessageType.Binary);

            public void Close()
            {
                if (Interlocked.Exchange(ref closing, 1) == 1) return;
                Task.Run(async () =>
                {
                    var waited = Task.Delay(2000);
                    if (socket != null)
                    {
                        var goodbye = Write(s => s.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None));
                        await Task.WhenAny(goodbye, waited).ConfigureAwait(false);
                        await Task.WhenAny(ended.Task, waited).ConfigureAwait(false);
                    }
                    socket?.Abort(); client.Dispose();
                });
            }
        }
    }
}
