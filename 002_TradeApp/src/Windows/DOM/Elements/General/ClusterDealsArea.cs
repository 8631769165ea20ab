/*
 * Lays out a strip of the order-book window as a clusters panel on the left and a deals panel on
 * the right, keeping each width as a percentage of the strip. It also keeps the set of price-level
 * elements drawn over the strip, indexed both by level and by price, and the list the pointer code
 * searches for level interactions. The set is kept current by the level changed, added and removed
 * handlers and is rebuilt in full by RefreshLevels. RefreshLevels runs on every window
 * data-context change and is the only place that sets the cached view model. Until the first
 * RefreshLevels runs, grid drawing and view-model notifications do nothing.
 */
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Models;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Elements.Clusters;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.Windows.DOM.Elements.Quotes;
using TradeApp.Windows.DOM.Enums;

namespace TradeApp.Windows.DOM.Elements.General
{
    internal sealed class ClusterDealsArea : VisualArea
    {
        private readonly DOMWindow _dom;
        /// <summary>
        /// Keyed by the level object. Each value is the element that draws that level and takes
        /// pointer interaction for it.
        /// </summary>
        private readonly Dictionary<IPriceLevel, PriceLevelElement> _priceLevels = [];
        private readonly Dictionary<long, IPriceLevel> _priceLevelsNumbers = []; //Ценовой уровень по его цене

        /// <summary>
        /// Null until RefreshLevels runs, so every use goes through a null check.
        /// </summary>
        private DomViewModel _viewModel;

        private SKPaint _borderPaint; //Кисть линии-границы элемента

        private float _oldWidth; //Размер области до последнего обновления (если меняется размер окна, нужно пересчитать размеры котировок/графика/кластеров/сделок)
        private float _oldSplitWidth; //Ширина кластеров до последнего обновления (при изменении размера области ширина кластеров в пикселях сохраняется)
        internal ClustersArea ClustersArea { get; private set; }
        internal DealsArea DealsArea { get; private set; }

        public ClusterDealsArea(DOMWindow dom, VisualArea parent) : base(parent, "ClustersAndDeals")
        {
            _dom = dom;

            // Width is overwritten at the end of each UpdateBounds.
            IsAbsoluteWidth = true;
            Width = -1;
            IsExpandedArea = false;

            ClustersArea = new ClustersArea(_dom, this);
            DealsArea = new DealsArea(_dom, this);

            // The panels take the pointer after the level elements (VisualArea.OnMouseHover visits
            // the sub-areas last): the deals panel claims every point of its own.
            SubAreas.Add(ClustersArea);
            // The order matters: UpdateBounds places the sub-areas left to right in list order, so
            // clusters come first and deals last.
            SubAreas.Add(DealsArea);

            _dom.ClusterDealsArea = this;
            // A data-context change swaps the view model, so the level set is rebuilt through
            // RefreshLevels.
            _dom.DataContextChanged += DOMDataContextChanged;

            // Without a view model yet, _borderPaint stays null until this method runs again.
            OnUpdateSettingsColors();
        }

