/*
 * Holds gross, net and fee totals as plain doubles with no change notification.
 */
namespace TradeApp.Models.Tables.TradingTables;

public class PnLAggregate
{
    public double Gross { get; set; }
    public double Net { get; set; }
    public double Fee { get; set; }
}
