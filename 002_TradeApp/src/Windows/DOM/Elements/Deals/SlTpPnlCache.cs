/*
 * Holds the formatted SL/TP profit texts for one target and recomputes them only when inputs
 * change. Update builds a signature from quantity, average price, target, the symbol's step and
 * tick counts, the closed flag, averaging mode and display mode. If that signature and the
 * position and symbol references match the previous call, it returns the cached result. Otherwise
 * it clears the texts, calculates through SlTpPnl and fills the money and percent texts according
 * to the display mode flags.
 */
namespace TradeApp.Windows.DOM.Elements.Deals;

using Models.Configuration.App.Enums;
using Models.Configuration.App.Enums.DOM;
using Models.TradingSystem;

internal sealed class SlTpPnlCache
{
    private Position? _position;
    private Symbol? _symbol;
    private (long Quantity, long Average, long Target, byte Step, byte Tick, bool Closed, CalculateAveragePriceType Mode, SlTpPnLDisplayMode Display) _signature;
    private bool _initialized;

    internal string? MoneyText { get; private set; }
    internal string? PercentText { get; private set; }

    internal bool Update(Position? position, long target, CalculateAveragePriceType averageMode, SlTpPnLDisplayMode mode)
    {
        var symbol = position?.Symbol;
        long quantity = position?.Quantity ?? 0L;
        var isClosed = position?.IsClosed ?? true;
        // The average price is only requested when it can be used. Otherwise it stays 0, which
        // keeps the signature stable.
        long average = position is not null && !isClosed && quantity != 0L && mode != SlTpPnLDisplayMode.None ?
            position.GetAveragePrice(averageMode) : 0L;
        var signature = (
            quantity, average, target,
            symbol?.StepSizeCount ?? 0, symbol?.TickSizeCount ?? 0,
            isClosed, averageMode, mode);
        if (_initialized && ReferenceEquals(_position, position) && ReferenceEquals(_symbol, symbol) && _signature == signature)
            return MoneyText is not null || PercentText is not null;
        _position = position;
        _symbol = symbol;
        _signature = signature;
        _initialized = true;
        MoneyText = PercentText = null;
        if (mode == SlTpPnLDisplayMode.None || symbol is null || isClosed ||
            !SlTpPnl.TryCalculate(symbol, quantity, average, target, out decimal money, out decimal percent))
            return false;
        // The display mode is a flag set, so money and percent can both be shown at once.
        if ((mode & SlTpPnLDisplayMode.Usdt) != 0) MoneyText = SlTpPnl.FormatMoney(money);
        if ((mode & SlTpPnLDisplayMode.Percent) != 0) PercentText = SlTpPnl.FormatPercent(percent);
        return MoneyText is not null || PercentText is not null;
    }
}
