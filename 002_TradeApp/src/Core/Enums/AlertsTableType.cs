/*
 * Which alert list a table shows: executed, active or team alerts.
 */
namespace TradeApp.Core.Enums
{
    internal enum AlertsTableType
    {
        Executed,
        Active,
        Team
    }
}
