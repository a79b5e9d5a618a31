/*
 * Bit flags for a state, one bit each, combined with bitwise OR.
 */
using System;

namespace WKRace.Protocol {
    [Flags]
    public enum StateFlags : byte {
        None = 0,
        Dead = 1,
        LeftHold = 2,
        RightHold = 4,
        Loading = 8,
    }
}
