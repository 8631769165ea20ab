/*
 * Whether an orders total counts all orders or only hidden ones.
 */
namespace TradeApp.Core.Enums
{
    internal enum OrdersSumType
    {
        All,
        Hidden
    }
}
