using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.VisualTree;
using TradeApp.Controls;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Localization;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Windows;

public partial class NotificationWindow : Window
{
    public NotificationWindow() => this.InitializeComponent(true);

    internal NotificationWindow(Window host, UserNotification notification) : this(notification)
        => _host = host;

    internal NotificationWindow(INotifiableControl host, UserNotification notification) : this(notification)
        => _notifiableHost = host;

    private NotificationWindow(UserNotification notification)
    {
        InitializeComponent(true);

        // Workaround для некорректной отрисовки тени окна на Windows 10.
        // https://github.com/AvaloniaUI/Avalonia/issues/19500 - баг в кастомном движке отрисовки Avalonia: 
        // тень окна берется по прозрачности внутри цветных контролов, но не по прозрачности всего окна. 
        // В SystemDecoratedWin32Window._softShadows выставлен параметр 1 и при этом идет расчет из пикселей.
        if (OperatingSystem.IsWindows()) // windows-only
        {
            // A transparent background with a transparent hint keeps the system shadow from being
            // drawn around the window's opaque corners.
            this.Background = Brushes.Transparent;
            this.TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        }

        this.Content = notification;
        this.WindowStartupLocation = WindowStartupLocation.Manual;
        this.SizeToContent = SizeToContent.WidthAndHeight;
        this.KnowledgeBaseLink = notification.KnowledgeBaseLink;
        SetSymbol(notification.Symbol);
    }
    #region event LinkClicked

    public event EventHandler? LinkClicked;

    #endregion

    #region property IsClosed

    private bool _isClosed;
    public bool IsClosed
    {
        get => _isClosed;
        private set => _isClosed = value;
    }
    #endregion

    #region property Symbol
    private Symbol? _symbol;
    internal Symbol? Symbol
    {
        get => _symbol;
        private set => _symbol = value;
    }

    /// <summary>
    /// A notification about a symbol lets that symbol be dragged from it into a window.
    /// </summary>
    private void SetSymbol(Symbol? symbol)
    {
        Symbol = symbol;
        _symbolDragDropProcessor = symbol is null ? null : new SymbolDragDropProcessor(this);
    }
    #endregion

    #region property KnowledgeBaseLink

    private string? _knowledgeBaseLink;
    private string? KnowledgeBaseLink
    {
        get => _knowledgeBaseLink;
        set => _knowledgeBaseLink = value;
    }
    #endregion

    /// <summary> смещение от верхнего правого угла </summary>
    private const int kOffsetRight = 5;
    /// <summary> расстояние между окнами по вертикали </summary>
    private const int kIndent = 5;

    /// <summary> Обновляет позицию окна с учетом DPI экрана. </summary>
    internal void UpdatePosition(int index) => this.Position = GetPosition(index);
    private readonly Window? _host;
    private readonly INotifiableControl? _notifiableHost;
    private SymbolDragDropProcessor? _symbolDragDropProcessor;
    #region DrugAndDrop методы

    private void OnSymbolPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        // The drag starts before the copy, and the symbol title goes to the clipboard only when a
        // symbol is set.
        _symbolDragDropProcessor?.StartDragging(Symbol);
        if (Symbol is not null)
            this.Clipboard?.SetTextAsync(Symbol.Title);
    }

    #endregion

    #region KB link

    private void OnLinkClick(object? sender, RoutedEventArgs args)
    {
        // The link opens only when both the link and the notification's exchange exist; the event
        // is raised either way.
        if (this.KnowledgeBaseLink is not null && (this.Content as UserNotification)?.Exchange is { } exchange)
        {
            var link = DefaultRestException.GetFullKnowledgeBaseLink(exchange, this.KnowledgeBaseLink);
            if (!string.IsNullOrWhiteSpace(link))
                HttpUtility.OpenUrl(link);
        }
        this.LinkClicked?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Дополнительные методы

    // kLocationOffsetRight подобран экспериментально, значения должны быть одинаковы для Windows и macOS
    private double _width;
    private double _height;
    /// <summary>
    /// Kept equal to the right offset so both axes use the same margin.
    /// </summary>
    private const int kLocationOffsetRight = kOffsetRight;
    private PixelPoint GetPosition(int index)
    {
        // Size is cached on the first call only, so later changes to Width or Height no longer
        // move the stack; a zero in either value retakes both.
        if (_width == 0 || _height == 0)
        {
            _width = this.Width;
            _height = this.Height;
        }
        // Windows stack upward by index: with height 90 and indent 5, index 2 is lifted 190 above
        // the lowest slot.
        int y = (kIndent + (int)_height) * index;

        // A dock host takes precedence over a window host.
        if (_notifiableHost != null)
        {
            return GetPositionForDock(y);
        }

        // With neither host type set, the window goes to the screen origin.
        return _host is null
            ? new PixelPoint(0, 0)
            : GetPositionForWindow(y);
    }

    private PixelPoint GetPositionForWindow(int offsetTop)
    {
        // если позиция рассчитывается для окна, которое сейчас не находится в фокусе, то расчет позиции пойдет неверно
        // для мультимонитора и нужно будет использовать расчет из GetPositionForDock
        // Сейчас эмпирически окна отображаются в верное положение, 
        // но вероятно в будущем может поменяться в связи с использованием this.DesiredScalingRange == Interval1

        var scale = ProgramCore.IsMacOS ? 1 : _host!.RenderScaling;
        // On Windows the right edge comes from the host's client corner mapped to the screen, so
        // non-client decorations do not shift the window.
        var x = OperatingSystem.IsWindows() // windows-only:
            ? (int)(_host!.PointToScreen(new Point(_host.Width, 0)).X - scale * (_width + kLocationOffsetRight))
            : (int)(_host!.Position.X + scale * (_host.Width - _width - kLocationOffsetRight));
        var y = (int)(_host!.Position.Y + scale * (_host.Height - _height - kLocationOffsetRight - offsetTop));
        return new PixelPoint(x, y);
    }

    private PixelPoint GetPositionForDock(int offsetTop)
    {
        var dock = ProgramCore.DockingManager.GetFactory().FindWindow(_notifiableHost!.Dockable);
        var bounds = _notifiableHost.Control.GetTransformedBounds(); 
        var controlBounds = bounds.HasValue ? bounds.Value.Clip : _notifiableHost.Control.Bounds;

        // Coordinates are the dock window's origin plus the host control's visible clip; if the
        // dock window is not found, the origin falls back to 0.
        var x = (int)((dock?.X ?? 0) + controlBounds.X);
        var y = (int)((dock?.Y ?? 0) + controlBounds.Y);

        // With control width 800, window width 464 and offset 5, the left edge ends at 331
        // relative to the control's X.
        var xEnd = (int)(x + controlBounds.Width - Width - kLocationOffsetRight);
        var yEnd = (int)(y + controlBounds.Height - Height - kLocationOffsetRight - offsetTop);

        return new PixelPoint(xEnd, yEnd);
    }

    #endregion
}
