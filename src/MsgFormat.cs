using System.Runtime.InteropServices;

namespace PelvaRa
{
    class MsgFormat
    {
        // The header that every reply struct begins with.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct msgCmd
        {
            public uint MsgSign;
            public uint MsgType;
            public uint ErrorCode;
        }
    }
}
