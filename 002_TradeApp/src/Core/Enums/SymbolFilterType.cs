using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    /// <summary>
    /// Symbol list filter: all symbols, spot only or futures only.
    /// </summary>
    internal enum SymbolFilterType
    {
        [Description("All")]
        All,
        [Description("Spot")]
        Spot,
        [Description("Futures")]
        Futures
    }
}
