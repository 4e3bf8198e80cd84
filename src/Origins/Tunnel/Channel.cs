using System;
using System.Collections.Generic;

namespace Origins.Tunnel
{
    // A reliable stream carried over UDP datagrams.
    //
    // The sending path keeps up to 1024 frames and the full 512KB window in
    // flight, recovers loss from the bounded acknowledgement block before any timer
    // fires, and recovers the rest by timer (400ms at first, backing off up to
    // eightfold). A timer retransmission backs the timer off; progress in the
    // acknowledgements or a datagram after a silence of 300ms clears it.
    // Every frame is copied once 20ms after its send to keep lone-packet losses off
    // the timer path; pending copies also ride on datagrams going out anyway once
    // they are 8ms old. Received frames are acknowledged in the next datagram sent.
    // Retransmissions reuse the original sequence number, so whichever copy arrives
    // first serves. Duplicates are detected and dropped. Loss and retransmission
    // totals are accounted independently.
    public sealed class Channel
    {
        public const int RedundancyMs = 20;
        public const int PiggybackMs = 8;
        public const int InitialRtoMs = 400;
        public const int MinRtoMs = 80;
        public const int MaxRtoMs = 1000;
        public const int MaxBackoff = 8;
        public const int KeepaliveMs = 1000;
        public const int DeadMs = 10000;
        public const int SilenceMs = 300;
        public const int WindowBytes = 512 * 1024;
        public const int MaxFlight = 1024;
        /// <summary>
        /// Frames this many or more beyond the next expected one are dropped unacknowledged.
        /// </summary>
        public const int Reorder = 1024;
        /// <summary>
        /// Bridge compares this against QueuedBytes, which is queued plus in-flight bytes, to pause
        /// socket reads.
        /// </summary>
        public const int QueueLimit = 1024 * 1024;

        // Events. Stream numbers are the tunnel's own; callers map to sockets.
        public Action<ushort, ushort> Opened;
        public Action<ushort, byte[]> Received;
        public Action<ushort, bool> Closed; // bool: reset rather than finish

        public long FramesSent;
        public long Resends;
        public long Copies;
        public long FramesReceived;
        public long Duplicates;
        public long SavedByResend;
        public long DatagramsSent;
        public long DatagramsReceived;
        public long BytesSent;
        public long BytesReceived;

        readonly object m_sync;
        readonly byte[] m_header; // the peer's connection number already in place
        readonly Action<byte[], int> m_transmit;

        /// <summary>
        /// One buffer serves every datagram. m_transmit receives it directly, and the next datagram
        /// overwrites it.
        /// </summary>
        readonly byte[] m_out = new byte[Wire.MaxDatagram];
        int m_outLength;
        /// <summary>
        /// This is true once the datagram being built carries a frame and not just the header.
        /// </summary>
        bool m_outFrames;
        static readonly byte[] s_empty = new byte[0];

        sealed class Frame
        {
            public uint Seq;
            public byte Kind;
            public ushort Stream;
            public byte[] Bytes;
            public long LastSent;
            public int Sends;
            public bool Lost;
            public bool CopyDue;
        }

        uint m_nextSeq = 1;
        /// <summary>
        /// m_sentHigh is one past the highest sequence moved into flight. m_low is the lowest
        /// sequence not yet cumulatively acknowledged.
        /// </summary>
        uint m_sentHigh = 1;
        uint m_low = 1;
        readonly Queue<Frame> m_queue = new Queue<Frame>();
        readonly Dictionary<uint, Frame> m_flight = new Dictionary<uint, Frame>();
        int m_queueBytes;
        int m_flightBytes;
        int m_backoff = 1;

        uint m_recvNext = 1;
        readonly Dictionary<uint, Frame> m_early = new Dictionary<uint, Frame>();
        bool m_ackDue;

        /// <summary>
        /// This holds the latest send time of any acknowledged transmission, the reference for
        /// detecting loss by reordering.
        /// </summary>
        long m_rackSent;
        /// <summary>
        /// These hold the peer's newest send stamp and when it arrived. The stamp is echoed back
        /// with the time held, so the peer can leave that time out of its round trip.
        /// </summary>
        uint m_peerTs;
        long m_peerTsAt;
        /// <summary>
        /// A value of -1 means there is no round-trip sample yet.
        /// </summary>
        double m_srtt = -1, m_rttvar;
        int m_rto = InitialRtoMs;
        long m_lastSend;
        long m_lastRecv;
        bool m_closed;

