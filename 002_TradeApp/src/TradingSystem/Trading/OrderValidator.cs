using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using System.Globalization;
using EnumsNET;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Trading;

/// <summary>
/// Валидатор торгового ордера перед отправкой на биржу.
/// Выполняет комплексную проверку ордера на соответствие фильтрам биржи и стратегическим ограничениям.
/// </summary>
/// <remarks>
/// <para>
/// Основные задачи валидатора:
/// </para>
/// <list type="number">
/// <item>
/// <description>Проверка поддержки типа ордера биржей</description>
/// </item>
/// <item>
/// <description>Применение биржевых фильтров (цена, количество, лот)</description>
/// </item>
/// <item>
/// <description>Проверка стратегических ограничений (SL/TP для позиций)</description>
/// </item>
/// <item>
/// <description>Автоматическая корректировка цены и количества</description>
/// </item>
/// <item>
/// <description>Разделение больших ордеров на части</description>
/// </item>
/// </list>
/// </remarks>
internal sealed class OrderValidator
{
    /// <summary>
    /// Вычисляет смещённую цену для гарантированного принятия limit-ордера биржей.
    /// Для sell-ордера возвращает нижнюю границу цены, для остальных - верхнюю.
    /// </summary>
    /// <param name="symbol">Символ</param>
    /// <param name="side">Сторона ордера</param>
    /// <param name="price">Текущая цена</param>
    /// <returns>Смещённая цена</returns>
    /// <remarks>
    /// Величина смещения зависит от настроек множителей цены символа.
    /// </remarks>
    public static long GetOffsetPrice(Symbol symbol, OrderSide side, long price)
    {
        // A zero multiplier means the symbol sets none, so a fallback of 10% above the price is
        // used.
        var multiplierUp = symbol.MultiplierUp == 0 ? 1.1m : symbol.MultiplierUp;
        var multiplierDown = symbol.MultiplierDown == 0 ? 0.9m : symbol.MultiplierDown;

        // Adding one tick keeps the price strictly inside the band. For example, price 1000 with
        // multiplier 0.9 gives max(MinPrice, 900) + 1 = 901 when MinPrice is below 900.
        var lowerPrice = System.Math.Max(symbol.MinPrice, (long)(multiplierDown * price)) + 1;
        // With price 1000 and multiplier 1.1, this gives min(MaxPrice, 1100) - 1 = 1099 when
        // MaxPrice is above 1100 or 0 (no bound set, as Validate reads it).
        var upperPrice = (symbol.MaxPrice is 0 ? (long)(multiplierUp * price) : System.Math.Min(symbol.MaxPrice, (long)(multiplierUp * price))) - 1;

        // Buy and any side other than Sell take the upper bound, and only Sell takes the lower
        // bound.
        return side is not OrderSide.Sell ? upperPrice : lowerPrice;
    }

    /// <summary>
    /// Выполняет полную валидацию ордера перед отправкой на биржу.
    /// </summary>
    /// <param name="order">Ордер для валидации</param>
    /// <returns>Результат валидации с валидным ордером или ошибкой</returns>
    /// <remarks>
    /// <para>
    /// Порядок валидации:
    /// </para>
    /// <list type="number">
    /// <item>
    /// <description>Проверка поддержки OrderType биржей</description>
    /// </item>
    /// <item>
    /// <description>Проверка стратегических ограничений (SL/TP для позиций)</description>
    /// </item>
    /// <item>
    /// <description>Корректировка цены для market-ордеров</description>
    /// </item>
    /// <item>
    /// <description>Проверка ценовых фильтров (MIN/MAX PRICE)</description>
    /// </item>
    /// <item>
    /// <description>Проверка лотовых фильтров (MIN_LOT)</description>
    /// </item>
    /// <item>
    /// <description>Коррекция цен percent-price-фильтра</description>
    /// </item>
    /// <item>
    /// <description>Проверка лотности и корректировка количества</description>
    /// </item>
    /// <item>
    /// <description>Разделение на части при превышении лимита</description>
    /// </item>
    /// </list>
    /// </remarks>
    public OrderValidationResult Validate(Order order)
    {
        var symbol = order.Symbol;
        var result = new OrderValidationResult(order);
        // The connection can be missing, and later steps then go on without the order-type check
        // or a position lookup.
        var exchangeUserConnection = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID];
        var userConnection = exchangeUserConnection?.GetUserConnection(order.Symbol.Type);

