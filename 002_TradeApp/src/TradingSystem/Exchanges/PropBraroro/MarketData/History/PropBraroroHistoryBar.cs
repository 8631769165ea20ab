/*
 * Holds one history bar: its time and step plus open, high, low, close, bid, ask, trades and open
 * position as integer fields.
 */
namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History;

internal sealed class PropBraroroHistoryBar(DateTime time, double step)
{
    public double Step { get; set; } = step;
    public DateTime Time { get; set; } = time;
    public int Open { get; set; }
    public int High { get; set; }
    public int Low { get; set; }
    public int Close { get; set; }
    public int Bid { get; set; }
    public int Ask { get; set; }
    public int Trades { get; set; }
    public int OpenPos { get; set; }
}
