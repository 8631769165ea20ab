/*
 * Builds and dispatches DOM orders, and also holds helpers for theme colors, prop-account buying
 * power, auto-centering and tab alerts. The hotkey entry points BuyByLimit and BuyByStop work out
 * a price, a stop price and an order type, then hand them to PlaceOrder. PlaceOrder checks the
 * symbol, connection, close mode and auction state, builds an Order, may rewrite it as a strategic
 * stop-loss or take-profit, and sends it to the trading system over the bus. Buying power reaches
 * the view through SetPropFreeBuyingPower, which redraws the middle area only when the value
 * changes. TryGetAutoCenterPrice reads the published quotes under the working-quotes lock and
 * rejects snapshots built for another symbol, scale or order-book generation.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.HighPerformance;
using DynamicData.Binding;
using EnumsNET;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Docking;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Data;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.Windows.DOM;
using Braroro.Enums;
using TradeApp.Windows.DOM.Indicators;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class DomViewModel : RenderContextBase, IAssetListener, IWindowViewModel, IBusSender, IRenderObjectModel,
	IHasConnection, IBusListener, IDockTabProvider, ILinkListener, ILinkSender, ISymbolsSelector, ITickListener, IOrderBookListener,
	IOrderListener, IPositionListener, IBannedStatusListener, IBatchTickersListener, IFundingInfoListener, IMarkPriceListener,
	IAuctionInfoListener, IPropBraroroPortfolioListener
{
	/// <summary>
	/// Copies brushes and colors from the theme dictionary into the given settings, together with
	/// fixed button and area metrics. If the dictionary for the theme variant is missing, nothing
	/// is changed. The Color casts unbox, so a missing color resource throws, while a missing brush
	/// resource leaves its property null.
	/// </summary>
	internal static void InitUserTheme(VisualSettings theme)
	{
		// The theme variant comes from DefaultSettings.InterfaceTheme, not from the settings
		// object being filled.
		var currentTheme = ConfigManager.GetAvaloniaTheme(DefaultSettings.InterfaceTheme);
		Application.Current.Resources.ThemeDictionaries.TryGetValue(currentTheme, out var resource);
		if (resource is null)
			return;
		resource.TryGetResource("main_bg_brush", currentTheme, out var mainBgBrush);
		resource.TryGetResource("popup_bg_2_brush", currentTheme, out var themeBackground2Brush);
		resource.TryGetResource("dropdown_bg", currentTheme, out var background3Background2);
		resource.TryGetResource("dropdown_bg_brush", currentTheme, out var background3BgBrush);
		resource.TryGetResource("main_header_bg_brush", currentTheme, out var mainHeaderBgBrush);

		resource.TryGetResource("secondary_button_bg_brush", currentTheme, out var themeBackgroundAlpha1Brush);
		resource.TryGetResource("secondary_button_hover_bg_brush", currentTheme, out var themeBackgroundAlpha2Brush);
		resource.TryGetResource("alpha_3_brush", currentTheme, out var themeBackgroundAlpha3Brush);

		resource.TryGetResource("divider_border_brush", currentTheme, out var dividerBorderBrush);
		resource.TryGetResource("text_02_brush", currentTheme, out var text02Brush);

		resource.TryGetResource("divider_border", currentTheme, out var dividerBorder);
		resource.TryGetResource("alpha_2", currentTheme, out var focusedControlButtonBackgroundColor);
		resource.TryGetResource("main_header_bg", currentTheme, out var mainHeaderBg);
		resource.TryGetResource("alpha_3", currentTheme, out var hoveredControlButtonBackgroundColor);
		resource.TryGetResource("text_01", currentTheme, out var controlButtonActiveFontColor);

		resource.TryGetResource("text_03", currentTheme, out var text03ForeCcolor);
		resource.TryGetResource("icon_1", currentTheme, out var icon1Color);
		resource.TryGetResource("icon_2", currentTheme, out var icon2Color);
		resource.TryGetResource("QuotesMarkerBackColor", currentTheme, out var quotesMarkerBackColor);

		resource.TryGetResource("QuotesStopSecondBackColor", currentTheme, out var quotesStopSecondBackColor);
		resource.TryGetResource("QuotesTPSecondBackColor", currentTheme, out var quotesTPSecondBackColor);
		resource.TryGetResource("QuotesSLSecondBackColor", currentTheme, out var quotesSLSecondBackColor);
		resource.TryGetResource("order_green_bg", currentTheme, out var orderGreenBg);
		resource.TryGetResource("order_red_bg", currentTheme, out var orderRedBg);
		resource.TryGetResource("order_yellow_bg", currentTheme, out var orderYellowBg);

		resource.TryGetResource("ping_good_bg", currentTheme, out var pingGoodBg);
		resource.TryGetResource("yellow", currentTheme, out var yellow);
		resource.TryGetResource("red", currentTheme, out var red);
		resource.TryGetResource("green", currentTheme, out var green);

		theme.MainBgBrush = (SolidColorBrush)mainBgBrush;
		theme.ThemeBackground2Brush = (SolidColorBrush)themeBackground2Brush;
		theme.Background3BgBrush = (SolidColorBrush)background3BgBrush;
		theme.MainHeaderBgBrush = (SolidColorBrush)mainHeaderBgBrush;
		// Background3Bg takes the "dropdown_bg" color, while Background3BgBrush takes the separate
		// "dropdown_bg_brush" resource.
		theme.Background3Bg = (Color)background3Background2;
		theme.ThemeBackgroundAlpha1Brush = (SolidColorBrush)themeBackgroundAlpha1Brush;
		theme.ThemeBackgroundAlpha2Brush = (SolidColorBrush)themeBackgroundAlpha2Brush;
		theme.ThemeBackgroundAlpha3Brush = (SolidColorBrush)themeBackgroundAlpha3Brush;
		theme.DividerBorderBrush = (SolidColorBrush)dividerBorderBrush;
		theme.Text02Brush = (SolidColorBrush)text02Brush;
		theme.Text03ForeCcolor = (Color)text03ForeCcolor;
		theme.Icon1Color = (Color)icon1Color;
		theme.Icon2Color = (Color)icon2Color;
		theme.HoveredVolumeButtonBackgroundColor = (Color)hoveredControlButtonBackgroundColor;

		// From here on, the sizes, margins and roundings are constants and do not depend on the
		// theme.
		theme.VolumeButtonPaddingX = 8;
		theme.VolumeButtonPaddingY = 2;
		theme.VolumeButtonMarginX = 4;
		theme.VolumeButtonMarginY = 1;
		theme.VolumeButtonRoundX = 2;
		theme.VolumeButtonRoundY = 2;
		theme.ControlButtonActiveFontColor = (Color)controlButtonActiveFontColor;
		theme.FocusedControlButtonBackgroundColor = (Color)focusedControlButtonBackgroundColor;
		// The alpha_3 color also serves as the hovered volume button background set above.
		theme.HoveredControlButtonBackgroundColor = (Color)hoveredControlButtonBackgroundColor;
		theme.ControlButtonWidth = 38;
		theme.ControlButtonHeight = 24;
		theme.ControlButtonMarginX = 4;
		theme.ControlButtonMarginY = 3;
		theme.ControlButtonRound = 6;
		theme.LeverageMaxPSMarginX = 3;
		theme.LeverageButtonMarginX = 6;
		theme.LeverageButtonMarginY = 6;
		theme.TeamAlertsButtonMarginX = 6;
		theme.TeamAlertsButtonMarginY = 6;
		theme.AreaBorderColor = (Color)mainHeaderBg;
		theme.AreaBorderWidth = 1;
		theme.AreaPaddingX = 0;
		theme.AreaPaddingY = 1;
		theme.QuoteBorderColor = (Color)dividerBorder;
		// The text_01 color is reused for the active control button font, the base quote font and
		// the cluster time font.
		theme.QuotesBaseFontColor = (Color)controlButtonActiveFontColor;
		theme.QuoteBorderWidth = 1;
		theme.QuoteFontSize = 10f;
		theme.QuotePadding = 0;
		theme.ClusterTimeFontColor = (Color)controlButtonActiveFontColor;
		theme.QuotesMarkerBackColor = (Color)quotesMarkerBackColor;
		theme.QuotesSLSecondBackColor = (Color)quotesSLSecondBackColor;
		theme.QuotesStopSecondBackColor = (Color)quotesStopSecondBackColor;
		theme.QuotesTPSecondBackColor = (Color)quotesTPSecondBackColor;
		theme.SLIndicatorBackColor = (Color)orderRedBg;
		theme.TPIndicatorBackColor = (Color)orderGreenBg;
		theme.LimitIndicatorBackgroundColor = (Color)orderYellowBg;
		theme.GoodPingColor = (Color)pingGoodBg;
		theme.AveragePingColor = (Color)yellow;
		theme.BadPingColor = (Color)red;
		theme.AlertSendedIconColor = (Color)green;
	}

	/// <summary>
	/// Returns how many whole lots the free buying power covers at the given price. It returns null
	/// if either input is missing or the price is zero or negative. Negative buying power counts as
	/// zero. Example: 1050 at price 100 floors to 10. Results too large for long saturate at
	/// long.MaxValue.
	/// </summary>
	internal static long? CalculatePropBuyingPowerLots(decimal? freeBuyingPower, decimal? instrumentPrice)
	{
		if (freeBuyingPower is null || instrumentPrice is null || instrumentPrice.Value <= 0)
			return null;

		var result = decimal.Floor(Math.Max(0, freeBuyingPower.Value) / instrumentPrice.Value);
		return result >= long.MaxValue ? long.MaxValue : (long)result;
	}

	/// <summary>
	/// The first account returned by the exchange account is treated as the active one; with no
	/// accounts there is no id.
	/// </summary>
	internal static int? GetActivePropAccountId(PropBraroroExchangeAccount account)
	{
		var accounts = account.GetAccounts();
		return accounts.Count > 0 ? accounts[0].Id : null;
	}

	/// <summary>
	/// Quote-range choice is delegated with preferLargerVisibleVolume switched off.
	/// </summary>
	internal static DomRange SelectQuoteRange(BidRange bid, AskRange ask, bool isOrderbookCrossed) =>
		DomRange.SelectQuoteRange(bid, ask, isOrderbookCrossed, preferLargerVisibleVolume: false);

	/// <summary>
	/// A set scale price always wins. Otherwise the result is the integer mean of whichever best
	/// prices are flagged. Example: ask 102 and bid 99 give 201 / 2 = 100. With no scale price, at
	/// least one flag must be true, because otherwise count is zero and long division throws.
	/// </summary>
	internal long GetCenterPrice(bool hasAsks, bool hasBids)
	{
		var scalePrice = ToOptionalPrice(RenderScalePrice);
		if (scalePrice.HasValue)
			return scalePrice.GetValueOrDefault();

		long sum = 0;
		var count = 0L;
		if (hasAsks)
		{
			sum += BestAsk;
			count++;
		}

		if (hasBids)
		{
			sum += BestBid;
			count++;
		}

		return sum / count;
	}

	/// <summary>
	/// Computes the auto-center price from the last published quotes snapshot, under
	/// _workingQuotesLock. The snapshot must match the current symbol by reference, the scale price
	/// and the visible-quotes generation, or the method returns false with price 0.
	/// </summary>
	internal bool TryGetAutoCenterPrice(out long price)
	{
		using var _ = _workingQuotesLock.EnterScope();
		var quotes = Volatile.Read(in _publishedQuotes);
		var symbol = Symbol;
		var scalePrice = RenderScalePrice;
		var orderBookGeneration = Volatile.Read(in _visibleQuotesGeneration);
		price = 0;
		if (symbol is null || !ReferenceEquals(quotes.Symbol, symbol) || quotes.RenderScalePrice != scalePrice ||
		    quotes.OrderBookGeneration != orderBookGeneration)
			return false;

		// An auction price takes priority over the bid/ask-based center. DomAutoCentering also
		// receives a flag that is true only for Kucoin symbols.
		if (quotes.AuctionPrice is { } auctionPrice)
			price = auctionPrice;
		else if (!DomAutoCentering.TryGetCenterPrice(quotes.BestBid, quotes.BestAsk, scalePrice, out price,
			         symbol.Exchange == ExchangeType.Kucoin))
			return false;

		// Symbol, scale and generation are read again after the calculation, so a price computed
		// against state that has since moved is discarded and reset to 0.
		if (!ReferenceEquals(Symbol, symbol) || RenderScalePrice != scalePrice ||
		    Volatile.Read(in _visibleQuotesGeneration) != orderBookGeneration)
		{
			price = 0;
			return false;
		}

		return true;
	}

	/// <summary>
	/// Pulls free margin for the first account on the symbol's board. Any missing piece (a non-prop
	/// symbol, a non-prop account, no accounts, no portfolio) ends as null, which clears the shown
	/// buying power.
	/// </summary>
	internal void RefreshPropBuyingPower()
	{
		decimal? freeBuyingPower = null;
		if (Symbol is PropBraroroSymbol propSymbol && ActiveConnection?.Account is PropBraroroExchangeAccount account)
		{
			var accountId = GetActivePropAccountId(account);
			if (accountId.HasValue)
				freeBuyingPower = account.GetPortfolio(accountId.Value, propSymbol.BoardId)?.FreeMargin;
		}
		SetPropFreeBuyingPower(freeBuyingPower);
	}

	/// <summary>
	/// Push path from portfolio updates. An update is applied only when it belongs to the current
	/// prop symbol's board and to the active (first) account; others are ignored.
	/// </summary>
	internal void UpdatePropBuyingPower(PropBraroroExchangeAccount account, PropBraroroPortfolio portfolio)
	{
		if (Symbol is not PropBraroroSymbol propSymbol ||
		    portfolio.BoardId != propSymbol.BoardId ||
		    GetActivePropAccountId(account) != portfolio.AccountId)
			return;

		SetPropFreeBuyingPower(portfolio.FreeMargin);
	}

	/// <summary>
	/// Picks a reference price in this order: last tick, last ticker, the bid/ask mid, ask alone,
	/// bid alone. Each is converted with GetRealPrice, and only positive values count. Example:
	/// real bid 99 and real ask 101 give 100.
	/// </summary>
	internal decimal? GetPropInstrumentPrice()
	{
		if (Symbol is not PropBraroroSymbol symbol)
			return null;

		var lastTick = symbol.LastTick?.Price;
		if (lastTick is > 0)
			return symbol.GetRealPrice(lastTick.Value);
		var lastPrice = symbol.LastTicker?.LastPrice;
		if (lastPrice is > 0)
			return symbol.GetRealPrice(lastPrice.Value);
		var bidPrice = symbol.OrderBook.BestBid;
		var askPrice = symbol.OrderBook.BestAsk;
		if (bidPrice > 0 && askPrice > 0)
			return (symbol.GetRealPrice(bidPrice) + symbol.GetRealPrice(askPrice)) / 2;
		if (askPrice > 0)
			return symbol.GetRealPrice(askPrice);
		if (bidPrice > 0)
			return symbol.GetRealPrice(bidPrice);
		return null;
	}

	/// <summary>
	/// Equal values, including two nulls, return early, so the middle area is redrawn only on an
	/// actual change.
	/// </summary>
	internal void SetPropFreeBuyingPower(decimal? freeBuyingPower)
	{
		if (_propFreeBuyingPower == freeBuyingPower)
			return;
		_propFreeBuyingPower = freeBuyingPower;
		OwnerWindow?.UpdateMiddle();
	}

	internal void CancelTabAlertAutoClear()
	{
		_owner?.CancelPendingTabAlertAnimationCompletion();
	}

	/// <summary>
	/// Marks the tab alerted and passes the owner a callback that clears the flag. The enclosing
	/// tab document, if any, is flagged as well.
	/// </summary>
	internal void SetVolumePrintNotificationTabAlert()
	{
		IsTabAlerted = true;
		_owner?.SetAlertedState(Symbol?.PriceLevels, () => IsTabAlerted = false);
		DockFactory.FindOwner<TabDocumentViewModel>(this)?.SetAlertedState();
	}

	/// <summary>
	/// Guards run in a fixed order: symbol, order-book playback, a user connection for the symbol
	/// type, close mode, then auction. Each rejection is traced and returns quietly. Exceptions are
	/// traced with the call arguments and rethrown.
	/// </summary>
	internal void PlaceOrder(long? price, long? stopPrice, decimal quantity, OrderSide side, OrderType type, bool processStrategicByCurrentPrice = true)
	{
		try
		{
			var symbol = Symbol;
			var connection = ActiveConnection;
			// Symbol, connection and indicator are read once into locals, so every check and the
			// built order use the same values.
			var indicatorState = TradingIndicator;
			if (symbol is null)
			{
				TraceOrderRejected("NoSymbol");
				return;
			}
			if (IsEform(symbol))
			{
				TraceOrderRejected("OrderBookPlayback");
				return;
			}
			var exchange = connection?.GetUserConnection(symbol.Type);
			if (exchange is null)
			{
				TraceOrderRejected("NoActiveConnection");
				return;
			}

			// In close mode an order must reduce an existing position. Example: a long position of
			// 5 rejects a Buy and accepts a Sell.
			var isCloseMode = indicatorState.HasAnyFlags(IndicatorState.Close | IndicatorState.AltClose);
			var currentPosition = connection?.Account?.GetPosition(symbol);
			if (isCloseMode && (currentPosition is null || side == (currentPosition.Quantity > 0 ? OrderSide.Buy : OrderSide.Sell)))
			{
				TraceOrderRejected("CloseModeWithoutReducingPosition", FormattableStringFactory.Create(
					"side={0} quantity={1} indicator={2}", side, quantity, indicatorState));
				return;
			}
			if (IsHotkeyTradingBlockedByAuction())
			{
				TraceOrderRejected("AuctionTradingMode", FormattableStringFactory.Create(
					"indicator={0}", indicatorState));
				return;
			}
			// connection cannot be null here, because exchange came from it. In close mode the
			// requested quantity is replaced by the full absolute position size, converted with
			// GetRealQuantity.
			var order = new Order(exchange.GenerateClientOrderID(), symbol, type, side, DateTime.UtcNow)
			{
				IsAltCloseMode = isCloseMode,
				IsPositionClose = isCloseMode,
				Price = price,
				CurrentPriceService = price,
				Quantity = isCloseMode && currentPosition != null
					? symbol.GetRealQuantity(Math.Abs(currentPosition.Quantity))
					: quantity,
				ExchangeConnectionID = connection.ID
			};

			// Stop and trigger types carry the stop price, and their market variants drop the
			// limit price. Trigger variants buy when the stop is above the reference price (last
			// tick, else last ticker, else the bid/ask mid). Example: stop 105 with a last tick of
			// 100 gives a Buy trigger.
			if (type is OrderType.StopLimit or OrderType.StopMarket or OrderType.TriggerLimit or OrderType.TriggerMarket)
			{
				order.IsTrigger = true;
				order.StopPrice = stopPrice;
				if (type is OrderType.StopMarket or OrderType.TriggerMarket)
					order.Price = null;
				if (type is OrderType.TriggerLimit or OrderType.TriggerMarket)
					order.TriggerSide = (decimal?)stopPrice > (symbol.LastTick?.Price ?? symbol.LastTicker?.LastPrice ?? (decimal)(BestBid + BestAsk) / 2)
						? OrderSide.Buy
						: OrderSide.Sell;
			}

			// With SL/TP active, the order is rebuilt as a position-closing trigger with no limit
			// price, on the side opposite to the position. The stop sits at the current price
			// unless processStrategicByCurrentPrice is false. Trigger settings from the step above
			// are not carried into the new order.
			if (indicatorState.HasAnyFlags(IndicatorState.SlTp))
			{
				var orderPrice = processStrategicByCurrentPrice ? CurrentPrice : price;
				if (currentPosition?.Quantity > 0)
				{
					order = new(exchange.GenerateClientOrderID(), order.Symbol, order.Type, OrderSide.Sell, order.CreateTime)
					{
						ExchangeConnectionID = order.ExchangeConnectionID,
						ClientID = order.ClientID,
						IsAltCloseMode = isCloseMode,
						IsPositionClose = true,
						Price = null,
						StopPrice = orderPrice
					};
					// For a long position, a trigger at or below the best bid counts as
					// stop-loss and one above it as take-profit.
					type = orderPrice <= BestBid ? OrderType.AppStopLoss : OrderType.AppTakeProfit;
				}
				else
				{
					order = new(exchange.GenerateClientOrderID(), order.Symbol, order.Type, OrderSide.Buy, order.CreateTime)
					{
						ExchangeConnectionID = order.ExchangeConnectionID,
						ClientID = order.ClientID,
						IsAltCloseMode = isCloseMode,
						IsPositionClose = true,
						Price = null,
						StopPrice = orderPrice
					};
					// For a short or no position, a trigger at or above the best ask counts as
					// stop-loss and one below it as take-profit.
					type = orderPrice >= BestAsk ? OrderType.AppStopLoss : OrderType.AppTakeProfit;
				}

				// type is always one of these two here, so the new order takes the requested
				// quantity rather than the position size.
				if (type is OrderType.AppStopLoss or OrderType.AppTakeProfit)
					order.Quantity = quantity;

				order.Type = type;

				// Стратегические ордера
				var stopOrders = TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.GetStrategicOrders(connection, symbol);
				// If a strategic order of the same type already sits on the same screen row
				// (compared via PriceToY), it is cancelled and nothing new is placed, so repeating
				// the action on that row removes the order.
				if (stopOrders.Count > 0)
				{
					var sameSideOrder = stopOrders.Find(o => o.Type == type);
					if (sameSideOrder?.StopPrice is { } oldStopPrice && order.StopPrice is { } newStopPrice &&
					    PriceToY(oldStopPrice) == PriceToY(newStopPrice))
					{
						ProgramCore.BusService.SendMessage(this, TradingSystem.TradingCore.TradingSystem, new InputCancelOrder(sameSideOrder)
						{
							SourceID = OwnerWindow?.ID
						});
						TraceDomDecision(AppNotification.DomTradeActionCompleted, "StrategicOrderCancellationDispatched", order: sameSideOrder);
						return;
					}
				}
			}

			// Spot orders in close mode go out as a dedicated spot-close message; everything else
			// goes out as a plain place-order message.
			TraceDomDecision(AppNotification.DomOrderDispatched, order: order);
			if (order.Symbol.Type == SymbolType.Spot && isCloseMode)
				ProgramCore.BusService.SendMessage(this, TradingSystem.TradingCore.TradingSystem, new InputPlaceSpotCloseOrder(order)
				{
					SourceID = OwnerWindow?.ID
				});
			else
				ProgramCore.BusService.SendMessage(this, TradingSystem.TradingCore.TradingSystem, new InputPlaceOrder(order)
				{
					SourceID = OwnerWindow?.ID
				});
		}
		catch (Exception ex)
		{
			TraceDomDecision(AppNotification.DomTradeActionFailed, null,
				FormattableStringFactory.Create("price={0} stopPrice={1} quantity={2} side={3} type={4}",
					price, stopPrice, quantity, side, type), null, ex);
			throw;
		}
	}

	/// <summary>
	/// Besides returning true in auction mode, this publishes a toast on every blocked call.
	/// </summary>
	internal bool IsHotkeyTradingBlockedByAuction()
	{
		if (!AuctionMode)
			return false;
		ProgramCore.Notifier.PublishToast(AppNotification.AuctionHotkeyTradingBlocked, Symbol?.Title ?? string.Empty);
		return true;
	}

	/// <summary>
	/// The base price is the best bid when useOffset is set, otherwise CurrentPrice.
	/// LimitOrderRange is added either as is or as a percentage of the base price, truncated to
	/// long. Example: 0.5 percent of 20000 gives an offset of 100 and a limit of 20100.
	/// </summary>
	internal void BuyByLimit(bool useOffset = false, bool forceStop = false)
	{
		// The scope is disposed when the method returns, on every exit path including the early
		// rejections.
		using var sendScope = BeginHotkeyOrderSendScope("BuyByLimit",
			FormattableStringFactory.Create("useOffset={0} forceStop={1}", useOffset, forceStop));
		if (IsConnectionPreviewMode)
		{
			TraceOrderRejected("ConnectionPreviewMode");
			return;
		}
		// In preview mode the hotkey places nothing and the user is told why.
		if (IsPreviewMode)
		{
			ShowPreviewMessage();
			return;
		}
		// A missing symbol yields 0, which the check below rejects.
		var price = useOffset ? Symbol?.OrderBook.BestBid ?? 0 : CurrentPrice;
		if (price <= 0)
		{
			TraceOrderRejected("InvalidPrice", FormattableStringFactory.Create("price={0}", price));
			return;
		}

		decimal precent = useOffset ? UserSettings.TradingConfig.LimitOrderRange : 0;
		if (UserSettings.TradingConfig.LimitOrderRangeIsPercent)
			precent *= (decimal)price / 100;
		long offset = (long)precent;

		var type = OrderType.Limit;
		long? placePrice = price + offset;
		long? stopPrice = null;
		// forceStop turns the base price into a stop price and lets CalculateOffsetStopPrice choose the limit
		// price and order type.
		if (forceStop)
		{
			stopPrice = price;
			placePrice = CalculateOffsetStopPrice(OrderSide.Buy, stopPrice, ref type);
		}
		else
			HandleTradingIndicatorUpdate(OrderSide.Buy, price, ref placePrice, ref stopPrice, ref type);

		// The volume is sized on the stop price when one exists, otherwise on the limit price.
		var buyPrice = stopPrice ?? placePrice;
		if (!buyPrice.HasValue)
		{
			TraceOrderRejected("InvalidPrice", FormattableStringFactory.Create("price={0}", price));
			return;
		}

		PlaceOrder(placePrice, stopPrice, GetActiveVolume(buyPrice.Value), OrderSide.Buy, type);
	}

	/// <summary>
	/// Places a buy stop starting as a stop-market order. CalculateOffsetStopPrice may change the
	/// type and supplies the limit price.
	/// </summary>
	internal void BuyByStop()
	{
		using var sendScope = BeginHotkeyOrderSendScope("BuyByStop");
		if (IsConnectionPreviewMode)
		{
			TraceOrderRejected("ConnectionPreviewMode");
			return;
		}
		if (IsPreviewMode)
		{
			ShowPreviewMessage();
			return;
		}
		// A missing symbol or tick falls back to 0, which leads to the stop-price rejection below.
		var nearestOffer = Symbol?.OrderBook.BestAsk ?? 0L;
		var lastTick = Symbol?.LastTick?.Price ?? 0L;
		var type = OrderType.StopMarket;
		// The stop goes one step above the last tick when the last tick is positive and at or above
		// the best ask, so the stop sits beyond the current trade price. Example: ask 100 with last tick
		// 100 gives a stop at 101.
		var stopPrice = lastTick > 0 && lastTick >= nearestOffer ? lastTick + 1 : nearestOffer;
		var price = CalculateOffsetStopPrice(OrderSide.Buy, stopPrice, ref type);
		// This check runs after CalculateOffsetStopPrice, so CalculateOffsetStopPrice also receives a stop price of zero
		// or below before the order is rejected.
		if (stopPrice <= 0)
		{
			TraceOrderRejected("InvalidPrice", FormattableStringFactory.Create("price={0}", stopPrice));
			return;
		}

		// The volume is sized on the stop price, not on the limit price that
		// CalculateOffsetStopPrice returned.
		PlaceOrder(price, stopPrice, GetActiveVolume(stopPrice), OrderSide.Buy, type);
	}
}
