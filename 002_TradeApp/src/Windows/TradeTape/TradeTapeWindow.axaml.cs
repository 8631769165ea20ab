/*
 * Hosts the trade tape drawing control as its content and links it to its TradeTapeViewModel.
 * Language changes reach the control through a subscription made in the constructor. Detaching
 * from the visual tree removes that subscription and clears the view model's back-reference if it
 * still points here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.TradeTape;

internal sealed partial class TradeTapeWindow : UserControl, IWindow
{
    private readonly TradeTapeControl _tradeTapeControl;
    private bool _isActive;

    public TradeTapeWindow()
    {
        InitializeComponent();

        _tradeTapeControl = new TradeTapeControl();
        Content = _tradeTapeControl;

        ProgramCore.Localizer.OnLanguageChanged += OnLanguageChanged;
    }

    #region Properties

    HotkeyType IWindow.HotkeyType => HotkeyType.TradeTape;
    internal TradeTapeViewModel? ViewModel { get; set; }

    #endregion

    #region Event handlers

    protected override void OnDataContextChanged(EventArgs e)
    {
        // The cached view model becomes null when the new context is some other type.
        ViewModel = DataContext as TradeTapeViewModel;
        base.OnDataContextChanged(e);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        Initialize();
        base.OnDetachedFromVisualTree(e);
    }

    #endregion

    #region Public methods

    internal void Highlight(bool isActive)
    {
        _isActive = isActive;

        if (this.FindControl<Border>("AlertBorder") is { } border)
        {
            // An inactive window gets a transparent background; an active one uses the DOM's
            // hovered volume button colour.
            border.Background = !isActive
                ? Brushes.Transparent
                : new SolidColorBrush(DomViewModel.DefaultSettings.HoveredVolumeButtonBackgroundColor);
        }
    }

    internal void EnsureFontsBuilt()
    {
        _tradeTapeControl?.EnsureFontsBuilt();
        ViewModel?.UpdateBackground();
    }

    internal void InvalidateTape()
        => _tradeTapeControl.CanvasHostControl.InvalidateVisual();

    #endregion

    #region Private methods

    private void OnLanguageChanged(object? sender, string language)
        => _tradeTapeControl.OnLanguageChanged(sender, language);

    private void Initialize()
    {
        ProgramCore.Localizer.OnLanguageChanged -= OnLanguageChanged;

        // OwnerControl is cleared only when it still refers to this control, so a view model
        // already linked to another control keeps that link.
        if (ViewModel is { } && Equals(ViewModel?.OwnerControl, this))
        {
            ViewModel.OwnerControl = null;
            ViewModel = null;
        }
    }

    #endregion
}
