/*
 * Immutable board record with identifier, code and name, all required at initialization.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Data;

internal sealed record class PropBraroroBoard
{
	public required int Id { get; init; }
	public required string Code { get; init; }
	public required string Name { get; init; }
}
