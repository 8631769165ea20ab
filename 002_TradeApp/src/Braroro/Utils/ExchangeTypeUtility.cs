using Braroro.Enums;

namespace Braroro.Utils;

internal static class ExchangeTypeUtility
{
    internal static string GetDisplayName(this ExchangeType exchange)
        => exchange switch
        {
            ExchangeType.GateIo => "Gate",
            _ => exchange.GetDescription()
        };

    /// <summary>
    /// Maps each Braroro variant to its plain exchange; other values pass through unchanged.
    /// </summary>
    internal static ExchangeType GetBaseExchangeType(this ExchangeType exchangeType)
        => exchangeType switch
        {
            ExchangeType.BinanceBraroro => ExchangeType.Binance,
            ExchangeType.BybitBraroro => ExchangeType.Bybit,
            ExchangeType.BitgetBraroro => ExchangeType.Bitget,
            _ => exchangeType
        };

    /// <summary>
    /// Binance, its Braroro variant and any unlisted exchange all map to "braroro", so FromLK
    /// cannot recover the exact input for those.
    /// </summary>
    internal static string GetLK(this ExchangeType exchangeType)
        => exchangeType switch
        {
            ExchangeType.Binance or ExchangeType.BinanceBraroro => "braroro",
            ExchangeType.Bybit or ExchangeType.BybitBraroro => "exchange2",
            ExchangeType.OKX => "exchange3",
            ExchangeType.GateIo => "exchange4",
            ExchangeType.Bitget or ExchangeType.BitgetBraroro => "exchange5",
            ExchangeType.Aster => "exchange6",
            ExchangeType.Mexc => "exchange7",
            ExchangeType.UpBit => "exchange8",
            ExchangeType.Kucoin => "exchange9",
            ExchangeType.Hyperliquid => "exchange10",
            ExchangeType.BingX => "exchange11",
            _ => "braroro"
        };

    /// <summary>
    /// Returns false with an empty name for exchanges that have no density-lifetime key, such as
    /// Aster or UpBit.
    /// </summary>
    internal static bool TryGetDensityLifetime(this ExchangeType exchangeType, out string exchange)
    {
        exchange = exchangeType switch
        {
            ExchangeType.Binance or ExchangeType.BinanceBraroro => "binance",
            ExchangeType.Bybit or ExchangeType.BybitBraroro => "bybit",
            ExchangeType.OKX => "okx",
            ExchangeType.GateIo => "gate",
            ExchangeType.Mexc => "mexc",
            ExchangeType.Bitget or ExchangeType.BitgetBraroro => "bitget",
            _ => string.Empty
        };

        return !string.IsNullOrEmpty(exchange);
    }

    /// <summary>
    /// Unknown keys fall back to Binance, and "exchange2" yields Bybit rather than BybitBraroro, so
    /// this only partly reverses GetLK.
    /// </summary>
    internal static ExchangeType FromLK(string lkExchange)
        => lkExchange switch
        {
            "braroro" => ExchangeType.Binance,
            "exchange2" => ExchangeType.Bybit,
            "exchange3" => ExchangeType.OKX,
            "exchange4" => ExchangeType.GateIo,
            "exchange5" => ExchangeType.Bitget,
            "exchange6" => ExchangeType.Aster,
            "exchange7" => ExchangeType.Mexc,
            "exchange8" => ExchangeType.UpBit,
            "exchange9" => ExchangeType.Kucoin,
            "exchange10" => ExchangeType.Hyperliquid,
            "exchange11" => ExchangeType.BingX,
            _ => ExchangeType.Binance
        };

    /// <summary>
    /// Any key that is not BINANCE, BYBIT or BITGET becomes BinanceBraroro.
    /// </summary>
    internal static ExchangeType FromRmsLK(string lkExchange)
        => lkExchange switch
        {
            "BINANCE" => ExchangeType.BinanceBraroro,
            "BYBIT" => ExchangeType.BybitBraroro,
            "BITGET" => ExchangeType.BitgetBraroro,
            _ => ExchangeType.BinanceBraroro
        };

    /// <summary>
    /// The other half of a Binance, Bybit or Bitget pair (the exchange and its Braroro variant);
    /// any other exchange is its own related exchange.
    /// </summary>
    internal static ExchangeType GetRelatedExchangeType(this ExchangeType exchangeType)
        => exchangeType switch
        {
            ExchangeType.Binance => ExchangeType.BinanceBraroro,
            ExchangeType.Bybit => ExchangeType.BybitBraroro,
            ExchangeType.Bitget => ExchangeType.BitgetBraroro,
            _ => exchangeType.GetBaseExchangeType()
        };

    /// <summary>
    /// Exchanges sort in the order of the enum, each Braroro variant beside its exchange.
    /// </summary>
    internal static int GetPriority(this ExchangeType exchangeType) => (int)exchangeType;

    /// <summary>
    /// The cloud settings name exchanges by the same account keys as GetLK.
    /// </summary>
    internal static string GetCloudLK(ExchangeType exchangeType) => exchangeType.GetLK();

    internal static ExchangeType FromCloudLK(string cloudExchange) => FromLK(cloudExchange);
}
