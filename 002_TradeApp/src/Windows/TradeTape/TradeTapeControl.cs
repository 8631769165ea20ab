using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using SkiaSharp;
using TradeApp.ViewModels.Controls.TradeTape;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.TradeTape;

/// <summary>
/// The trade tape's drawing surface: a canvas host drawn by a TradeTapeArea made for the view model
/// in the DataContext, with the mouse handed on to the area (scrolling, column resize and drag,
/// scrollbar, new-trades badge, column menu).
/// </summary>
internal sealed class TradeTapeControl : UserControl
{
    private TradeTapeArea? _area;
    private bool _isPointerCaptured;

    public TradeTapeControl()
    {
        CanvasHostControl = new TradeTapeCanvasHost { RenderCallback = Render };
        Content = CanvasHostControl;
        ClipToBounds = true;
    }

    internal TradeTapeCanvasHost CanvasHostControl { get; }

    internal TradeTapeViewModel? ViewModel { get; private set; }

    internal void Invalidate() => CanvasHostControl.InvalidateVisual();

    internal void OnLanguageChanged(object? sender, string language)
    {
        _area?.OnLanguageChanged(sender, language);
        Invalidate();
    }

    internal void EnsureFontsBuilt()
    {
        _area?.UpdateSettingsFonts();
        Invalidate();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        var viewModel = DataContext as TradeTapeViewModel;
        // The same view model again keeps the existing area rather than disposing and rebuilding
        // it.
        if (ReferenceEquals(viewModel, ViewModel))
            return;

        // The old area is disposed before it is replaced. A null DataContext, or one of another
        // type, leaves no area, and every handler below then does nothing.
        _area?.Dispose();
        ViewModel = viewModel;
        _area = viewModel is null ? null : new TradeTapeArea(viewModel) { RequestColumnVisibilityMenu = ShowColumnVisibilityMenu };
        // The area draws nothing until its theme colours and paints are built.
        _area?.LoadColors();
        // EnsureFontsBuilt also invalidates, so a new view model is drawn straight away.
        EnsureFontsBuilt();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _area?.Dispose();
        _area = null;
        ViewModel = null;
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_area is null)
            return;

        Point position = e.GetPosition(this);
        bool isRightButton = e.GetCurrentPoint(this).Properties.IsRightButtonPressed;

        // A press the area answers with the column menu is handled here. Otherwise only a left
        // press that starts a resize captures the pointer, so moves and the release keep arriving
        // after the pointer leaves the control.
        if (_area.ShowColumnVisibilityPopupp(position, isRightButton))
        {
            e.Handled = true;
        }
        else if (!isRightButton && _area.TryBeginColumnResize(position, isRightButton))
        {
            e.Pointer.Capture(this);
            _isPointerCaptured = true;
            e.Handled = true;
        }

        // Redrawn after every press, whether or not it was handled.
        Invalidate();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_area is null)
            return;

        Point position = e.GetPosition(this);
        // Only while this control holds the capture does a move resize the column.
        if (_isPointerCaptured)
        {
            _area.ContinueColumnResize(position);
            Invalidate();
        }

        // The cursor is worked out again on every move: a resize arrow during a resize or over a
        // grip, a hand over the badge, otherwise the default.
        Cursor = _area.IsResizingColumn || _area.IsPointOverResizeGrip(position)
            ? new Cursor(StandardCursorType.SizeWestEast)
            : _area.IsPointOverBadge(position) ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release with no resize in progress is left alone.
        if (!_isPointerCaptured)
            return;

        _isPointerCaptured = false;
        e.Pointer.Capture(null);
        _area?.EndColumnResize();
        Invalidate();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        _area?.OnPointerWheelChanged(e);
        Invalidate();
    }

    private void Render(SKCanvas canvas, SKRect bounds) => _area?.Render(canvas, bounds);

    private void ShowColumnVisibilityMenu(Point position)
    {
        if (ViewModel is null)
            return;

        var flyout = new Flyout
        {
            Placement = PlacementMode.Pointer,
            Content = new TradeTapeColumnVisibilityControl
            {
                DataContext = new TradeTapeColumnVisibilityViewModel(this, ViewModel.Columns)
            }
        };
        flyout.ShowAt(this, true);
    }
}
