using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Controls.ProportionalStackPanel;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Avalonia.Controls;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Messages;
using TradeApp.Core.Bus.GeneralMessages;
using Orientation = Avalonia.Layout.Orientation;
using DockOrientation = Dock.Model.Core.Orientation;

namespace TradeApp.Core.Docking;

/// <summary>
/// Синхронизация ширины колонок между вкладками + сохранение пропорций разделителей графиков как дефолтных.
/// </summary>
internal static class SplitterSync
{
    /// <summary>
    /// Сохраняет пропорции ChartSplit как дефолтные (только если <c>DefaultSeparateCharts</c> и вертикальный ChartSplit).
    /// Вызывается на <c>PointerReleased</c> перетаскивания разделителя графиков.
    /// </summary>
    internal static void SaveProportionAsDefault(ProportionalStackPanelSplitter splitter)
    {
        // Defaults are written only when charts are kept in a separate split; otherwise dragging
        // changes just the current layout.
        if (!TabGroupConfig.DefaultSeparateCharts) return;
        if (!TryGetChartSplitSiblings(splitter, out _, out _, out var p1, out var p2)) return;
        // Splitters outside a tab group do not affect the saved defaults.
        if (GetTabGroupAncestor(splitter) is null) return;

        SavePositionChartSeparatelyValues(p1, p2);
    }

    /// <summary>
    /// Синхронизирует пропорции после перетаскивания splitter. Вызывается на
    /// <c>PointerReleased</c>, когда сплиттер остановлен.
    /// </summary>
    internal static void SyncProportionAcrossTab(ProportionalStackPanelSplitter splitter)
    {
        try
        {
            var parent = GetHostPanel(splitter);

            // Горизонтальная панель: выравниваем ширины колонок во всей иерархии редактируемой вкладки.
            if (parent?.Orientation == Orientation.Horizontal)
            {
                // The nearest tab document or tab group is taken, so only that side of the split
                // is realigned.
                var editedPanel = GetTabGroupAncestor(splitter, returnSplitSide: true);
                if (editedPanel?.DataContext is not IDock sourceDock) return;
                
                // Deferred to render priority so the dock model and the visual tree have settled
                // after the drag before proportions are recomputed.
                Dispatcher.UIThread.Post(() =>
                {
                    // The panel may have been closed or re-docked before the posted work runs.
                    if (!editedPanel.IsAttachedToVisualTree()) return;
                    
                    // Model proportions are set first, because EqualizePanelWidths reads
                    // IDock.Proportion to size each column.
                    EqualizeWidths(sourceDock);

                    var splitterContainers = editedPanel
                        .GetVisualDescendants()
                        .OfType<ProportionalStackPanel>();
                    
                    foreach (var childPanel in splitterContainers)
                        EqualizePanelWidths(childPanel);
                }, DispatcherPriority.Render);

                return;
            }

            // Из trigger-splitter идём вверх к ближайшему tab-контейнеру (любому, не только первому)
            if (!TryGetChartSplitSiblings(splitter, out _, out _, out var p1, out var p2)) return;
            var target = GetTabGroupAncestor(splitter);
            if (target is null) return;

            // Defaults are saved even when no other splitter exists to sync.
            SavePositionChartSeparatelyValues(p1, p2);

            foreach (var s in target
                         .GetVisualDescendants()
                         .OfType<ProportionalStackPanelSplitter>())
            {
                // The dragged splitter already holds the proportions being copied.
                if (ReferenceEquals(s, splitter)) continue;

                var panel = GetHostPanel(s);
                if (panel?.Orientation != Orientation.Vertical) continue;
                // Only vertical splits with a column on both sides take the proportions, e.g. p1 =
                // 0.7 and p2 = 0.3 are copied to every such chart and order-book pair.
                if (!TryGetChartSplitSiblings(s, panel, out var targetPrev, out var targetNext)) continue;

                Dispatcher.UIThread.Post(() =>
                {
                    if (!panel.IsAttachedToVisualTree()) return;
                    // Checked again inside the posted work because it runs later and independently
                    // for each splitter.
                    if (!HasValidProportion(p1) || !HasValidProportion(p2)) return;

                    ProportionalStackPanel.SetProportion(targetPrev, p1);
                    ProportionalStackPanel.SetProportion(targetNext, p2);

                    panel.InvalidateMeasure();
                    panel.InvalidateArrange();

                    // Rescaling is requested for the order-book view on whichever side it is
                    // active, with the upper side checked first.
                    if (targetPrev.DataContext is DocumentDock pd && pd.ActiveDockable is DomViewModel vmN)
                        ProgramCore.BusService.SendMessage(vmN, vmN, new RestoreScaleMessage());
                    else if (targetNext.DataContext is DocumentDock nd && nd.ActiveDockable is DomViewModel vmON)
                        ProgramCore.BusService.SendMessage(vmON, vmON, new RestoreScaleMessage());
                }, DispatcherPriority.Render);
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, ex);
        }
    }
   
