namespace Origins.Tunnel
{
    // The datagram layout that Channel reads and writes, and its byte order (network order).
    public static class Wire
    {
        /// <summary>The receiving side's connection number, a u32 at the start of every datagram.</summary>
        public const int HeaderSize = 4;
        /// <summary>The header, then own stamp, echoed stamp, hold, cumulative ack and bitmask.</summary>
        public const int DatagramHeader = HeaderSize + 18;
        /// <summary>A frame entry: sequence, kind, stream and length, then the bytes.</summary>
        public const int FrameOverhead = 9;
        public const int MaxDatagram = 1400;
        /// <summary>One data frame fills one datagram.</summary>
        public const int MaxData = MaxDatagram - DatagramHeader - FrameOverhead;
        public const int SackBits = 32;

        public const byte FlagResend = 0x80;
        public const byte KindOpen = 1;
        public const byte KindData = 2;
        public const byte KindFin = 3;
        public const byte KindReset = 4;

        public static void PutU16(byte[] b, int at, int value)
        {
            b[at] = (byte)(value >> 8);
            b[at + 1] = (byte)value;
        }

        public static void PutU32(byte[] b, int at, uint value)
        {
            b[at] = (byte)(value >> 24);
            b[at + 1] = (byte)(value >> 16);
            b[at + 2] = (byte)(value >> 8);
            b[at + 3] = (byte)value;
        }

        public static ushort U16(byte[] b, int at) { return (ushort)(b[at] << 8 | b[at + 1]); }

        public static uint U32(byte[] b, int at)
        {
            return (uint)b[at] << 24 | (uint)b[at + 1] << 16 | (uint)b[at + 2] << 8 | b[at + 3];
        }
    }
}
