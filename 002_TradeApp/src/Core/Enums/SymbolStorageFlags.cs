/*
 * Byte-sized flags for stored per-symbol data, combinable with bitwise OR.
 */
using System;

namespace TradeApp.Core.Enums
{
    [Flags]
    internal enum SymbolStorageFlags : byte
    {
        None = 0,
        PriceLevels = 1,
        Drawings = 2,
        VDrawings = 4
    }
}