        /// <summary>
        /// Splits the strip between the two panels in three steps. First it finds a percentage
        /// split: an initial 30 px for clusters, pixel-preserving on resize, or a repair of sums
        /// that are not 100. It then clamps that split to the panels' pixel limits, sets the
        /// sub-rects, and stores the state the next resize needs.
        /// </summary>
        public override void UpdateBounds()
        {
            int minWidth = 0;
            int maxWidth = 0;

            foreach (var area in SubAreas)
            {
                minWidth += area.MinAbsoluteWidth;
                // A MaxAbsoluteWidth of 0 counts as unbounded and adds 9999.
                maxWidth += area.MaxAbsoluteWidth != 0 ? area.MaxAbsoluteWidth : 9999;
            }
            MinAbsoluteWidth = minWidth;
            MaxAbsoluteWidth = maxWidth;

            float x = Rect.Left;
            decimal newWidth = 0;

            // An expanded sub-area takes the whole strip and the other sub-areas collapse to empty
            // rects.
            var expandedArea = SubAreas.Find(area => area.IsExpandedArea);
            if (expandedArea == null)
            {
                // First sizing gives clusters 30 px. For a 300 px strip, clusters get 10% and
                // deals get 90%.
                if (ClustersArea.Width == -1)
                {
                    if (Rect.Width > 0 && _viewModel?.OwnerWindow?.QuotesArea is QuotesArea && _viewModel.OwnerWindow.QuotesArea.Width > 0)
                    {
                        ClustersArea.Width = (decimal)(30f / Rect.Width * 100f);

                        _viewModel.ClusterElementWidth = 30;

                        DealsArea.Width = 100 - ClustersArea.Width;
                    }
                    else
                    {
                        // The sizes are not known yet, so the strip reports width 0.
                        // ClustersArea.Width stays -1 and sizing is retried on the next pass.
                        Width = newWidth;
                        base.UpdateBounds();
                        return;
                    }
                }

                // splitClustersWidth holds the deals percentage and size holds the clusters
                // percentage.
                decimal splitClustersWidth = DealsArea.Width;
                decimal size = ClustersArea.Width;

                // On the first pass _oldWidth is 0, so this counts as no change.
                bool isWidthChanged = _oldWidth > 0 && Math.Abs(_oldWidth - Rect.Width) > 0.01f;
                if (isWidthChanged && _oldSplitWidth > 0 && Rect.Width > 0)
                {
                    // Keeps the clusters' pixel width across a resize. With 60 px clusters and a
                    // strip growing from 300 to 400 px, clusters go from 20% to 15% and deals get
                    // 85%.
                    float targetClusterWidth = _oldSplitWidth;

                    // The clusters may not squeeze deals below their minimum or pass their own
                    // maximum.
                    float maxClusterWidthFromDeals = Rect.Width - DealsArea.MinAbsoluteWidth;
                    if (ClustersArea.MaxAbsoluteWidth > 0)
                        maxClusterWidthFromDeals = Math.Min(maxClusterWidthFromDeals, (float)ClustersArea.MaxAbsoluteWidth);

                    targetClusterWidth = Math.Max(ClustersArea.MinAbsoluteWidth, targetClusterWidth);
                    // Math.Max(0, …) keeps the cap at zero or above when the deals minimum exceeds
                    // the strip.
                    targetClusterWidth = Math.Min(
                        targetClusterWidth,
                        Math.Max(0, maxClusterWidthFromDeals));

                    float newClusterPixels = targetClusterWidth * 100f / Rect.Width;
                    size = (decimal)newClusterPixels;
                    splitClustersWidth = 100 - size;
                }
                else if (Math.Abs(size + splitClustersWidth - 100) > 0.0001m)
                {
                    splitClustersWidth = Math.Min(100, Math.Max(0, splitClustersWidth));
                    size = 100 - splitClustersWidth;
                }
                // Converts the percentages to pixels and clamps them against the panels' minimum
                // and maximum widths.
                EnforceBoundsLimits(ref size, ref splitClustersWidth);

                foreach (var area in SubAreas)
                {
                    // Every sub-area other than DealsArea gets the clusters percentage of
                    // Rect.Width.
                    float areaWidth = area != DealsArea
                        ? (float)size * Rect.Width / 100
                        : (float)splitClustersWidth * Rect.Width / 100;
                    // The sub-rects start at y 0, and x runs from Rect.Left.
                    area.SetRect(new SKRect(x, 0, x + areaWidth, Rect.Height));

                    x += areaWidth;

                    area.UpdateBounds();
                    // For the two panels this adds up to the percentage total, which is 100 after
                    // the steps above.
                    newWidth += area != DealsArea
                        ? size
                        : splitClustersWidth;
                }

                // Stored back so the next pass starts from the clamped split.
                ClustersArea.Width = size;
                DealsArea.Width = splitClustersWidth;
            }
            else
            {
                foreach (var area in SubAreas)
                {
                    if (expandedArea == area)
                    {
                        expandedArea.SetRect(Rect);
                        expandedArea.UpdateBounds();

                        newWidth = (decimal)Rect.Width;
                    }
                    else
                    {
                        // Collapsed sub-areas still get UpdateBounds, so their contents are laid
                        // out to an empty rect.
                        area.SetRect(new SKRect(0, 0, 0, 0));
                        area.UpdateBounds();
                    }
                }
            }
            // If the clusters panel was collapsed, _oldSplitWidth becomes 0 and the next resize
            // skips the pixel-preserving branch.
            _oldWidth = Rect.Width;
            _oldSplitWidth = ClustersArea.GetFullBounds().Width;

            Width = newWidth;
            base.UpdateBounds();
        }

