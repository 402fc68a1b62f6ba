/*
 * Bit flags that can be combined: Default | Ready is 0x0003, and all three give 0x0007.
 */
using System;

namespace ElteLix.IppCore
{
    [Flags]
    public enum MediaCollectionFlags
    {
        Default = 0x0001,
        Ready = 0x0002,
        MinMax = 0x0004
    }
}
