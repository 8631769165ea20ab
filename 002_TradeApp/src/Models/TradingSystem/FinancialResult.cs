/*
 * Records the fee and financial result of one symbol at a date for an exchange connection, either
 * given directly or taken from a closed deal's profit and close time.
 */
namespace TradeApp.Models.TradingSystem;

sealed class FinancialResult
{
	public FinancialResult(Symbol symbol,
	                       DateTime date,
	                       decimal fee,
	                       decimal finRes,
	                       Guid connectionId)
	{
		Symbol = symbol;
		Date = date;
		Fee = fee;
		FinRes = finRes;
		ConnectionId = connectionId;
	}

	/// <summary>
	/// The result of a closed deal, dated by its close.
	/// </summary>
	public FinancialResult(Deal deal) : this(deal.Symbol, deal.CloseTime, deal.Fee, deal.Profit, deal.ConnectionId)
	{
	}

	/// <summary>
	/// The only member settable after construction.
	/// </summary>
	public Guid ConnectionId { get; set; }

	public Symbol Symbol { get; }

	public DateTime Date { get; }

	public decimal Fee { get; }

	public decimal FinRes { get; }
}