        /// <summary>
        /// After the base dispose, the handler is detached so the window no longer calls
        /// RefreshLevels, and every sub-area is disposed and dropped.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            _dom.DataContextChanged -= DOMDataContextChanged;

            foreach (var area in SubAreas)
            {
                area.Dispose();
            }
            SubAreas.Clear();
        }

        #region Инициализация и отрисовка уровней
        /// <summary>
        /// Draws a preview line for a level being created, but only while level or signal-level
        /// creation is active, the cursor is known and the window is not scrolling. The cursor Y is
        /// turned into a price and back into a Y, so the line snaps to that price's row.
        /// </summary>
        internal static void DrawCreatingSubLevel(ref List<TradeApp.Controls.Render.Commands.IRenderCommand> res, DomRenderOptions domOptions, DomViewModel viewModel, SKRect fullBounds)
        {
            if (viewModel is null || viewModel.OwnerWindow?.LastCursorPoint is null || viewModel.OwnerWindow.NeedScroll)
                return;
            if (!DomViewModel.IsSignalLevelsProcessing && !DomViewModel.IsLevelsProcessing)
                return;

            long price = viewModel.YToPrice((int)viewModel.OwnerWindow.LastCursorPoint.Value.Y);
            int y = viewModel.PriceToY(domOptions.MiddlePrice, domOptions.ScalePrice, price, domOptions.MiddleY);

            // Signal creation and simple level creation use different dash styles and colors from
            // PriceLevelsStorage.
            var orgStyle = DashStyleModel.DashStyles[
                DomViewModel.IsSignalLevelsProcessing ? PriceLevelsStorage.DefaultSignalDashStyle : PriceLevelsStorage.DefaultDashStyle];
            DashStyleModel style = new(orgStyle, 1);

            var color = DomViewModel.IsSignalLevelsProcessing ? PriceLevelsStorage.DefaultSignalColor : PriceLevelsStorage.DefaultSimpleColorWithTransparency;

            DrawLineCommand.Add(res,
                new SKPoint(fullBounds.Left, y),
                new SKPoint(fullBounds.Right, y),
                RenderInfo.GetDrawSkPaint(viewModel, color, (float)PriceLevelsStorage.DefaultThick, 0, true, style),
                true);
        }

