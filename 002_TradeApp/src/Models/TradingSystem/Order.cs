/*
 * Describes one exchange order: identity, symbol, side, type, prices held as long values,
 * quantities as decimals, status and timing. Prices become real values through
 * Symbol.GetRealPrice, as in QuantityUSD. Logging attributes replace the raw type with TypeLog,
 * which marks limit orders that would cross the live order book. Clone builds a fresh order with a
 * new creation time and a chosen client ID, then Map copies the mutable state onto it.
 */
#nullable enable

namespace TradeApp.Models.TradingSystem;

using Destructurama.Attributed;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

sealed class Order : IMappable<Order>
{
	private long? _StopPrice;

	public Order(string clientID,
	             Symbol symbol,
	             OrderType type,
	             OrderSide side,
	             DateTime createTime)
	{
		// A null or whitespace client ID is replaced by a generated one, so ClientID is always set
		// after construction.
		ClientID = string.IsNullOrWhiteSpace(clientID) ? GuidUtility.GenerateOrderID() : clientID;
		Symbol = symbol;
		Type = type;
		Side = side;
		CreateTime = createTime;
	}

	public string? ExchangeOrderID { get; set; }

	public Guid ExchangeConnectionID { get; set; }

	public string? ClientID { get; set; }

	[LogAsScalar(false)]
	public Symbol Symbol { get; }

	[NotLogged]
	public OrderType Type { get; set; }

	/// <summary>
	/// Logged under the name Type. While the order book is processing, a limit buy priced at or
	/// above the best ask, or a sell priced at or below the best bid, is shown as Limit-Market; for
	/// example, a buy at 105 with a best ask of 100. A null Price compares false and keeps the
	/// plain type name.
	/// </summary>
	[LogWithName("Type")]
	public string TypeLog =>
		Type == OrderType.Limit || Type == OrderType.LimitGTD
		                        ? Symbol.OrderBook is { IsProcessing: true }
			                          ? Side == OrderSide.Buy
				                            ? Symbol.OrderBook.BestAsk <= Price
					                              ? "Limit-Market"
					                              : Type.ToString()
				                            : Symbol.OrderBook.BestBid >= Price
					                              ? "Limit-Market"
					                              : Type.ToString()
			                          : Type.ToString()
		                        : Type.ToString();

	public OrderSide Side { get; }

	public OrderStatus Status { get; set; }

	public OrderRejectReason? RejectReason { get; set; }

	public string? RejectReasonOriginal { get; set; }

	public long? Price { get; set; }

	/// <summary>
	/// A stored zero is read back as no stop price.
	/// </summary>
	public long? StopPrice { get => _StopPrice is null or 0 ? null : _StopPrice; set => _StopPrice = value; }

	public long? CurrentPriceService { get; set; }

	public OrderSide? TriggerSide { get; set; }

	public decimal Quantity { get; set; }

	/// <summary>
	/// Priced by Price if set, otherwise by StopPrice, otherwise null.
	/// </summary>
	public decimal? QuantityUSD =>
		Price is not null
			? Quantity * Symbol.GetRealPrice((long)Price)
			: StopPrice is not null
				? Quantity * Symbol.GetRealPrice((long)StopPrice)
				: null;

	public int? TrailingDelta { get; set; }

	public decimal ExecutedQuantity { get; set; }

	public bool IsPositionClose { get; set; }

	public bool IsAltCloseMode { get; set; }

	public bool ReduceOnly { get; set; }

	public DateTime CreateTime { get; }

	public DateTime? UpdateTime { get; set; }
	public DateTime? GoodTillTime { get; set; }

	public uint? Ping { get; set; }

	public OrderModifyingStatus ModifyingStatus { get; set; }

	public bool IsTrigger { get; set; }

	[LogAsScalar(false)]
	public Position? Position { get; set; }

	public TimeInForce TimeInForce { get; set; }

	/// <summary>
	/// With generateNewID set and no connection, the ID passed is null, so the constructor
	/// generates one.
	/// </summary>
	public Order Clone(IExchangeUserConnectionByType? connectionByType, bool generateNewID)
	{
		var result = new Order(generateNewID
			                       ? connectionByType?.GenerateClientOrderID()
			                       : ClientID,
		                       Symbol,
		                       Type,
		                       Side,
		                       DateTime.Now);

		Map(result);

		return result;
	}

	/// <summary>
	/// Copies mutable state only; Symbol, Side, ClientID, CreateTime, Position, Ping and IsTrigger
	/// are not copied. StopPrice is copied through its getter, so a stored zero arrives as null.
	/// </summary>
	public void Map(Order destination)
	{
		destination.Status = Status;
		destination.Price = Price;
		destination.StopPrice = StopPrice;
		destination.Quantity = Quantity;
		destination.ExecutedQuantity = ExecutedQuantity;
		destination.IsPositionClose = IsPositionClose;
		destination.IsAltCloseMode = IsAltCloseMode;
		destination.ReduceOnly = ReduceOnly;
		destination.UpdateTime = UpdateTime;
		destination.GoodTillTime = GoodTillTime;
		destination.TrailingDelta = TrailingDelta;
		destination.ExchangeConnectionID = ExchangeConnectionID;
		destination.Type = Type;
		destination.RejectReason = RejectReason;
		destination.RejectReasonOriginal = RejectReasonOriginal;
		destination.ExchangeOrderID = ExchangeOrderID;
		destination.ModifyingStatus = ModifyingStatus;
		destination.CurrentPriceService = CurrentPriceService;
		destination.TriggerSide = TriggerSide;
		destination.TimeInForce = TimeInForce;
	}
}
