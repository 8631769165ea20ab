/*
 * Property names stay lowercase snake_case, with naming warning IDE1006 suppressed around them;
 * the three arrays start empty rather than null.
 */
namespace TradeApp.Windows.Chart;

#pragma warning disable IDE1006

public sealed class TradingViewConfiguration
{
    public bool supports_marks { get; set; }

    public bool supports_timescale_marks { get; set; }

    public bool supports_time { get; set; }

    public ExchangeInfo[] exchanges { get; set; } = [];

    public SymbolInfo[] symbols_types { get; set; } = [];

    public string[] supported_resolutions { get; set; } = [];

    /// <summary>
    /// Value-type entries, so the string members of a default instance are null.
    /// </summary>
    public struct ExchangeInfo
    {
        public string value { get; set; }

        public string name { get; set; }

        public string desc { get; set; }
    }

    public struct SymbolInfo
    {
        public string value { get; set; }

        public string name { get; set; }
    }
}

#pragma warning restore IDE1006
