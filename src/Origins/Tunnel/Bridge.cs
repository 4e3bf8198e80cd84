using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Origins.Tunnel
{
    // Connects one channel stream to one local socket: stream data in, socket data
    // out. Reading from the socket pauses while the network cannot keep up.
    public sealed class Bridge
    {
        /// <summary>
        /// One read buffer serves every read. This is possible because Channel.Send copies the
        /// bytes into frames before the next read refills it.
        /// </summary>
        public const int ReadSize = 16 * 1024;
        /// <summary>
        /// This limit counts bytes delivered but not yet written to the socket. Passing it resets
        /// the stream instead of buffering without bound.
        /// </summary>
        public const int WriteLimit = 4 * 1024 * 1024;

        public readonly ushort Id;
        public Action<Bridge> Ended;
        public long BytesFromSocket; // socket -> tunnel
        public long BytesToSocket; // tunnel -> socket

        public static Action<string> Trace;

        private readonly Channel m_channel;
        private readonly object m_sync;
        private readonly Queue<byte[]> m_writes = new Queue<byte[]>();
        private int m_queued;
        private bool m_writing;
        private bool m_finishing;
        private bool m_readDone;
        private bool m_ended;
        private Socket m_socket;
        private NetworkStream m_stream;

        public Bridge(Channel channel, object sync, ushort id)
        {
            m_channel = channel;
            m_sync = sync;
            Id = id;
        }

        public bool IsEnded { get { lock (m_sync) return m_ended; } }

        public void Attach(Socket socket)
        {
            // A failure here is ignored, and the bridge works without the option.
            try { socket.NoDelay = true; }
            catch (Exception) { }

            lock (m_sync)
            {
                // The stream can end before its socket arrives. A late socket is then closed
                // abortively.
                if (m_ended)
                {
                    CloseQuietly(socket, true);
                    return;
                }
                m_socket = socket;
                // The stream does not own the socket, so closing it stays with CloseQuietly.
                m_stream = new NetworkStream(socket, false);
                // Data or a finish delivered before Attach waited in the queue. With an empty
                // queue and a finish, the writer shuts the sending side at once.
                if (m_writes.Count > 0 || m_finishing) StartWriting();
            }
            ReadLoopAsync();
        }

        // Called by the channel as stream bytes come in, in order. Never blocks.
        public void Deliver(byte[] data)
        {
            // This method takes no lock. The caller is expected to hold m_sync, which also guards
            // the queue in the write loop.
            if (m_ended || m_finishing) return; // the client stopped listening
            if (m_queued + data.Length > WriteLimit)
            {
                // Close also sends a reset frame to the far side. The lock it takes is reentrant.
                Close(true); // the application stopped reading
                return;
            }
            m_writes.Enqueue(data);
            m_queued += data.Length;
            Trace?.Invoke(Stopwatch.GetTimestamp() + " deliver " + Id + " " + data.Length);
            StartWriting();
        }

        // The far side finished talking. Drain the writes, then shut the socket's sending side.
        public void PeerClosed(bool reset)
        {
            if (m_ended) return;
            if (reset)
            {
                // A reset from the far side is not echoed back. The socket is closed abortively.
                End(true);
                return;
            }
            // Later deliveries are dropped. Once the queue drains, the write loop shuts the sending
            // side, or calls End(false) when the application has closed its side too.
            m_finishing = true;
            StartWriting();
        }

        public void Close(bool reset)
        {
            lock (m_sync)
            {
                if (m_ended) return;
                // Only a reset is reported to the peer here. A non-reset close just shuts the
                // local socket.
                if (reset) m_channel.Reset(Id, Clock.NowMs);
                End(reset);
            }
        }

        async Task ReadLoopAsync()
        {
            var buffer = new byte[ReadSize];
            // Any failure, including a read cut short by End closing the socket, resets the
            // stream. Close does nothing once the stream has ended.
            try
            {
                do
                {
                    var count = await m_stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    // A zero read means the application closed its side, so a finish is sent. The
                    // socket stays open for the far side's reply and closes gracefully once the far
                    // side has finished and its data is written.
                    if (count == 0)
                    {
                        lock (m_sync)
                        {
                            if (m_ended) return;
                            m_channel.Finish(Id, Clock.NowMs);
                            m_readDone = true;
                            if (m_finishing && !m_writing) End(false);
                        }
                        return;
                    }

                    BytesFromSocket += count;
                    Trace?.Invoke(Stopwatch.GetTimestamp() + " read " + Id + " " + count);
                    lock (m_sync)
                    {
                        if (m_ended) return;
                        m_channel.Send(Id, buffer, 0, count, Clock.NowMs);
                    }
                    // A fast socket must not outrun a slow network.
                    while (!IsEnded && m_channel.QueuedBytes > Channel.QueueLimit && !m_channel.IsClosed)
                        await Task.Delay(5).ConfigureAwait(false);
                }
                while (!IsEnded);
            }
            catch (Exception) { Close(true); }
        }

        void StartWriting()
        {
            // At most one write loop runs at a time. When there is no socket yet, Attach starts
            // the loop later.
            if (m_writing || m_stream == null) return;
            m_writing = true;
            WriteLoopAsync();
        }

        async Task WriteLoopAsync()
        {
            try
            {
                for (; ; )
                {
                    byte[] data;
                    lock (m_sync)
                    {
                        if (m_ended) return;
                        if (m_writes.Count == 0)
                        {
                            m_writing = false;
                            if (m_finishing && m_readDone) End(false);
                            else if (m_finishing)
                            {
                                try { m_socket.Shutdown(SocketShutdown.Send); }
                                catch (Exception) { }
                            }
                            return;
                        }
                        data = Take();
                    }
                    // The write happens outside the lock, so a slow socket does not hold up the
                    // channel.
                    await m_stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                    BytesToSocket += data.Length;
                    Trace?.Invoke(Stopwatch.GetTimestamp() + " wrote " + Id + " " + data.Length);
                }
            }
            catch (Exception) { Close(true); }
        }

        // Joins queued writes into one buffer of at most 64KB so the socket writes
        // in large chunks instead of one per network datagram.
        byte[] Take()
        {
            var first = m_writes.Dequeue();
            var size = first.Length;
            // A lone chunk, or one already at least 64KB, goes out as is without copying. A chunk
            // larger than 64KB is never split.
            if (m_writes.Count == 0 || size >= 64 * 1024)
            {
                m_queued -= size;
                return first;
            }
            foreach (var next in m_writes)
            {
                // Joining stops at the first chunk that does not fit, which keeps the order.
                // Example: queued 40KB, 20KB and 10KB join to 60KB and leave the 10KB.
                if (size + next.Length > 64 * 1024) break;
                size += next.Length;
            }
            var joined = new byte[size];
            Buffer.BlockCopy(first, 0, joined, 0, first.Length);
            var offset = first.Length;
            // Dequeuing stops at exactly the size computed above, so m_queued drops by what was
            // taken.
            while (m_writes.Count > 0 && offset + m_writes.Peek().Length <= size)
            {
                var next = m_writes.Dequeue();
                Buffer.BlockCopy(next, 0, joined, offset, next.Length);
                offset += next.Length;
            }
            m_queued -= size;
            return joined;
        }

        void End(bool abortive)
        {
            if (m_ended) return;
            // The flag is set first, so a reentrant call, for example from Ended, returns at once.
            m_ended = true;
            m_writes.Clear();
            m_queued = 0;
            // There is no socket yet if the stream ended before Attach; Attach closes it instead.
            if (m_socket != null) CloseQuietly(m_socket, abortive);
            Ended?.Invoke(this);
        }

        static void CloseQuietly(Socket socket, bool abortive)
        {
            // A graceful end shuts down sending first, so the application sees end of stream. An
            // abortive end closes with zero linger, so the application sees a reset.
            try
            {
                if (!abortive) socket.Shutdown(SocketShutdown.Send);
                else socket.LingerState = new LingerOption(true, 0);
            }
            catch (Exception) { }
            try { socket.Close(); }
            catch (Exception) { }
        }
    }
}