        public Channel(object sync, byte[] header, Action<byte[], int> transmit, long now)
        {
            m_sync = sync;
            m_header = header;
            m_transmit = transmit;
            m_lastSend = m_lastRecv = now;
        }

        public int RttMs { get { lock (m_sync) return m_srtt < 0 ? -1 : (int)Math.Round(m_srtt); } }
        public int QueuedBytes { get { lock (m_sync) return m_queueBytes + m_flightBytes; } }
        public bool IsClosed { get { lock (m_sync) return m_closed; } }

        public void Open(ushort stream, ushort port, long now)
        {
            var bytes = new byte[2];
            Wire.PutU16(bytes, 0, port);
            Enqueue(Wire.KindOpen, stream, bytes, now);
        }

        public void Send(ushort stream, byte[] data, int offset, int count, long now)
        {
            lock (m_sync)
            {
                if (m_closed) return;
                while (count > 0)
                {
                    // Each piece is a copy, so the caller may reuse its buffer.
                    var part = Math.Min(count, Wire.MaxData);
                    var bytes = new byte[part];
                    Buffer.BlockCopy(data, offset, bytes, 0, part);
                    Add(Wire.KindData, stream, bytes);
                    offset += part;
                    count -= part;
                }
                Pump(now);
            }
        }

        public void Finish(ushort stream, long now) { Enqueue(Wire.KindFin, stream, s_empty, now); }
        public void Reset(ushort stream, long now) { Enqueue(Wire.KindReset, stream, s_empty, now); }

        public void Tick(long now)
        {
            lock (m_sync)
            {
                if (!m_closed) Pump(now);
            }
        }

        public bool IsDead(long now) { lock (m_sync) return m_closed || now - m_lastRecv >= DeadMs; }

        public void Shutdown()
        {
            lock (m_sync)
            {
                m_closed = true;
                m_queue.Clear();
                m_flight.Clear();
                m_early.Clear();
                m_queueBytes = m_flightBytes = 0;
            }
        }

        // ---- transmit -------------------------------------------------------------

        void Enqueue(byte kind, ushort stream, byte[] bytes, long now)
        {
            lock (m_sync)
            {
                if (m_closed) return;
                Add(kind, stream, bytes);
                Pump(now);
            }
        }

        void Add(byte kind, ushort stream, byte[] bytes)
        {
            m_queue.Enqueue(new Frame { Seq = m_nextSeq++, Kind = kind, Stream = stream, Bytes = bytes });
            m_queueBytes += bytes.Length;
        }

        void Pump(long now)
        {
            // Start frames that fit.
            while (m_queue.Count > 0 && m_flight.Count < MaxFlight && m_flightBytes < WindowBytes)
            {
                // The window is checked before each frame, so in-flight bytes can exceed
                // WindowBytes by up to one frame.
                var f = m_queue.Dequeue();
                m_queueBytes -= f.Bytes.Length;
                m_flight[f.Seq] = f;
                m_flightBytes += f.Bytes.Length;
                m_sentHigh = f.Seq + 1;
            }

            // Example: an RTO of 400 with backoff 4 gives 1600ms. The cap is 8000ms.
            var rto = Math.Min(m_rto * m_backoff, MaxRtoMs * MaxBackoff);
            var timedOut = false;
            for (var seq = m_low; seq < m_sentHigh; seq++)
            {
                Frame f;
                if (!m_flight.TryGetValue(seq, out f)) continue;
                // Each frame takes at most one branch, in this priority: first send, marked loss,
                // timeout, copy. A copy also updates LastSent, so it restarts the timer.
                if (f.Sends == 0) { Put(f, now, false); continue; }
                if (f.Lost) { Resends++; Put(f, now, true); continue; }
                if (now - f.LastSent >= rto)
                {
                    Resends++;
                    timedOut = true;
                    Put(f, now, true);
                    continue;
                }
                // CopyDue is set by each original or resend and cleared by the copy, so every
                // transmission gets at most one copy.
                if (f.CopyDue && now - f.LastSent >= RedundancyMs)
                {
                    Copies++;
                    Put(f, now, true, true);
                }
            }

            // Ride the pending copies on datagrams that are going out anyway.
            if (m_outFrames)
            {
                for (var seq = m_low; seq < m_sentHigh; seq++)
                {
                    Frame f;
                    if (!m_flight.TryGetValue(seq, out f)) continue;
                    if (!f.CopyDue || now - f.LastSent < PiggybackMs) continue;
                    // The loop stops at the first frame that does not fit, so piggybacking never
                    // starts a new datagram.
                    if (m_outLength + Wire.FrameOverhead + f.Bytes.Length > Wire.MaxDatagram) break;
                    Copies++;
                    Put(f, now, true, true);
                }
            }

            // The backoff doubles once per pump, however many frames timed out: 1, 2, 4, 8.
            if (timedOut) m_backoff = Math.Min(m_backoff * 2, MaxBackoff);

            // With no frames to send, an acknowledgement or keepalive goes out as a bare header.
            if (m_outLength == 0 && (m_ackDue || now - m_lastSend >= KeepaliveMs)) Begin();
            Flush(now);
        }

