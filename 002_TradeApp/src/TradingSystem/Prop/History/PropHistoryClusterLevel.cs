using System.Runtime.InteropServices;

namespace TradeApp.TradingSystem.Prop.History;

/// <summary>One volume-profile level. <see cref="Price"/> is an integer tick of the cluster's step.</summary>
[StructLayout(LayoutKind.Auto)]
internal readonly record struct PropHistoryClusterLevel
{
    /// <summary>
    /// Price is an integer tick count of the owning cluster's step; bid, ask and trades are never
    /// negative when produced by the decoder.
    /// </summary>
    internal PropHistoryClusterLevel(int price, int bid, int ask, int trades)
    {
        Price = price;
        Bid = bid;
        Ask = ask;
        Trades = trades;
    }

    internal int Price { get; }

    internal int Bid { get; }

    internal int Ask { get; }

    internal int Trades { get; }
}
