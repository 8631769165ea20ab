/*
 * Backs a settings panel for one exchange's order book (DOM) options, with its view model chosen
 * through Owner. Setting Owner builds a fresh view model from stored config and marks it as
 * loading while bindings fill the controls. One global auto-populate flag drives a set of per-spot
 * and per-futures flags that the markup binds to, so those flags change together. The code-behind
 * also clamps or normalizes numeric inputs when they lose focus and when the control leaves the
 * visual tree. It validates depth combo box choices against the view model, keeping the last
 * accepted choice per market type so a rejected choice can be undone.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.VisualTree;
using TradeApp.Core;
using TradeApp.Core.Product;
using Braroro.Enums;
using Braroro.Utils;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels.Controls.Settings;

namespace TradeApp.Controls.Settings.DOM;

public partial class DOMExchangeSettingsControl : UserControl
{
    public DOMExchangeSettingsControl()
    {
        InitializeComponent();

        // For prop products, rows 3, 6, 7 and 8 of the grid are collapsed to zero height, which
        // hides their controls without changing the row indexes of the other rows.
        if (ProductContext.Current.IsProp)
        {
            ExchangeSettingsGrid.RowDefinitions[3].Height = new GridLength(0);
            ExchangeSettingsGrid.RowDefinitions[6].Height = new GridLength(0);
            ExchangeSettingsGrid.RowDefinitions[7].Height = new GridLength(0);
            ExchangeSettingsGrid.RowDefinitions[8].Height = new GridLength(0);
        }
    }

    #region Глобальные настройки

    public static readonly DirectProperty<DOMExchangeSettingsControl, bool> IsGlobalAutoPopulateVolumesEnabledProperty =
        AvaloniaProperty.RegisterDirect<DOMExchangeSettingsControl, bool>(
            nameof(IsGlobalAutoPopulateVolumesEnabled),
            o => o.IsGlobalAutoPopulateVolumesEnabled,
            (o, v) => o.IsGlobalAutoPopulateVolumesEnabled = v, enableDataValidation: false);

    private bool isGlobalAutoPopulateVolumesEnabled;

    /// <summary>
    /// Changing this flag recomputes every flag derived from it, so views bound to those flags stay
    /// consistent.
    /// </summary>
    public bool IsGlobalAutoPopulateVolumesEnabled
    {
        get => isGlobalAutoPopulateVolumesEnabled;
        set
        {
            // With no view model, every has-spot, has-futures and density check below falls back
            // to false, so each derived flag becomes false.
            SetAndRaise(IsGlobalAutoPopulateVolumesEnabledProperty, ref isGlobalAutoPopulateVolumesEnabled, value);

            var hasSpot = ViewModel?.HasSpot ?? false;
            var hasFutures = ViewModel?.HasFutures ?? false;
            // Cluster mode counts as on when either depth source is non-null, even if only one
            // market type exists.
            var isClusterModeEnabled = ViewModel?.FuturesDepthsSource != null || ViewModel?.SpotDepthsSource != null;
            var isDensityLifetimeEnabled = ViewModel?.IsDensityLifetimeSupported ?? false;
            SetAndRaise(SFTitlesLine2SpotProperty, ref sfTitlesLine2Spot, hasSpot && value && isClusterModeEnabled && !isDensityLifetimeEnabled);
            SetAndRaise(SFTitlesLine3SpotProperty, ref sfTitlesLine3Spot, hasSpot && value && !isClusterModeEnabled && !isDensityLifetimeEnabled);
            SetAndRaise(SFTitlesLine2FuturesProperty, ref sfTitlesLine2Futures, hasFutures && value && isClusterModeEnabled && !isDensityLifetimeEnabled);
            SetAndRaise(SFTitlesLine3FuturesProperty, ref sfTitlesLine3Futures, hasFutures && value && !isClusterModeEnabled && !isDensityLifetimeEnabled);
            SetAndRaise(SFTitlesDensitySpotProperty, ref sfTitlesDensitySpot, hasSpot && value && isDensityLifetimeEnabled);
            SetAndRaise(SFTitlesDensityFuturesProperty, ref sfTitlesDensityFutures, hasFutures && value && isDensityLifetimeEnabled);

            SetAndRaise(IsGlobalAutoPopulateVolumesEnabledSpotProperty, ref isGlobalAutoPopulateVolumesEnabledSpot, hasSpot && value);
            SetAndRaise(IsGlobalAutoPopulateVolumesEnabledFuturesProperty, ref isGlobalAutoPopulateVolumesEnabledFutures, hasFutures && value);

            // Full-scale clusters are shown only while auto-populate is off, the inverse of the
            // two flags just set.
            SetAndRaise(IsClustersFullScaleVisibleSpotProperty, ref isClustersFullScaleVisibleSpot, hasSpot && !value);
            SetAndRaise(IsClustersFullScaleVisibleFuturesProperty, ref isClustersFullScaleVisibleFutures, hasFutures && !value);
        }
    }

    public static readonly DirectProperty<DOMExchangeSettingsControl, bool> IsGlobalAutoPopulateVolumesEnabledSpotProperty =
        AvaloniaProperty.RegisterDirect<DOMExchangeSettingsControl, bool>(
            nameof(IsGlobalAutoPopulateVolumesEnabledSpot),
            o => o.IsGlobalAutoPopulateVolumesEnabledSpot,
            (o, v) => o.IsGlobalAutoPopulateVolumesEnabledSpot = v, enableDataValidation: false);

    private bool isGlobalAutoPopulateVolumesEnabledSpot;

    /// <summary>
    /// The setter only stores the value and raises no change notification. Bound views are told of
    /// changes only through the global setter above. The same holds for the other derived flags
    /// below.
    /// </summary>
    public bool IsGlobalAutoPopulateVolumesEnabledSpot
    {
        get => isGlobalAutoPopulateVolumesEnabledSpot;
        set => isGlobalAutoPopulateVolumesEnabledSpot = value;
    }

    public static readonly DirectProperty<DOMExchangeSettingsControl, bool> IsGlobalAutoPopulateVolumesEnabledFuturesProperty =
        AvaloniaProperty.RegisterDirect<DOMExchangeSettingsControl, bool>(
            nameof(IsGlobalAutoPopulateVolumesEnabledFutures),
            o => o.IsGlobalAutoPopulateVolumesEnabledFutures,
            (o, v) => o.IsGlobalAutoPopulateVolumesEnabledFutures = v, enableDataValidation: false);

    private bool isGlobalAutoPopulateVolumesEnabledFutures;

    public bool IsGlobalAutoPopulateVolumesEnabledFutures
    {
        get => isGlobalAutoPopulateVolumesEnabledFutures;
        set => isGlobalAutoPopulateVolumesEnabledFutures = value;
    }

    public static readonly DirectProperty<DOMExchangeSettingsControl, bool> IsClustersFullScaleVisibleSpotProperty =
        AvaloniaProperty.RegisterDirect<DOMExchangeSettingsControl, bool>(
            nameof(IsClustersFullScaleVisibleSpot),
            o => o.IsClustersFullScaleVisibleSpot,
            (o, v) => o.IsClustersFullScaleVisibleSpot = v, enableDataValidation: false);

    private bool isClustersFullScaleVisibleSpot;

    public bool IsClustersFullScaleVisibleSpot
    {
        get => isClustersFullScaleVisibleSpot;
        set => isClustersFullScaleVisibleSpot = value;
    }

    public static readonly DirectProperty<DOMExchangeSettingsControl, bool> IsClustersFullScaleVisibleFuturesProperty =
        AvaloniaProperty.RegisterDirect<DOMExchangeSettingsControl, bool>(
            nameof(IsClustersFullScaleVisibleFutures),
            o => o.IsClustersFullScaleVisibleFutures,
            (o, v) => o.IsClustersFullScaleVisibleFutures = v, enableDataValidation: false);

    private bool isClustersFullScaleVisibleFutures;

    public bool IsClustersFullScaleVisibleFutures
    {
        get => isClustersFullScaleVisibleFutures;
        set => isClustersFullScaleVisibleFutures = value;
    }

    /// <summary>
    /// Unlike the auto-populate flags, the title flags default to two-way binding.
    /// </summary>
    public static readonly DirectProperty<DOMExchangeSettingsControl, bool> SFTitlesLine2SpotProperty =
        AvaloniaProperty.RegisterDirect<DOMExchangeSettingsControl, bool>(
            nameof(SFTitlesLine2Spot),
            o => o.SFTitlesLine2Spot,
            (o, v) => o.SFTitlesLine2Spot = v, defaultBindingMode: BindingMode.TwoWay);

    private bool sfTitlesLine2Spot;

    public bool SFTitlesLine2Spot
    {
        get => sfTitlesLine2Spot;
        set => sfTitlesLine2Spot = value;
    }

    public static readonly DirectProperty<DOMExchangeSettingsControl, bool> SFTitlesLine3SpotProperty =
        AvaloniaProperty.RegisterDirect<DOMExchangeSettingsControl, bool>(
            nameof(SFTitlesLine3Spot),
            o => o.SFTitlesLine3Spot,
            (o, v) => o.SFTitlesLine3Spot = v, defaultBindingMode: BindingMode.TwoWay);

    private bool sfTitlesLine3Spot;

    public bool SFTitlesLine3Spot
    {
        get => sfTitlesLine3Spot;
        set => sfTitlesLine3Spot = value;
    }

    public static readonly DirectProperty<DOMExchangeSettingsControl, bool> SFTitlesLine2FuturesProperty =
        AvaloniaProperty.RegisterDirect<DOMExchangeSettingsControl, bool>(
            nameof(SFTitlesLine2Futures),
            o => o.SFTitlesLine2Futures,
            (o, v) => o.SFTitlesLine2Futures = v, defaultBindingMode: BindingMode.TwoWay);

    private bool sfTitlesLine2Futures;

    public bool SFTitlesLine2Futures
    {
        get => sfTitlesLine2Futures;
        set => sfTitlesLine2Futures = value;
    }

    public static readonly DirectProperty<DOMExchangeSettingsControl, bool> SFTitlesLine3FuturesProperty =
        AvaloniaProperty.RegisterDirect<DOMExchangeSettingsControl, bool>(
            nameof(SFTitlesLine3Futures),
            o => o.SFTitlesLine3Futures,
            (o, v) => o.SFTitlesLine3Futures = v, defaultBindingMode: BindingMode.TwoWay);

    private bool sfTitlesLine3Futures;

    public bool SFTitlesLine3Futures
    {
        get => sfTitlesLine3Futures;
        set => sfTitlesLine3Futures = value;
    }

    public static readonly DirectProperty<DOMExchangeSettingsControl, bool> SFTitlesDensitySpotProperty =
        AvaloniaProperty.RegisterDirect<DOMExchangeSettingsControl, bool>(
            nameof(SFTitlesDensitySpot),
            o => o.SFTitlesDensitySpot,
            (o, v) => o.SFTitlesDensitySpot = v, defaultBindingMode: BindingMode.TwoWay);

    private bool sfTitlesDensitySpot;

    public bool SFTitlesDensitySpot
    {
        get => sfTitlesDensitySpot;
        set => sfTitlesDensitySpot = value;
    }

    public static readonly DirectProperty<DOMExchangeSettingsControl, bool> SFTitlesDensityFuturesProperty =
        AvaloniaProperty.RegisterDirect<DOMExchangeSettingsControl, bool>(
            nameof(SFTitlesDensityFutures),
            o => o.SFTitlesDensityFutures,
            (o, v) => o.SFTitlesDensityFutures = v, defaultBindingMode: BindingMode.TwoWay);

    private bool sfTitlesDensityFutures;

    public bool SFTitlesDensityFutures
    {
        get => sfTitlesDensityFutures;
        set => sfTitlesDensityFutures = value;
    }

    #endregion

    #region Свойства

    private ExchangeType? owner;

    /// <summary>
    /// Accepts only a non-null value that differs from the current one, so re-assigning the same
    /// exchange keeps the existing view model and its edits.
    /// </summary>
    internal ExchangeType? Owner
    {
        get => owner;

        set
        {
            if (!value.HasValue || (owner.HasValue && owner.Equals(value))) return;

            // безопасен в любом случае
            ViewModel?.NormalizeDensityLifetimeMinFullPrice();

            owner = value;
            // IsLoading stays true while DataContext is swapped, so selection changes raised by
            // the new bindings are only recorded as previous depths and do not trigger depth
            // changes or validation.
            var vm = new DOMExchangeSettingsViewModel(ExchangeStorage.GetDOMConfig(owner.Value))
            {
                IsLoading = true,
            };

            DataContext = vm;
            // The numeric boxes get their values from the view model directly, before loading
            // ends.
            ApplyDensityLifetimeMinFullPrice(vm);
            vm.IsLoading = false;
        }
    }

    /// <summary>
    /// Null until Owner has been set once, or whenever DataContext holds some other type.
    /// </summary>
    internal DOMExchangeSettingsViewModel? ViewModel => DataContext as DOMExchangeSettingsViewModel;

    #endregion

    #region События жизненного цикла

    /// <summary>
    /// Normalizes the minimum price on leaving the visual tree, so a value typed without losing
    /// focus still gets normalized.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // безопасен в любом случае
        ViewModel?.NormalizeDensityLifetimeMinFullPrice();

        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // safe in any case
        ViewModel?.RaiseDepthUpdatePropertyChanged();

        base.OnAttachedToVisualTree(e);
    }

    #endregion

    #region Обработчики потери фокуса в полях с указанием размера больших объёмов

    /// <summary>
    /// Clamps the first multiplier in the view model, then writes it back to the numeric box so the
    /// box shows the clamped value rather than what was typed.
    /// </summary>
    private void OnMultiplier1LostFocus(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // безопасен в любом случае
        ViewModel?.EnsureMultiplier1IsInRange();

        Multiplier1Numeric.Value = ViewModel?.BigVolume1Multiplier;
    }

    private void OnMultiplier2LostFocus(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // безопасен в любом случае
        ViewModel?.EnsureMultiplier2IsInRange();

        Multiplier2Numeric.Value = ViewModel?.BigVolume2Multiplier;
    }

    private void OnDensityLifetimeMinFullPriceLostFocus(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // безопасен в любом случае
        ViewModel?.NormalizeDensityLifetimeMinFullPrice();
    }

    #endregion

    private void ApplyDensityLifetimeMinFullPrice(DOMExchangeSettingsViewModel viewModel)
    {
        DensityLifetimeMinFullPriceSpotNumeric.Value = viewModel.DensityLifetimeMinFullPriceSpot;
        DensityLifetimeMinFullPriceFuturesNumeric.Value = viewModel.DensityLifetimeMinFullPriceFutures;
    }

    /// <summary>
    /// Opens the help page for density-lifetime minimum values. For two specific language codes it
    /// uses a fixed knowledge-base root, otherwise the configured one.
    /// </summary>
    private void OnDensityLifetimeInfoPointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        var isUkraineLanguage = string.Equals(ProgramCore.Localizer.Language, "uk-UA", StringComparison.Ordinal);
        var isSpanishLanguage = string.Equals(ProgramCore.Localizer.Language, "es-LA", StringComparison.Ordinal);
        var knowledgeBaseURL = isUkraineLanguage || isSpanishLanguage
            ? "https://knowledge-base.example/docs/terminal/"
            : ProgramCore.KnowledgeBaseURL;

        HttpUtility.OpenUrl(knowledgeBaseURL + "terminal-window-orderbook/volume-lifetime#минимальные-значения-объемов-в-режиме-отображения-времени-жизни-плотности");

        if (sender is not Visual visual) return;
        // When the info icon sits inside a flyout, the popup hosting that flyout is closed after
        // the page is opened.
        if (visual.FindAncestorOfType<FlyoutPresenter>()?.Parent is Popup popup)
        {
            popup.IsOpen = false;
        }
    }

    /// <summary>
    /// Hovering an info icon opens the flyout attached to it, with no click needed.
    /// </summary>
    private void OnInfoIconPointerEntered(object sender, Avalonia.Input.PointerEventArgs e)
    {
        if (sender is Control control)
            FlyoutBase.ShowAttachedFlyout(control);
    }

    private void OnSpotDepthSelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // A selection that only removes items, such as a cleared selection, has nothing to
        // validate.
        if (e.AddedItems.Count == 0)
            return;

        if (e.AddedItems[0] is DOMDepthInfoViewModel depthInfo)
            HandleDepthSelectionChanged((ComboBox)sender, depthInfo, "SpotDepthUpdate", SymbolType.Spot,
                ref previousSpotDepth);
    }

    private void OnFuturesDepthSelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count == 0)
            return;

        if (e.AddedItems[0] is DOMDepthInfoViewModel depthInfo)
            HandleDepthSelectionChanged((ComboBox)sender, depthInfo, "FuturesDepthUpdate", SymbolType.Future,
                ref previousFuturesDepth);
    }

    /// <summary>
    /// The last accepted depth item per combo box. It is passed by ref so one handler can update
    /// either field and restore it on rejection.
    /// </summary>
    private DOMDepthInfoViewModel? previousSpotDepth;
    private DOMDepthInfoViewModel? previousFuturesDepth;

    /// <summary>
    /// Order matters: during loading the choice is only recorded. A rejected choice shows an error
    /// and restores the previous item. The first choice after loading is recorded silently.
    /// Re-selecting the same item does nothing. Only a new valid choice clears the error and
    /// notifies the view model.
    /// </summary>
    private void HandleDepthSelectionChanged(ComboBox comboBox, DOMDepthInfoViewModel depthInfo, string errorKey, SymbolType symbolType, ref DOMDepthInfoViewModel? previousDepth)
    {
        if (ViewModel == null)
            return;

        if (ViewModel.IsLoading)
        {
            previousDepth = depthInfo;
            return;
        }

        // The error text comes from one fixed localizer key for both spot and futures, with
        // errorKey keeping the two errors apart.
        if (!ViewModel.DepthValidation(depthInfo.DepthInfo.DepthType))
        {
            ViewModel.AddDataError(errorKey, ProgramCore.Localizer["HyperliquidDepthGoldRushError"]);
            // Restoring the previous item leaves the error shown until a later valid, different
            // choice clears it.
            comboBox.SelectedItem = previousDepth;
            return;
        }

        if (previousDepth == null)
        {
            previousDepth = depthInfo;
            return;
        }

        // Compares by reference, so only the same item instance counts as unchanged.
        if (ReferenceEquals(previousDepth, depthInfo))
            return;

        ViewModel.ClearDataError(errorKey);
        previousDepth = depthInfo;
        ViewModel.OnDepthChanged(symbolType);
    }
}
