/*
 * When a vertical splitter is dragged, reads the proportions of the two controls on either side of
 * it and saves them as tab-group defaults, chosen by where the chart sits. It then copies that
 * same pair to every other vertical splitter's neighbors under the nearest visual ancestor whose
 * DataContext is a TabGroupViewModel. Each copy is posted to the UI thread at Render priority and
 * asks a DOM document in that pane to restore its scale. The helpers find the host panel and the
 * neighbors whether or not each child is wrapped in a ContentPresenter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Controls.ProportionalStackPanel;
using static TradeApp.Core.ProgramCore;
using System;
using System.Linq;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Messages;


namespace TradeApp.Core.Docking
{
    /// <summary>
    /// Синхронизация пропорций сплиттеров графика и DOM между вкладками.
    /// При изменении сплиттера обновляем сплиттеры в остальных вертикальных панелях
    /// той же группы вкладок, чтобы все вкладки отображали одинаковые пропорции.
    /// </summary>
    internal static class TabGroupSplitterSync
    {
        /// <summary>
        /// The pair is copied as is, without rescaling: top 0.3 and bottom 0.7 become exactly 0.3
        /// and 0.7 on every other panel.
        /// </summary>
        internal static void SyncProportionAcrossTab(ProportionalStackPanelSplitter splitter)
        {
            try
            {
                ProportionalStackPanel? thisPanel = FindHostPanel(splitter);
                if (thisPanel == null || thisPanel.Orientation != Orientation.Vertical)
                    return;

                if (!TryGetNeighbors(splitter, thisPanel, out var topControl, out var bottomControl))
                    return;

                double top = ProportionalStackPanel.GetProportion(topControl);
                double bottom = ProportionalStackPanel.GetProportion(bottomControl);

                // A zero, negative, NaN or infinite proportion on either side stops here, so
                // neither the defaults nor any other panel change.
                if (!IsFinitePositive(top) || !IsFinitePositive(bottom))
                    return;

                var visualRoot = FindTabGroupRoot(splitter);
                if (visualRoot == null)
                    return;

                // Сохраняем пропорции для дефолтной вкладки, чтобы при создании новой вкладки
                // (например, DOM) применить корректные пропорции.
                if (TabGroupConfig.DefaultChartLocation == GroupChartLocation.Bottom)
                {
                    // With the chart at the bottom, the lower pane holds the charts: top 0.4 and
                    // bottom 0.6 store charts 0.6 and DOM 0.4.
                    TabGroupConfig.DefaultChartsPanelPropotions = (float)bottom;
                    TabGroupConfig.DefaultDomPanelPropotions = (float)top;
                }
                else
                {
                    TabGroupConfig.DefaultChartsPanelPropotions = (float)top;
                    TabGroupConfig.DefaultDomPanelPropotions = (float)bottom;
                }

                // The search also finds the dragged splitter, which the reference check skips.
                foreach (var other in visualRoot.GetVisualDescendants().OfType<ProportionalStackPanelSplitter>())
                {
                    if (ReferenceEquals(other, splitter))
                        continue;

                    var otherPanel = FindHostPanel(other);
                    if (otherPanel == null || otherPanel.Orientation != Orientation.Vertical)
                        continue;

                    if (!TryGetNeighbors(other, otherPanel, out var otherTop, out var otherBottom))
                        continue;

                    // The closure captures this iteration's panel and neighbors; the panel may
                    // have left the visual tree before the callback runs, hence the check inside.
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (!otherPanel.IsAttachedToVisualTree())
                            return;

                        if (!IsFinitePositive(top) || !IsFinitePositive(bottom))
                            return;

                        ProportionalStackPanel.SetProportion(otherTop, top);
                        ProportionalStackPanel.SetProportion(otherBottom, bottom);

                        otherPanel.InvalidateMeasure();
                        otherPanel.InvalidateArrange();

                        // At most one message is sent per panel; the lower dock is tried only when
                        // the upper one's active document is not a DOM.
                        if (otherTop.DataContext is Dock.Model.Avalonia.Controls.DocumentDock topDock
                            && topDock.ActiveDockable is DomViewModel topDom)
                        {
                            BusService.SendMessage(topDom, topDom, new RestoreScaleMessage());
                        }
                        else if (otherBottom.DataContext is Dock.Model.Avalonia.Controls.DocumentDock bottomDock
                            && bottomDock.ActiveDockable is DomViewModel bottomDom)
                        {
                            BusService.SendMessage(bottomDom, bottomDom, new RestoreScaleMessage());
                        }
                    }, DispatcherPriority.Render);
                }
            }
            catch (Exception ex)
            {
                // Only the synchronous part is covered; a posted callback runs later, outside this
                // try block.
                LogManager.Logging(AppNotification.AvaloniaException, ex);
            }
        }

        private static bool IsFinitePositive(double value)
        {
            // False for NaN, both infinities, zero and negatives.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
        }

        private static ProportionalStackPanel? FindHostPanel(Visual visual)
        {
            // ContentPresenter-обёртка вокруг сплиттера в вертикальной панели
            if (visual.GetVisualParent() is ContentPresenter presenter)
                return presenter.GetVisualParent() as ProportionalStackPanel;

            // Without a ContentPresenter wrapper, the splitter must be a direct child of the
            // panel.
            return visual.GetVisualParent() as ProportionalStackPanel;
        }

        private static bool TryGetNeighbors(Visual splitter, ProportionalStackPanel panel, out Control top, out Control bottom)
        {
            top = null!;
            bottom = null!;

            var children = panel.Children;
            Control? wrapper = splitter.GetVisualParent() as Control;
            // The item held in panel.Children is the presenter when one wraps the splitter,
            // otherwise the splitter itself, so IndexOf is given that item.
            Control splitterWrapper = wrapper is ContentPresenter ? wrapper : (Control)splitter;

            int index = children.IndexOf(splitterWrapper);
            // Not found (-1), first or last position means one side has no neighbor.
            if (index <= 0 || index >= children.Count - 1)
                return false;

            top = UnwrapContentPresenter(children[index - 1])!;
            bottom = UnwrapContentPresenter(children[index + 1])!;

            return top != null && bottom != null;
        }

        private static Control? UnwrapContentPresenter(Control control)
        {
            if (control is ContentPresenter presenter)
            {
                // If the presenter has not built its child yet, UpdateChild makes it build one so
                // the proportion is read from the content; if there is still none, the presenter
                // itself is returned.
                if (presenter.Child == null)
                    presenter.UpdateChild();
                return presenter.Child ?? presenter;
            }

            return control;
        }

        private static Visual? FindTabGroupRoot(Visual visual)
        {
            Visual? current = visual;
            while (current != null)
            {
                // The visual itself is checked first, then each ancestor up to the root; the
                // nearest match wins.
                if (current.DataContext is TabGroupViewModel)
                    return current;

                current = current.GetVisualParent();
            }

            return null;
        }
    }
}