        void Put(Frame f, long now, bool resend, bool copy = false)
        {
            var jump = Wire.FrameOverhead + f.Bytes.Length;
            // A frame is never split across datagrams.
            if (m_outLength != 0 && m_outLength + jump > Wire.MaxDatagram) Flush(now);
            if (m_outLength == 0) Begin();
            var at = m_outLength;
            // A frame entry holds the sequence at 0, the kind with the resend flag at 4, the
            // stream at 5, and the length at 7, followed by the bytes.
            Wire.PutU32(m_out, at, f.Seq);
            m_out[at + 4] = (byte)(f.Kind | (resend ? Wire.FlagResend : 0));
            Wire.PutU16(m_out, at + 5, f.Stream);
            Wire.PutU16(m_out, at + 7, f.Bytes.Length);
            Buffer.BlockCopy(f.Bytes, 0, m_out, at + Wire.FrameOverhead, f.Bytes.Length);
            m_outLength += jump;
            m_outFrames = true;
            if (!resend) FramesSent++;
            f.Sends++;
            f.LastSent = now;
            // Loss is marked only by later evidence, so a fresh transmission starts unmarked.
            f.Lost = false;
            // A copy never schedules another copy.
            f.CopyDue = !copy;
        }

        void Begin()
        {
            Buffer.BlockCopy(m_header, 0, m_out, 0, Wire.HeaderSize);
            m_outLength = Wire.DatagramHeader;
        }

        void Flush(long now)
        {
            if (m_outLength == 0) return;
            var at = Wire.HeaderSize;
            // The fields follow the peer's connection bytes in this order: own stamp, echoed peer
            // stamp, ms held since it arrived (capped at 65535, zero when nothing is echoed),
            // cumulative ack, selective bitmask.
            Wire.PutU32(m_out, at, Stamp(now));
            Wire.PutU32(m_out, at + 4, m_peerTs);
            Wire.PutU16(m_out, at + 8, m_peerTs == 0 ? 0 : (int)Math.Min(65535L, now - m_peerTsAt));
            Wire.PutU32(m_out, at + 10, m_recvNext);
            Wire.PutU32(m_out, at + 14, Sack());

            var length = m_outLength;
            m_outLength = 0;
            m_outFrames = false;
            m_ackDue = false;
            m_lastSend = now;
            DatagramsSent++;
            BytesSent += length;
            m_transmit(m_out, length);
        }

        // What has arrived beyond the cumulative point, as a bitmask from +1.
        uint Sack()
        {
            if (m_early.Count == 0) return 0;
            uint sack = 0;
            // Bit i stands for m_recvNext + 1 + i, since m_recvNext itself is missing by
            // definition. Example: next 10 with 12 and 14 held gives 0b1010.
            for (var i = 0; i < Wire.SackBits; i++)
                if (m_early.ContainsKey(m_recvNext + 1 + (uint)i)) sack |= 1u << i;
            return sack;
        }

        // ---- feedback -------------------------------------------------------------

