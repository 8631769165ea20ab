/*
 * Holds the DOM window's lifecycle and layout state: the bindable tab-header and menu properties,
 * volume-button settings, pixel metrics, price and row coordinate conversion, centre scrolling,
 * teardown and saving the layout. UpdateVolumes copies the exchange-wide volumes into the
 * per-symbol UserSettings, stores them in DOMUserConfig and clears _volumeItemsRecalculated. The
 * next EnsureVolumeItemsRecalculated call on the render thread then rebuilds the buttons through
 * RecalculateVolumeItems. UpdateSettings reloads UserSettings for the current Symbol and scales
 * every metric by _scaleFactor. Dispose cancels the background loops and detaches every handler
 * from the static managers.
 */
using TradeApp.Windows.DOM.Elements;
using TradeApp.Windows.DOM;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Core.Render;
using TradeApp.Core.Configuration.Contexts;
#region

using System.Diagnostics.CodeAnalysis;
using System.Globalization;

using Avalonia.Media;
using Avalonia.Svg.Skia;
using Avalonia.Threading;

using ReactiveUI;
using SkiaSharp;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Core.Enums;
using TradeApp.Core.Logger;
using TradeApp.Core;
using TradeApp.Models.Configuration.DOM;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Extensions;
using TradeApp.Models.Configuration;
using TradeApp.Models.TradingSystem;
using static TradeApp.Core.ProgramCore;

