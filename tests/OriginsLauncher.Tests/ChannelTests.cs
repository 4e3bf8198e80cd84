/*
 * Tests Channel by joining two instances through Link, which queues each side's outgoing datagrams
 * in a list and delivers them only when Run is called, reversing each batch and dropping every
 * third delivery so that loss and reordering are forced. Time is a plain counter that the test
 * moves forward and passes to Send, OnDatagram and Tick. The four tests check in-order delivery of
 * a large stream despite loss, that an ack marks only the frames its bitmask reports, that a frame
 * longer than its datagram is rejected, and that Finish and Reset each reach the peer's Closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Origins.Tunnel;
using Xunit;

namespace OriginsLauncher.Tests
{
    public class ChannelTests
    {
        /// <summary>Two channels joined by a link that holds datagrams until Run moves them.</summary>
        sealed class Link
        {
            public readonly Channel A, B;
            public readonly List<byte[]> ToA = new List<byte[]>(), ToB = new List<byte[]>();
            public long Now = 1000;

            public Link()
            {
                var sync = new object();
                // Take(n) keeps only the n bytes sent, so each queued datagram's Length is its
                // sent length, which Run later passes back to OnDatagram.
                A = new Channel(sync, new byte[4], (b, n) => ToB.Add(b.Take(n).ToArray()), Now);
                B = new Channel(sync, new byte[4], (b, n) => ToA.Add(b.Take(n).ToArray()), Now);
            }

            /// <summary>Delivers what is in flight, each side's batch reversed and every third datagram dropped.</summary>
            public void Run(int steps)
            {
                // The count runs across both sides and all steps, so loss follows global delivery
                // order: with two datagrams queued for A and two for B, A gets both (1, 2), B's
                // first reversed one is dropped (3) and its second arrives (4).
                int count = 0;
                for (int i = 0; i < steps; i++)
                {
                    foreach (var pair in new[] { Tuple.Create(ToA, A), Tuple.Create(ToB, B) })
                    {
                        // Snapshot and clear before delivering, so anything sent in reply during
                        // delivery stays queued for a later pass.
                        var batch = pair.Item1.ToArray();
                        pair.Item1.Clear();
                        foreach (var datagram in batch.Reverse())
                            if (++count % 3 != 0) pair.Item2.OnDatagram(datagram, datagram.Length, Now);
                    }
                    // Each step moves time by 10, so Run(300) takes the clock from 1000 to 4000.
                    Now += 10;
                    A.Tick(Now);
                    B.Tick(Now);
                }
            }
        }

        [Fact]
        public void DeliversEachFrameOnceAndInOrderOverALossyReorderingLink()
        {
            var link = new Link();
            var received = new List<byte>();
            link.B.Received = (stream, bytes) => received.AddRange(bytes);
            // The pattern (i*7) is cut to a byte, so a byte taken from the wrong offset shows up
            // as a mismatch. Chunks of 997 give 50 full sends and a last one of 150 bytes.
            var sent = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7)).ToArray();
            for (int at = 0; at < sent.Length; at += 997)
                link.A.Send(1, sent, at, Math.Min(997, sent.Length - at), link.Now);
            link.Run(300);
            Assert.Equal(sent, received.ToArray());
            // This confirms the lossy link really forced retransmission, so the pass does not come
            // from a clean run.
            Assert.True(link.A.Resends > 0);
        }

        [Fact]
        public void AnEchoMarksLostOnlyFramesThatTheBitmaskReports()
        {
            var link = new Link();
            for (int i = 0; i < 40; i++) link.A.Send(1, new byte[1000], 0, 1000, link.Now);
            link.A.Tick(link.Now + 20); // the early copies
            link.A.Send(1, new byte[1000], 0, 1000, link.Now + 40);
            // Both copies of frame 1 are lost, so B holds 2 to 41: more than its bitmask reports.
            foreach (var datagram in link.ToB.Where(d => Wire.U32(d, Wire.DatagramHeader) != 1))
                link.B.OnDatagram(datagram, datagram.Length, link.Now + 45);
            var ack = link.ToA.Last();
            link.A.OnDatagram(ack, ack.Length, link.Now + 50);
            // Exactly one resend means only frame 1 was resent, and frames that B holds beyond the
            // bitmask's reach are not treated as lost.
            Assert.Equal(1, link.A.Resends);
        }

        [Fact]
        public void RejectsADatagramWhoseFrameRunsPastItsEnd()
        {
            var link = new Link();
            link.A.Send(1, new byte[40], 0, 40, link.Now);
            var datagram = link.ToB[0];
            // Writes 41 into the two bytes at offset 7 of the frame, which the test treats as the
            // frame's length, so the frame claims one byte more than the 40 that were sent.
            Wire.PutU16(datagram, Wire.DatagramHeader + 7, 41);
            bool raised = false;
            link.B.Received = (stream, bytes) => raised = true;
            Assert.False(link.B.OnDatagram(datagram, datagram.Length, link.Now));
            Assert.False(raised);
        }

        [Fact]
        public void FinishAndResetReachClosed()
        {
            var link = new Link();
            var closed = new List<Tuple<ushort, bool>>();
            link.B.Closed = (stream, reset) => closed.Add(Tuple.Create(stream, reset));
            link.A.Finish(1, link.Now);
            link.A.Reset(2, link.Now);
            link.Run(200);
            // Despite loss and reordering, stream 1 must close with reset false and stream 2 with
            // reset true, in that order.
            Assert.Equal(new[] { Tuple.Create((ushort)1, false), Tuple.Create((ushort)2, true) }, closed);
        }
    }
}
