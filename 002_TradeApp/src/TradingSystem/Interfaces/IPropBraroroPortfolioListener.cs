namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives prop portfolio updates: senders pass typeof(IPropBraroroPortfolioListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IPropBraroroPortfolioListener;
