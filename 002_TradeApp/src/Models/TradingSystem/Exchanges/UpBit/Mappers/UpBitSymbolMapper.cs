/*
 * Builds a spot Symbol from an UpBit market code and returns null for codes that are not exactly
 * two parts or are not quoted in KRW.
 */
using System;
using TradeApp.Models.TradingSystem.Exchanges.UpBit.REST.Spot;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.Mappers;

internal static class UpBitSymbolMapper
{
    // UpBit symbol code is KRW-BTC; only KRW-quoted spot pairs are registered.
    public static Symbol ToSymbol(this UpBitSymbol upbitSymbol, IExchange exchange)
    {
        // Empty parts are dropped, so "KRW--BTC" still gives two parts, while "KRW-BTC-X" gives
        // three and is rejected.
        var splitIndex = upbitSymbol.Symbol.Split('-', StringSplitOptions.RemoveEmptyEntries);

        if (splitIndex.Length != 2)
            return null;

        if (!string.Equals(splitIndex[0], "KRW", StringComparison.OrdinalIgnoreCase))
            return null;

        // For KRW-BTC this sets base BTC, quote KRW and title "BTC/KRW", with step and tick sizes
        // fixed at 1.
        return new Symbol(upbitSymbol.Symbol, exchange.Type, Braroro.Enums.SymbolType.Spot)
        {
            BaseAsset = splitIndex[1],
            QuoteAsset = splitIndex[0],
            Title = $"{splitIndex[1]}/{splitIndex[0]}",
            StepSize = 1m,
            TickSize = 1m,
            AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask,
            Status = Braroro.Enums.TradeStatus.Trading,
        };
    }
}