        void OnAck(uint ack, uint sack)
        {
            if (ack > m_sentHigh) return; // acknowledges more than was ever sent
            var advanced = false;

            // m_low also steps past sequences that a selective ack already removed. Only frames
            // still in flight count as progress.
            while (m_low < ack)
            {
                Frame f;
                if (m_flight.TryGetValue(m_low, out f)) { Acked(f); advanced = true; }
                m_low++; // everything below the point has arrived
            }
            for (var bit = 0; bit < Wire.SackBits && sack != 0; bit++)
            {
                if ((sack & (1u << bit)) == 0) continue;
                var seq = ack + 1 + (uint)bit;
                // Bits beyond what was sent are ignored.
                if (seq >= m_sentHigh) break;
                Frame f;
                if (m_flight.TryGetValue(seq, out f)) { Acked(f); advanced = true; }
            }
            // Without new progress, neither the backoff nor the loss marks change.
            if (!advanced) return;

            // Progress clears the timer backoff. Anything sent well before the newest
            // acknowledged transmit has been passed and is taken as lost.
            m_backoff = 1;
            var window = ReorderMs();
            foreach (var f in m_flight.Values)
            {
                if (f.Sends == 0 || f.Lost) continue;
                // Example: with no RTT sample the window is 10ms, so a frame sent at 100 is lost
                // once one sent at 111 is acknowledged.
                if (f.LastSent + window < m_rackSent) f.Lost = true;
            }
        }

        // An acknowledgement also names the transmit stamp of the datagram that
        // forced it. Anything it reports missing and sent meaningfully earlier has been
        // passed; frames beyond its bitmask may have arrived and are left alone.
        void LostByEcho(uint tsecr, uint ack)
        {
            var window = ReorderMs();
            foreach (var f in m_flight.Values)
            {
                if (f.Sends == 0 || f.Lost || f.Seq - ack > Wire.SackBits) continue;
                // The int cast keeps the comparison right across the 32-bit stamp wrap.
                if ((int)(tsecr - Stamp(f.LastSent)) > window) f.Lost = true;
            }
        }

        // A datagram arrived after a silence: clear the timer backoff and resend at
        // once whatever has been out for at least a round trip.
        void Revive(long now)
        {
            m_backoff = 1;
            // Without an RTT sample, one round trip is taken as 400ms.
            var cutoff = now - (m_srtt < 0 ? InitialRtoMs : (long)m_srtt);
            foreach (var f in m_flight.Values)
                if (f.Sends > 0 && f.LastSent <= cutoff) f.Lost = true;
        }

        /// <summary>
        /// Example: an srtt of 80 gives 10, and an srtt of 20 is raised to the 4ms floor.
        /// </summary>
        long ReorderMs() { return m_srtt < 0 ? RedundancyMs / 2 : Math.Max(4, (long)(m_srtt / 8)); }

        void Acked(Frame f)
        {
            m_flight.Remove(f.Seq);
            m_flightBytes -= f.Bytes.Length;
            if (f.LastSent > m_rackSent) m_rackSent = f.LastSent;
        }

        void Sample(int ms)
        {
            if (ms < 0 || ms > 30000) return; // a clock on the far side that has moved on
            // The first sample sets the variance to half of itself.
            if (m_srtt < 0) { m_srtt = ms; m_rttvar = ms / 2.0; }
            else
            {
                // The variance uses the smoothed value from before this sample.
                m_rttvar = 0.75 * m_rttvar + 0.25 * Math.Abs(m_srtt - ms);
                m_srtt = 0.875 * m_srtt + 0.125 * ms;
            }
            // Example: a first sample of 100 gives srtt 100 and rttvar 50, so RTO = 100 + 200 =
            // 300, kept within 80 to 1000.
            m_rto = (int)Math.Max(MinRtoMs, Math.Min(MaxRtoMs, m_srtt + Math.Max(4 * m_rttvar, 10)));
        }

        static uint Stamp(long now)
        {
            var stamp = (uint)now; // wraps in ~49 days; zero is reserved for "none"
            return stamp == 0 ? 1u : stamp;
        }

        // ---- receive --------------------------------------------------------------

