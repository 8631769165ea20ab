/*
 * Immutable record of one deal, tying a symbol and an account by integer identifiers.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Data;

internal sealed record class PropBraroroDeal
{
	public required string DealId { get; init; }
	public required int SymbolId { get; init; }
	public required int AccountId { get; init; }
	/// <summary>
	/// Times are kept as raw long values, not DateTime.
	/// </summary>
	public required long OpenTime { get; init; }
	public required long CloseTime { get; init; }
	public required decimal OpenPrice { get; init; }
	public required decimal ClosePrice { get; init; }
	/// <summary>
	/// Side is stored as a raw byte, not an enum.
	/// </summary>
	public required byte Side { get; init; }
	public required long Quantity { get; init; }
	public required long MaxQuanity { get; init; }
	public required decimal TotalValue { get; init; }
}
