namespace TradeApp.ViewModels.Tables.TradingTables;

/// <summary>
/// Sent to every deals table when the user clears the deals: each rebuilds its rows from the
/// accounts after the clear time set in the tables' config.
/// </summary>
internal sealed class ClearDealsMessage
{
}
