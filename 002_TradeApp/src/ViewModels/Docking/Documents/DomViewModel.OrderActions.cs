/*
 * Turns the depth-of-market window's trading actions into orders, cancels, position closes and
 * order moves, and also handles symbol switching, tab hookup, scale changes and price-level
 * clearing. Each order action opens a logging scope and stops early in preview modes. It then
 * takes a base price from the order book or the current price and lets
 * HandleTradingIndicatorUpdate or CalculateOffsetStopPrice rewrite the price, stop price and order
 * type through ref arguments. Volume comes from GetActiveVolume, and the result goes to
 * PlaceOrder. Cancels, closes and modifications are sent as bus messages to the trading system
 * rather than executed here. Scale changes are saved to DOMUserConfig under the symbol's hash
 * code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using ReactiveUI;
using TradeApp.Controls;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Render;
using TradeApp.Models;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Elements.Clusters;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.Windows.DOM.Elements.Quotes;
using TradeApp.Windows.DOM.Messages;
using Braroro.Enums;
using TradingUserConnection = TradeApp.TradingSystem.TradingCore;
using OrderModel = TradeApp.Models.TradingSystem.Order;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class DomViewModel : RenderContextBase, IAssetListener, IWindowViewModel, IBusSender,
	IRenderObjectModel, IHasConnection, IBusListener, IDockTabProvider, ILinkListener,
	ILinkSender, ISymbolsSelector, ITickListener, IOrderBookListener, IOrderListener,
	IPositionListener, IBannedStatusListener, IBatchTickersListener, IFundingInfoListener,
	IMarkPriceListener, IAuctionInfoListener, IPropBraroroPortfolioListener
{
	internal void SellByStop()
	{
		using DomLogScope log = BeginUxAction(nameof(SellByStop));
		// Connection preview mode only logs the blocked trade, while ordinary preview mode shows a
		// message to the user.
		if (IsConnectionPreviewMode)
		{
			LogTradeBlocked("ConnectionPreviewMode");
			return;
		}

		if (IsPreviewMode)
		{
			ShowPreviewMessage();
			return;
		}

		long bestBid = Symbol?.OrderBook.BestBid ?? 0;
		long referencePrice = Symbol?.LastTick?.Price ?? 0;
		OrderType type = OrderType.StopMarket;

		// The stop goes one price unit below the last trade when that trade is at or under the
		// best bid, otherwise at the best bid; e.g. bid 100 and last 99 give stop 98, and last 101
		// gives stop 100.
		long stopPrice = referencePrice <= bestBid ? referencePrice - 1 : bestBid;
		// CalculateOffsetStopPrice may change the order type through the ref argument, and its
		// result becomes the limit price, which may be null.
		long? price = CalculateOffsetStopPrice(OrderSide.Sell, stopPrice, ref type);

		// The check comes after CalculateOffsetStopPrice, so CalculateOffsetStopPrice can run with a zero or negative stop price.
		// When there is no symbol, both prices fall back to 0 and the order is blocked here.
		if (stopPrice <= 0)
		{
			LogTradeBlocked("InvalidPrice", $"price={stopPrice}");
			return;
		}

		// Volume is sized at the stop price, because that is where the order becomes active.
		PlaceOrder(price, stopPrice, GetActiveVolume(stopPrice), OrderSide.Sell, type);
	}

	internal void PlaceStopOrderByLimit()
	{
		using var log = BeginUxAction(nameof(PlaceStopOrderByLimit));
		// Compares the current price with the best bid and hands off to BuyByLimit or SellByLimit
		// with their default arguments, so no offset or forced stop is applied.
		if (CurrentPrice > BestBid)
		{
			BuyByLimit();
		}
		else
		{
			SellByLimit();
		}
	}

	internal decimal GetActiveVolume(long price)
	{
		if (Symbol == null)
		{
			return 0M;
		}

		// Volume items are refreshed before any configured volume is read.
		EnsureVolumeItemsRecalculated();
		VolumesConfig volumesConfig = UserSettings.VolumesConfig;
		// Lot mode returns the configured lot size directly. USDT, percent and leverage modes all
		// read the USDT volume list at the active index and convert it to lots at the given price.
		// Any other mode gives 0.
		return volumesConfig.VolumeModeType switch
		{
			LocalVolumeModeType.Lot =>
				volumesConfig.Volumes[LocalVolumeModeType.Lot][volumesConfig.ActiveVolumeIndex],
			LocalVolumeModeType.USDT or LocalVolumeModeType.PercentFromPurchasingPower or LocalVolumeModeType.Leverage =>
				ConvertPriceInLots(
					Symbol.GetLongPrice(volumesConfig.Volumes[LocalVolumeModeType.USDT][volumesConfig.ActiveVolumeIndex]),
					price),
			_ => 0
		};
	}
	internal decimal ConvertPriceInLots(long price, long tradePrice)
	{
		// A zero trade price returns 0 instead of dividing by zero.
		if (tradePrice == 0)
		{
			return 0M;
		}

		// Multiplying by 1M makes the division decimal rather than integer; e.g. 50000 / 25000
		// gives 2, and 50000 / 30000 gives 1.666..., which is then snapped to the step size.
		decimal volume = price / (tradePrice * 1M);
		if (Symbol is { StepSize: not 0M } &&
			(volume % Symbol.StepSize) != 0)
		{
			volume = Symbol.AdjustQuantityByStepSize(volume);
		}

		return volume;
	}

	internal decimal GetCurrentLeverage()
	{
		if (Symbol == null || ActiveConnection == null)
		{
			return 0M;
		}

		// Returns 0 when the account reports no leverage for this symbol.
		return ActiveConnection.Account.GetCurrentLeverage(Symbol) ?? 0;
	}

	internal decimal GetPurchasingPower(bool force = false)
	{
		// The cached value is reused unless force is set. It is cleared in UpdateSymbol, so a new
		// symbol recalculates it.
		if (_purchasingPower.HasValue && !force)
		{
			return _purchasingPower.Value;
		}

		RecalculatePurchasingPower();
		// Recalculation can leave the cache empty, in which case 0 is returned.
		return _purchasingPower ?? 0;
	}

	internal void BuyByMarket()
	{
		using DomLogScope log = BeginUxAction(nameof(BuyByMarket));
		if (IsConnectionPreviewMode)
		{
			LogTradeBlocked("ConnectionPreviewMode");
			return;
		}

		if (IsPreviewMode)
		{
			ShowPreviewMessage();
			return;
		}

		OrderType type = OrderType.Market;
		long? price = CurrentPrice;
		long? stopPrice = null;
		HandleTradingIndicatorUpdate(OrderSide.Buy, CurrentPrice, ref price, ref stopPrice, ref type);
		// A buy fills against the ask, so volume is sized at BestAsk; SellByMarket uses BestBid
		// for the same reason.
		PlaceOrder(price, stopPrice, GetActiveVolume(BestAsk), OrderSide.Buy, type);
	}

	internal void CancelOrders()
	{
		using DomLogScope log = BeginUxAction(nameof(CancelOrders));
		Symbol? symbol = Symbol;
		IExchangeUserConnection? connection = ActiveConnection;
		if (symbol == null || connection == null)
		{
			LogTradeBlocked(symbol == null ? "NoSymbol" : "NoActiveConnection");
			return;
		}

		// Only the first non-trigger order raises a notification, but the message below cancels by
		// symbol and connection.
		OrderModel? firstOrder = Orders?.Find(x => !x.IsTrigger);
		if (firstOrder != null)
		{
			ProgramCore.NotificationProvider.TriggerCancelOrderNotification(firstOrder);
		}

		ProgramCore.BusService.SendMessage(this, TradingUserConnection.TradingSystem,
			new InputCancelOrders(symbol, connection.ID, OwnerWindow?.ID));
		// The completion log only records that the request was dispatched; the cancel itself
		// happens in the trading system.
		LogTradeAction(AppNotification.DomTradeActionCompleted, "CancelOrdersDispatched");
	}

	internal void ReversePosition()
	{
		using DomLogScope log = BeginUxAction(nameof(ReversePosition));
		Position? position = Position;
		Symbol? symbol = Symbol;
		if (position == null || position.IsClosing || symbol == null)
		{
			LogTradeBlocked(position == null
				? "NoPosition"
				: position.IsClosing ? "PositionAlreadyClosing" : "NoSymbol");
			return;
		}

		// Twice the absolute size closes the position and opens the same size on the other side;
		// e.g. long 3 sends a market sell of 6, leaving short 3.
		decimal quantity = symbol.GetRealQuantity(Math.Abs(position.Quantity * 2));
		OrderSide newPosSide = position.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy;

		PlaceOrder(CurrentPrice, null, quantity, newPosSide, OrderType.Market);
	}

	internal void ClosePosition(bool isReduceOnly)
	{
		using DomLogScope log = BeginUxAction(nameof(ClosePosition));
		Symbol? symbol = Symbol;
		Position? position = Position;
		if (symbol == null || position == null || position.IsClosing)
		{
			LogTradeBlocked(symbol == null
				? "NoSymbol"
				: position == null ? "NoPosition" : "PositionAlreadyClosing");
			return;
		}

		// The close is requested for the whole position object; isReduceOnly is not passed on.
		ProgramCore.BusService.SendMessage(this, TradingUserConnection.TradingSystem,
			new InputClosePositionMessage(position, OwnerWindow?.ID));
		LogTradeAction(AppNotification.DomTradeActionCompleted, "ClosePositionDispatched");
	}

	internal void SellByLimit(bool useOffset = false, bool forceStop = false)
	{
		using DomLogScope log = BeginUxAction(nameof(SellByLimit),
			$"useOffset={useOffset} forceStop={forceStop}");
		if (IsConnectionPreviewMode)
		{
			LogTradeBlocked("ConnectionPreviewMode");
			return;
		}

		if (IsPreviewMode)
		{
			ShowPreviewMessage();
			return;
		}

		// With an offset the base is the best ask, otherwise the current price.
		long bestPrice = useOffset ? (Symbol?.OrderBook.BestAsk ?? 0) : CurrentPrice;
		if (bestPrice <= 0)
		{
			LogTradeBlocked("InvalidPrice", $"price={bestPrice}");
			return;
		}

		// LimitOrderRange is used only with useOffset, so in the percent branch a zero offset
		// stays zero.
		decimal offsetValue = useOffset ? UserSettings.TradingConfig.LimitOrderRange : 0;
		if (UserSettings.TradingConfig.LimitOrderRangeIsPercent)
		{
			// In percent mode the range is a percent of the base price; e.g. 0.5 with ask 20000
			// gives 0.5 × 200 = 100, so the sell limit is 19900. The value is truncated to a whole
			// price unit below.
			offsetValue *= bestPrice / 100M;
		}

		long calculatedOffset = (long)offsetValue;
		OrderType type = OrderType.Limit;
		long? price = bestPrice - calculatedOffset;
		long? stopPrice = null;

		// forceStop makes the base price the stop and lets CalculateOffsetStopPrice derive the
		// limit price and type. Otherwise the trading indicator may adjust all three.
		if (forceStop)
		{
			stopPrice = bestPrice;
			price = CalculateOffsetStopPrice(OrderSide.Sell, stopPrice, ref type);
		}
		else
		{
			HandleTradingIndicatorUpdate(OrderSide.Sell, bestPrice, ref price, ref stopPrice, ref type);
		}

		// Volume is sized at the stop price when there is one, else at the limit price. Having
		// neither blocks the order.
		long? priceAfterFix = stopPrice ?? price;
		if (priceAfterFix == null)
		{
			LogTradeBlocked("InvalidPrice", $"price={bestPrice}");
			return;
		}

		PlaceOrder(price, stopPrice, GetActiveVolume(priceAfterFix.Value), OrderSide.Sell, type);
	}

	internal void SellByMarket()
	{
		using DomLogScope log = BeginUxAction(nameof(SellByMarket));
		if (IsConnectionPreviewMode)
		{
			LogTradeBlocked("ConnectionPreviewMode");
			return;
		}

		if (IsPreviewMode)
		{
			ShowPreviewMessage();
			return;
		}

		OrderType type = OrderType.Market;
		long? price = CurrentPrice;
		long? stopPrice = null;
		HandleTradingIndicatorUpdate(OrderSide.Sell, CurrentPrice, ref price, ref stopPrice, ref type);
		PlaceOrder(price, stopPrice, GetActiveVolume(BestBid), OrderSide.Sell, type);
	}

	internal void CancelOrder(OrderModel order)
	{
		// Unlike the bulk cancel, this sends no preview or connection check before the message.
		ProgramCore.NotificationProvider.TriggerCancelOrderNotification(order);

		ProgramCore.BusService.SendMessage(this, TradingUserConnection.TradingSystem,
			new InputCancelOrder(order) { SourceID = OwnerWindow?.ID });
	}

	internal void ModifyOrders(HashSet<OrderModel> relatedMovedOrders, long priceDistance)
	{
		Symbol? symbol = Symbol;
		// Order moves are skipped entirely for symbols where IsEform holds.
		if (symbol != null && IsEform(symbol))
		{
			return;
		}

		// The two lists stay index-aligned: originalOrders[i] is the order that modifiedOrders[i]
		// replaces.
		var modifiedOrders = new List<OrderModel>(relatedMovedOrders.Count);
		var originalOrders = new List<OrderModel>(relatedMovedOrders.Count);
		foreach (OrderModel order in relatedMovedOrders)
		{
			IExchangeUserConnectionByType? connection = TradingUserConnection.ExchangeUserConnectionStorage[
				order.ExchangeConnectionID]?.GetUserConnection(order.Symbol.Type);
			// The clone carries the connection found by the order's own connection ID and symbol
			// type, so orders from different connections keep their own.
			OrderModel movedOrder = order.Clone(connection, false);
			// The original is marked as modifying before the moved copy is built.
			order.ModifyingStatus = OrderModifyingStatus.Modifying;

			OrderModel? modifiedOrder = ModifyOrder(movedOrder, priceDistance);
			if (modifiedOrder != null)
			{
				originalOrders.Add(order);
				modifiedOrders.Add(modifiedOrder);
			}
		}

		// All moves go out as one message, and only when at least one order produced a
		// modification.
		if (modifiedOrders.Count > 0)
		{
			ProgramCore.BusService.SendMessage(this, TradingUserConnection.TradingSystem,
				new InputModifyOrders(modifiedOrders, originalOrders));
		}
	}

	internal void ModifyOrderWithMovingAll(long priceDistance)
	{
		// Moving all orders also requires a nonzero current price.
		if (Symbol == null || Orders.Count == 0 || CurrentPrice == 0 || IsEform(Symbol))
		{
			return;
		}

		var modifiedOrders = new List<OrderModel>(Orders.Count);
		var originalOrders = new List<OrderModel>(Orders.Count);
		foreach (OrderModel order in Orders)
		{
			IExchangeUserConnectionByType? connection = TradingUserConnection.ExchangeUserConnectionStorage[
				order.ExchangeConnectionID]?.GetUserConnection(order.Symbol.Type);
			OrderModel movedOrder = order.Clone(connection, false);
			order.ModifyingStatus = OrderModifyingStatus.Modifying;

			OrderModel? modifiedOrder = ModifyOrder(movedOrder, priceDistance);
			if (modifiedOrder != null)
			{
				originalOrders.Add(order);
				modifiedOrders.Add(modifiedOrder);
			}
		}

		if (modifiedOrders.Count > 0)
		{
			ProgramCore.BusService.SendMessage(this, TradingUserConnection.TradingSystem,
				new InputModifyOrders(modifiedOrders, originalOrders));
		}
	}

	internal OrderModel? ModifyOrder(OrderModel movedOrder, long priceDistance)
	{
		Symbol? symbol = Symbol;
		if (symbol == null)
		{
			return null;
		}

		// All stop, take-profit and trigger types share this path, where both the limit price and
		// the stop price shift.
		if (movedOrder.Type is OrderType.StopLimit or OrderType.StopMarket or
			OrderType.StopLoss or OrderType.TakeProfit or OrderType.AppStopLoss or
			OrderType.AppTakeProfit or OrderType.TriggerLimit or OrderType.TriggerMarket)
		{
			// Only spot orders shrink to the unexecuted quantity here; a fully executed spot order
			// returns null and is not moved.
			if (movedOrder.Symbol.Type == SymbolType.Spot)
			{
				movedOrder.Quantity -= movedOrder.ExecutedQuantity;
				if (movedOrder.Quantity == 0)
				{
					return null;
				}
			}

			// Only a positive limit price is shifted; a stop-market order without one ends with a
			// null price.
			if (movedOrder.Price is > 0)
			{
				movedOrder.Price += priceDistance;
			}
			else if (movedOrder.Type == OrderType.StopMarket)
			{
				movedOrder.Price = null;
			}

			movedOrder.StopPrice += priceDistance;

			if (movedOrder.Type is OrderType.TriggerLimit or OrderType.TriggerMarket)
			{
				var stopPrice = (decimal?)movedOrder.StopPrice;
				// The trigger side compares the new stop with the last tick price, falling back to
				// the last ticker price, then to the mid of best bid and ask; e.g. stop 105
				// against last 100 gives Buy.
				decimal triggerPrice = (decimal?)(symbol.LastTick?.Price) ??
									   (decimal?)symbol.LastTicker?.LastPrice ?? (BestBid + BestAsk) / 2M;
				movedOrder.TriggerSide = stopPrice > triggerPrice ? OrderSide.Buy : OrderSide.Sell;
			}

			return movedOrder;
		}

		if (movedOrder.Type is OrderType.Limit or OrderType.LimitGTD)
		{
			// Limits move only what is left; e.g. quantity 10 with 4 executed becomes 6, and price
			// 1000 moved by 20 becomes 1020. A fully executed limit returns null.
			movedOrder.Quantity -= movedOrder.ExecutedQuantity;
			if (movedOrder.Quantity > 0)
			{
				movedOrder.Price += priceDistance;
				return movedOrder;
			}
		}

		// Any other order type is not movable and returns null.
		return null;
	}

	internal void UpdateSymbol(SelectedSymbolArgs e, bool isTriggeredByLink = false)
	{
		// Re-selecting the same symbol on the same connection instance changes nothing.
		if (Symbol != null && Symbol.Equals(e.Symbol) && ReferenceEquals(ActiveConnection, e.Connection))
		{
			return;
		}

		if (e.Symbol == null)
		{
			TabQuoteAssetTitle = SymbolTypeTitle = TabBaseAssetTitle = string.Empty;
		}

		_positionsChanged = false;
		Symbol = e.Symbol;
		// Symbol has already been replaced here. When no connection is given, the current one is
		// kept only if the new symbol's exchange matches its type; otherwise the connection
		// becomes null.
		ActiveConnection = e.Connection ?? (Symbol?.Exchange == ActiveConnection?.Type
			? ActiveConnection
			: e.Connection);
		// Blocked position-closing state and cached purchasing power belong to the old symbol, so
		// they are reset before link listeners are notified.
		_blockedPositionClosingOrder = null;
		_blockedPositionClosingGuid = Guid.Empty;
		_purchasingPower = null;
		SendLinkMessage(false, isTriggeredByLink);
	}

	internal void SetupTab(DOMTab tab)
	{
		_owner = tab;
		if (IsTabAlerted)
		{
			// An alert raised before the tab was attached is restored onto the new tab.
			_owner?.RestoreAlertedState();
		}
	}

	internal void OpenInstrumentSelector()
	{
		// A full-screen window, when present, hosts the selector instead of the tab.
		if (FullScreenWindowOwner != null)
		{
			FullScreenWindowOwner.OpenSymbolsSelector();
		}
		else
		{
			_owner?.OpenSymbolsSelector();
		}
	}

	internal void CopyFrom(DomViewModel source)
	{
		// The initialization flag is set here and is not cleared in this method.
		_initializationIsInProcess = true;
		Symbol = source.Symbol;
		SymbolFilterType = source.SymbolFilterType;
		TimeFrame = source.TimeFrame;
		ActiveConnection = source.ActiveConnection;
		// Deals and render settings are taken through Clone rather than by sharing the source's
		// reference.
		DealsSettings = (DealsSettings)source.DealsSettings.Clone();
		RenderSettings = (VisualSettings)source.RenderSettings.Clone();

		// User settings are keyed by the symbol's hash code as text, or "-1" without a symbol.
		var key = Symbol?.GetHashCode() ?? -1;
		UserSettings = source.UserSettings.Clone(key.ToString(CultureInfo.InvariantCulture));

		MiddlePrice = source.MiddlePrice;
		QuotesAreaWidth = source.QuotesAreaWidth;
		ClustersAreaWidth = source.ClustersAreaWidth;
		DealsAreaWidth = source.DealsAreaWidth;
		// Widths are also pushed straight onto the area controls when the owner window already
		// exists.
		QuotesArea? quotesArea = OwnerWindow?.QuotesArea;
		ClustersArea? clustersArea = OwnerWindow?.ClustersArea;
		DealsArea? dealsArea = OwnerWindow?.DealsArea;
		if (quotesArea != null)
		{
			quotesArea.Width = source.QuotesAreaWidth;
		}

		if (clustersArea != null)
		{
			clustersArea.Width = source.ClustersAreaWidth;
			clustersArea.IsExpandedArea = source.IsClustersAreaExpanded;
		}

		if (dealsArea != null)
		{
			dealsArea.Width = source.DealsAreaWidth;
			dealsArea.IsExpandedArea = source.IsDealsAreaExpaned;
		}

		ClusterElementWidth = source.ClusterElementWidth;
	}

	internal void ToggleShowFPS()
	{
		ShowFPS = !ShowFPS;
		OwnerWindow?.UpdateForeground(false);
	}

	internal void ChangeScalePrice(object? scalePrice, bool raiseSaving = true, bool raiseResubscribeOrderBook = true,
		bool forceSaving = false)
	{
		// _isSetMarker makes any nested call during the update return at once; the finally block
		// clears it even if conversion throws.
		if (_isSetMarker)
		{
			return;
		}

		// Old values are captured first so the save and resubscribe checks compare the state
		// before and after the whole update.
		int oldPrice = UserSettings.ScalePrice;
		decimal oldPercent = UserSettings.ScalePercent;
		_isSetMarker = true;
		try
		{
			if (UserSettings.ScalesViewMode == DOMScalesViewMode.Price)
			{
				int newPrice = Convert.ToInt32(scalePrice, CultureInfo.InvariantCulture);
				if (!newPrice.Equals(UserSettings.ScalePrice))
				{
					UserSettings.ScalePrice = newPrice;
				}
			}
			else
			{
				decimal newPercent = Convert.ToDecimal(scalePrice, CultureInfo.InvariantCulture);
				if (!newPercent.Equals(UserSettings.ScalePercent))
				{
					UserSettings.ScalePercent = newPercent;
					// A whole percent derives the price scale from FindMaxScalePrice and clears
					// the scrolled flag; a fractional percent is treated as scrolled and leaves
					// the price scale alone.
					if (HasWholePercent(newPercent))
					{
						WasScalePercentScrolled = false;
						UserSettings.ScalePrice = FindMaxScalePrice(newPercent);
					}
					else
					{
						WasScalePercentScrolled = true;
					}
				}
			}
		}
		finally
		{
			_isSetMarker = false;
		}

		DOMWindow? window = OwnerWindow;
		if (window != null && !window.NeedScroll)
		{
			OwnerWindow!.UpdateForeground(false);
		}

		// Without a symbol the change is redrawn but not refreshed, saved or synced.
		if (Symbol == null)
		{
			return;
		}

		ProgramCore.BusService.SendMessage(this, this, new RefreshQuotesMessage());

		bool isChangedPrice = oldPrice != UserSettings.ScalePrice;
		bool isChangedPercent = oldPercent != UserSettings.ScalePercent;
		// forceSaving stores the settings even when neither scale value changed.
		if (raiseSaving && (isChangedPrice || isChangedPercent || forceSaving))
		{
			var key = Symbol.GetHashCode();
			DOMUserConfig.AddOrUpdateSettings(key,
				UserSettings.Clone(key.ToString(CultureInfo.InvariantCulture)));
		}

		// The order book is resubscribed only for a price-scale change on an exchange that
		// supports scale sync, and only when the caller allows it.
		if (isChangedPrice && TradingUserConnection.ExchangeStorage[Symbol.Exchange]
				.IsSupportScaleSync && raiseResubscribeOrderBook)
		{
			ScaleSyncExecutor.Execute(ResubscribeOrderBookSymbols);
		}
	}

	internal void SendScaleSyncMessage()
	{
		if (Symbol == null
			|| !TradingUserConnection.ExchangeStorage[Symbol.Exchange].IsSupportScaleSync)
		{
			return;
		}

		// Sent to every DomViewModel, with the value matching the current mode and the symbol hash
		// so receivers can match the symbol.
		ProgramCore.BusService.SendMessage(this, typeof(DomViewModel),
			new DOMSetScaleMessage(
				UserSettings.ScalesViewMode == DOMScalesViewMode.Price
					? UserSettings.ScalePrice
					: UserSettings.ScalePercent, UserSettings.ScalesViewMode, Symbol.GetHashCode()));
	}

	internal void ChangeScalePriceToGroup(object? scalePrice, DOMScalesViewMode scaleMode)
	{
		// find owner in the group
		DockFactory.FindOwner<TabGroupViewModel>(this)?.ChangeScalePrice(scalePrice, scaleMode);
		// The popup closes whether or not a tab group owner was found.
		ChangeScalePopupVisibility(false);
	}

	internal void ChangeTimeFrame(TimeFrame frame)
	{
		TimeFrame = frame;

		if (Symbol == null)
		{
			return;
		}

		// The time frame is stored even without a symbol, but the menu is closed only when one is
		// set.
		ProgramCore.ContextMenuManager.CloseContextMenu(timeFrameId);
	}

	internal void ChangeViewMode(ClustersType viewMode)
	{
		UserSettings.Mode = viewMode;
		if (Symbol == null)
		{
			return;
		}

		DOMWindow? owner = OwnerWindow;
		if (owner != null)
		{
			// Switching cluster mode flags the window for a size update before the mode is saved
			// per symbol.
			owner.NeedUpdateSize = true;
		}

		var key = Symbol.GetHashCode();
		DOMUserConfig.AddOrUpdateSettings(key, UserSettings.Clone(key.ToString(CultureInfo.InvariantCulture)));
	}

	internal void ShowLevelsEditor(PriceLevelType levelType)
	{
		// The editor opens only when the active docking window is hosted in the main window.
		if (ProgramCore.DockingManager.ActiveWindow?.Host is not MainWindow main)
		{
			return;
		}

		// A full-screen window, when present, owns the editor, and the editor copies that owner's
		// Topmost setting.
		Window window = (Window?)FullScreenWindowOwner ?? main;
		var levelsEditor = new PriceLevelsEditor(this, levelType)
		{
			Title = ProgramCore.Localizer["PricesEditorTitleType"],
			Topmost = window.Topmost
		};

		ProgramCore.BusService.SendMessage(this, ProgramCore.DockingManager,
			new ShowWindowMessage(levelsEditor, window, true));
	}

	internal void ClearLevels()
	{
		// Only simple levels are removed; signal levels are cleared separately below.
		Symbol?.PriceLevels.Remove(PriceLevelType.Simple);
	}

	internal void ClearSignalLevels()
	{
		Symbol?.PriceLevels.Remove(PriceLevelType.Signal);
	}

}