#endregion

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class DomViewModel : RenderContextBase, IAssetListener
{
    /// <summary>
    /// Raises a ReactiveUI change notification only when the value differs. UpdateTabTitle sets it
    /// to true only when the symbol's exchange is marked IsBraroro and ShowExchangeIconInTab is on.
    /// </summary>
    internal bool IsBraroroConnection
    {
        get => this._isBraroroConnection;
        set => this.RaiseAndSetIfChanged(ref this._isBraroroConnection, value);
    }

    internal SvgImage? ExchangeIcon
    {
        get => this._exchangeIcon;
        set => this.RaiseAndSetIfChanged(ref this._exchangeIcon, value);
    }

    /// <summary>
    /// Evaluated on each read from DefaultSettings.InterfaceTheme, so DefaultSettings must already
    /// be set when a binding reads it.
    /// </summary>
    internal Avalonia.Styling.ThemeVariant DOMTheme => TradeApp.Core.Configuration.ConfigManager.GetAvaloniaTheme(DefaultSettings!.InterfaceTheme);

    internal object ScalePriceTemp { get; set; }

    internal DOMScalesViewMode ScalesViewModeTemp { get; set; }

    internal uint LastOrderPing { get; private set; }
    internal bool HasOrderPingData { get; private set; }

    /// <summary>
    /// Computed on each read from the cached free buying power and the current instrument price;
    /// nothing is stored.
    /// </summary>
    internal long? PropLongBuyingPowerLots => CalculatePropBuyingPowerLots(this._propFreeBuyingPower, this.GetPropInstrumentPrice());
    internal long? PropShortBuyingPowerLots => CalculatePropBuyingPowerLots(this._propFreeBuyingPower, this.GetPropInstrumentPrice());

    internal uint LastMarketPing { get; private set; }

    internal SolidColorBrush ThemeBackground2Brush { get; private set; } = null!;

    internal SolidColorBrush MainHeaderBgBrush { get; private set; } = null!;

    internal SolidColorBrush ThemeBackgroundAlpha1Brush { get; private set; } = null!;

    internal SolidColorBrush ThemeBackgroundAlpha2Brush { get; private set; } = null!;

    internal SolidColorBrush ThemeText3Brush { get; private set; } = null!;

    /// <summary>
    /// Only the backing field is written and no change notification is raised, so readers must poll
    /// the value.
    /// </summary>
    internal bool VisibleLimitsOrders
    {
        get => this._visibleLimitsOrders;
        set
        {
            if (value == this._visibleLimitsOrders)
                return;

            this._visibleLimitsOrders = value;
        }
    }

    internal string ScaleMenuId => "DOMScale" + Id;
    /// <summary>
    /// The ordinal comparison skips identical strings, so UpdateMiddle runs only on a real change
    /// of the displayed leverage.
    /// </summary>
    internal string CurrentLeverageStr
    {
        get => this._currentLeverageStr;
        set
        {
            if (string.Equals(this._currentLeverageStr, value, StringComparison.Ordinal))
                return;

            this._currentLeverageStr = value;
            UpdateMiddle();
        }
    }

    internal string CurrentMaxPSStr
    {
        get => this._currentMaxPSStr;
        set
        {
            if (string.Equals(this._currentMaxPSStr, value, StringComparison.Ordinal))
                return;

            this._currentMaxPSStr = value;
            UpdateMiddle();
        }
    }
    /// <summary>
    /// Each menu ID carries this window's Id, so every DOM window has its own menu and editor
    /// identifiers.
    /// </summary>
    internal string LeveragesMenuId => "DOMLeverages" + Id;
    internal string TeamAlertsMenuId => "DOMTeamAlert" + Id;
    internal string SymbolsSelectorId => "DOMSymbolsSelector" + Id;
    private string volumeEntryId => "DOMVolumeEdit" + Id;
    private string timeFrameId => "DOMTimeFrame" + Id;


    /// <summary>
    /// Отображается ли окно <see cref="DOMFullScreenWindow"/> для текущего РО
    /// </summary>
    internal DOMFullScreenWindow? FullScreenWindowOwner { get; set; }

    /// <summary>
    /// Активно ли в данный момент окно РО (в фокусе)
    /// </summary>
    internal bool IsActiveWindow { get; private set; }

    internal DomRenderOptions? LastRenderOptions { get; private set; }

    /// <summary>
    /// DateTime.MinValue means the settings dialog has not been closed yet for this window.
    /// </summary>
    internal DateTime LastSettingsClosingTime { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Fans the price-level change out to every DOM the docking manager returns.
    /// </summary>
    public static void PriceLevelsChanged()
    {
        foreach (DomViewModel dom in ProgramCore.DockingManager.GetDOMs())
            dom.PriceLevelChanged();
    }

    public static void UpdateCursor()
    {
        // ToArray iterates a snapshot, so windows added or removed during the loop cannot disturb
        // it; only windows with RenderActive set update their cursor.
        foreach (DomViewModel dom in ProgramCore.DockingManager.GetDOMs().ToArray())
            if (dom.RenderActive)
                dom.OwnerWindow?.UpdateCursor();
    }

    /// <summary>
    /// Reads the global volumes of the symbol's base exchange and picks the futures or spot
    /// settings by symbol type. It returns early with no symbol or when the local config is locked.
    /// The global mode is mapped to the local one, and any value other than percent or leverage
    /// becomes USDT.
    /// </summary>
    public void UpdateVolumes()
    {
        Symbol? symbol = Symbol;
        if (symbol == null) return;

        ExchangeType baseExchange = symbol.Exchange.GetBaseExchangeType();
        GlobalVolumes globalVolumes = TradingCore.ExchangeStorage[baseExchange].GlobalVolumes;

        VolumesConfig volumesConfig = UserSettings.VolumesConfig;
        if (volumesConfig.IsLocked) return;

        VolumeSettings? settings = symbol.Type == SymbolType.Future
            ? globalVolumes.FuturesSettings
            : globalVolumes.SpotSettings;

        if (settings != null)
        {
            // Update mode type based on global mode
            volumesConfig.VolumeModeType = settings.GlobalVolumeModeType switch
            {
                GlobalVolumeModeType.PercentFromPurchasingPower => LocalVolumeModeType.PercentFromPurchasingPower,
                GlobalVolumeModeType.Leverage => LocalVolumeModeType.Leverage,
                _ => LocalVolumeModeType.USDT
            };

            LocalVolumeModeType activeMode = volumesConfig.VolumeModeType;
            // Exactly five values are copied into the list for the active mode; both that list and
            // CurrentVolumes need at least five entries or indexing throws.
            for (int i = 0; i < 5; i++)
                volumesConfig.Volumes[activeMode][i] = settings.CurrentVolumes[i];
        }

        // The timestamp is taken even when no futures or spot settings exist for this type.
        volumesConfig.LastChangedTimestamp = globalVolumes.LastAppliedTimestamp;

        int symbolHash = symbol.GetHashCode();
        // The DOM's own settings, not a copy: the symbol's next read (UpdateSettings) gives them back,
        // so the settings dialog keeps editing what the DOM uses.
        DOMUserConfig.AddOrUpdateSettings(symbolHash, UserSettings);
        // Clearing the flag makes the next EnsureVolumeItemsRecalculated call on the render thread
        // rebuild the buttons.
        _volumeItemsRecalculated = false;

        VolumesConfigLogger.LogVolumesChanged(symbol, volumesConfig);
    }

    /// <summary>
    /// Recalculates volume items only once, and only if necessary.
    /// Designed to be invoked on render thread in draw methods.
    /// It avoids updating the render engine twice,
    /// if any event that changes line HashCode is received.
    /// </summary>
    public void EnsureVolumeItemsRecalculated()
    {
        // Once set, the flag stays set until UpdateVolumes clears it again.
        if (_volumeItemsRecalculated) return;

        RecalculateVolumeItems();
        // The flag is set only once total purchasing power is known and non-zero. While it is null
        // or 0, for example before a balance arrives, every draw recalculates again.
        if (_totalPurchasingPower.HasValue && _totalPurchasingPower.Value != 0)
            _volumeItemsRecalculated = true;
    }

    /// <summary>
    /// Пересчитывает Volume кнопки в соответствии с текущим режимом volume model
    /// </summary>
    public void RecalculateVolumeItems()
    {
        // The volume lists are initialised before the switch, so each mode's handler can index
        // them.
        VolumesConfig volumesConfig = UserSettings.VolumesConfig;
        volumesConfig.EnsureVolumesInitialized();

        // A mode with no case here leaves the buttons unchanged, but the settings are still stored
        // below.
        switch (volumesConfig.VolumeModeType)
        {
            case LocalVolumeModeType.Lot:
                RecalculateVolumesFromLots(volumesConfig);
                break;

            case LocalVolumeModeType.USDT:
                RecalculateVolumesFromUSDT(volumesConfig);
                break;

            case LocalVolumeModeType.PercentFromPurchasingPower:
                RecalculateVolumesFromPercent(volumesConfig);
                break;

            case LocalVolumeModeType.Leverage:
                RecalculateVolumesFromLeverage(volumesConfig);
                break;
        }


        // Settings are stored under the symbol hash, or under -1 when no symbol is set. All
        // windows without a symbol therefore share one entry. The DOM's own settings are stored,
        // as in UpdateVolumes.
        int symbolHash = Symbol?.GetHashCode() ?? -1;
        DOMUserConfig.AddOrUpdateSettings(symbolHash, UserSettings, false);
    }

    [MemberNotNull(nameof(UserSettings), nameof(QuotePriceFontMeasure), nameof(QuoteBoldPriceFontMeasure),
        nameof(QuotePriceFontMeasureFont), nameof(QuoteVolumeFontMeasure), nameof(NormalTypeFace),nameof(SemiBoldTypeFace),
        nameof(RobotoBoldTypeFace))]
    public void UpdateSettings()
    {
        // DOMUserConfig.GetSettings is given the current Symbol, which may be null.
        UserSettings = DOMUserConfig.GetSettings(Symbol, this);
        // The settings' lot and dollar thresholds are scaled by the symbol's decimals (as OnSettingsChanged does).
        if (Symbol is not null)
            UserSettings.UpdateLongValue(Symbol);
        // Each pixel metric is the default value times _scaleFactor, floored to an int. For
        // example, a padding of 5 at scale 1.5 gives 7.5, stored as 7, and a value of 1 at scale
        // 0.8 becomes 0.
        RenderSettings = new VisualSettings
        {
            QuotePadding = (int)Math.Floor(this._scaleFactor * DefaultSettings!.QuotePadding),
            VolumeButtonPaddingX = (int)Math.Floor(this._scaleFactor * DefaultSettings.VolumeButtonPaddingX),
            VolumeButtonPaddingY = (int)Math.Floor(this._scaleFactor * DefaultSettings.VolumeButtonPaddingY),
            VolumeButtonMarginX = (int)Math.Floor(this._scaleFactor * DefaultSettings.VolumeButtonMarginX),
            VolumeButtonMarginY = (int)Math.Floor(this._scaleFactor * DefaultSettings.VolumeButtonMarginY),
            VolumeButtonRoundX = (int)Math.Floor(this._scaleFactor * DefaultSettings.VolumeButtonRoundX),
            VolumeButtonRoundY = (int)Math.Floor(this._scaleFactor * DefaultSettings.VolumeButtonRoundY),
            ControlButtonWidth = (int)Math.Floor(this._scaleFactor * DefaultSettings.ControlButtonWidth),
            ControlButtonHeight = (int)Math.Floor(this._scaleFactor * DefaultSettings.ControlButtonHeight),
            ControlButtonMarginX= (int)Math.Floor(this._scaleFactor * DefaultSettings.ControlButtonMarginX),
            ControlButtonMarginY = (int)Math.Floor(this._scaleFactor * DefaultSettings.ControlButtonMarginY),
            ControlButtonRound = (int)Math.Floor(this._scaleFactor * DefaultSettings.ControlButtonRound),
            LeverageMaxPSMarginX = (int)Math.Floor(this._scaleFactor * DefaultSettings.LeverageMaxPSMarginX),
            LeverageButtonMarginX = (int)Math.Floor(this._scaleFactor * DefaultSettings.LeverageButtonMarginX),
            LeverageButtonMarginY = (int)Math.Floor(this._scaleFactor * DefaultSettings.LeverageButtonMarginY),
            TeamAlertsButtonMarginX = (int)Math.Floor(this._scaleFactor * DefaultSettings.TeamAlertsButtonMarginX),
            TeamAlertsButtonMarginY = (int)Math.Floor(this._scaleFactor * DefaultSettings.TeamAlertsButtonMarginY),
            AreaBorderWidth = (int)Math.Floor(this._scaleFactor * DefaultSettings.AreaBorderWidth),
            AreaPaddingX = (int)Math.Floor(this._scaleFactor * DefaultSettings.AreaPaddingX),
            AreaPaddingY = (int)Math.Floor(this._scaleFactor * DefaultSettings.AreaPaddingY)
        };

        UpdateFont();

        // The clusters area is told to reset so it reads the UserSettings loaded above; it is
        // skipped while no window or clusters area exists.
        if (OwnerWindow != null && OwnerWindow.ClustersArea != null)
            OwnerWindow.ClustersArea.ResetUserSettings();

        // Cluster widths round up, unlike the floored metrics above. The default 60 at scale 1.25
        // gives 75, and the minimum 10 at scale 1.1 gives 11 rather than 10.
        ClusterElementWidth = (int)Math.Ceiling(60 * this._scaleFactor);
        MinClusterElementWidth = (int)Math.Ceiling(10 * this._scaleFactor);
        MaxClusterElementWidth = (int)Math.Ceiling(400 * this._scaleFactor);

        SetDOMTheme();
    }

    public override void Dispose()
    {
        // Repeated calls return at once, so Dispose is idempotent.
        if (this._isDisposed)
            return;

        // The flag is set and the scheduler disposed under the scheduler's SyncRoot, so code
        // holding the same lock sees both changes together.
        lock (_largePrintScheduler.SyncRoot)
        {
            this._isDisposed = true;
            _largePrintScheduler.Dispose();
        }

        ClustersElements?.Dispose();
        CancelTabAlertAutoClear();

        // Hotkeys turned off by a popup in this window are turned back on; without this they would
        // stay off after the window closes.
        if (this._hotkeysDisabledByPopup)
            ProgramCore.HotKeysManager.SetState(true, "DOM.Disposing");

        // The message and tick loops stop (each disposes its own token source once it has ended),
        // and so does a cluster history load still running.
        _messagesCancellation?.Cancel();
        _tickProcessingCts?.Cancel();
        _clustersLoadCancellation?.Cancel();
        _unassignedCancellationA?.Cancel();
        _unassignedCancellationB?.Cancel();
        _densityLifetimeHideCancellation?.Cancel();
        // This token source is disposed here as well as cancelled; the cluster-load and unassigned
        // sources are only cancelled.
        _densityLifetimeHideCancellation?.Dispose();

        // During application shutdown the symbol is not removed, and only the handlers below are
        // detached.
        if (_subscribedSymbol is not null && !ProgramCore.IsShutdown)
            OnSymbolRemoved(_subscribedSymbol);


        // The managers are long-lived, so leaving these handlers attached would keep this instance
        // alive and keep it receiving callbacks after disposal.
        ProgramCore.LogManager.OnCriticalError -= AddIgnoreNotification;
        ProgramCore.LogManager.OnCriticalErrorResolved -= RemoveIgnoredNotification;

        ProgramCore.ThemesManager.OnAppThemeChanged -= OnChangeTheme;
        ProgramCore.ThemesManager.OnDOMThemeChanged -= OnDOMThemeChanged;
        ProgramCore.ConfigManager.DOM.OnPropertyChanged -= ConfigurationPropertyChanged;
        ProgramCore.DockingManager.ActiveWindowChanged -= OnActiveWindowChanged;

        ProgramCore.Localizer.OnLanguageChanged -= Localizer_OnLanguageChanged;

        TradingCore.ExchangeStorage.OnPriceLevelAlerted -= OnTabAlertedChanged;
        TradingCore.ExchangeStorage.OnPriceLevelResetAlert -= ExchangeStorage_OnPriceLevelResetAlert;
        TradingCore.SymbolsManager.OnListing -= NotificationManager_ListingStatusChanged;
        TradingCore.SymbolsManager.OnSymbolsLoaded -= NotificationManager_SymbolLoaded;
        TradingCore.SymbolsManager.OnSymbolSizesChanged -= Exchange_SymbolSizesChanged;
        ProgramCore.Clock.SecondTick -= UpdateMiddleIfFunding;

        ProgramCore.BusService.UnSubscribe(this);

        // The base class is disposed last, after this instance's own resources and subscriptions
        // are released.
        base.Dispose();
    }

    /// <summary>
    /// A value of -1 for any optional argument means the current MiddleY, MiddlePrice or
    /// RenderScalePrice is used, so -1 cannot be passed as a real value. The method also returns -1
    /// when there is no symbol.
    /// </summary>
    public long YToPrice(int y, int middle = -1, long middlePrice = -1, long renderScalePrice = -1)
    {
        if (Symbol == null) return -1;

        if (middle == -1)
            middle = MiddleY;
        if (middlePrice == -1)
            middlePrice = MiddlePrice;
        if (renderScalePrice == -1)
            renderScalePrice = RenderScalePrice;

        // Adding half a row in the direction of the offset and then using integer division rounds
        // to the nearest row. With a row height of 20 and middle at 300: y 285 gives (15+10)/20 =
        // 1 step up, y 295 gives 0, and y 312 gives (-12-10)/20 = -1.
        var result = ((middle - y
                       + (middle - y > 0 ? 1 : -1) * QuoteElementHalfHeight) / QuoteElementHeight)
                     * renderScalePrice
                     + middlePrice;
        return result;
    }

    /// <summary>
    /// Only prices below BestAsk that are not a multiple of RenderScalePrice change. They drop by
    /// one whole step rather than snapping to a multiple: with a step of 10, price 105 becomes 95.
    /// </summary>
    public long RoundPrice(long price)
    {
        long result = price;

        //Если цена в области asks, то округляем её вниз, так же выверяем что она не кратна единичному тику, чтоб не улететь за пределы рендера
        if (result < BestAsk)
            if (result % RenderScalePrice != 0)
                result -= RenderScalePrice;

        return result;
    }

    /// <summary>
    /// The scale is clamped to at least 1 to avoid dividing by zero. The directed rounding mode
    /// floors every value. For example, middle 1000, price 985 and step 10 give 1.5, floored to 1,
    /// so y = middleY + one row; price 1015 gives -1.5, floored to -2, two rows above the middle.
    /// </summary>
    public int PriceToY(long middlePrice, long scalePrice, long price, int middleY)
    {
        if (scalePrice < 1)
            scalePrice = 1;
        return (int)Math.Round((middlePrice - price) / ((double)scalePrice), MidpointRounding.ToNegativeInfinity) * QuoteElementHeight + middleY;
    }

    /// <summary>
    /// Возвращает координату y по указанной цене.
    /// </summary>
    ///
    /// <param name="price">цена</param>
    public int PriceToY(long price)
    {
        if (Symbol == null) return -1;

        // Returns -1 without a symbol, the same sentinel YToPrice uses.
        return PriceToY(MiddlePrice, RenderScalePrice, price, MiddleY);
    }

    /// <summary>
    /// Двигает шкалу Price по центру
    /// </summary>
    public void GoToMiddlePrice()
    {
        // Without a symbol or with both book sides empty there is no price to centre on.
        // GetCenterPrice is told which sides have data.
        if (Symbol == null || (Asks.Count == 0 && Bids.Count == 0))
            return;

        //Находим цену и смещаем ее в центр
        long newMiddlePrice = GetCenterPrice(Asks.Count > 0, Bids.Count > 0);

        if (OwnerWindow == null)
        {
            //В случае когда нужно просто поставить значение, а не перемещать экран независимо от окна, сразу ставим нужное значение
            this._scrollStartPrice = newMiddlePrice;
            return;
        }

        // The distance is counted in price steps. Example: 200 visible rows give stepPrice 20, so
        // a 90-step move scrolls 4 per tick, a 500-step move is capped at 7, and a 10-step move
        // still uses 1.
        long diff = (newMiddlePrice - MiddlePrice) / RenderScalePrice;
        if (Math.Abs(diff) > 1) //если смещение меньше нескольких шагов - не нужно
        {
            //Ничего не нужно переинициализировать, все остальное сделает метод из окна
            OwnerWindow.ScrollToPrice = newMiddlePrice;

            // рассчитываем шаг скроллинга таким образом, что бы 1/10 высоты шкалы Price проходить не менее чем за 10 тиков
            int count = OwnerWindow.QuotesArea?.PriceCount ?? 0;
            int stepPrice = Math.Max(1, count / 10); // отстуаем 10% т.е. 1/10

            long step = Math.Abs(diff / stepPrice);
            OwnerWindow.ScrollStepStart = OwnerWindow.ScrollStep = Math.Min(7, Math.Max(1, (int)step)); //предельное значение - 7
            OwnerWindow.ScrollStart = _scrollStartPrice;
        }
    }

    /// <summary>
    /// Устанавливает активную кнопку объёма в DOM.
    /// </summary>
    ///
    /// <param name="activeIndex">Индекс кнопки, которую нужно сделать активной</param>
    public void SetActiveVolumeButton(int activeIndex)
    {
        // The caller's index counts from 1, and the config stores it counting from 0.
        UserSettings.VolumesConfig.ActiveVolumeIndex = activeIndex - 1;

        int symbolHash = Symbol?.GetHashCode() ?? -1;
        // Unlike UpdateVolumes, a clone keyed by the symbol hash string is stored here, not the
        // DOM's own settings object.
        DOMUserConfig.AddOrUpdateSettings(symbolHash, UserSettings.Clone(symbolHash.ToString(CultureInfo.InvariantCulture)));
        UpdateMiddle();
    }

    public void SetSizes(int minSize, int maxSize)
    {
        if (DealsSettings == null) return;

        // The sizes are diameters; they are halved to radii and rounded up, so 7 becomes 4. The
        // flag makes the deals elements rebuild.
        DealsSettings.MinRadius = (int)Math.Ceiling(minSize / 2f);
        DealsSettings.MaxRadius = (int)Math.Ceiling(maxSize / 2f);
        NeedUpdateDealsElements = true;
    }

    public void UpdateTabTitle()
    {
        Symbol? symbol = Symbol;
        ExchangeType? exchange = symbol?.Exchange;
        // With no symbol, both the flag and the icon are cleared.
        IsBraroroConnection = exchange != null && TradingCore.ExchangeStorage[exchange.Value].IsBraroro && ShowExchangeIconInTab;

        ExchangeIcon = exchange == null 
            ? null 
            : TradingCore.ExchangeStorage[exchange.Value].Icon;

        if (symbol != null)
        {
            TabTitle = symbol.Title;
            // For perpetual contracts the header shows the base and quote assets separately, with
            // a slash after the base for futures (for example "BTC/" and "USDT"). Other contracts
            // show the full title with an empty quote part.
            bool isPerpetualContract = symbol.ContractType == ContractType.Perpetual;
            TabBaseAssetTitle = isPerpetualContract
                ? symbol.BaseAsset + (symbol.Type == SymbolType.Future ? "/" : string.Empty)
                : symbol.Title;
            TabQuoteAssetTitle = isPerpetualContract ? symbol.QuoteAsset : string.Empty;
            SymbolTypeTitle = symbol.Type.GetLabel();
            return;
        }
        // пока нет символов и список пуст, отображаем название РО
        if (!string.IsNullOrWhiteSpace(TabBaseAssetTitle))
            return;

        if (_lastSymbolLayout == null
            || !ProgramCore.OldSymbolTitles.ContainsKey(_lastSymbolLayout.GetHashCode()))
        {
            TabTitle = TabBaseAssetTitle = ProgramCore.Localizer["DOMButtonTitle"];
            return;
        }

        TabTitle = TabBaseAssetTitle = ProgramCore.OldSymbolTitles[_lastSymbolLayout.GetHashCode()];
    }

    public override void CopyFrom(WindowDocument source)
    {
        // Sources of another document type are ignored. The linked sender ID is copied after the
        // typed CopyFrom.
        if (source is not DomViewModel domSource)
            return;

        CopyFrom(domSource);
        LinkedSenderID = domSource.LinkedSenderID;
    }

    public override void UpdateLink(Dictionary<string, string> links)
    {
        // The ID is replaced only when it appears in the map; unknown IDs stay as they are.
        if (links.TryGetValue(LinkedSenderID, out var newLinkedID))
            LinkedSenderID = newLinkedID;
    }
    public override void SaveToDB(LayoutDBContext context)
    {
        // The current symbol is preferred, then the last layout; when both are missing no
        // SymbolLayout entry is written.
        SymbolLayout? symbolLayout = Symbol != null
            ? new SymbolLayout(Symbol)
            : _lastSymbolLayout;

        if (symbolLayout != null)
            context.WindowConfig.Add(new(GetPropertyID("SymbolLayout"), symbolLayout.ToString()));

        // Falls back to the ID of the last connected connection when only a last layout exists,
        // and to the empty Guid string when neither is available.
        var connectionId = Guid.Empty.ToString();
        if (ActiveConnection != null)
        {
            connectionId = ActiveConnection.ID.ToString();
        }
        else if (_lastSymbolLayout != null)
        {
            // Если активного коннекшана нет, но мы присоединены к символу (из меню символов)
            // сохраняем последний подключенный коннекшн, чтобы не привязывать окно к дефолтному коннекшану
            connectionId = _savedConnectionId.ToString();
        }

        context.WindowConfig.Add(new(GetPropertyID("ActiveConnection"),
            connectionId));

        // Numbers use the invariant culture so they read back the same under any locale. Booleans
        // are written as "True" or "False".
        context.WindowConfig.Add(new(GetPropertyID("ClusterElementWidth"), ClusterElementWidth.ToString(CultureInfo.InvariantCulture)));

        context.WindowConfig.Add(new(GetPropertyID("TimeFrame"), TimeFrame.AsString()));

        context.WindowConfig.Add(new(GetPropertyID("QuotesAreaWidth"), QuotesAreaWidth.ToString(CultureInfo.InvariantCulture)));
        context.WindowConfig.Add(new(GetPropertyID("ClustersAreaWidth"), ClustersAreaWidth.ToString(CultureInfo.InvariantCulture)));
        context.WindowConfig.Add(new(GetPropertyID("DealsAreaWidth"), DealsAreaWidth.ToString(CultureInfo.InvariantCulture)));
        context.WindowConfig.Add(new(GetPropertyID("IsClustersAreaExpanded"), IsClustersAreaExpanded.ToString()));
        context.WindowConfig.Add(new(GetPropertyID("IsDealsAreaExpaned"), IsDealsAreaExpaned.ToString()));
        // Null strings are saved as empty strings, so every key is always written.
        context.WindowConfig.Add(new(GetPropertyID("LinkedSenderID"), LinkedSenderID ?? string.Empty));

        context.WindowConfig.Add(new(GetPropertyID("SymbolFilterType"), SymbolFilterType.AsString()));

        context.WindowConfig.Add(new(GetPropertyID("TabBaseAssetTitle"), TabBaseAssetTitle ?? string.Empty));
        context.WindowConfig.Add(new(GetPropertyID("TabQuoteAssetTitle"), TabQuoteAssetTitle ?? string.Empty));
        context.WindowConfig.Add(new(GetPropertyID("SymbolTypeTitle"), SymbolTypeTitle ?? string.Empty));
        context.WindowConfig.Add(new(GetPropertyID("IsScaleChanged"), IsScaleChanged.ToString()));
    }
}