    /// <summary>
    /// Поштучное выравнивание колонок одного <see cref="ProportionalStackPanel"/> (Horizontal):
    /// каждой колонке задаём долю из её <c>IDock.Proportion</c>, иначе <c>1/count</c>.
    /// </summary>
    internal static void EqualizePanelWidths(ProportionalStackPanel panel)
    {
        if (panel.Orientation != Orientation.Horizontal) return;

        var columnsCount = 0;
        foreach (var child in panel.Children)
        {
            var c = Normalize(child);
            // Splitters take no share, so a panel with columns, splitter, columns counts 2
            // columns.
            if (c is not ProportionalStackPanelSplitter) columnsCount++;
        }
        
        if (columnsCount == 0) return;

        foreach (var child in panel.Children)
        {
            var visual = Normalize(child);
            if (visual is ProportionalStackPanelSplitter) continue;
            
            // A column keeps its model proportion; without a valid one it gets an equal share,
            // e.g. 1/3 for three columns.
            var proportion = visual.DataContext is IDock dock && HasValidProportion(dock.Proportion)
                ? dock.Proportion
                : 1.0 / columnsCount;

            visual.SetCurrentValue(ProportionalStackPanel.ProportionProperty, proportion);
        }

        panel.InvalidateMeasure();
        panel.InvalidateArrange();
    }
    
    /// <summary>
    /// Рекурсивное выравнивание пропорций вложенных <see cref="IProportionalDock"/> по ширине.
    /// В горизонтальных доках дети получают долю по числу своих колонок; вложенные доки обрабатываются рекурсивно.
    /// </summary>
    internal static void EqualizeWidths(IDock dock)
    {
        var children = dock.VisibleDockables;
        if (children is null) return;
        
        int totalCount = 0;
        // Only horizontal proportional docks split width by column count; others leave their
        // children's proportions alone and just recurse.
        if (dock is IProportionalDock { Orientation: DockOrientation.Horizontal })
        {
            foreach (var splitter in children)
            {
                if (splitter is IDock childDock && splitter is not IProportionalDockSplitter)
                    totalCount += CountColumns(childDock);       
            }
            
        }

        foreach (var child in children)
        {
            if (child is IProportionalDockSplitter) continue;   // сам сплиттер не настраиваем
            if (child is not IDock childDock) continue;
            
            if (totalCount > 0)
            {
                // A child is sized by how many columns it holds, e.g. children with 1 and 2
                // columns get 1/3 and 2/3.
                childDock.Proportion = (double)CountColumns(childDock) / totalCount;
            }

            EqualizeWidths(childDock);
        }
    }

    /// <summary>
    /// Количество колонок для текущей иерархии вложенных групп.
    /// Горизонтальный контейнер: сумма по детям.
    /// Вертикальный контейнер: <c>Min</c> по детям — выравниваем по самому узкому.
    /// Возвращает 1 для пустой/неразделяемой иерархии, чтобы не ломать пропорции при нуле.
    /// </summary>
    private static int CountColumns(IDock dock)
    {
        if (dock is not IProportionalDock p || dock.VisibleDockables is null) return 1;

        int count = 0;
        
        foreach (var child in dock.VisibleDockables)
        {
            if (child is not IDock childDock || child is IProportionalDockSplitter)
                continue;
            
            var childCount = CountColumns(childDock);

            switch (p.Orientation)
            {
                case DockOrientation.Horizontal:
                    count += childCount;
                    break;
                default:
                    // The first child seeds the minimum so that the starting value 0 does not win;
                    // a stacked group is as wide as its narrowest row, e.g. rows of 2 and 3
                    // columns count as 2.
                    count = count == 0 ? childCount : Math.Min(count, childCount);
                    break;
            }
        }
                
        // At least 1, so a group with no dock children still takes a share and totals never reach
        // zero.
        return Math.Max(1, count);
    }
    
    /// <summary>
    /// Rejects NaN, infinity, zero and negatives, so a collapsed or uninitialised panel never
    /// becomes a saved or copied proportion.
    /// </summary>
    private static bool HasValidProportion(double v) => !double.IsNaN(v) && !double.IsInfinity(v) && v > 0;

