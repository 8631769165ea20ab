using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem.AveragePrices;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Enums = Braroro.Enums;

namespace TradeApp.Models.TradingSystem;

/// <summary>
/// Net position for one symbol built from signed fills; positive Quantity is long, negative is
/// short.
/// </summary>
internal sealed class Position : IMappable<Position>
{
	private readonly Lock position_lock = new();
	private readonly Lock trades_lock = new();
	/// <summary>
	/// One average price tracker per calculation mode, all fed the same trades.
	/// </summary>
	private readonly ConcurrentDictionary<CalculateAveragePriceType, AveragePriceBase> _average_prices;

	private long _max_quantity;
	private decimal _trade_fees;
	private byte? _adl_risk_level;

	private EventHandler<PositionClosedEventArgs>? PositionClosed;

	public Position(Symbol symbol)
	{
		Symbol = symbol;
		Trades = [];
		ID = GuidUtility.GenerateNotCryptoQualityGuid();
		_average_prices = new ConcurrentDictionary<CalculateAveragePriceType, AveragePriceBase>();

		_ = _average_prices.TryAdd(CalculateAveragePriceType.AverageFixed, new FixAveragePrice());
		_ = _average_prices.TryAdd(CalculateAveragePriceType.Dynamic, new DynamicAveragePrice());
		_ = _average_prices.TryAdd(CalculateAveragePriceType.FirstDeal, new FirstTradePrice());
		_ = _average_prices.TryAdd(CalculateAveragePriceType.LastDeal, new LastTradePrice());
	}

	/// <summary>
	/// Lock-free add and remove: the handler list is swapped by CompareExchange and retried until
	/// no other thread changed it in between.
	/// </summary>
	public event EventHandler<PositionClosedEventArgs>? OnPositionClosed
	{
		add
		{
			EventHandler<PositionClosedEventArgs>? comparand;
			EventHandler<PositionClosedEventArgs>? value2 = PositionClosed;
			do
			{
				comparand = value2;
				EventHandler<PositionClosedEventArgs>? value3 = (EventHandler<PositionClosedEventArgs>)Delegate.Combine(comparand, value);
				value2 = Interlocked.CompareExchange(ref PositionClosed, value3, comparand);
			}
			while (value2 != comparand);
		}
		remove
		{
			EventHandler<PositionClosedEventArgs>? comparand;
			EventHandler<PositionClosedEventArgs>? value2 = PositionClosed;
			do
			{
				comparand = value2;
				EventHandler<PositionClosedEventArgs>? value3 = (EventHandler<PositionClosedEventArgs>)Delegate.Remove(comparand, value);
				value2 = Interlocked.CompareExchange(ref PositionClosed, value3, comparand);
			}
			while (value2 != comparand);
		}
	}

	public Symbol Symbol { get; }
	public Guid ID { get; }

	public long Quantity
	{
		get => field;
		set
		{
			// Tracks the largest absolute size reached, used as the deal size on close; for
			// example 10 then -30 gives 30.
			_max_quantity = Math.Max(Math.Abs(_max_quantity), Math.Abs(value));
			field = value;
		}
	}

	public decimal UnrealizedPnl { get; set; }

	public byte? AdlRiskLevel{ get => _adl_risk_level;
		// Values above 5 are clamped to 5; null clears the level.
		set => _adl_risk_level = value is > 5 ? (byte)5 : value;
	}

	public long EntryPrice { get; set; }
	public bool IsClosing { get; set; }

	public bool IsClosed
	{
		get => field;
		private set => field = value;
	}

	public List<Trade> Trades { get; }
	public bool IsReversed { get; set; }

	/// <summary>
	/// Текущий профит <b>закрытия</b> позиции <b>в текущей монете</b>.
	/// </summary>
	public decimal CurrentProfit { get; set; }

	public Braroro.Enums.TradeStateEnum LastTradeState { get; private set; }

	public override string ToString()
	{
		return $"{Symbol.Title}/{Quantity}/{EntryPrice}/{IsClosing}";
	}

	/// <summary>
	/// Добавляет трейд в позицию, обновляет метод расчета цены на позиции
	/// </summary>
	/// <param name="trade"></param>
	public void AddTrade(Trade trade)
	{
		AddTradeInner(trade, false);
	}

	/// <summary>
	/// Adds a trade to the position and passes on the ClientOrderId of the fill that caused it.
	/// </summary>
	/// <param name="trade">The trade to add.</param>
	/// <param name="fillClientOrderId">ClientOrderId of the fill that triggered this position update.</param>
	public void AddTrade(Trade trade, string fillClientOrderId)
	{
		AddTradeInner(trade, false, fillClientOrderId);
	}

