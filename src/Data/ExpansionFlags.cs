/*
 * Bit flags that can be combined, each option using its own bit.
 */
using System;

namespace FenroTor.Data
{
    [Flags] public enum ExpansionFlags
    {
        None = 0,
        ClearCache = 1,
        Fix114 = 2,
        CheckClient = 4
    }
}
