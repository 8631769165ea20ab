/*
 * Records one closed trading round trip: symbol, open and close times, prices kept as long values
 * alongside a tick-size count, side, maximum quantity, profit and fee. Decimal prices and the net
 * result are computed on each read rather than stored.
 */
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem;

internal sealed class Deal(Symbol symbol, DateTime openTime, DateTime closeTime, long openPrice, long closePrice, byte tickSizeCount, OrderSide side, long maxQuantity, decimal profit, decimal fee)
{
    /// <summary>
    /// Starts as the constructor's tick-size count; the init accessor below can replace it.
    /// </summary>
    private byte? _tickSizeCount = tickSizeCount;

    /// <summary>
    /// A closed round trip from its first and last trades; the side is the first trade's.
    /// </summary>
    public Deal(Trade firstTrade, Trade lastTrade, long maxQuantity, decimal profit, decimal fee)
        : this(firstTrade.Symbol, firstTrade.CreateTime, lastTrade.CreateTime, firstTrade.Price, lastTrade.Price,
            firstTrade.Symbol.TickSizeCount, firstTrade.Side, maxQuantity, profit, fee)
    {
    }

    public Guid ConnectionId { get; set; }

    public Symbol Symbol { get; } = symbol;

    public DateTime OpenTime { get; } = openTime;

    public DateTime CloseTime { get; } = closeTime;

    /// <summary>
    /// Each read converts the stored long price through Symbol.GetReal with this deal's own
    /// TickSizeCount, not the symbol's current one.
    /// </summary>
    public decimal OpenPrice => Symbol.GetReal(OpenPriceLong, TickSizeCount);

    public decimal ClosePrice => Symbol.GetReal(ClosePriceLong, TickSizeCount);

    public long OpenPriceLong { get; } = openPrice;

    public long ClosePriceLong { get; } = closePrice;

    public byte TickSizeCount 
    { 
        // Returns the stored count, falling back to the symbol's count only when the field is
        // null.
        get => _tickSizeCount ?? Symbol.TickSizeCount;
        init
        {
            if (value == _tickSizeCount)
                return;
            _tickSizeCount = value;
        }
    }

    public OrderSide Side { get; } = side;

    public long MaxQuantity { get; } = maxQuantity;

    public decimal Profit { get; } = profit;

    public decimal Fee { get; } = fee;

    /// <summary>
    /// Net result after fees; for example, a profit of 10 with a fee of 0.5 gives 9.5.
    /// </summary>
    public decimal FinRes => Profit - Fee;
}
