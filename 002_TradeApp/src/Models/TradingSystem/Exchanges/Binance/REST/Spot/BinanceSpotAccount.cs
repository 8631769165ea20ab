/*
 * Record for a spot account reply. It keeps the trading permission flag and the balances, which
 * the JSON key "balances" maps onto Assets as BinanceSpotAsset entries.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;

#pragma warning disable CA1056
#pragma warning disable CA1819

internal sealed record BinanceSpotAccount
{
    private bool _CanTrade;
    private BinanceSpotAsset[] _Assets;


    [DataMember(Name = "canTrade")]
    public bool CanTrade { get => _CanTrade; set => _CanTrade = value; }

    [DataMember(Name = "balances")]
    public BinanceSpotAsset[] Assets { get => _Assets; set => _Assets = value; }


    public BinanceSpotAccount()
    {
        // Assets starts as an empty array, so it is not null before any balances are assigned.
        this.Assets = [];
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("CanTrade = "); builder.Append(this.CanTrade.ToString());
        // An array prints its type name here, not the balances it holds.
        builder.Append(", Assets = "); builder.Append((object?)this.Assets);
        return true;
    }
}
