/*
 * Builds a TradingView-style symbol description from a trading Symbol, covering its names, a
 * session string, its price scale, its timeframe multipliers and its supported resolutions. The
 * constructor also registers the instance in the shared ResolverMap under two keys while holding
 * SyncObject. UpdateBySymbol later refreshes only the price and timeframe parts, so names, session
 * and map entries stay as first built.
 */
using System.Buffers.Text;
using System.Runtime.CompilerServices;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Windows.Chart.Settings;
using TradeApp.TradingSystem;

namespace TradeApp.Windows.Chart;

public sealed class TradingViewSymbol
{
    private static readonly Lock SyncObject = new();

    /// <summary>
    /// Looks up a symbol by ticker or by exchange-qualified name, and the first instance registered
    /// for a key keeps it.
    /// </summary>
    public static Dictionary<string, TradingViewSymbol> ResolverMap = new(StringComparer.Ordinal);

    public string name { get; set; }
    public string full_name { get; set; } = string.Empty;
    public string description { get; set; }
    public string ticker { get; set; }
    public string session { get; set; }
    public string timezone { get; set; }
    public bool has_intraday { get; set; }
    public string[] intraday_multipliers { get; set; }
    public bool has_seconds { get; set; }
    public bool has_daily { get; set; }
    public string[] seconds_multipliers { get; set; }
    public string[] daily_multipliers { get; set; }
    public bool has_weekly_and_monthly { get; set; }
    public string[] weekly_multipliers { get; set; }
    public string[] monthly_multipliers { get; set; }
    public bool has_empty_bars { get; set; }
    public string currency_code { get; set; }
    public string exchange { get; set; }
    public string type { get; set; }
    public decimal pricescale { get; set; }
    public decimal minmov { get; set; }
    public string[] supported_resolutions { get; set; }

    /// <summary>
    /// Returns a new object on each call, so a caller that changes its arrays does not alter later
    /// defaults.
    /// </summary>
    internal static TimeframeMultipliers GetDefaultMultipliers() =>
        new()
        {
            Seconds = ["1", "5", "10", "15", "30"],
            Intraday = ["1", "5", "15", "30", "60", "120", "240"],
            Daily = ["1"],
            Weekly = ["1"],
            Monthly = ["1"]
        };

    /// <summary>
    /// Returns every value declared in KlineIntervalType.
    /// </summary>
    internal static KlineIntervalType[] GetDefaultTimeframes() => Enum.GetValues<KlineIntervalType>();

    internal TradingViewSymbol(Symbol? symbol)
    {
        var full_name = string.Empty;
        // Without a symbol, the strings become empty and the arrays, numbers and flags keep their
        // defaults, and nothing is registered.
        if (symbol is null)
        {
            name = exchange = this.full_name = ticker = description = session = timezone = currency_code = type = string.Empty;
            return;
        }

        // This local full_name becomes the description and the second ResolverMap key.
        full_name = string.Concat(symbol.Exchange.GetDescription(), " ", symbol.Title);
        name = symbol.Title;
        ticker = string.Concat(symbol.Exchange, symbol.Title);
        description = full_name;

        session = ToTradingViewSession(symbol.Owner.StartWeekTimeframe(symbol));
        timezone = "UTC";
        has_seconds           = true;
        has_intraday          = true;
        has_daily             = true;
        has_weekly_and_monthly = true;
        has_empty_bars        = true;

        currency_code         = symbol.QuoteAsset;
        exchange              = symbol.Exchange.GetDescription();
        type                  = symbol.Type.GetDescription();

        // With a pricescale of 100 and a TickSize of 0.01, minmov is 1, which is the smallest
        // price step counted in units of 1/pricescale.
        pricescale = NumericUtility.Pow10Decimal(symbol.TickSizeCount);
        minmov     = pricescale * symbol.TickSize;

        lock (SyncObject)
        {
            // Keys that already exist are left alone, so a later instance with the same ticker is
            // not registered.
            if (!ResolverMap.ContainsKey(ticker)) ResolverMap.Add(ticker, this);
            if (!ResolverMap.ContainsKey(full_name)) ResolverMap.Add(full_name, this);
        }

        var multipliers = TradingCore.ExchangeStorage[symbol.Exchange].GetChartTimeframeMultipliers();
        seconds_multipliers = multipliers.Seconds;
        intraday_multipliers = multipliers.Intraday;
        daily_multipliers = multipliers.Daily;
        weekly_multipliers = multipliers.Weekly;
        monthly_multipliers = multipliers.Monthly;

        // Each supported timeframe is cast to TradingViewKLineIntervalType by its numeric value,
        // and that value's description becomes the resolution string.
        supported_resolutions = TradingCore
            .ExchangeStorage[symbol.Exchange]
            .GetSupportedTimeframe(symbol.Type)
            .Select(item => ((TradingViewKLineIntervalType)item).GetDescription())
            .ToArray();
    }

    /// <summary>
    /// Uses the same formulas and exchange lookups as the constructor.
    /// </summary>
    internal void UpdateBySymbol(Symbol? symbol)
    {
        pricescale = NumericUtility.Pow10Decimal(symbol.TickSizeCount);
        minmov     = pricescale * symbol.TickSize;

        var multipliers = TradingCore.ExchangeStorage[symbol.Exchange].GetChartTimeframeMultipliers();
        seconds_multipliers = multipliers.Seconds;
        intraday_multipliers = multipliers.Intraday;
        daily_multipliers = multipliers.Daily;
        weekly_multipliers = multipliers.Weekly;
        monthly_multipliers = multipliers.Monthly;

        supported_resolutions = TradingCore
            .ExchangeStorage[symbol.Exchange]
            .GetSupportedTimeframe(symbol.Type)
            .Select(item => ((TradingViewKLineIntervalType)item).GetDescription())
            .ToArray();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static String ToTradingViewSession(long v)
    {
        // Treats v as seconds and splits it into days, then hours and minutes within the day. For
        // v = 90000: d = 1, t = 3600, h = 1, m = 0, and the day number ((1 + 4) % 7) + 1 = 6 gives
        // "6;0100-0100:1234567".
        long d = v / 86400;
        long t = v - d * 86400;
        long h = t / 3600;
        long m = (t % 3600) / 60;
        d = ((d + 4) % 7) + 1;

        // Start and end times are equal, and the trailing 1234567 lists all seven day numbers.
        return $"{d};{h:D2}{m:D2}-{h:D2}{m:D2}:1234567";
    }
}
