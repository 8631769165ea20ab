/*
 * Immutable record of a trading account; every property must be set at creation.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Data;

internal sealed record class PropBraroroAccount
{
	public required int Id { get; init; }
	public required string Name { get; init; }
	public required string Currency { get; init; }
	public required string Boards { get; init; }
}
