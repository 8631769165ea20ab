/*
 * Base type for one indicator's area within a chart plot; the static factory picks a concrete
 * subclass from the indicator's scale type and indicator type. Each label pass runs through
 * DrawLabelsWithMoveButtons, where a subclass's DrawLabels may call DrawMoveButtons, which draws
 * the up and down arrows and publishes their hit rectangles. UpdateMoveButtonsHover and
 * PressMoveButton then hit-test pointer input against those published rectangles. A right click
 * posts a context menu to the UI thread with move and remove actions that call back into the
 * owning plot.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using SkiaSharp;
using TradeApp.Controls;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Indicators;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.DOM.Elements;

namespace TradeApp.Windows.ChartNew.Elements;

internal class IndicatorArea : VisualArea
{
    /// <summary>
    /// Gap added after the move buttons in the width DrawMoveButtons returns.
    /// </summary>
    internal const float BaseXOffset = 4;

    /// <summary>
    /// Hit-test snapshot: Label spans from the indicator name to the right edge of the buttons, and
    /// Visible records whether the arrows were actually drawn.
    /// </summary>
    private sealed record MoveButtonsBounds(
        SKRect Label,
        SKRect Up,
        SKRect Down,
        bool Visible
    );

    public ChartIndicator Source { get; init; }
    public ChartWindowNew Chart { get; init; }
    public bool CanBeRemoved { get; set; } = true;
    public PlotArea Plot { get; set; }
    public bool MainIndicator { get; set; }
    public IndicatorScaleType ScaleType { get; set; }
    public bool LabelsOnly { get; set; }

    /// <summary>
    /// Written while labels are drawn and read by pointer handlers, always replaced as a whole
    /// object through Volatile so readers see one consistent set of rectangles.
    /// </summary>
    private MoveButtonsBounds _moveButtonsBounds;
    private bool _hoverMoveArrow;
    /// <summary>
    /// -1 while over the up arrow, 1 over the down arrow, 0 otherwise; it matches the direction
    /// argument of DrawMoveButtonGlyph.
    /// </summary>
    private int _moveArrowDirection;
    private bool _captureMoveButtonBounds;

    /// <summary>
    /// True when the plot is not first in the layout or holds more than one indicator, e.g. plot
    /// index 0 with two indicators can still move up.
    /// </summary>
    internal bool CanMoveUp => !LabelsOnly
        && Chart.ViewModel is { } viewModel
        && (viewModel.Layout.Plots.IndexOf(Plot.PlotSettings) > 0 || Plot.Indicators.Count > 1);

    internal bool CanMoveDown => !LabelsOnly
        && Chart.ViewModel is { } viewModel
        && (viewModel.Layout.Plots.IndexOf(Plot.PlotSettings) < viewModel.Layout.Plots.Count - 1 || Plot.Indicators.Count > 1);

    public IndicatorArea(ChartWindowNew chart, PlotArea parent, ChartIndicator indicator = null) : base(parent, "PlotArea")
    {
        Chart = chart;
        Plot = parent;
        Source = indicator;
        // Becomes main when created without an indicator, or when no indicator already in the
        // parent plot is marked main.
        MainIndicator = !(indicator != null && parent.Indicators.Exists(x => x.MainIndicator));
        ScaleType = indicator == null ? IndicatorScaleType.Price : indicator.ScaleType;
        LabelsOnly = indicator?.Settings is { OnlyLabel: true };
    }

    internal static IndicatorArea Create(ChartWindowNew chart, PlotArea plotArea, ChartIndicator indicator)
    {
        // Returns null for any combination not listed here; the LazyScalpBoard area is never
        // created in prop mode.
        if (indicator is { ScaleType: IndicatorScaleType.Price, Type: IndicatorType.Price })
        {
            return new PriceIndicator(chart, plotArea, indicator);
        }

        if (indicator is { ScaleType: IndicatorScaleType.Volume, Type: IndicatorType.Volume })
        {
            return new VolumeIndicator(chart, plotArea, indicator);
        }

        if (!ChartViewModelNew.IsPropMode && indicator is { ScaleType: IndicatorScaleType.None, Type: IndicatorType.LazyScalpBoard })
        {
            return new LazyScalpIndicator(chart, plotArea, indicator);
        }

        if (indicator is { ScaleType: IndicatorScaleType.Custom, Type: IndicatorType.OpenInterest })
        {
            return new OpenInterestIndicator(chart, plotArea, indicator);
        }

        return null;
    }

    internal virtual (bool needCalculateRange, bool needRedraw) CalculateAdditionalData(ChartRenderOptions options)
    {
        return (false, false);
    }

    /// <summary>
    /// Uses the view model's visible price or volume range; other scale types get (0, 0) unless a
    /// subclass overrides this.
    /// </summary>
    internal virtual (decimal Min, decimal Max) CalculateMinMax()
    {
        var viewModel = Chart.ViewModel;
        return viewModel is null
            ? (0, 0)
            : ScaleType == IndicatorScaleType.Price
                ? (viewModel.VisibleMinPrice, viewModel.VisibleMaxPrice)
                : ScaleType == IndicatorScaleType.Volume
                    ? (viewModel.VisibleMinVolume, viewModel.VisibleMaxVolume)
                    : (0, 0);
    }

    internal virtual void UpdateSettings()
    {
    }

    internal virtual void BuildSpecialLayer(ref List<IRenderCommand> res, IRenderOptions options)
    {
    }

    internal virtual void DrawLabels(ref List<IRenderCommand> res, ref float yOffset, bool inArea)
    {
    }

    /// <summary>
    /// Clears the flag before drawing so that bounds left over from an earlier pass are dropped
    /// when this pass draws no move buttons.
    /// </summary>
    internal void DrawLabelsWithMoveButtons(ref List<IRenderCommand> res, ref float yOffset, bool inArea)
    {
        _captureMoveButtonBounds = false;
        DrawLabels(ref res, ref yOffset, inArea);
        if (!_captureMoveButtonBounds)
        {
            Volatile.Write(ref _moveButtonsBounds, null);
        }
    }

    internal bool UpdateMoveButtonsHover(Point point)
    {
        var bounds = Volatile.Read(ref _moveButtonsBounds);
        var x = (float)point.X;
        var y = (float)point.Y;
        // Hovering the label counts even while the arrows are hidden, which lets DrawMoveButtons
        // reveal them; a direction is resolved only when they are visible.
        var hoverMoveArrow = bounds is not null && bounds.Label.Contains(x, y);
        var direction = bounds is not { Visible: true } b
            ? 0
            : b.Up.Contains(x, y)
                ? -1
                : b.Down.Contains(x, y)
                    ? 1
                    : 0;
        // Reports true only on a state change, so the caller can redraw only when the hover state
        // differs.
        if (hoverMoveArrow == _hoverMoveArrow && direction == _moveArrowDirection)
        {
            return false;
        }

        _hoverMoveArrow = hoverMoveArrow;
        _moveArrowDirection = direction;
        return true;
    }

    internal bool PressMoveButton(Point point)
    {
        var bounds = Volatile.Read(ref _moveButtonsBounds);
        if (bounds is not { Visible: true })
        {
            return false;
        }

        var x = (float)point.X;
        var y = (float)point.Y;
        // A hit on an arrow returns true even when the move is not allowed, so the click is still
        // consumed.
        if (bounds.Up.Contains(x, y))
        {
            if (CanMoveUp)
            {
                Plot.UpIndicator(this);
            }

            return true;
        }

        if (bounds.Down.Contains(x, y))
        {
            if (CanMoveDown)
            {
                Plot.DownIndicator(this);
            }

            return true;
        }

        return false;
    }

    protected float DrawMoveButtons(ref List<IRenderCommand> res, float nameLeft, float x, float baseline, SKPaint textPaint, bool inArea)
    {
        var viewModel = Chart.ViewModel;
        if (viewModel is null || LabelsOnly)
        {
            return 0;
        }

        _captureMoveButtonBounds = true;
        var fontMetrics = textPaint.FontMetrics;
        var fontHeight = fontMetrics.CapHeight;
        // Sizes come from the cap height: with a cap height of 10, the buttons are 13 wide and 9
        // tall, up spans baseline-14 to baseline-5 and down spans baseline-5 to baseline+4.
        var buttonFontSize = MathF.Ceiling(fontHeight * 1.3f);
        var buttonSize = MathF.Ceiling(fontHeight * 0.85f);
        var buttonTop = baseline - fontHeight * 0.5f - buttonSize;
        var upRect = new SKRect(x, buttonTop, x + buttonFontSize, buttonTop + buttonSize);
        var downRect = new SKRect(x, upRect.Bottom, x + buttonFontSize, upRect.Bottom + buttonSize);
        // With a price indicator in the plot, the arrows show only while the label is hovered;
        // otherwise they show whenever the pointer is inside the area.
        var showMoveButtons = Plot.Indicators.Exists(indicator => indicator is PriceIndicator) ? _hoverMoveArrow : inArea;

        // Bounds are published even when the arrows are hidden, so hovering the label can later
        // make them visible.
        Volatile.Write(
            ref _moveButtonsBounds,
            new MoveButtonsBounds(new SKRect(nameLeft, upRect.Top, upRect.Right, downRect.Bottom), upRect, downRect,
                showMoveButtons)
        );

        if (!showMoveButtons)
        {
            return 0;
        }

        DrawMoveButtonGlyph(ref res, viewModel, upRect, -1, CanMoveUp);
        DrawMoveButtonGlyph(ref res, viewModel, downRect, 1, CanMoveDown);

        // Width taken by the buttons so the caller can shift the next label, e.g. 13 + 4 = 17.
        return buttonFontSize + BaseXOffset;
    }

    private void DrawMoveButtonGlyph(ref List<IRenderCommand> res, ChartViewModelNew viewModel, SKRect rect, int direction, bool enabled)
    {
        var drawColor = ThemeSettings.Instance.Global.ForeColor;
        // Disabled arrows are dimmed to alpha 80 and never get the hover background.
        if (!enabled)
        {
            drawColor = drawColor.WithAlpha(80);
        }
        else if (_moveArrowDirection == direction)
        {
            DrawRoundRectCommand.Add(res, rect, 2, RenderInfo.GetFillPaint(viewModel, ThemeSettings.Instance.Global.HoveredControlButtonBackgroundColor));
        }

        var linePaint = RenderInfo.GetDrawSkPaint(viewModel, drawColor);
        var arrowHalfWidth = rect.Width * 0.28f;
        var arrowHalfHeight = rect.Height * 0.22f;
        // Direction -1 puts the tip above the centre and the wings below, giving an up arrow; on a
        // 13x9 rect the half width is about 3.64 and the half height about 1.98.
        var tip = new SKPoint(rect.MidX, rect.MidY + direction * arrowHalfHeight);
        var wingsY = rect.MidY - direction * arrowHalfHeight;

        DrawLineCommand.Add(res, new SKPoint(rect.MidX - arrowHalfWidth, wingsY), tip, linePaint, true);
        DrawLineCommand.Add(res, tip, new SKPoint(rect.MidX + arrowHalfWidth, wingsY), linePaint, true);
    }

    private ContextMenuWindow CreateContextMenu()
    {
        List<Avalonia.Controls.Control> items = [];
        var viewModel = Chart.ViewModel;
        // Returns null when there is no view model or when no item applies, so the caller shows
        // nothing.
        if (viewModel is null)
        {
            return null;
        }

        if (CanMoveUp)
        {
            var upMenuItem = new ContextMenuItem
            {
                ItemText =
                {
                    Text = ProgramCore.Localizer["UpIndicatorTitle"]
                }
            };

            upMenuItem.OnClick += UpIndicatorMenuItemOnClick;

            items.Add(upMenuItem);
        }

        if (CanMoveDown)
        {
            var downMenuItem = new ContextMenuItem
            {
                ItemText =
                {
                    Text = ProgramCore.Localizer["DownIndicatorTitle"]
                }
            };

            downMenuItem.OnClick += DownIndicatorMenuItemOnClick;

            items.Add(downMenuItem);
        }

        // The price indicator is never offered for removal.
        if (this is not PriceIndicator)
        {
            var removeMenuItem = new ContextMenuItem
            {
                ItemText =
                {
                    Text = ProgramCore.Localizer["RemoveIndicatorTitle"]
                }
            };

            removeMenuItem.OnClick += RemoveIndicatorMenuItemOnClick;
            items.Add(removeMenuItem);
        }

        if (items.Count == 0)
        {
            return null;
        }

        var contextMenu = new ContextMenuWindow(items, viewModel, null)
        {
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.Manual
        };

        // The chart is marked as having an open menu once the pointer enters it, and the flag is
        // cleared on hide, where both handlers are detached.
        contextMenu.PointerEntered += OnPointerEntered;

        contextMenu.OnHide += OnContextMenuHide;

        return contextMenu;
    }

    private void OnPointerEntered(object sender, PointerEventArgs _)
    {
        if (sender is not ContextMenuWindow)
        {
            return;
        }

        Chart.IsConextMenuOpened = true;
    }

    private void OnContextMenuHide(object sender, Avalonia.Interactivity.RoutedEventArgs _)
    {
        Chart.IsConextMenuOpened = false;
        if (sender is not ContextMenuWindow contextMenu)
        {
            return;
        }

        contextMenu.PointerEntered -= OnPointerEntered;
        contextMenu.OnHide -= OnContextMenuHide;

        // Asks the chart to refresh its buttons after the menu closes.
        Chart.NeedUpdateButtons = true;
    }

    protected override bool InternalMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        var viewModel = Chart.ViewModel;
        // Clicks are ignored until klines are loaded, i.e. while LastDate is zero or negative.
        if (viewModel is null || viewModel.Klines.LastDate <= 0L)
        {
            return false;
        }

        if (UserControlUtility.IsRightButtonClicked(pos, modifiers))
        {
            // The menu is built and shown later on the UI thread, and the click is reported as
            // handled at once.
            Dispatcher.UIThread.Post(() =>
            {
                var contextMenu = CreateContextMenu();
                if (contextMenu is null)
                {
                    return;
                }

                viewModel.ShowContextMenu(contextMenu, pos.Position);
            });

            return true;
        }

        return false;
    }

    #region Indicator menu actions

    /// <summary>
    /// These handlers do not recheck CanMoveUp or CanMoveDown; each item is added only when its
    /// check held at the time the menu was built.
    /// </summary>
    private void UpIndicatorMenuItemOnClick(object sender, Avalonia.Interactivity.RoutedEventArgs _)
    {
        Plot.UpIndicator(this);
    }

    private void DownIndicatorMenuItemOnClick(object sender, Avalonia.Interactivity.RoutedEventArgs _)
    {
        Plot.DownIndicator(this);
    }

    private void RemoveIndicatorMenuItemOnClick(object sender, Avalonia.Interactivity.RoutedEventArgs _)
    {
        Plot.RemoveIndicator(this);
    }

    #endregion
}