        /// <summary>
        /// Rebuilds the border paint from the render settings. With no view model it does nothing
        /// and keeps the previous paint.
        /// </summary>
        internal void OnUpdateSettingsColors()
        {
            DomViewModel viewModel = _dom.ViewModel;
            if (viewModel is null)
                return;

            _borderPaint = RenderInfo.GetFillPaint(viewModel,viewModel.RenderSettings.ClusterAreaBorderColor, (float)viewModel.RenderSettings.AreaBorderWidth, false);
        }
        /// <summary>
        /// Only the elements whose InInteraction equals the flag are drawn, so interacting and idle
        /// levels can be drawn in separate passes. Icons are placed from 4 px inside the right
        /// edge, moved 20 px further left during signal-level processing.
        /// </summary>
        internal void DrawLevels(ref List<IRenderCommand> res, DomRenderOptions domOptions, SKRect bounds, bool inInteraction, bool drawIcon = true)
        {
            float rightClusterImageX = bounds.Right - 4;
            if (DomViewModel.IsSignalLevelsProcessing)
                rightClusterImageX -= 20;

            //ToArray - поскольку параллельно ценовой уровень может добавиться/изменится
            foreach (var priceLevel in _priceLevels.Keys.ToArray())
            {
                // TryGetValue is needed because a key from the snapshot may already have been
                // removed.
                if (_priceLevels.TryGetValue(priceLevel, out var level) && level.InInteraction == inInteraction)
                    level.BuildFrame(ref res, domOptions,
                        bounds, rightClusterImageX,
                        drawIcon);
            }
        }
        /// <summary>
        /// Nothing is drawn before RefreshLevels has set _viewModel.
        /// </summary>
        internal void DrawGrid(ref List<IRenderCommand> res, DomRenderOptions domOptions, SKRect bounds)
        {
            _viewModel?.DrawGrid(ref res, domOptions, bounds);
        }
        #endregion

        #region Обработчики событий изменения ценового уровня

        #region Вызывается при обработке сигналов из TradingServer или после локального изменения уровня
        /// <summary>
        /// The existing element is found by its old price, or by its current price when there is no
        /// old price. For a level moved from 100 to 105, the element at 100 is dropped and a new
        /// one is registered at 105.
        /// </summary>
        internal void PriceLevels_OnLevelChanged(object sender, PriceLevelsChangedEventArgs e)
        {
            //Удаление элемента, если он есть
            long price = e.OldPrice ?? e.ChangedLevel.PriceLong;
            // The lookup goes by price, so whichever level is stored at that price is removed,
            // even if it is a different object.
            var priceLevel = _priceLevelsNumbers.TryGetValue(price, out var pl) ? pl : null;
            if (priceLevel is not null)
            {
                if (InteractiveElements.TryGetValue(OrderInteractions.Level, out var InteractivePriceElements))
                {
                    if (InteractivePriceElements.Contains(_priceLevels[priceLevel]))
                        InteractivePriceElements.Remove(_priceLevels[priceLevel]);
                }
                _priceLevels[priceLevel].Dispose();
                _priceLevels.Remove(priceLevel);
                _priceLevelsNumbers.Remove(price);
            }

            // Activated, non-repeatable levels of the DomL2Event and DomL2ChangeEvent types are
            // not drawn. RefreshLevels uses the same filter.
            if (e.ChangedLevel.Type is not (Braroro.Enums.PriceLevelType.DomL2Event or Braroro.Enums.PriceLevelType.DomL2ChangeEvent) || !e.ChangedLevel.IsActivated || e.ChangedLevel.IsRepeatable)
            {
                //Добавляем на отрисовку, если уровень новый
                PriceLevelElement level = new(_dom, e.ChangedLevel);

                if (!InteractiveElements.TryGetValue(OrderInteractions.Level, out var InteractivePriceElements))
                {
                    InteractivePriceElements = [];
                    InteractiveElements.Add(OrderInteractions.Level, InteractivePriceElements);
                }

                // Dictionary.Add throws if the level object is still a key, for example when it
                // was stored under a price other than the one looked up.
                _priceLevels.Add(e.ChangedLevel, level);
                _priceLevelsNumbers[e.ChangedLevel.PriceLong] = e.ChangedLevel;
                InteractivePriceElements.Add(level);
            }

            // Tells the view model that the level set changed.
            _viewModel?.PriceLevelChanged();
        }

