/*
 * Lays out and drives the root area of a DOM window: a cluster/deals area, a density-lifetime area
 * and a quotes column, plus a position statistics row drawn across the full width. UpdateBounds
 * sizes the sub areas, letting the quotes column keep its own width on the right, and rebuilds the
 * position cells that both DrawPosition and the mouse handlers depend on. Order dragging starts in
 * ProcessDragOrder, which records the captured order in the Moved* properties and subscribes to
 * pointer events of the hosting window. A pointer release there modifies the order by the price
 * difference, and a release or deactivation always ends in ClearMovedOrder, which unsubscribes and
 * resets that shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;
using TradeApp.Windows.DOM.Elements.Quotes;
using TradeApp.Windows.DOM.Enums;
using Braroro.Utils;
using DomQuotesArea = TradeApp.Windows.DOM.Elements.Quotes.QuotesArea;

namespace TradeApp.Windows.DOM.Elements.General
{
    internal sealed class DOMRootArea : VisualArea
    {
        /// <summary>
        /// Owning window; supplies bounds, the view model, the deals area and redraw calls used
        /// throughout.
        /// </summary>
        private readonly DOMWindow domWindow;
        private readonly DomQuotesArea quotesArea;
        private readonly DensityLifetimeArea densityLifetimeArea;
        //внешнее оконо
        private Window? SubscribedWindow;
        //Краска для позитива
        private SKPaint? BackgroundPositivePaint;
        //краска для неггатива
        private SKPaint? BackgroundNegativePaint;
        //краска для позиции
        private SKPaint? TextPaint;
        //краска для background
        private SKPaint? BackgroundColorPaint;
        //hover background asset color
        private SKPaint? HoverBackgroundColorPaint;
        /// <summary>
        /// Starts with four empty cells; UpdatePositionHeaderFull replaces it with an array of
        /// three or four cells depending on the PnL display mode.
        /// </summary>
        private SKRect[] PositionsCellRects = new SKRect[4];
        /// <summary>
        /// Full-width band of the position row; clicks inside it are consumed and hovering inside
        /// it makes this area the hover target.
        /// </summary>
        private SKRect PositionsArea;
        /// <summary>
        /// Stays null when the area is built with isEmpty, as do the other two sub-area fields.
        /// </summary>
        private readonly ClusterDealsArea? clusterDeals;
        /// <summary>
        /// Can return null despite the non-nullable type when the area was constructed empty.
        /// </summary>
        internal ClusterDealsArea ClusterDeals => clusterDeals;

        /// <summary>
        /// Order captured by the current drag; non-null from ProcessDragOrder until
        /// ClearMovedOrder.
        /// </summary>
        internal VisualOrder MovedOrder
        {
            get;
            private set => field = value;
        }

        /// <summary>
        /// True when the captured order carries a StopLoss or TakeProfit flag; such drags skip
        /// DrawMovedOrder, refresh the price on release and are cancelled on window deactivation.
        /// </summary>
        internal bool IsMovingSlTp => MovedOrder is not null
                                      && (MovedOrder.Types & (VisualOrder.VisualOrderType.StopLoss | VisualOrder.VisualOrderType.TakeProfit)) != 0;
        //смещение курсора по Y на момент захвата ордера
        internal double MovedSlTpPointerOffsetY
        {
            get;
            private set => field = value;
        }
        /// <summary>
        /// Sub area in which the drag began; DrawMovedOrder draws nothing while this is null.
        /// </summary>
        internal VisualArea? MovedOrderArea
        {
            get;
            private set => field = value;
        }
        /// <summary>
        /// Set for a right-click capture; on release it makes the delta apply through
        /// ModifyOrderWithMovingAll instead of only the captured order's related orders.
        /// </summary>
        internal bool MovedMulti
        {
            get;
            private set => field = value;
        }
        /// <summary>
        /// With isEmpty no sub areas or interactive elements are created, so UpdateBounds returns
        /// early and the layout stays empty.
        /// </summary>
        public DOMRootArea(DOMWindow dom, bool isEmpty = false) : base(null, "ClustersAndDeals")
        {
            domWindow = dom;
            IsAbsoluteWidth = false;
            IsExpandedArea = false;
            Width = 100;
            if (!isEmpty)
            {
                // Insertion order matters: InternalBuildBackground walks this list backwards and
                // moves the density area to the end.
                SubAreas.Add(clusterDeals = new ClusterDealsArea(domWindow, this));
                SubAreas.Add(densityLifetimeArea = new DensityLifetimeArea(domWindow, this));
                SubAreas.Add(quotesArea = new DomQuotesArea(domWindow, this));
                // Registers every sub area as an interactive element under the area interaction
                // key, sized to the current sub-area count.
                InteractiveElements.Add(OrderInteractions.Area, new List<IMouseInteractionObject>(SubAreas.Count));
                InteractiveElements[OrderInteractions.Area].AddRange(SubAreas);
            }

            // Builds the paints now; if the window has no view model yet they stay null until this
            // is called again.
            OnUpdateSettingsColors();
        }

        /// <summary>
        /// Quotes get their own width at the right edge and clusters take the rest, but never less
        /// than their minimum width. Example: window 800.4 wide gives Rect width 801; quotes 200
        /// leaves 601; with a minimum of 700 clusters become 0..700 and quotes 700..900, past the
        /// right edge.
        /// </summary>
        public override void UpdateBounds()
        {
            if (ClusterDeals == null || quotesArea == null || densityLifetimeArea == null)
            {
                return;
            }

            // Window size is rounded up so a fractional width or height never clips the last pixel
            // column or row.
            Rect = new SKRect(0, 0, (int)Math.Ceiling(domWindow.Bounds.Width), (float)(int)Math.Ceiling(domWindow.Bounds.Height));
            int minWidth = ClusterDeals.MinAbsoluteWidth;
            int quotesWidth = (int)quotesArea.Width;
            float width = Rect.Width - quotesWidth;

            if (minWidth > width)
            {
                // With a zero-width window the minimum is not enforced, so the cluster width can
                // go negative here.
                if (Rect.Width > 0)
                {
                    width = minWidth;
                }
            }

            quotesArea.SetRect(new SKRect(width, 0, width + quotesWidth, Rect.Height));
            ClusterDeals.SetRect(new SKRect(0, 0, width, Rect.Height));

            // Child rects are assigned before their UpdateBounds runs, and the position cells are
            // rebuilt last because they read the final Rect.
            ClusterDeals.UpdateBounds();
            densityLifetimeArea.UpdateBounds();
            base.UpdateBounds();
            UpdatePositionHeaderFull();
        }

        public override void Dispose()
        {
            // Base cleanup runs first; each sub area is then disposed and the list emptied so no
            // later pass reaches a disposed child.
            base.Dispose();
            foreach (var domArea in SubAreas)
            {
                domArea.Dispose();
            }
            SubAreas.Clear();
        }

        /// <summary>
        /// Keys of orders are the pointer Y captured for each order and become the reference for
        /// MovedSlTpPointerOffsetY. The method returns true when a middle-click cancel or a drag
        /// capture happened; each matching order overwrites the capture, so the last hit in
        /// iteration order wins.
        /// </summary>
        internal bool ProcessDragOrder(
            Dictionary<int, VisualOrder> orders,
            PointerPoint point,
            KeyModifiers keyModifiers,
            float rectRight,
            VisualArea movedOrderArea)
        {
            var domViewModel = domWindow.ViewModel;
            // Dragging needs a symbol, no auction mode and a connected user connection for the
            // symbol's type; otherwise nothing is captured.
            if (domViewModel?.Symbol is not { } symbol)
            {
                return false;
            }

            if (domViewModel.AuctionMode)
            {
                return false;
            }

            if (domViewModel.ActiveConnection?.GetUserConnection(symbol.Type) is not { Status: Braroro.Enums.ConnectionStatus.Connected })
            {
                return false;
            }

            var hasActivity = false;
            var isLeft = movedOrderArea == quotesArea;
            foreach (var order in orders)
            {
                VisualOrder visualOrder = order.Value;   //сам order
                float dragAreaWidth = domWindow.DealsArea?.GetDragAreaWidth(visualOrder) ?? 0f;

                // Limit orders qualify only when limit orders are shown; stop, stop-loss and
                // take-profit orders always qualify.
                if (domViewModel.VisibleLimitsOrders
                   || visualOrder.Types.HasFlag(VisualOrder.VisualOrderType.Stop)
                   || visualOrder.Types.HasFlag(VisualOrder.VisualOrderType.StopLoss)
                   || visualOrder.Types.HasFlag(VisualOrder.VisualOrderType.TakeProfit))
                {
                    if (visualOrder.RelatedOrders.Count > 0)
                    {
                        SKRect dragArea = visualOrder.GetDragArea(rectRight, dragAreaWidth);
                        float slTpCapturedPointerY = order.Key;
                        // Drags from the quotes column only accept orders with label text and use
                        // a strip at its right edge.
                        if (isLeft)
                        {
                            if (string.IsNullOrEmpty(visualOrder.Text))
                            {
                                continue;
                            }
                            // The strip is at least 20 wide: with OrderSpaceWidth 12 it starts at
                            // Right - 20, with 30 at Right - 30.
                            dragArea = new SKRect(Math.Min(Rect.Right - ProgramCore.ConfigManager.DOM.OrderSpaceWidth, Rect.Right - 20),
                                dragArea.Top, Rect.Right, dragArea.Bottom);
                            if (!dragArea.Contains((float)point.Position.X, (float)point.Position.Y))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // Stop-loss and take-profit markers outside the quotes column use
                            // bounds from the deals area, which also replace the captured Y.
                            if ((visualOrder.Types & (VisualOrder.VisualOrderType.StopLoss | VisualOrder.VisualOrderType.TakeProfit)) != 0)
                            {
                                if (domWindow.DealsArea?.TryGetSlTpDragBounds(visualOrder, out dragArea, out slTpCapturedPointerY) != true)
                                {
                                    continue;
                                }
                            }

                            //если не попадает на мышку в продуктора ордера то не создаем
                            if (!dragArea.Contains((float)point.Position.X, (float)point.Position.Y))
                            {
                                continue;
                            }
                        }

                        // Middle button in the quotes column cancels every order behind the marker
                        // rather than starting a drag.
                        if (point.Properties.IsMiddleButtonPressed & isLeft)
                        {
                            foreach (var related in visualOrder.RelatedOrders)
                            {
                                domViewModel.CancelOrder(related);//дергается команда на удаление ордера
                            }
                            hasActivity = true;
                        }

                        if (point.Properties.IsLeftButtonPressed)
                        {
                            //присвоение VisualObject для hover ордера
                            MovedOrder = visualOrder;
                            // Offset keeps the grab point: pointer Y 305 with captured Y 300
                            // stores 5.
                            MovedSlTpPointerOffsetY = point.Position.Y - slTpCapturedPointerY;
                            MovedMulti = false;
                            MovedOrderArea = movedOrderArea;
                            hasActivity = true;
                        }
                        else if (UserControlUtility.IsRightButtonClicked(point, keyModifiers))
                        {
                            //присвоение VisualObject для hover ордера
                            MovedOrder = visualOrder;
                            MovedSlTpPointerOffsetY = point.Position.Y - slTpCapturedPointerY;
                            MovedMulti = true;
                            MovedOrderArea = movedOrderArea;
                            hasActivity = true;
                        }
                    }
                }
            }

            // Once any order is held, the global hook flag is raised and the hosting window is
            // subscribed so the drag keeps tracking outside this control.
            if (MovedOrder is not null)
            {
                domWindow.IsMovingHandledByGlobalHook = true;
                if (IsMovingSlTp)
                {
                    // Clearing the order button rect before redrawing removes it while a stop-loss
                    // or take-profit marker moves.
                    var orderButton = domWindow.DealsArea?.OrderButton;
                    if (orderButton != null)
                    {
                        orderButton.Rect = null;
                    }
                }

                if (IsMovingSlTp)
                {
                    domWindow.UpdateBackground();
                    domWindow.UpdateForeground();
                }

                SubscribeWindowMove();
            }
            return hasActivity;
        }

        /// <summary>
        /// Draws a vertical line at the drag area's centre between the held order's price and the
        /// current price. Stop-loss and take-profit drags draw nothing here.
        /// </summary>
        internal void DrawMovedOrder(SKCanvas canvas, DomRenderOptions options)
        {
            var domViewModel = domWindow.ViewModel;
            var movedOrder = MovedOrder;
            var dealsArea = domWindow.DealsArea;
            if (movedOrder is null || domViewModel is null || MovedOrderArea is null || dealsArea is null || IsMovingSlTp)
            {
                return;
            }

            // Only the first related order sets the price; a positive stop price wins over the
            // limit price, and a missing or zero price draws nothing.
            Order order = movedOrder.RelatedOrders.First();
            var rawPrice = order.StopPrice is > 0 ? order.StopPrice : order.Price;
            if (!rawPrice.HasValue)
            {
                return;
            }

            long price = rawPrice.Value;
            if (price == 0)
            {
                return;
            }

            var hoveredCoord = domViewModel.PriceToY(options.MiddlePrice, options.ScalePrice, options.CurrentPrice, options.MiddleY);
            var orderCoord = domViewModel.PriceToY(options.MiddlePrice, options.ScalePrice, price, options.MiddleY);
            // The order end moves half a quote row, with the sign chosen by which side of the
            // current price the order sits.
            if (price < options.CurrentPrice)
            {
                orderCoord -= domViewModel.QuoteElementHalfHeight;
            }
            else
            {
                orderCoord += domViewModel.QuoteElementHalfHeight;
            }
            var width = dealsArea.GetDragAreaWidth(movedOrder.Types);
            var dragArea = movedOrder.GetDragArea(dealsArea.Rect.Right, width);
            canvas.DrawLine(
                new SKPoint(dragArea.MidX, orderCoord),
                new SKPoint(dragArea.MidX, hoveredCoord),
                RenderInfo.GetDrawSkPaint(domViewModel, domViewModel.RenderSettings.QuotesRulerBackColor, (float)domViewModel.RenderSettings.QuoteBorderWidth, 0f));
        }

        /// <summary>
        /// Rebuilds every paint from the current render settings; call after colours change, since
        /// drawing reads only these cached paints.
        /// </summary>
        internal void OnUpdateSettingsColors()
        {
            var domViewModel = domWindow.ViewModel;
            if (domViewModel is null)
            {
                return;
            }

            BackgroundColorPaint = RenderInfo.GetFillPaint(domViewModel, domViewModel.RenderSettings.AreaBackColor);
            BackgroundPositivePaint = RenderInfo.GetFillPaint(domViewModel, domViewModel.RenderSettings.PositivePNLBackground);
            BackgroundNegativePaint = RenderInfo.GetFillPaint(domViewModel, domViewModel.RenderSettings.NegativePNLBackground);
            // Hover colour comes from the static default settings, not from the view model's own
            // render settings.
            HoverBackgroundColorPaint = RenderInfo.GetFillPaint(domViewModel, DomViewModel.DefaultSettings.HoveredVolumeButtonBackgroundColor);
            BuildTextPaint(domViewModel);
        }

        /// <summary>
        /// Requires cells from UpdatePositionHeaderFull built for the same PnL display mode. Cell 0
        /// shows the average price, cell 1 the quantity or its money value, then either one PnL
        /// cell or unrealized and full PnL in two cells.
        /// </summary>
        internal void DrawPosition(SKCanvas canvas, DomViewModel domViewModel)
        {
            var position = domViewModel?.Position;
            var symbol = domViewModel?.Symbol;
            if (domViewModel is null || !domViewModel.HasPosition || position is null || symbol is null)
            {
                return;
            }

            var paint = TextPaint;
            if (paint is null)
            {
                return;
            }

            var calculateAveragePrice = ProgramCore.ConfigManager.Trade.CalculateAveragePrice;
            var profitDisplay = ProgramCore.ConfigManager.DOM.ProfitDisplay;
            var volumeDisplay = ProgramCore.ConfigManager.DOM.VolumeDisplay;
            var unrealizedProfit = position.GetUnrealizedProfit(calculateAveragePrice, profitDisplay);//PNL
            var fullProfit = position.GetFullProfit(calculateAveragePrice, profitDisplay);//PNL + Pos
            var averagePrice = position.GetAveragePrice(calculateAveragePrice);//avg price

            string price = TextUtility.ValueToText(position.GetAveragePrice(calculateAveragePrice), symbol.TickSizeCount, false, symbol.TickSizeCount);
            // Money mode multiplies quantity by the average price and appends the money unit;
            // otherwise the raw quantity is shown.
            string money = volumeDisplay == VolumeDisplayType.Money
                ? TextUtility.ValueToText(position.Quantity * averagePrice, symbol.MoneySizeCount, false, 2) + " " + TextUtility.MoneyUnitCaption
                : TextUtility.ValueToText(position.Quantity, symbol.StepSizeCount, false, symbol.StepSizeCount);
            var unrealizedPriceText = profitDisplay.GetProfitText(unrealizedProfit);
            var fullPriceText = profitDisplay.GetProfitText(fullProfit);
            var displayPositionRow = ProgramCore.ConfigManager.DOM.DisplayBottomTradeStats;
            // Three cells unless PnL display is TotalRemainder, which needs four.
            int posRows = 2 + (ProgramCore.ConfigManager.Trade.PnlDisplay == PnlDisplayType.TotalRemainder ? 2 : 1);
            // Row sits at the bottom of the area when bottom trade stats are enabled, otherwise at
            // the top.
            int posYCoord = (int)(!displayPositionRow ? 0 : Rect.Height - DomViewModel.PositionHeight);
            canvas.DrawRect(new SKRect(0, posYCoord, Rect.Right, posYCoord + DomViewModel.PositionHeight), BackgroundColorPaint);
            float priceMeasuredWidth = TextBlobCache.MeasureText(price, paint);
            float moneyMeasuredWidth = DrawTextExtraGlyphCommand.MeasureText(money, paint);
            // Baseline inset from the cell bottom: inner height 20 and cap height 9 give (int)11 /
            // 2 = 5.
            int textCentered = (int)(DomViewModel.PositionHeightInner - paint.FontMetrics.CapHeight) / 2;
            int saveState = canvas.Save();
            canvas.ClipRect(PositionsCellRects[0], SKClipOperation.Intersect);
            // The rounded rect extends 16 past the clip on the right, so only the left corners of
            // the first cell appear rounded.
            canvas.DrawRoundRect(new SKRect(PositionsCellRects[0].Left, PositionsCellRects[0].Top, PositionsCellRects[0].Right + 16, PositionsCellRects[0].Bottom), 4, 4, position.Quantity > 0 ? BackgroundPositivePaint : BackgroundNegativePaint);
            // Text wider than its cell is left-aligned and clipped; narrower text is centred,
            // which the same rule repeats for every cell.
            if (priceMeasuredWidth >= PositionsCellRects[0].Width)
            {
                canvas.DrawText(price, PositionsCellRects[0].Left, PositionsCellRects[0].Bottom - textCentered, paint);
            }
            else
            {
                canvas.DrawText(price, PositionsCellRects[0].MidX - priceMeasuredWidth / 2, PositionsCellRects[0].Bottom - textCentered, paint);
            }
            canvas.RestoreToCount(saveState);
            saveState = canvas.Save();
            canvas.ClipRect(PositionsCellRects[1], SKClipOperation.Intersect);
            // A zero quantity falls to the negative background, as in the first cell.
            canvas.DrawRect(PositionsCellRects[1], position.Quantity > 0 ? BackgroundPositivePaint : BackgroundNegativePaint);
            if (moneyMeasuredWidth >= PositionsCellRects[1].Width)
            {
                DrawTextExtraGlyphCommand.Draw(canvas, money, PositionsCellRects[1].Left, PositionsCellRects[1].Bottom - textCentered, paint);
            }
            else
            {
                DrawTextExtraGlyphCommand.Draw(canvas, money, PositionsCellRects[1].MidX - moneyMeasuredWidth / 2, PositionsCellRects[1].Bottom - textCentered, paint);
            }
            canvas.RestoreToCount(saveState);

            if (posRows == 3)
            {
                // In the single-PnL layout, Total mode shows full profit and every other mode
                // shows unrealized profit, each coloured by its own sign.
                bool isFullPrice = ProgramCore.ConfigManager.Trade.PnlDisplay == PnlDisplayType.Total;
                var bgPaint = isFullPrice ? (fullProfit >= 0 ? BackgroundPositivePaint : BackgroundNegativePaint) :
                                     (unrealizedProfit >= 0 ? BackgroundPositivePaint : BackgroundNegativePaint);
                string priceText = isFullPrice ? fullPriceText : unrealizedPriceText;
                float textWidth = DrawTextExtraGlyphCommand.MeasureText(priceText, paint);
                saveState = canvas.Save();
                canvas.ClipRect(PositionsCellRects[2], SKClipOperation.Intersect);
                // Extending 16 to the left rounds only the right corners of the last cell.
                canvas.DrawRoundRect(new SKRect(PositionsCellRects[2].Left - 16, PositionsCellRects[2].Top, PositionsCellRects[2].Right, PositionsCellRects[2].Bottom), 4, 4, bgPaint);
                if (textWidth >= PositionsCellRects[2].Width)
                {
                    DrawTextExtraGlyphCommand.Draw(canvas, priceText, PositionsCellRects[2].Left, PositionsCellRects[2].Bottom - textCentered, paint);
                }
                else
                {
                    DrawTextExtraGlyphCommand.Draw(canvas, priceText, PositionsCellRects[2].MidX - textWidth / 2, PositionsCellRects[2].Bottom - textCentered, paint);
                }
                canvas.RestoreToCount(saveState);
            }
            else
            {
                float unrealizedPriceWidth = DrawTextExtraGlyphCommand.MeasureText(unrealizedPriceText, paint);
                float fullPriceWidth = DrawTextExtraGlyphCommand.MeasureText(fullPriceText, paint);
                saveState = canvas.Save();
                canvas.ClipRect(PositionsCellRects[2], SKClipOperation.Intersect);
                canvas.DrawRect(PositionsCellRects[2], unrealizedProfit >= 0 ? BackgroundPositivePaint : BackgroundNegativePaint);
                if (unrealizedPriceWidth >= PositionsCellRects[2].Width)
                {
                    DrawTextExtraGlyphCommand.Draw(canvas, unrealizedPriceText, PositionsCellRects[2].Left, PositionsCellRects[2].Bottom - textCentered, paint);
                }
                else
                {
                    DrawTextExtraGlyphCommand.Draw(canvas, unrealizedPriceText, PositionsCellRects[2].MidX - unrealizedPriceWidth / 2, PositionsCellRects[2].Bottom - textCentered, paint);
                }
                canvas.RestoreToCount(saveState);
                saveState = canvas.Save();
                canvas.ClipRect(PositionsCellRects[3], SKClipOperation.Intersect);
                // Right-most cell of the four-cell layout holds full profit, coloured by its sign.
                canvas.DrawRoundRect(new SKRect(PositionsCellRects[3].Left - 16, PositionsCellRects[3].Top, PositionsCellRects[3].Right, PositionsCellRects[3].Bottom), 4, 4, fullProfit >= 0 ? BackgroundPositivePaint : BackgroundNegativePaint);
                if (fullPriceWidth >= PositionsCellRects[3].Width)
                {
                    DrawTextExtraGlyphCommand.Draw(canvas, fullPriceText, PositionsCellRects[3].Left, PositionsCellRects[3].Bottom - textCentered, paint);
                }
                else
                {
                    DrawTextExtraGlyphCommand.Draw(canvas, fullPriceText, PositionsCellRects[3].MidX - fullPriceWidth / 2, PositionsCellRects[3].Bottom - textCentered, paint);
                }
                canvas.RestoreToCount(saveState);
            }

        }

        internal void DrawHighlight(SKCanvas canvas, DomViewModel? domViewModel)
        {
            // Fills the whole area with the hover colour.
            canvas.DrawRect(Rect, HoverBackgroundColorPaint);
        }

        internal void ClearMovedOrder()
        {
            // Captured first because IsMovingSlTp turns false once MovedOrder is reset below, yet
            // the redraw at the end still needs to know.
            var isMovingSlTp = IsMovingSlTp;
            if (IsMovingSlTp)
            {
                var orderButton = domWindow.DealsArea?.OrderButton;
                if (orderButton != null)
                {
                    orderButton.Rect = null;
                }
            }
            UnsubscribeWindowMove();
            domWindow.IsMovingHandledByGlobalHook = false;
            MovedOrder = null;
            MovedOrderArea = null;
            // MovedMulti is left as is; the next capture always sets it again.
            MovedSlTpPointerOffsetY = 0;
            if (isMovingSlTp)
            {
                domWindow.UpdateBackground();
                domWindow.UpdateForeground();
            }
        }
        private void OnExternalWindowPointerMoved(object? sender, PointerEventArgs e)
        {
            // Pointer moves seen by the hosting window are routed back through the DOM window with
            // this area as the source, so the drag follows the cursor anywhere in that window.
            domWindow.OnPointerMoved(e, this);
        }

        /// <summary>
        /// Unsubscribes before any work so a second release cannot re-enter. The order is only
        /// modified when there is a symbol, a nonzero current price, a non-empty order book and an
        /// open first related order with no modification pending.
        /// </summary>
        private void OnExternalWindowPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            UnsubscribeWindowMove();
            domWindow.IsMovingHandledByGlobalHook = false;
            bool wasMovingSlTp = IsMovingSlTp;
            try
            {
                var viewModel = domWindow.ViewModel;
                var symbol = viewModel?.Symbol;
                if (wasMovingSlTp && viewModel is not null)
                {
                    // Stop-loss and take-profit drags re-read the current price from the window
                    // before computing the delta.
                    viewModel.CurrentPrice = domWindow.UpdateCurrentPrice();
                }

                if (symbol == null)
                {
                    return;
                }

                // A non-null symbol came from viewModel, so viewModel is non-null here.
                if (viewModel!.CurrentPrice == 0)
                {
                    return;
                }

                if (symbol.OrderBook is { AskCount: 0, BidCount: 0 })
                {
                    return;
                }

                if (MovedOrder == null)
                {
                    return;
                }

                var отправляемыйОрдер = MovedOrder.RelatedOrders.First();
                if (отправляемыйОрдер != null
                  && отправляемыйОрдер.ModifyingStatus == Braroro.Enums.OrderModifyingStatus.None
                  && отправляемыйОрдер.Status == Braroro.Enums.OrderStatus.Open)
                {
                    // Stop price wins over limit price when present. Example: old 10050 and
                    // current 10070 give delta 20; equal prices send nothing.
                    var oldPrice = отправляемыйОрдер.StopPrice ?? отправляемыйОрдер.Price;
                    if (oldPrice is not null && oldPrice.Value != viewModel.CurrentPrice)
                    {
                        long delta = viewModel.CurrentPrice - oldPrice.Value;
                        if (MovedMulti)
                        {
                            viewModel.ModifyOrderWithMovingAll(delta);
                        }
                        else
                        {
                            viewModel.ModifyOrders(MovedOrder.RelatedOrders, delta);
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit path, including early returns, so the subscription and drag
                // state never outlive the release.
                ClearMovedOrder();
                if (wasMovingSlTp)
                {
                    // A synthetic move with no area refreshes hover state after a stop-loss or
                    // take-profit drag.
                    domWindow.OnPointerMoved(e, null);
                    domWindow.UpdateForeground();
                }
            }
        }

        protected override bool InternalMouseDown(KeyModifiers modifiers, PointerPoint pos)
        {
            var domViewModel = domWindow.ViewModel;
            if (domViewModel is null)
            {
                return false;
            }

            // Position cell clicks only count while a position exists; otherwise the click goes
            // straight to the base handling.
            if (domViewModel.HasPosition)
            {
                if (PositionsCellRects[0].Contains((float)pos.Position.X, (float)pos.Position.Y))
                {
                    // Cell 0 toggles between fixed and dynamic average price, broadcasts the
                    // change and saves, then falls through so the row check below consumes the
                    // click.
                    ProgramCore.ConfigManager.Trade.CalculateAveragePrice = ProgramCore.ConfigManager.Trade.CalculateAveragePrice == CalculateAveragePriceType.AverageFixed
                        ? CalculateAveragePriceType.Dynamic
                        : CalculateAveragePriceType.AverageFixed;
                    ProgramCore.BusService.SendMessage(domViewModel, typeof(DomViewModel), new Messages.ChangeAveragePriceMessage());
                    DomViewModel.SaveGlobalExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
                }

                // Last cell cycles the profit display mode and second-to-last cycles the volume
                // display mode; both save global settings.
                if (PositionsCellRects[PositionsCellRects.Length - 1].Contains((float)pos.Position.X, (float)pos.Position.Y))
                {
                    ProgramCore.ConfigManager.DOM.ProfitDisplay = ProgramCore.ConfigManager.DOM.ProfitDisplay.GetNext();
                    DomViewModel.SaveGlobalExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
                    return true;
                }

                if (PositionsCellRects[PositionsCellRects.Length - 2].Contains((float)pos.Position.X, (float)pos.Position.Y))
                {
                    ProgramCore.ConfigManager.DOM.VolumeDisplay = ProgramCore.ConfigManager.DOM.VolumeDisplay.GetNext();
                    DomViewModel.SaveGlobalExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
                    return true;
                }

                // Any other click inside the row is consumed so it does not reach the areas
                // underneath.
                if (PositionsArea.Contains((float)pos.Position.X, (float)pos.Position.Y))
                {
                    return true;
                }
            }

            return base.InternalMouseDown(modifiers, pos);
        }

        protected override IMouseInteractionObject? InternalHover(Point cursorLocation)
        {
            var domViewModel = domWindow.ViewModel;
            if (domViewModel is null)
            {
                return null;
            }

            if (domViewModel.HasPosition)
            {
                // Hovering anywhere over the position row reports this area itself instead of a
                // sub area.
                if (PositionsArea.Contains((float)cursorLocation.X, (float)cursorLocation.Y))
                {
                    return this;
                }
            }

            return base.InternalHover(cursorLocation);
        }

        protected override void InternalBuildBackground(ref List<IRenderCommand>? res, IRenderOptions options)
        {
            // Sub areas build in reverse insertion order, with the density area skipped here and
            // appended after all the others.
            for (int i = SubAreas.Count - 1; i >= 0; --i)
            {
                if (SubAreas[i] != densityLifetimeArea)
                {
                    SubAreas[i].BuildBackground(ref res, options);
                }
            }

            densityLifetimeArea?.BuildBackground(ref res, options);
        }

        private void OnExternalWindowDeactivated(object? sender, EventArgs e)
        {
            // Losing window activation only cancels stop-loss and take-profit drags; other drags
            // stay captured.
            if (IsMovingSlTp)
            {
                ClearMovedOrder();
                domWindow.UpdateForeground();
            }
        }

        private void SubscribeWindowMove()
        {
            // Uses the full-screen owner when it is a Window, otherwise the active docking
            // window's main window; with neither, no subscription is made.
            SubscribedWindow = domWindow.ViewModel?.FullScreenWindowOwner as Window ?? ProgramCore.DockingManager.ActiveWindow?.MainWindow;
            if (SubscribedWindow is null)
            {
                return;
            }

            SubscribedWindow.Deactivated += OnExternalWindowDeactivated;
            // handledEventsToo lets the drag see moves and releases that child controls have
            // already marked handled.
            SubscribedWindow.AddHandler(InputElement.PointerMovedEvent, OnExternalWindowPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
            SubscribedWindow.AddHandler(InputElement.PointerReleasedEvent, OnExternalWindowPointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        }

        private void UnsubscribeWindowMove()
        {
            // Safe to call repeatedly; the reference is cleared after detaching so a second call
            // does nothing.
            if (SubscribedWindow is null)
            {
                return;
            }

            SubscribedWindow.Deactivated -= OnExternalWindowDeactivated;
            SubscribedWindow.RemoveHandler(InputElement.PointerReleasedEvent, OnExternalWindowPointerReleased);
            SubscribedWindow.RemoveHandler(InputElement.PointerMovedEvent, OnExternalWindowPointerMoved);
            SubscribedWindow = null;
        }

        /// <summary>
        /// Three columns share the width left after three offsets. Example: width 400, offset 4
        /// gives column width (400 - 12) / 3 = 129, cell 0 at 4..133, last cell 267..396, middle
        /// 135..265. With four columns: 97 wide, cells 4..101, 103..200, 202..297, 299..396.
        /// </summary>
        private void UpdatePositionHeaderFull()
        {
            var displayBottomTradeStats = ProgramCore.ConfigManager.DOM.DisplayBottomTradeStats;
            int columns = 2 + (ProgramCore.ConfigManager.Trade.PnlDisplay == PnlDisplayType.TotalRemainder ? 2 : 1);
            int columnWidth = ((int)Rect.Width - 3 * DomViewModel.PositionOffset) / columns;
            int offset = DomViewModel.PositionOffset / 2;
            int posXLeft = (int)Rect.Left + DomViewModel.PositionOffset;
            int posXRight = (int)Rect.Right - DomViewModel.PositionOffset;
            // Bottom placement starts the cells PositionHeight - PositionOffset above the bottom
            // edge; top placement starts them one offset down.
            int posYTop = (int)(displayBottomTradeStats ? Rect.Height - (DomViewModel.PositionHeight - DomViewModel.PositionOffset) : DomViewModel.PositionOffset);
            PositionsArea = new SKRect(Rect.Left, posYTop - DomViewModel.PositionOffset, Rect.Right, posYTop - DomViewModel.PositionOffset + DomViewModel.PositionHeight);
            PositionsCellRects = new SKRect[columns];
            PositionsCellRects[0] = new SKRect(
                posXLeft, posYTop,
                posXLeft + columnWidth, posYTop + DomViewModel.PositionHeightInner);
            // The last cell is placed before the middle ones because their right edges are taken
            // from its left edge.
            PositionsCellRects[PositionsCellRects.Length - 1] = new SKRect(
                    posXRight - columnWidth, posYTop,
                    posXRight, posYTop + DomViewModel.PositionHeightInner);

            if (columns == 3)
            {
                PositionsCellRects[1] = new SKRect(
                    (int)PositionsCellRects[0].Right + offset, posYTop,
                    (int)PositionsCellRects[2].Left - offset, posYTop + DomViewModel.PositionHeightInner);
                return;
            }

            PositionsCellRects[1] = new SKRect(
                (int)PositionsCellRects[0].Right + offset, posYTop,
                (int)PositionsCellRects[0].Right + columnWidth + offset, posYTop + DomViewModel.PositionHeightInner);
            PositionsCellRects[2] = new SKRect(
                (int)PositionsCellRects[1].Right + offset, posYTop,
                (int)PositionsCellRects[3].Left - offset, posYTop + DomViewModel.PositionHeightInner);
        }

        private void BuildTextPaint(DomViewModel domViewModel)
        {
            // Position text uses a 12-unit paint with the view model's bold typeface and the
            // header foreground colour.
            TextPaint = RenderInfo.GetTextSkPaint(domViewModel, domViewModel.RenderSettings.PositionsHeaderForegroundColor, 12f, domViewModel.RobotoBoldTypeFace, domViewModel.RobotoBoldTypeFaceFamilyName);
        }
    }
}
