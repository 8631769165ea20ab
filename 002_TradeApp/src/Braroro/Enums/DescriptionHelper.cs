namespace Braroro.Enums;

/// <summary>
/// Names of the localization keys that enum descriptions hold ([Description(nameof(...))]); the
/// displayed text comes from the localizer.
/// </summary>
internal static class DescriptionHelper
{
    /// <summary>
    /// Each constant's value is its own name, so renaming a constant also renames the localization
    /// key it stands for. The matching entry in every language resource must be renamed with it, or
    /// the description has no text. AppStopLoss and StopLoss are separate keys, and so are
    /// AppTakeProfit and TakeProfit.
    /// </summary>
    public const string AppStopLoss = nameof(AppStopLoss);
    public const string AppTakeProfit = nameof(AppTakeProfit);
    public const string Aster = nameof(Aster);
    public const string Binance = nameof(Binance);
    public const string BingX = nameof(BingX);
    public const string Bitget = nameof(Bitget);
    public const string Bybit = nameof(Bybit);
    public const string Coinbase = nameof(Coinbase);
    public const string CrossMarginMode = nameof(CrossMarginMode);
    public const string Hyperliquid = nameof(Hyperliquid);
    public const string Invalid = nameof(Invalid);
    public const string IsolatedMarginMode = nameof(IsolatedMarginMode);
    public const string Kraken = nameof(Kraken);
    public const string Limit = nameof(Limit);
    public const string LimitGTD = nameof(LimitGTD);
    public const string MEXC = nameof(MEXC);
    public const string Market = nameof(Market);
    public const string OKX = nameof(OKX);
    public const string PriceLevelSourceChart = nameof(PriceLevelSourceChart);
    public const string PriceLevelSourceDOM = nameof(PriceLevelSourceDOM);
    public const string Prop = nameof(Prop);
    public const string ProxyForAll = nameof(ProxyForAll);
    public const string ProxyForTrading = nameof(ProxyForTrading);
    public const string StopLimit = nameof(StopLimit);
    public const string StopLoss = nameof(StopLoss);
    public const string StopMarket = nameof(StopMarket);
    public const string TakeProfit = nameof(TakeProfit);
    public const string TriggerLimit = nameof(TriggerLimit);
    public const string TriggerMarket = nameof(TriggerMarket);
    public const string UpBit = nameof(UpBit);
}