        internal void PriceLevels_OnLevelAdded(object sender, PriceLevelEventArgs e)
        {
            // The element is created before the filter. If the level is filtered out, the element
            // is not kept.
            PriceLevelElement levelElement = new(_dom, e.Level);

            //удаляем старый элемент строго при добавлении нового, чтобы случайно не удалился созданный для FilterFunc уровни для сигналов
            var priceLevel = _priceLevelsNumbers.TryGetValue(e.Level.PriceLong, out var pl) ? pl : null;
            if (priceLevel is not null)
            {
                if (InteractiveElements.TryGetValue(OrderInteractions.Level, out var InteractivePriceElements))
                    InteractivePriceElements.Remove(_priceLevels[priceLevel]);
                _priceLevels.Remove(priceLevel);
                _priceLevelsNumbers.Remove(e.Level.PriceLong);
            }

            if (e.Level.Type is not (Braroro.Enums.PriceLevelType.DomL2Event or Braroro.Enums.PriceLevelType.DomL2ChangeEvent) || !e.Level.IsActivated || e.Level.IsRepeatable)
            {
                //Добавляем на отрисовку, если уровень новый               
                if (!InteractiveElements.TryGetValue(OrderInteractions.Level, out var InteractivePriceElements))
                {
                    InteractivePriceElements = [];
                    InteractiveElements.Add(OrderInteractions.Level, InteractivePriceElements);
                }

                _priceLevels.Add(e.Level, levelElement);
                _priceLevelsNumbers[e.Level.PriceLong] = e.Level;
                InteractivePriceElements.Add(levelElement);
            }
            _viewModel?.PriceLevelChanged();
        }

        /// <summary>
        /// Reconciles the elements with a snapshot of the symbol's levels. Elements of levels still
        /// present are reused, those of levels that are gone are disposed, and the price index and
        /// interaction list are rebuilt.
        /// </summary>
        internal void RefreshLevels()
        {
            _viewModel = _dom.ViewModel;
            if (_viewModel is null)
                return;

            // If there is no symbol, the snapshot is empty and every element is disposed.
            var priceLevels = _viewModel.Symbol?.PriceLevels.GetLevelsSnapshot().Where(level =>
                level is not null &&
                !(level.Type is Braroro.Enums.PriceLevelType.DomL2Event or Braroro.Enums.PriceLevelType.DomL2ChangeEvent && level.IsActivated && !level.IsRepeatable)).ToArray()
                ?? [];
            HashSet<IPriceLevel> snapshot = new(priceLevels);

            // ToArray is needed because the dictionary is changed inside the loop.
            foreach (var priceLevel in _priceLevels.Keys.Where(level => !snapshot.Contains(level)).ToArray())
            {
                _priceLevels[priceLevel].Dispose();
                _priceLevels.Remove(priceLevel);
            }

            // The price index is rebuilt below. When two levels share a price, the later one in
            // the snapshot overwrites the earlier.
            _priceLevelsNumbers.Clear();

            // This clears every interaction group, not only the levels, and then recreates an
            // empty level list.
            InteractiveElements.Clear();
            if (!InteractiveElements.TryGetValue(OrderInteractions.Level, out var priceLevelsInteractiveElements))
            {
                priceLevelsInteractiveElements = [];
                InteractiveElements.Add(OrderInteractions.Level, priceLevelsInteractiveElements);
            }

            if (_viewModel is null || _viewModel.Symbol is null)
                return;

            foreach (var priceLevel in priceLevels)
            {
                if (!_priceLevels.TryGetValue(priceLevel, out var level))
                {
                    level = new PriceLevelElement(_dom, priceLevel);
                    _priceLevels.Add(priceLevel, level);
                }

                _priceLevelsNumbers[priceLevel.PriceLong] = priceLevel;
                priceLevelsInteractiveElements.Add(level);
            }
        }

