using System.Diagnostics;

namespace Origins.Tunnel
{
    // The tunnel's time: a monotonic count of milliseconds.
    public static class Clock
    {
        static readonly Stopwatch s_watch = Stopwatch.StartNew();

        public static long NowMs { get { return s_watch.ElapsedMilliseconds; } }
    }
}
