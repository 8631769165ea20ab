/*
 * Exposes settings window state: which tab contents exist for the current product kind, a header
 * panel model and a localized tab caption. Each tab content property returns the shared marker
 * object when its product kind matches and null otherwise.
 */
namespace TradeApp.ViewModels;

using Avalonia;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Core.Product;
using TradeApp.ViewModels.Controls;

internal sealed class SettingsWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Read from ProductContext.Current on every access and not cached, so the tab properties
    /// follow the current context.
    /// </summary>
    internal static bool IsCrypto =>
        ProductContext.Current.IsCrypto;

    internal static bool IsProp =>
        ProductContext.Current.IsProp;

    internal static bool IsMacOS =>
        ProgramCore.IsMacOS;

    // Вкладки Crypto
    public object? ConnectionsTabContent =>
        IsCrypto ? ContentControlMarker.Instance : (object?)null;

    public object? TradingTabContent =>
        IsCrypto ? ContentControlMarker.Instance : (object?)null;

    public object? DomTabContent =>
        IsCrypto ? ContentControlMarker.Instance : (object?)null;

    public object? ProxyTabContent =>
        IsCrypto ? ContentControlMarker.Instance : (object?)null;

    // Вкладки PROP
    public object? PropTradingTabContent =>
        IsProp ? ContentControlMarker.Instance : (object?)null;

    public object? PropDomTabContent =>
        IsProp ? ContentControlMarker.Instance : (object?)null;

    internal HeaderPanelViewModel HeaderViewModel { get; } =
        new HeaderPanelViewModel(true, false, false);

    private string mTabHeader;

    internal string TabHeader
    {
        get => mTabHeader;
        set => this.RaiseAndSetIfChanged(ref mTabHeader, value, nameof (TabHeader));
    }

    public SettingsWindowViewModel()
    {
        // The field is set to empty first so it is non-null when the setter compares it; the
        // setter then stores the localized caption and raises a change notification.
        mTabHeader = string.Empty;
        this.TabHeader = ProgramCore.Localizer["GeneralSettingsCaption"];
    }
}
