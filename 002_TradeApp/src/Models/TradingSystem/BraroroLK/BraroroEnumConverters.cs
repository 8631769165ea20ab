/*
 * Converts enum values in both directions between the board enums (line style, price level type,
 * symbol type) and their Braroro counterparts, and converts price level source in one direction.
 * Each method is a single switch expression whose discard arm supplies a fallback, so any value
 * not listed, including a number cast to the enum, maps to that fallback instead of throwing.
 * Round trips keep listed values: Dash becomes DASHED and comes back as Dash. Any unlisted value
 * comes back as the fallback.
 */
using BraroroEnums = TradeApp.Models.TradingSystem.Enums;
using Braroro.Enums;
using TVCEnums = TradeApp.Core.Enums;

namespace TradeApp.Models.TradingSystem.BraroroLK;

/// <summary>
/// Provides conversion methods between BraroroLK enums and board enums
/// </summary>
internal static class BraroroEnumConverters
{
	/// <summary>
	/// Converts DashStyle to BraroroLineType
	/// </summary>
	public static BraroroEnums.BraroroLineType ConvertDashStyle(TVCEnums.DashStyle dashStyle)
	{
		// Dash and Dot map to their Braroro equivalents; every other DashStyle value becomes
		// SOLID.
		return dashStyle switch
		{
			TVCEnums.DashStyle.Dash => BraroroEnums.BraroroLineType.DASHED,
			TVCEnums.DashStyle.Dot  => BraroroEnums.BraroroLineType.DOTTED,
			_                       => BraroroEnums.BraroroLineType.SOLID,
		};
	}

	/// <summary>
	/// Converts BraroroLineType to DashStyle
	/// </summary>
	public static TVCEnums.DashStyle ConvertDashStyle(BraroroEnums.BraroroLineType dashStyle)
	{
		// DASHED and DOTTED map back; any other line type becomes Solid, so SOLID round-trips to
		// Solid.
		return dashStyle switch
		{
			BraroroEnums.BraroroLineType.DASHED => TVCEnums.DashStyle.Dash,
			BraroroEnums.BraroroLineType.DOTTED => TVCEnums.DashStyle.Dot,
			_                                 => TVCEnums.DashStyle.Solid,
		};
	}

    /// <summary>
    /// Converts PriceLevelSourceType to BraroroPriceLevelSource
    /// </summary>
    public static BraroroEnums.BraroroPriceLevelSource ConvertPriceLevelSource(PriceLevelSourceType sourceType)
    {
        // Chart becomes CHART; every other source value becomes ORDER_BOOK.
        return sourceType switch
        {
            PriceLevelSourceType.Chart => BraroroEnums.BraroroPriceLevelSource.CHART,
            _                          => BraroroEnums.BraroroPriceLevelSource.ORDER_BOOK,
        };
    }

    /// <summary>
    /// Converts PriceLevelType to BraroroPriceLevelType
    /// </summary>
    public static BraroroEnums.BraroroPriceLevelType ConvertPriceLevelType(PriceLevelType levelType)
    {
        // Simple and ServerAlert map by name; any other level type becomes SIGNAL.
        return levelType switch
        {
            PriceLevelType.Simple      => BraroroEnums.BraroroPriceLevelType.SIMPLE,
            PriceLevelType.ServerAlert => BraroroEnums.BraroroPriceLevelType.SERVER_ALERT,
            _                          => BraroroEnums.BraroroPriceLevelType.SIGNAL,
        };
    }

    /// <summary>
    /// Converts BraroroPriceLevelType to PriceLevelType
    /// </summary>
    public static PriceLevelType ConvertPriceLevelType(BraroroEnums.BraroroPriceLevelType levelType)
    {
        // SIMPLE and SERVER_ALERT map back by name; any other value becomes Signal.
        return levelType switch
        {
            BraroroEnums.BraroroPriceLevelType.SIMPLE       => PriceLevelType.Simple,
            BraroroEnums.BraroroPriceLevelType.SERVER_ALERT => PriceLevelType.ServerAlert,
            _                                             => PriceLevelType.Signal,
        };
    }

    /// <summary>
    /// Converts SymbolType to BraroroSymbolType
    /// </summary>
    public static BraroroEnums.BraroroSymbolType ConvertSymbolType(SymbolType symbolType)
    {
        // Spot becomes SPOT; any other SymbolType becomes FUTURES.
        return symbolType switch
        {
            SymbolType.Spot => BraroroEnums.BraroroSymbolType.SPOT,
            _               => BraroroEnums.BraroroSymbolType.FUTURES,
        };
    }

    /// <summary>
    /// Converts BraroroSymbolType to SymbolType
    /// </summary>
    public static SymbolType ConvertSymbolType(BraroroEnums.BraroroSymbolType symbolType)
    {
        // SPOT becomes Spot; any other value, FUTURES included, becomes Future.
        return symbolType switch
        {
            BraroroEnums.BraroroSymbolType.SPOT => SymbolType.Spot,
            _                                 => SymbolType.Future,
        };
    }
}