	public long GetAveragePrice(CalculateAveragePriceType mode)
	{
		using var lockScope = position_lock.EnterScope();

		// Throws if a mode was not registered in the constructor.
		return _average_prices == null ? 0 : _average_prices[mode].Price;
	}

	public decimal GetFullProfit(CalculateAveragePriceType mode, ProfitDisplayType type)
	{
		// Both arguments are ignored for the mode; the Dynamic average is always used.
		return GetUnrealizedProfit(CalculateAveragePriceType.Dynamic, type);
	}

	public Order? GetCloseOrder(bool isReduceOnly)
	{
		if (IsClosed)
			return null;

		IExchangeUserConnection? userConnection = null;
		// Finds the connection whose account holds this exact instance, by reference.
		foreach (var currentConnection in TradingCore.ExchangeUserConnectionStorage)
		{
			if (!ReferenceEquals(currentConnection.Account.GetPosition(this.Symbol), this))
				continue;

			userConnection = currentConnection;
			break;
		}

		var exchangeUserConnectionByType = userConnection?.GetUserConnection(Symbol.Type);

		if (userConnection == null
		    || exchangeUserConnectionByType == null
		    || exchangeUserConnectionByType.Status != Braroro.Enums.ConnectionStatus.Connected)
			return null;

		return new Order(
			exchangeUserConnectionByType.GenerateClientOrderID(),
			Symbol,
			Braroro.Enums.OrderType.Market,
			Quantity > 0 ? Braroro.Enums.OrderSide.Sell : Braroro.Enums.OrderSide.Buy,
			DateTime.Now)
		{
			Quantity = Symbol.GetRealQuantity(Math.Abs(Quantity)),
			IsPositionClose = true,
			ReduceOnly = isReduceOnly,
			ExchangeConnectionID = userConnection.ID,
			Position = this
		};
	}

	/// <summary>
	/// Long positions are valued at the best bid, shorts at the best ask; a zero average price,
	/// or no such price on the book yet (a book nobody keeps), yields 0.
	/// </summary>
	public decimal GetUnrealizedProfit(CalculateAveragePriceType mode, ProfitDisplayType type)
	{
		if (_average_prices == null)
			return 0;

		var averagePriceType = _average_prices[mode];
		var priceLong = averagePriceType.Price;

		if (Math.Abs((decimal)priceLong) <= 0 || (this.Quantity > 0 ? this.Symbol.OrderBook.BestBid : this.Symbol.OrderBook.BestAsk) <= 0)
			return 0;

		var rawPriceSpread = this.Quantity > 0
			? (this.Symbol.OrderBook.BestBid - priceLong)
			: priceLong - this.Symbol.OrderBook.BestAsk;
		var roundedPriceSpread = this.Symbol.GetRealPrice(rawPriceSpread);
		var roundedMoneySpread = roundedPriceSpread * this.Symbol.GetRealQuantity(Math.Abs(this.Quantity));

		switch (type)
		{
			// A prop position is worth its price steps times the step's value, as the trading server and
			// the DOM ruler's prop PnL value it (a Sberbank lot is 10 shares: 17 steps of 0.1 are 1.7).
			case ProfitDisplayType.Money when this.Symbol is PropBraroroSymbol prop:
				return roundedPriceSpread / prop.TickSize * prop.PriceStepValue * this.Symbol.GetRealQuantity(Math.Abs(this.Quantity));
			case ProfitDisplayType.Money:
				return roundedMoneySpread;
			case ProfitDisplayType.Percent:
				var positionVolume = Math.Abs(this.Symbol.GetRealPrice(priceLong) * this.Symbol.GetRealQuantity(this.Quantity));
				// Percent is the money spread over entry volume, for example 5 over 500 gives 1.
				return positionVolume != 0 ? roundedMoneySpread * 100 / positionVolume : 0;
			case ProfitDisplayType.Points:
			default:
				return roundedPriceSpread;
		}
	}

	public void RestorePositionManually()
	{
		// Rebuilds history as one trade at EntryPrice; Quantity is zeroed first so that trade is
		// not counted twice.
		var restoreTrade = new Trade(
			Symbol,
			EntryPrice,
			Math.Abs(Quantity),
			DateTime.Now,
			Quantity > 0 ? Braroro.Enums.OrderSide.Buy : Braroro.Enums.OrderSide.Sell
		);

		Quantity = 0;

		AddTrade(restoreTrade);
	}

