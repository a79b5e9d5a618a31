using System.Runtime.InteropServices;

namespace WKRace.Protocol {
    /// <summary>
    /// Both fields share the same four bytes, so a float's raw bits can be read or written as a
    /// uint without any conversion.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct FloatBits {
        [FieldOffset(0)]
        public float Float;
        [FieldOffset(0)]
        public uint Bits;
    }
}
