/*
 * Merges the orders resting at one screen row of a price ladder into a single drawable marker.
 * Each Add call tags the marker with a type flag for the order, adds the order's unfilled amount
 * to a running total and rebuilds the label text. It then recomputes the label rectangle from the
 * measured text, using settings and font metrics from the DOM view model. GetDragArea and
 * GetShiftedBounds build right-aligned rectangles from the current bounds, so they reflect the
 * latest Add.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SkiaSharp;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Windows.DOM.Elements.Quotes
{
    internal sealed class VisualOrder
    {
        /// <summary>
        /// Extra pixels added on the left edge of the shifted bounds.
        /// </summary>
        private static readonly int ShiftBorderOffset = 2;

        private readonly int screenPrice;
        private decimal quantity;
        private long price;
        private SKRect bounds;
        private string text;
        private string gtdRemainingTime;
        private HashSet<Order> relatedOrders;
        private VisualOrderType types;
        private bool isSellOnly;

        /// <summary>
        /// screenPrice is used as the row's vertical centre in pixels. Text starts empty, so a
        /// marker with no orders has no label.
        /// </summary>
        public VisualOrder(int screenPrice)
        {
            this.text = this.gtdRemainingTime = string.Empty;
            this.relatedOrders = new();
            this.screenPrice = screenPrice;
        }

        public decimal Quantity
        {
            get => this.quantity;
            set => this.quantity = value;
        }

        public long Price
        {
            get => this.price;
            set => this.price = value;
        }

        public SKRect Bounds
        {
            get => this.bounds;
            set => this.bounds = value;
        }

        public string Text
        {
            get => this.text;
            set => this.text = value;
        }

        public string GTDRemainingTime
        {
            get => this.gtdRemainingTime;
            set => this.gtdRemainingTime = value;
        }

        public HashSet<Order> RelatedOrders
        {
            get => this.relatedOrders;
            private set => this.relatedOrders = value;
        }

        public VisualOrderType Types
        {
            get => this.types;
            private set => this.types = value;
        }

        public bool IsSellOnly
        {
            get => this.isSellOnly;
            private set => this.isSellOnly = value;
        }

        public void Add(Order order, DomViewModel domViewModel, string formatOrder)
        {
            // For each order the first matching branch wins, so a StopLimit order with a
            // GoodTillTime is tagged Stop, not SimpleGTD. A plain order without GTD adds no bit
            // and leaves the value at Simple (0). Bits from earlier orders are kept.
            if(order.Type == OrderType.AppStopLoss || TradingCore.TradingSystem.StrategicOrderHandler.IsOrderStopLoss(order.ClientID, true))
                this.Types |= VisualOrderType.StopLoss;
            else if(order.Type == OrderType.AppTakeProfit || TradingCore.TradingSystem.StrategicOrderHandler.IsOrderTakeProfit(order.ClientID, true))
                this.Types |= VisualOrderType.TakeProfit;
            else if(order.Type is OrderType.StopLimit or OrderType.StopMarket)
                this.Types |= VisualOrderType.Stop;
            else if(order.GoodTillTime.HasValue)
                this.Types |= VisualOrderType.SimpleGTD;
            else if(order.Type is OrderType.TriggerLimit or OrderType.TriggerMarket)
                this.Types |= VisualOrderType.Trigger;

            // The first order sets this from its own side. Any later buy order clears it for good.
            this.IsSellOnly = order.Side == OrderSide.Sell && (this.RelatedOrders.Count == 0 || this.IsSellOnly);
            this.RelatedOrders.Add(order);

            // IsSimple already sees this order's flag here. Each Add overwrites Price, so the last
            // order added decides it. Non-simple markers use StopPrice, falling back to Price and
            // then 0.
            this.Price = !this.IsSimple() ? order.StopPrice ?? order.Price ?? 0 : order.Price ?? 0;
            // Dollar mode needs both settings. Example: 3 ordered, 1 executed, real price 50 adds
            // (3 − 1) × 50 = 100 to the total.
            if(domViewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars && domViewModel.UserSettings.GeneralConfig.OrdersInDollars)
            {
                var realPrice = order.Symbol.GetRealPrice(this.Price);
                this.Quantity += order.Quantity * realPrice - (order.ExecutedQuantity * realPrice);

                var formatString = NumericUtility.SeparatedThousandsFormat;
                // Totals under 10 get up to two optional fractional digits.
                if(this.Quantity < 10)
                    formatString += NumericUtility.DecimalSeparator + "##";

                // A zero total gives an empty label, so the width shrinks to border padding alone.
                this.Text = this.Quantity == decimal.Zero ? string.Empty : "$ " + this.Quantity.ToString(formatString, NumericUtility.InvariantCultureInfo).Trim();
            }
            else
            {
                this.Quantity += order.Quantity - order.ExecutedQuantity;
                this.Text = this.Quantity == decimal.Zero ? string.Empty : this.Quantity.ToString(formatOrder, NumericUtility.InvariantCultureInfo).Trim();
            }

            // Width is four border widths plus the text width. Example: screenPrice 100, half
            // height 8, height 16 gives top 92 and bottom 108.
            var width = domViewModel.RenderSettings.AreaBorderWidth * 4 + domViewModel.QuoteVolumeFontMeasure.MeasureText(this.Text);
            this.bounds = new SKRect(
                0,
                this.screenPrice - domViewModel.QuoteElementHalfHeight,
                width,
                this.screenPrice - domViewModel.QuoteElementHalfHeight + domViewModel.QuoteElementHeight);
        }

        /// <summary>
        /// A strip of the given width that ends at rightBorder and spans the same rows as Bounds.
        /// </summary>
        public SKRect GetDragArea(float rightBorder, float width)
        {
            return new SKRect(rightBorder - width, this.Bounds.Top, rightBorder, this.Bounds.Top + this.Bounds.Height);
        }

        /// <summary>
        /// Right-aligns the bounds at rightBorder. Example: width 40, rightBorder 200 gives left
        /// 158 and right 200.
        /// </summary>
        public SKRect GetShiftedBounds(float rightBorder)
        {
            var left = rightBorder - this.Bounds.Width;
            return new SKRect(
                left - ShiftBorderOffset,
                this.Bounds.Top,
                left + this.Bounds.Width,
                this.Bounds.Top + this.Bounds.Height);
        }

        /// <summary>
        /// Because Simple is 0, this is true only when no bits are set or only SimpleGTD is set.
        /// </summary>
        public bool IsSimple()
        {
            return this.Types is VisualOrderType.Simple or VisualOrderType.SimpleGTD;
        }

        /// <summary>
        /// Hidden while loading. While being modified, only stop-loss and take-profit orders
        /// (exchange or app) are hidden.
        /// </summary>
        internal static bool IsVisible(Order order)
        {
            return order.ModifyingStatus != OrderModifyingStatus.Loading
                && (order.ModifyingStatus != OrderModifyingStatus.Modifying
                    || order.Type
                       is not OrderType.StopLoss
                       and not OrderType.TakeProfit
                       and not OrderType.AppStopLoss
                       and not OrderType.AppTakeProfit);
        }

        /// <summary>
        /// Bits from several orders are combined on one marker. The Description attributes hold
        /// short labels.
        /// </summary>
        [Flags]
        internal enum VisualOrderType
        {
            [Description("Simple")]
            Simple = 0x0,
            [Description("STOP")]
            Stop = 0x1,

            [Description("SL")]
            StopLoss = 0x2,
            [Description("TP")]
            TakeProfit = 0x4,
            [Description("SimpleGTD")]
            SimpleGTD = 0x8,

            [Description("Trigger")]
            Trigger = 0x10
        }
    }
}
