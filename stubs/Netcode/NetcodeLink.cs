// Stand-in for Unity Transport's connections: one TCP socket per peer, length-prefixed frames, heartbeats, background threads.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode
{
    // Frame: int32 length, then a kind byte and the body. Kinds: 0 closed (local only), 1 hello, 2 welcome, 3 refused, 4 message, 5 heartbeat.
    sealed class NetcodeLink
    {
        const int MaxFrame = 1 << 20;
        static readonly byte[] Heartbeat = { 1, 0, 0, 0, 5 };
        public readonly ulong Id;
        public bool Approved, Answered;
        readonly Socket socket;
        readonly int timeout;
        readonly Action<NetcodeLink, byte, byte[]> post;
        readonly BlockingCollection<byte[]> outbox = new();
        int closed;

        public NetcodeLink(ulong id, Socket socket, int timeout, Action<NetcodeLink, byte, byte[]> post) { Id = id; this.socket = socket; this.timeout = timeout; this.post = post; }

        public void Start()
        {
            socket.NoDelay = true; socket.ReceiveTimeout = timeout;
            Spawn(Read); Spawn(Write);
        }

        public void Connect(string host, int port, byte[] hello) => Spawn(() =>
        {
            try { if (!socket.ConnectAsync(host, port).Wait(timeout)) throw new TimeoutException(); }
            catch (Exception) { Close(); return; }
            Send(1, hello); Start();
        });

        static void Spawn(ThreadStart run) => new Thread(run) { IsBackground = true }.Start();

        public void Send(byte kind, byte[] body)
        {
            var frame = new byte[5 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length + 1); frame[4] = kind; body.CopyTo(frame, 5);
            Queue(frame);
        }

        // Sends what is queued, then closes the sending side; the reader ends when the peer hangs up.
        public void Finish() => Queue(null);

        void Queue(byte[] frame)
        {
            if (outbox.Count > 4096) { Close(); return; }
            try { outbox.Add(frame); } catch (InvalidOperationException) { }
        }

        void Write()
        {
            try
            {
                while (true)
                {
                    if (!outbox.TryTake(out var frame, 500)) { if (outbox.IsCompleted) return; frame = Heartbeat; }
                    else if (frame == null) { socket.Shutdown(SocketShutdown.Send); return; }
                    socket.Send(frame);
                }
            }
            catch (Exception) { Close(); }
        }

        void Read()
        {
            var head = new byte[4];
            try
            {
                while (true)
                {
                    Fill(head);
                    int n = BinaryPrimitives.ReadInt32LittleEndian(head);
                    if (n < 1 || n > MaxFrame) break;
                    var frame = new byte[n]; Fill(frame);
                    if (frame[0] != 5) post(this, frame[0], frame.AsSpan(1).ToArray());
                }
            }
            catch (Exception) { }
            Close();
        }

        void Fill(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length;)
            {
                int n = socket.Receive(buffer, i, buffer.Length - i, SocketFlags.None);
                if (n == 0) throw new EndOfStreamException();
                i += n;
            }
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref closed, 1) == 1) return;
            outbox.CompleteAdding();
            socket.Close();
            post(this, 0, null);
        }
    }
}
