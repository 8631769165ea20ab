using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.PropBraroro;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Tests.TradingSystem;

// The trading system validates an order before it goes to the exchange: the first valid order is
// the one placed (with the request's chain), the rest are extra parts of an order above the
// symbol's largest quantity; orders outside the symbol's price band or below its smallest
// quantity, and stop orders with no open position, are refused.
// The refusals are published to the notifications table of the symbol's exchange: the prop
// exchange is registered while a test runs (as its loopback test does, one at a time).
[Collection(nameof(TradeApp.Tests.Prop.PropLoginServiceTests))]
public class OrderValidatorTests : IAsyncLifetime
{
    private readonly PropBraroroExchange _exchange = new();

    public ValueTask InitializeAsync()
    {
        TradingCore.ExchangeStorage.AddExchange(_exchange);
        return ValueTask.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        TradingCore.ExchangeStorage.RemoveExchange(_exchange);
        await _exchange.DisposeAsync();
    }

    private static PropBraroroSymbol Symbol() => new(7, 3, "SBER", "Sberbank", "", "RUB", "TQBR", SymbolType.Stock, 0.01m, 0.1m, 10m, 1, true)
    {
        MinQuantity = 1, MaxQuantity = 10, MinPrice = 100, MaxPrice = 1000,
    };

    [AvaloniaFact]
    public void Validate_AnOrderAboveTheLargestQuantity_KeepsItFirstAndAddsTheRestAsNewOrders()
    {
        var order = new Order("client-1", Symbol(), OrderType.Limit, OrderSide.Buy, DateTime.Now) { Price = 500, Quantity = 25 };

        var result = new OrderValidator().Validate(order);

        Assert.True(result.IsValid);
        Assert.Same(order, result.ValidOrders[0]);
        Assert.Equal([10m, 10m, 5m], result.ValidOrders.Select(o => o.Quantity));
        Assert.Equal(3, result.ValidOrders.Select(o => o.ClientID).Distinct().Count());
        Assert.Equal("client-1", order.ClientID);
    }

    [AvaloniaFact]
    public void Validate_RefusesOrdersOutsideTheSymbolsLimits()
    {
        Assert.False(new OrderValidator().Validate(new Order("a", Symbol(), OrderType.Limit, OrderSide.Sell, DateTime.Now) { Price = 1001, Quantity = 1 }).IsValid);
        Assert.False(new OrderValidator().Validate(new Order("b", Symbol(), OrderType.Limit, OrderSide.Sell, DateTime.Now) { Price = 500, Quantity = 0.5m }).IsValid);
        Assert.False(new OrderValidator().Validate(new Order("c", Symbol(), OrderType.StopLoss, OrderSide.Sell, DateTime.Now) { StopPrice = 500, Quantity = 1 }).IsValid);

        var market = new Order("d", Symbol(), OrderType.Market, OrderSide.Buy, DateTime.Now) { Price = 5000, Quantity = 1 };
        Assert.True(new OrderValidator().Validate(market).IsValid);
        Assert.Null(market.Price);
    }

    /// <summary>
    /// A DOM stop's limit price when its slippage comes to nothing: 10 % beyond the price, less a
    /// tick; a symbol with no maximum price (a prop instrument) gives no bound above.
    /// </summary>
    [AvaloniaFact]
    public void GetOffsetPrice_IsInsideTheBandOrTenPercentOff()
    {
        Assert.Equal((999L, 451L), (OrderValidator.GetOffsetPrice(Symbol(), OrderSide.Buy, 1000), OrderValidator.GetOffsetPrice(Symbol(), OrderSide.Sell, 500)));
        var unbounded = Symbol();
        unbounded.MaxPrice = 0;
        Assert.Equal(549L, OrderValidator.GetOffsetPrice(unbounded, OrderSide.Buy, 500));
    }

    /// <summary>
    /// A stop-limit's price inside the band around its stop price stays as it is, also on a symbol
    /// with no maximum price.
    /// </summary>
    [AvaloniaFact]
    public void Validate_AStopLimitInsideTheBand_KeepsItsPriceWithNoMaximumPrice()
    {
        var unbounded = Symbol();
        (unbounded.MaxPrice, unbounded.MultiplierDown, unbounded.MultiplierUp) = (0, 0.9m, 1.1m);
        var order = new Order("e", unbounded, OrderType.StopLimit, OrderSide.Buy, DateTime.Now) { StopPrice = 500, Price = 520, Quantity = 1 };

        Assert.True(new OrderValidator().Validate(order).IsValid);
        Assert.Equal(520L, order.Price);
    }
}