	public void Map(Position destination)
	{
		destination.IsReversed = IsReversed;
		destination.Quantity = Quantity;
		destination.UnrealizedPnl = UnrealizedPnl;
		destination.EntryPrice = EntryPrice;
		destination.CurrentProfit = CurrentProfit;
		// A null level on the source keeps the destination's existing value.
		destination.AdlRiskLevel = AdlRiskLevel ?? destination.AdlRiskLevel;

		// The trades are copied from the source; an update without trades (a position read again
		// over REST) keeps those the destination holds, which give its average price and opening.
		if (Trades.Count > 0)
		{
			destination.Trades.Clear();
			destination.Trades.AddRange(Trades);
		}

		destination.UpdateAveragePrice();
	}

	public long GetQuantityUSD(CalculateAveragePriceType mode)
	{
		// Quantity times the average price, both in raw long units.
		return this.Quantity * this.GetAveragePrice(mode);
	}

	public void ActualizePositionTickSize(decimal oldTickSize, decimal newTickSize)
	{
		foreach (var trade in this.Trades)
		{
			trade.Price = Symbol.ActualizePriceLongValue(trade.Price, oldTickSize, newTickSize);
		}

		this.UpdateAveragePrice();
	}

	private void UpdateAveragePrice()
	{
		using var lockScope = position_lock.EnterScope();

		if (_average_prices == null)
			return;

		foreach (var averagePrice in _average_prices)
		{
			averagePrice.Value.Reset();

			foreach (var trade in Trades)
			{
				// Trades on the first trade's side add to the average; opposite ones reduce it.
				if (Trades.Count == 0 || Trades[0].Side == trade.Side)
					averagePrice.Value.NewTrade(new Trade(trade.Symbol, trade.Price, trade.Quantity, trade.CreateTime, trade.Side), false);
				else
				{
					// As ApplyTrade does: the fixed average rebuilds its sum from the price so far.
					averagePrice.Value.UpdatePrice();
					averagePrice.Value.DecreaseQuantity(trade.Quantity, 1, trade.Price);
				}
			}

			averagePrice.Value.UpdatePrice();
		}
	}

	private void AddTradeInner(Trade incomingTrade, bool isReversal, string? fillClientOrderId = null)
	{
		using var trades_scope = trades_lock.EnterScope();

		// If the position is empty and we trying to open it then add trade instead of 0-position
		if (Trades.Count == 0 && Math.Abs(Quantity) >= Symbol.StepSize && EntryPrice >= Symbol.MinPrice)
		{
			var zeroTrade = new Trade(Symbol, EntryPrice, Math.Abs(this.Quantity),
				DateTime.Now, this.Quantity > 0 ? Braroro.Enums.OrderSide.Buy : Braroro.Enums.OrderSide.Sell);
			// The size is zeroed so that the trade, applied as any fill, stands for it once.
			Quantity = 0;

			ResetAveragePrice();

			ApplyTrade(zeroTrade, isReversal, null);
		}

		ApplyTrade(incomingTrade, isReversal, fillClientOrderId);

		if (_average_prices != null)
		{
			foreach (var averagePrice in _average_prices)
			{
				averagePrice.Value.UpdatePrice();
			}
		}
	}