        public bool OnDatagram(byte[] b, int length, long now)
        {
            lock (m_sync)
            {
                if (m_closed || length < Wire.DatagramHeader) return false;
                {
                    // Validate every entry before committing: a half-applied
                    // datagram would advance the acknowledgement over frames that
                    // were never read.
                    var scan = Wire.DatagramHeader;
                    while (scan < length)
                    {
                        if (length - scan < Wire.FrameOverhead) return false;
                        var size = Wire.U16(b, scan + 7);
                        if (size > length - scan - Wire.FrameOverhead) return false;
                        scan += Wire.FrameOverhead + size;
                    }
                }
                var at = Wire.HeaderSize;
                var sendStamp = Wire.U32(b, at);
                var echoStamp = Wire.U32(b, at + 4);
                var hold = Wire.U16(b, at + 8);
                var ack = Wire.U32(b, at + 10);
                var sack = Wire.U32(b, at + 14);

                // This is measured before m_lastRecv moves.
                var heard = now - m_lastRecv >= SilenceMs;
                m_lastRecv = now;
                DatagramsReceived++;
                BytesReceived += length;
                // An older stamp arriving late does not replace the newest one.
                if (sendStamp != 0 && (m_peerTs == 0 || (int)(sendStamp - m_peerTs) >= 0)) { m_peerTs = sendStamp; m_peerTsAt = now; }
                // Example: echo 1000, now 1150 and a hold of 30 give 120ms. The unchecked
                // difference survives the stamp wrap.
                if (echoStamp != 0) Sample((int)(unchecked(Stamp(now) - echoStamp)) - hold);
                // Acknowledgements go first, so the frames they remove are not then marked lost or
                // resent.
                OnAck(ack, sack);
                if (echoStamp != 0) LostByEcho(echoStamp, ack);
                if (heard) Revive(now);

                at = Wire.DatagramHeader;
                while (at < length)
                {
                    var seq = Wire.U32(b, at);
                    var kind = b[at + 4];
                    var stream = Wire.U16(b, at + 5);
                    var size = Wire.U16(b, at + 7);
                    var bytes = size == 0 ? s_empty : new byte[size];
                    Buffer.BlockCopy(b, at + Wire.FrameOverhead, bytes, 0, size);
                    at += Wire.FrameOverhead + size;
                    Arrive(seq, kind, stream, bytes);
                    // A handler may have shut the channel down, in which case the rest of the
                    // datagram is dropped.
                    if (m_closed) return true;
                }

                // This sends the acknowledgement and any frames just marked lost.
                Pump(now);
                return true;
            }
        }

        void Arrive(uint seq, byte kind, ushort stream, byte[] bytes)
        {
            FramesReceived++;
            // Duplicates are acknowledged too, so the peer stops resending them.
            m_ackDue = true;

            if (seq < m_recvNext || m_early.ContainsKey(seq)) { Duplicates++; return; }
            // Such a frame is not stored and not in the bitmask, so the peer must send it again.
            if (seq - m_recvNext >= Reorder) return;             // a peer that wants the memory
            // This counts frames whose first arriving copy was a resend or an early copy.
            if ((kind & Wire.FlagResend) != 0) SavedByResend++;

            // The flag is stripped, so Deliver matches on the kind alone.
            var f = new Frame { Seq = seq, Kind = (byte)(kind & ~Wire.FlagResend), Stream = stream, Bytes = bytes };
            if (seq != m_recvNext) { m_early[seq] = f; return; }

            Deliver(f);
            m_recvNext++;
            // Held frames that are now in order are delivered, unless a handler has closed the
            // channel.
            while (!m_closed && m_early.TryGetValue(m_recvNext, out f))
            {
                m_early.Remove(m_recvNext);
                Deliver(f);
                m_recvNext++;
            }
        }

        void Deliver(Frame f)
        {
            switch (f.Kind)
            {
                case Wire.KindOpen:
                    // A shorter payload yields port 0. Unknown kinds are consumed without an
                    // event.
                    if (Opened != null) Opened(f.Stream, f.Bytes.Length >= 2 ? Wire.U16(f.Bytes, 0) : (ushort)0);
                    break;
                case Wire.KindData:
                    if (Received != null) Received(f.Stream, f.Bytes);
                    break;
                case Wire.KindFin:
                    if (Closed != null) Closed(f.Stream, false);
                    break;
                case Wire.KindReset:
                    if (Closed != null) Closed(f.Stream, true);
                    break;
            }
        }

        // ---- report ---------------------------------------------------------------

        public string Stats()
        {
            lock (m_sync)
            {
                return "rtt " + (m_srtt < 0 ? -1 : (int)Math.Round(m_srtt)) + " rto " + m_rto + " | "
                    + "out frames " + FramesSent + " resent " + Resends + " copies " + Copies + " "
                    + "datagrams " + DatagramsSent + " bytes " + BytesSent + " | "
                    + "in frames " + FramesReceived + " duplicates " + Duplicates + " "
                    + "first-copy-lost " + SavedByResend + " datagrams " + DatagramsReceived + " bytes " + BytesReceived;
            }
        }
    }
}
