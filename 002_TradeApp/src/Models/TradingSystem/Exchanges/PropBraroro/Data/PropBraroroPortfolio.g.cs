using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using MessagePack;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Data;

internal sealed record PropBraroroPortfolio
{
    public required int AccountId { get; init; }
    public required int BoardId { get; init; }
    public required decimal Balance { get; init; }
    public required decimal Drawdown { get; init; }
    public required decimal BuyingPower { get; init; }
    public required decimal UsedMargin { get; init; }
    public required decimal FreeMargin { get; init; }
    public required decimal UnrealizedPnl { get; init; }
    public required decimal RealizedPnl { get; init; }
    public required decimal Commission { get; init; }
    public required decimal Pool { get; init; }
    public required decimal FinRes { get; init; }
}
