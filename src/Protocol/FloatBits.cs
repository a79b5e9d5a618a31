using System.Runtime.InteropServices;

namespace WKRace.Protocol;

// A float and its raw bits over the same four bytes.
[StructLayout(LayoutKind.Explicit)]
internal struct FloatBits
{
    /// <summary>
    /// Writing Float and reading Bits gives the IEEE 754 bits without conversion, so 1.0f reads
    /// 0x3F800000.
    /// </summary>
    [FieldOffset(0)]
    public float Float;
    [FieldOffset(0)]
    public uint Bits;
}