        /// <summary>
        /// Вызывается при удалении уровня с последующим насильным удалением из модели
        /// </summary>
        internal void PriceLevels_OnLevelsRemoved(object sender, PriceLevelsEventArgs e)
        {
            // When Levels is null, the handler only notifies the view model.
            if (e.Levels != null)
            {
                //Наборов уровней не заявится, обработка только ручная (но, на всякий случай, запрос и на наборы, и Linq Remove)
                foreach (var level in e.Levels)
                {
                    if (_priceLevels.ContainsKey(level))
                    {
                        if (InteractiveElements.TryGetValue(OrderInteractions.Level, out var InteractivePriceElements))
                        {
                            if (InteractivePriceElements.Contains(_priceLevels[level]))
                                InteractivePriceElements.Remove(_priceLevels[level]);
                        }
                        _priceLevels[level].Dispose();
                        _priceLevels.Remove(level);
                        // The index entry is removed under the level's current PriceLong.
                        _priceLevelsNumbers.Remove(level.PriceLong);
                    }
                }
            }

            _viewModel?.PriceLevelChanged();
        }

        /// <summary>
        /// True only when a drawn level is indexed at exactly this price.
        /// </summary>
        internal bool HasLevel(long price) => _priceLevelsNumbers.ContainsKey(price);
        #endregion
        #endregion

        #region Построение заднего плана и отрисовка
        //Построение заднего плана
        protected override void InternalBuildBackground(ref List<IRenderCommand> res, IRenderOptions options)
        {
            // The background is skipped entirely until the window has a view model.
            if (_dom.ViewModel is null)
                return;
            base.InternalBuildBackground(ref res, options);
        }

        //Построение основы
        protected override void InternalBuildMiddle(ref List<IRenderCommand> res, IRenderOptions options)
        {
            base.InternalBuildMiddle(ref res, options);

            if (options is not DomRenderOptions domOptions)
                return;

            if (domOptions.IsPreTrading) //В пре-трейдинге граница сделок/кластеров не строится
                return;

            //Границы отрисовки сделок/кластеров
            var area = GetFullBounds();
            // The divider is drawn at the clusters panel's right edge, truncated to a whole pixel.
            int clusterWidth = (int)ClustersArea.GetFullBounds().Right;
            DrawLineCommand.Add(res, new SKPoint(clusterWidth, area.Top), new SKPoint(clusterWidth, area.Bottom), _borderPaint, true);
        }
        #endregion

        /// <summary>
        /// Each new data context also refreshes the cached _viewModel.
        /// </summary>
        private void DOMDataContextChanged(object sender, EventArgs e)
        {
            RefreshLevels();
        }

        /// <summary>
        /// Turns the clusters percentage into pixels, clamps it between the allowed minimum and
        /// maximum, and converts it back, with deals taking the rest. For a 400 px strip with a 40
        /// px clusters minimum, a split of 5% (20 px) becomes 10% and 90%. Nothing changes when the
        /// width is zero, the two minimums do not fit, or the limits contradict each other.
        /// </summary>
        private void EnforceBoundsLimits(ref decimal clusterPercent, ref decimal dealsPercent)
        {
            if (Rect.Width <= 0)
                return;

            float width = Rect.Width;
            int minClusters = ClustersArea.MinAbsoluteWidth;
            int minDeals = DealsArea.MinAbsoluteWidth;
            if (minClusters + minDeals > width)
                return;

            float clusterTarget = (float)clusterPercent * width / 100f;
            float minAllowed = minClusters;
            float maxAllowed = width - minDeals; // не даём Deals сжаться меньше минимума
            if (ClustersArea.MaxAbsoluteWidth > 0)
                maxAllowed = Math.Min(maxAllowed, ClustersArea.MaxAbsoluteWidth);
            // If deals are capped at 300 px in a 400 px strip, the clusters must be at least 100
            // px.
            if (DealsArea.MaxAbsoluteWidth > 0)
                minAllowed = Math.Max(minAllowed, width - DealsArea.MaxAbsoluteWidth); // не даём Clusters стать слишком широким, когда Deals ограничен сверху

            if (minAllowed > maxAllowed)
                return; // аномалия, не трогаем

            clusterTarget = Math.Max(minAllowed, Math.Min(clusterTarget, maxAllowed));
            clusterPercent = (decimal)(clusterTarget * 100f / width);
            dealsPercent = 100 - clusterPercent;
        }
    }
}