	/// <summary>
	/// Добавляет трейд в список и обновляет позицию, устанавливает метод расчета цены на позиции
	/// </summary>
	/// <param name="incomingTrade"></param>
	/// <param name="isReversal"></param>
	/// <param name="fillClientOrderId">ClientOrderId of the fill that caused this position update (for notification routing). Null for system-initiated trades.</param>
	private void ApplyTrade(Trade incomingTrade, bool isReversal, string? fillClientOrderId)
	{
		long tradeQuantity = incomingTrade.Side == Braroro.Enums.OrderSide.Buy ? incomingTrade.Quantity : -incomingTrade.Quantity;
		long newQuantity = Quantity + tradeQuantity;

		// if the position is likely empty
		long differenceQuantity = Math.Abs(newQuantity);
		// A remainder below one step counts as flat.
		if ((decimal)differenceQuantity < Symbol.StepSize)
			newQuantity = 0;

		// '[10] <=> [-20]' => IsReversed = TRUE (10 < 20)
		// '[20] <=> [-10]' => IsReversed = FALSE
		IsReversed = Quantity != 0 && (Math.Sign(Quantity) != Math.Sign(tradeQuantity) && Math.Abs(tradeQuantity) > Math.Abs(Quantity));

		// increment position
		if (Quantity == 0 || Math.Sign(newQuantity) == Math.Sign(Quantity))
		{
			if (_average_prices != null)
			{
				if (Trades.Count == 0 || Trades[0].Side == incomingTrade.Side)
				{
					foreach (var averagePrice in _average_prices)
						averagePrice.Value.NewTrade(
							new Trade(incomingTrade.Symbol, incomingTrade.Price, incomingTrade.Quantity, incomingTrade.CreateTime, incomingTrade.Side), false);
				}
				else
				{
					foreach (var averagePrice in _average_prices)
						averagePrice.Value.DecreaseQuantity(incomingTrade.Quantity, 1, incomingTrade.Price);
				}
			}

			addTradeToFront(incomingTrade);
		}
		// split to close and increment position
		else if (newQuantity != 0)
		{
			// Opposite trade that overshoots: first the part that closes the current size is
			// applied as a reversal, then the remainder, differenceQuantity, opens the new side.
			incomingTrade.Quantity = incomingTrade.Quantity - differenceQuantity;
			AddTradeInner(incomingTrade, true, fillClientOrderId);

			AddTradeInner(new Trade(incomingTrade.Symbol, incomingTrade.Price, differenceQuantity, incomingTrade.CreateTime, incomingTrade.Side), false);

			// The recursive calls already updated prices and profit.
			return;
		}

		// if the position is likely empty -> close it
		if ((decimal)differenceQuantity < incomingTrade.Symbol.StepSize)
		{
			ResetAveragePrice();
			addTradeToFront(incomingTrade);

			ClosePosition(isReversal, fillClientOrderId);
		}

		if (_average_prices != null)
		{
			foreach (var averagePrice in _average_prices)
			{
				averagePrice.Value.UpdatePrice();
			}
		}

		CurrentProfit = GetFullProfit(CalculateAveragePriceType.Dynamic, ProfitDisplayType.Money);
	}

	private void ResetAveragePrice()
	{
		if (_average_prices != null)
			foreach (var averagePrice in _average_prices)
				averagePrice.Value.Reset();
	}

	private void addTradeToFront(Trade trade)
	{
		Trades.Add(trade);

		long tradeQuantity = trade.Side == Braroro.Enums.OrderSide.Buy ? trade.Quantity : -trade.Quantity;
		// Every stored trade also moves Quantity, so Trades and Quantity stay in step.
		Quantity += tradeQuantity;

		_trade_fees += trade.Fee;
	}

	/// <summary>
	/// Формирует <see cref="Deal"/> с итоговым результатом и <b>полностью закрывает</b> позицию,
	/// обнуляет все переменные для расчетов, уничтожвает <see cref="Trade"/> и вызывает <see cref="OnPositionClosed"/>.
	/// </summary>
	/// <param name="isReversal"></param>
	/// <param name="closingFillClientOrderId">ClientOrderId of the closing fill, forwarded to notifications.</param>
	private void ClosePosition(bool isReversal, string? closingFillClientOrderId = null)
	{
		if (Trades.Count == 0)
			return;

		IExchangeUserConnection? userConnection = null;
		foreach (var currentConnection in TradingCore.ExchangeUserConnectionStorage)
		{
			if (!ReferenceEquals(currentConnection.Account.GetPosition(this.Symbol), this))
				continue;

			userConnection = currentConnection;
			break;
		}

		var firstTrade = Trades[0];
		var lastTrade = Trades[^1];

		// Sum of sell proceeds minus buy costs in raw units; with fewer than two trades profit is
		// 0.
		var calcResult = Trades.Count >= 2 ? Trades.Sum(static trade => trade.Quantity * trade.Price * (trade.Side == Braroro.Enums.OrderSide.Sell ? 1 : -1)) :
			0;

		CurrentProfit = Symbol.GetReal(calcResult, this.Symbol.MoneySizeCount);

		var lastDeal = new Deal(
			firstTrade,
			lastTrade,
			_max_quantity,
			CurrentProfit,
			_trade_fees);

		// State is cleared before notifying, so handlers see an empty position.
		Trades.Clear();
		Quantity = 0;
		_max_quantity = 0;
		_trade_fees = 0;
		IsClosing = false;
		// On a reversal the position stays open for the new side.
		IsClosed = !isReversal;
		LastTradeState = lastTrade.TradeState;

		ProgramCore.NotificationProvider.TriggerOrderExecutedNotification(lastDeal, Symbol, isReversal, closingFillClientOrderId);

		var exchangeUserConnectionByType = userConnection?.GetUserConnection(Symbol.Type);

		if (exchangeUserConnectionByType != null && exchangeUserConnectionByType.Status == Braroro.Enums.ConnectionStatus.Connected)
			exchangeUserConnectionByType.UpdateAssetsAsync().ConfigureAwait(false);

		PositionClosed?.Invoke(this, new PositionClosedEventArgs(lastDeal, isReversal));
	}
}