        #region Проверка OrderType
        // The check is skipped when there is no connection for this symbol type. The result is
        // returned with IsValid still unset, which means rejection.
        if (userConnection is not null && userConnection.IsSupportOrder(order) is false)
        {
            ProgramCore.Notifier.PublishToast(AppNotification.ExchangeOrderTypeNotSupported, order.Type);
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderTypeNotSupported, [symbol.Exchange, symbol.Type, order.Type]);

            return result;
        }
        #endregion

        #region Strategic filter
        // Trigger orders return before the price, lot, step and split checks, so they reach the
        // exchange unchanged.
        if (order.Type is OrderType.TriggerLimit or OrderType.TriggerMarket)
        {
            /// стратегическая фильтрация для этого OrderType не нужна
            result.IsValid = true;
            result.AddValidOrder(order);

            return result;
        }

        var position = exchangeUserConnection?.Account.GetPosition(order.Symbol);

        if (order.Type is OrderType.StopLoss or OrderType.TakeProfit or OrderType.AppStopLoss or OrderType.AppTakeProfit)
        {
            /// стоп-ордера должны иметь соответствующую позицию
            if (position is not null && position.IsClosed is false)
            {
                /// позиция была найдена и она не закрыта - стратегическая фильтрация пройдена
            }
            else
            {
                // A toast is shown only when a closed position exists. A missing position is only
                // logged.
                if (position is not null)
                {
                    var settings = new NotificationSettings(NotificationType.Toast).WithExchange(symbol.Exchange);
                    ProgramCore.Notifier.Publish(AppNotification.OrderStrategicRejectedNotification, settings);
                }

                ProgramCore.LogManager.Logging(AppNotification.OrderStrategicRejectedNotification, order);

                return result;
            }
        }
        #endregion

        #region Price
        // Because && binds tighter than or, the null check applies to both Market and StopMarket.
        if (order.Type is OrderType.Market or OrderType.StopMarket && order.Price is not null)
        {
            order.Price = null;
        }

        // A zero MinPrice or MaxPrice means that bound is not set and is not checked.
        if (order.Price is not null && ((symbol.MinPrice is not 0 && order.Price < symbol.MinPrice) || (symbol.MaxPrice is not 0 && order.Price > symbol.MaxPrice)))
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangePriceFilter, order);

            return result;
        }

        if (order.StopPrice is not null && ((symbol.MinPrice is not 0 && order.StopPrice < symbol.MinPrice) || (symbol.MaxPrice is not 0 && order.StopPrice > symbol.MaxPrice)))
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeStopPriceFilter, order);

            return result;
        }

        // Exchange StopLoss and TakeProfit orders skip the minimum-quantity check. App-side stop
        // orders do not skip it.
        if (order.Type is not OrderType.TakeProfit and not OrderType.StopLoss)
        {
            if (symbol.MinQuantity != 0 && order.Quantity < symbol.MinQuantity)
            {
                AppRestExceptionInfo? response = null;
                // The connection may fill response with exchange error details. These feed the
                // error code and the knowledge-base anchor.
                var minNotionalException = exchangeUserConnection?.GetMinNotionalNotification(order, ref response);
                var settings = new NotificationSettings(NotificationType.Both).WithExchange(symbol.Exchange)
                                                                              .WithErrorCode(response?.ExchangeID)
                                                                              .WithKBAnchor(response?.KnowledgeBaseLink ?? "_");

                if (minNotionalException is not null)
                {
                    ProgramCore.Notifier.Publish(AppNotificationGroupType.Trading, Avalonia.Controls.Notifications.NotificationType.Warning, minNotionalException, settings);
                }
                else
                {
                    ProgramCore.Notifier.Publish(AppNotification.ExchangeMinLotFilter, settings);
                }

                ProgramCore.LogManager.Logging(AppNotification.ExchangeMinLotFilter, order);

                return result;
            }
        }
        #endregion

        #region Percent-price-by-side filter
        if (order.Type is OrderType.StopLimit && symbol.MultiplierDown != 0 && symbol.MultiplierUp != 0)
        {
            if (order.StopPrice is not null)
            {
                var price = order.Price ?? 0;
                // A buy StopLimit with no price starts at long.MaxValue, so the clamp below lifts
                // it to the top of the allowed band.
                var adjustedPrice = price is 0 && order.Side is OrderSide.Buy ? long.MaxValue : price;
                // The band is derived from the stop price, not the current price. For example,
                // stop 1000 with multipliers 0.9 and 1.1 gives a range of 901..1099, capped by the
                // symbol's limits (a zero MaxPrice sets no upper limit).
                var minPrice = System.Math.Max(order.Symbol.MinPrice, (long)((symbol.MultiplierDown * order.StopPrice) ?? 0)) + 1;
                var maxPrice = (order.Symbol.MaxPrice is 0 ? (long)((symbol.MultiplierUp * order.StopPrice) ?? 0) : System.Math.Min(order.Symbol.MaxPrice, (long)((symbol.MultiplierUp * order.StopPrice) ?? 0))) - 1;

                // The upper clamp runs first, so if the band is empty the lower bound wins.
                adjustedPrice = System.Math.Min(adjustedPrice, maxPrice);
                adjustedPrice = System.Math.Max(adjustedPrice, minPrice);

                // For a sell order with no price, price stays 0 here, so it is always raised to
                // minPrice and reported as corrected.
                if (adjustedPrice != price)
                {
                    order.Price = adjustedPrice;

                    ProgramCore.LogManager.Logging(AppNotification.OrderPercentPriceCorrected, order);

                    var settings = new NotificationSettings(NotificationType.Both).WithExchange(symbol.Exchange);
                    ProgramCore.Notifier.Publish(AppNotification.OrderPercentPriceCorrected, settings, price, adjustedPrice);
                }
            }
        }

        // A stop price equal to the last traded price would trigger at once, so the order is sent
        // as Market. Exchange StopLoss and TakeProfit keep their type.
        if (order.StopPrice is not null && order.Symbol.LastTicker is not null && order.StopPrice == order.Symbol.LastTicker.Value.LastPrice &&
            order.Type is not OrderType.StopLoss and not OrderType.TakeProfit)
        {
            order.Type = OrderType.Market;
            order.Price = null;
        }
        #endregion

        #region LOT_SIZE / MIN_QTY
        // This runs after the Market conversion, so the converted order is split by
        // MarketMaxQuantity below.
        if (symbol.StepSize != 0 && order.Quantity % symbol.StepSize != 0)
        {
            var origQty = order.Quantity;

            order.Quantity = order.Symbol.AdjustQuantityByStepSize(order.Quantity);

            ProgramCore.LogManager.Logging(AppNotification.OrderQuantityCorrected, [order, origQty, order.Quantity]);

            var settings = new NotificationSettings(NotificationType.Both).WithExchange(symbol.Exchange);
            ProgramCore.Notifier.Publish(AppNotification.OrderQuantityCorrected, settings, origQty, order.Quantity);
        }

        // The order itself is the first valid order: the splitter adds its other parts after it.
        result.AddValidOrder(order);
        if (order.Type is OrderType.Market)
        {
            QuantitySplitter(userConnection, symbol, symbol.MarketMaxQuantity, ref order, ref result);
        }
        else
        {
            QuantitySplitter(userConnection, symbol, symbol.MaxQuantity, ref order, ref result);
        }
        #endregion

        result.IsValid = true;

        return result;
    }

    private void QuantitySplitter(IExchangeUserConnectionByType? userConnection, Symbol symbol, decimal maxQuantity, ref Order order, ref OrderValidationResult result)
    {
        // A zero maxQuantity means no limit is set, and the order is not split.
        if (maxQuantity != 0 && order.Quantity > maxQuantity)
        {
            var totalQuantity = order.Quantity;
            var resultQuantity = maxQuantity;

            // The original order keeps the first chunk. Each later chunk becomes a new order that
            // copies its fields.
            order.Quantity = maxQuantity;

            while (resultQuantity < totalQuantity)
            {
                // The last chunk takes the remainder. For example, total 25 with max 10 gives
                // chunks of 10, 10 and 5.
                var splittedQuantity = resultQuantity + maxQuantity < totalQuantity ? maxQuantity : totalQuantity - resultQuantity;

                resultQuantity += splittedQuantity;

                var splittedOrder = new Order(userConnection?.GenerateClientOrderID(), symbol, order.Type, order.Side, DateTime.Now);

                // Copying leaves ClientID alone, so each chunk keeps the ID generated for it.
                order.Map(splittedOrder);

                splittedOrder.Quantity = splittedQuantity;

                result.AddValidOrder(splittedOrder);
            }

            // This relies on the result already holding the original order as its first valid
            // order.
            result.ValidOrders[0].ClientID = order.ClientID; /// ордер остается ордером, не создаем новый
            result.ValidOrders[0].ExchangeOrderID = order.ExchangeOrderID; /// ордер остается ордером, не создаем новый

            ProgramCore.LogManager.Logging(AppNotification.OrderQuantitySplitted, [order, result.ValidOrders]);

            var settings = new NotificationSettings(NotificationType.Both).WithExchange(symbol.Exchange);
            ProgramCore.Notifier.Publish(AppNotification.OrderQuantitySplitted, settings, maxQuantity.ToString(symbol.TickSizeFormat, CultureInfo.InvariantCulture));
        }
    }
}