    /// <summary>
    /// Поднимается от <paramref name="start"/> к первому визуальному предку, DataContext которого —
    /// <see cref="TabGroupViewModel"/> (или <see cref="ITabDocument"/> при <paramref name="returnSplitSide"/>).
    /// Возвращает <c>null</c>, если ничего не нашли.
    /// </summary>
    private static Visual? GetTabGroupAncestor(Visual start, bool returnSplitSide = false)
    {
        for (Visual? current = start; current is not null; current = current.GetVisualParent())
        {
            if (current.DataContext is TabGroupViewModel)
                return current;

            if (returnSplitSide && current.DataContext is ITabDocument)
                return current;
        }
        return null;
    }
    
    private static ProportionalStackPanel? GetHostPanel(Visual splitter)
    {
        // A splitter may sit inside a ContentPresenter, and then the host panel is one level
        // higher.
        if (splitter.GetVisualParent() is ContentPresenter presenter)
            return presenter.GetVisualParent() as ProportionalStackPanel;
        
        return splitter.GetVisualParent() as ProportionalStackPanel;
    }
    
    private static bool TryGetChartSplitSiblings(
        Visual splitter,
        ProportionalStackPanel panel,
        out Control prev,
        out Control next)
    {
        prev = null!;
        next = null!;

        var children = panel.Children;
        var parent = splitter.GetVisualParent();
        
        var content = parent as Control;
        // The index is looked up by the panel's direct child, which is the presenter when there is
        // one.
        var visualChild = parent is ContentPresenter ? content : (Control)splitter;
        
        var splitterIdx = children.IndexOf(visualChild!);

        // A splitter at either end, or one not found (index -1), has no pair of neighbours.
        if (splitterIdx <= 0 || splitterIdx >= children.Count - 1) return false;
       
        prev = Normalize(children[splitterIdx - 1]);
        next = Normalize(children[splitterIdx + 1]);
        
        return prev != null! && next != null!;
    }
    
    /// <summary>
    /// Возвращает колонку <see cref="Control"/> из потенциального <see cref="ContentPresenter"/>
    /// (прямых детей <see cref="ProportionalStackPanel"/> в Avalonia обычно оборачивают в презентер)
    /// </summary>
    private static Control Normalize(Control c)
    {
        if (c is ContentPresenter presenter)
        {
            // The presenter may not have built its child yet, and without this the proportion
            // would be read from the presenter instead of the column.
            if (presenter.Child is null)
                presenter.UpdateChild(); 
                
            // If no child can be built, the presenter itself is used.
            return presenter.Child ?? presenter;
        }
        
        return c;
    }

    /// <summary>
    /// Находит соседей splitter'а в вертикальном ChartSplit и их текущие пропорции.
    /// </summary>
    private static bool TryGetChartSplitSiblings(
        ProportionalStackPanelSplitter splitter,
        out Control prev,
        out Control next,
        out double p1,
        out double p2)
    {
        prev = null!;
        next = null!;
        p1 = 0;
        p2 = 0;

        var panel = GetHostPanel(splitter);
        // Only vertical splits count as chart splits; horizontal ones are handled as column
        // widths.
        if (panel is null || panel.Orientation != Orientation.Vertical) return false;
        if (!TryGetChartSplitSiblings(splitter, panel, out prev, out next)) return false;

        p1 = ProportionalStackPanel.GetProportion(prev);
        p2 = ProportionalStackPanel.GetProportion(next);

        return HasValidProportion(p1) && HasValidProportion(p2);
    }
    
    /// <summary>
    /// Сохраняет относительные пропорции двух детей <see cref="ChartSplit"/> как дефолтные.
    /// Зависит от настройки <see cref="GroupChartLocation"/> — persistent layout голова
    /// всегда смотрит либо вверх (<see cref="GroupChartLocation.Top"/>), либо вниз
    /// (<see cref="GroupChartLocation.Bottom"/>), независимо от того, куда пользователь
    /// только что перетащил разделитель.
    /// </summary>
    private static void SavePositionChartSeparatelyValues(double p1, double p2)
    {
        // With charts at the bottom the chart panel is the lower neighbour, so p2 is its share and
        // p1 belongs to the order book.
        if (TabGroupConfig.DefaultChartLocation == GroupChartLocation.Bottom)
        {
            TabGroupConfig.DefaultChartsPanelPropotions = (float)p2;
            TabGroupConfig.DefaultDomPanelPropotions = (float)p1;
        }
        else
        {
            TabGroupConfig.DefaultChartsPanelPropotions = (float)p1;
            TabGroupConfig.DefaultDomPanelPropotions = (float)p2;
        }
    }
}
