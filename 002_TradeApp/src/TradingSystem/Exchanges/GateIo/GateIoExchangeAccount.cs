/*
 * Gate.io account state that decides hedge mode per futures settlement asset: a symbol counts as
 * hedged only if it is a future and its quote asset, converted to a settle asset type, is in
 * HedgeModeAssets.
 */
using System.Collections.Generic;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.GateIo;

internal sealed class GateIoExchangeAccount : ExchangeAccount
{
    public GateIoExchangeAccount(IExchangeUserConnection owner) : base(owner)
    {
        HedgeModeAssets = [];
    }

    /// <summary>
    /// Reports 10 as the default leverage for this exchange.
    /// </summary>
    public override decimal? DefaultCurrentLeverage => 10;

    internal HashSet<GateIoFuturesSettleAssetType> HedgeModeAssets { get; init; }

    public override bool IsHedgeModeEnabled(Symbol symbol)
    {
        return symbol.Type is SymbolType.Future && HedgeModeAssets.Contains(GateIoEnumConverters.ConvertToSettleAssetType(symbol.QuoteAsset));
    }
}
