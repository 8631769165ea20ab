/*
 * Flags for where notifications appear; Both combines Toast and Table.
 */
using System;

namespace TradeApp.Core.Enums
{
    [Flags]
    internal enum NotificationType
    {
        None = 0,
        Toast = 1,
        Table = 2,
        Both = Toast | Table
    }
}
