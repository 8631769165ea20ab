/*
 * Holds the part of the DOM document view model that restores saved layout state, builds the
 * per-frame render options and assembles the window-linking menu. LoadFromDB reads one
 * DBSettingItem per property, keyed by GetPropertyID of the property name, then loads user
 * settings keyed by the saved symbol layout's hash before resolving the exchange.
 * PrepareDomRenderOptions, which GetRenderOptions forwards to, builds either a light frame or a
 * full frame. A full frame compares current configuration and state with LastRenderOptions to
 * decide whether it is a key frame, and recomputes the quote layout under _visibleQuotesLock.
 * PriceLevelChanged raises IsPriceLevelChanged, and the next full frame that has previous options
 * reads it and clears it.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using TradeApp.Controls.DOM;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Render;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.Windows.DOM.Elements;
using Braroro.Utils;
using TradeApp.ViewModels.Tables.Watchlist;
using static TradeApp.Core.ProgramCore;
using ContextMenuItem = TradeApp.Controls.ContextMenuItem;
using ContextMenuRoot = TradeApp.Controls.ContextMenuRoot;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class DomViewModel : RenderContextBase, IAssetListener, IWindowViewModel, IBusSender, IRenderObjectModel, IHasConnection, IBusListener,
    IDockTabProvider, ILinkListener, ILinkSender, ISymbolsSelector, ITickListener, IOrderBookListener, IOrderListener, IPositionListener, IBannedStatusListener,
    IBatchTickersListener, IFundingInfoListener, IMarkPriceListener, IAuctionInfoListener, IPropBraroroPortfolioListener
{
    #region Theme

    /// <summary>
    /// A Custom theme rebuilds the user theme from DefaultSettings. Any other defined value looks
    /// up the matching Avalonia theme variant and its resource dictionary. rootResource stays null
    /// when the application has no dictionary for that variant, and it is passed on as is.
    /// </summary>
    internal static void UpdateDefaultTheme(DOMThemeType theme)
    {
        switch (theme)
        {
            case DOMThemeType.Custom:
                InitUserTheme(DefaultSettings);
                break;
            default:
                // Values cast from integers outside the enum fall through here and leave the
                // current defaults untouched.
                if (!Enum.IsDefined(theme))
                {
                    break;
                }

                var avaloniaTheme = TradeApp.Core.Configuration.ConfigManager.GetAvaloniaTheme(theme);
                Application.Current!.Resources.ThemeDictionaries.TryGetValue(avaloniaTheme, out var rootResource);
                ApplyThemeSpecificDefaults(theme, avaloniaTheme, rootResource);
                break;
        }
    }

    #endregion

    #region Loading

    /// <summary>
    /// A missing or unparseable entry keeps the property's current value, with some exceptions. The
    /// boolean flags fall back to false, LinkedSenderID to an empty string and SymbolFilterType to
    /// All.
    /// </summary>
    public override void LoadFromDB(LayoutDBContext context)
    {
        var symbolLayoutItem = context.Find<DBSettingItem>(GetPropertyID(nameof(SymbolLayout)));
        // When this is null, the user settings below are loaded under the key -1 instead of a
        // layout hash.
        _lastSymbolLayout = symbolLayoutItem == null ? null : new SymbolLayout(symbolLayoutItem.Data);

        var activeConnectionItem = context.Find<DBSettingItem>(GetPropertyID(nameof(ActiveConnection)));
        if (activeConnectionItem != null && Guid.TryParse(activeConnectionItem.Data, out var id))
        {
            _savedConnectionId = id;
        }

        var clusterElementWidthItem = context.Find<DBSettingItem>(GetPropertyID(nameof(ClusterElementWidth)));
        // The integer width is parsed with the invariant culture. The decimal widths below are
        // first normalised with ToCulteredNumberStr and then parsed with the application's default
        // culture.
        if (clusterElementWidthItem != null && int.TryParse(clusterElementWidthItem.Data, CultureInfo.InvariantCulture, out var clusterElementWidth))
        {
            ClusterElementWidth = clusterElementWidth;
        }

        var quotesAreaWidthItem = context.Find<DBSettingItem>(GetPropertyID(nameof(QuotesAreaWidth)));
        if (quotesAreaWidthItem != null && decimal.TryParse(quotesAreaWidthItem.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var quotesAreaWidth))
        {
            QuotesAreaWidth = quotesAreaWidth;
        }

        var clustersAreaWidthItem = context.Find<DBSettingItem>(GetPropertyID(nameof(ClustersAreaWidth)));
        if (clustersAreaWidthItem != null && decimal.TryParse(clustersAreaWidthItem.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var clustersAreaWidth))
        {
            ClustersAreaWidth = clustersAreaWidth;
        }

        var dealsAreaWidthItem = context.Find<DBSettingItem>(GetPropertyID(nameof(DealsAreaWidth)));
        if (dealsAreaWidthItem != null && decimal.TryParse(dealsAreaWidthItem.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var dealsAreaWidth))
        {
            DealsAreaWidth = dealsAreaWidth;
        }

        var isClustersAreaExpandedItem = context.Find<DBSettingItem>(GetPropertyID(nameof(IsClustersAreaExpanded)));
        // This is true only when the entry exists and parses as true. A missing entry, "False" or
        // garbage all give false.
        IsClustersAreaExpanded = isClustersAreaExpandedItem != null && bool.TryParse(isClustersAreaExpandedItem.Data, out var isClustersAreaExpanded) && isClustersAreaExpanded;

        var isDealsAreaExpanedItem = context.Find<DBSettingItem>(GetPropertyID(nameof(IsDealsAreaExpaned)));
        IsDealsAreaExpaned = isDealsAreaExpanedItem != null && bool.TryParse(isDealsAreaExpanedItem.Data, out var isDealsAreaExpaned) && isDealsAreaExpaned;
        var linkedSenderIDItem = context.Find<DBSettingItem>(GetPropertyID(nameof(LinkedSenderID)));
        LinkedSenderID = linkedSenderIDItem != null ? linkedSenderIDItem.Data : string.Empty;
        var symbolFilterTypeItem = context.Find<DBSettingItem>(GetPropertyID(nameof(SymbolFilterType)));
        SymbolFilterType = symbolFilterTypeItem == null ? SymbolFilterType.All : symbolFilterTypeItem.Data.FromString(SymbolFilterType.All);
        
        // A "SymbolTitle" entry takes precedence, and when it is present the separate base, quote
        // and type title entries are never read. A blank SymbolTitle value leaves
        // TabBaseAssetTitle as it was.
        var symbolTitle = context.Find<DBSettingItem>(GetPropertyID("SymbolTitle"));
        if (symbolTitle != null)
        {
            if (!string.IsNullOrWhiteSpace(symbolTitle.Data))
            {
                TabBaseAssetTitle = symbolTitle.Data;
            }
        }
        else
        {
            // One variable is reused for three lookups. Each title keeps its current value when
            // its entry is missing or blank.
            var tabBaseAssetTitle = context.Find<DBSettingItem>(GetPropertyID(nameof(TabBaseAssetTitle)));
            TabBaseAssetTitle = string.IsNullOrWhiteSpace(tabBaseAssetTitle?.Data) ? TabBaseAssetTitle : tabBaseAssetTitle.Data;
            tabBaseAssetTitle = context.Find<DBSettingItem>(GetPropertyID(nameof(TabQuoteAssetTitle)));
            TabQuoteAssetTitle = string.IsNullOrWhiteSpace(tabBaseAssetTitle?.Data) ? TabQuoteAssetTitle : tabBaseAssetTitle.Data;
            tabBaseAssetTitle = context.Find<DBSettingItem>(GetPropertyID(nameof(SymbolTypeTitle)));
            SymbolTypeTitle = string.IsNullOrWhiteSpace(tabBaseAssetTitle?.Data) ? SymbolTypeTitle : tabBaseAssetTitle.Data;
        }

        // This has to run before TimeFrame is read, because a missing TimeFrame entry falls back
        // to UserSettings.Frame.
        UserSettings = DOMUserConfig.LoadFromDB(context, _lastSymbolLayout?.GetHashCode() ?? -1);

        var timeFrameItem = context.Find<DBSettingItem>(GetPropertyID(nameof(TimeFrame)));
        // A present entry is converted with FiveMinutes passed as FromString's fallback, not the
        // user's configured frame.
        TimeFrame = timeFrameItem == null ? UserSettings.Frame : timeFrameItem.Data.FromString(TimeFrame.FiveMinutes);

        if (_lastSymbolLayout != null)
        {
            // The saved exchange type is mapped to a current exchange. If the mapped type differs,
            // the layout is rewritten and the hash is taken again after the change. The current
            // settings are then cloned and registered under that new hash, named by its invariant
            // string.
            var exchange = TradeApp.TradingSystem.TradingCore.ExchangeStorage.GetRelatedExchange(_lastSymbolLayout.Exchange);
            if (exchange != null && exchange.Type != _lastSymbolLayout.Exchange)
            {
                _lastSymbolLayout.Exchange = exchange.Type;
                var hash = _lastSymbolLayout.GetHashCode();

                DOMUserConfig.AddOrUpdateSettings(hash, UserSettings.Clone(hash.ToString(CultureInfo.InvariantCulture)), true);
            }

            if (exchange != null)
            {
                // Symbol is checked after this call returns. Notification global settings are
                // applied only when a symbol is set by then.
                OnExchangeCollectionChanged(exchange);

                if (Symbol != null)
                {
                    UserSettings.ApplyNotificationGlobalSettings(Symbol);
                }
            }
        }

        var isScaleChangedItem = context.Find<DBSettingItem>(GetPropertyID(nameof(IsScaleChanged)));
        IsScaleChanged = isScaleChangedItem != null && bool.TryParse(isScaleChangedItem.Data, out var isScaleChanged) && isScaleChanged;
    }

    #endregion
    #region Methods

    /// <summary>
    /// The symbol selector's context menu is closed before the symbol is switched, passing false to
    /// UpdateSymbol.
    /// </summary>
    public void SelectSymbol(SelectedSymbolArgs e)
    {
        ProgramCore.ContextMenuManager.CloseContextMenu(SymbolsSelectorId);
        UpdateSymbol(e, false);
    }

    /// <summary>
    /// The message goes over the bus to ILinkListener receivers and carries the current symbol and
    /// connection. isTriggeredByLink travels on the message itself.
    /// </summary>
    public void SendLinkMessage(bool raisedByActiveWindow, bool isTriggeredByLink = false)
    {
        ProgramCore.BusService.SendMessage(this, typeof(ILinkListener), new SymbolLinkMessage(Symbol, ActiveConnection, raisedByActiveWindow) { IsTriggeredByLink = isTriggeredByLink });
    }

    /// <summary>
    /// A light frame (full false) carries no visible quotes and reuses the existing layout. A full
    /// frame refreshes orders, decides whether this is a key frame and recalculates the visible
    /// quote window when needed.
    /// </summary>
    public DomRenderOptions PrepareDomRenderOptions(bool full, bool force)
    {
        // The price under the cursor, which the frame shows and the mouse trades at.
        UpdateCurrentPrice();
        // A pending settings update turns this one call into a forced full key frame. The flag is
        // cleared, so following frames go back to normal.
        if (IsRenderOnUpdateSettingsRequested)
        {
            full = force = true;
            IsRenderOnUpdateSettingsRequested = false;
        }

        // This is false when there is no symbol. Otherwise it comes from the DOM configuration of
        // the symbol's exchange.
        var showDealsLine = Symbol != null && TradeApp.TradingSystem.TradingCore.ExchangeStorage.GetDOMConfig(Symbol.Exchange).ShowDealsLine;

        // The light frame is never a key frame and never marks the middle price as changed. It
        // also leaves MinimalShortSymbolsCount unset.
        if (!full)
        {
            var renderOptions = new DomRenderOptions(this, null)
            {
                IsKeyFrame = false,
                IsMiddlePriceChanged = false,
                IsSubscribed = _isSubscribed && IsOrderbookStarted,
                IsPreTrading = IsPreTradingMode,
                OrderSpaceWidth = ConfigManager.DOM.OrderSpaceWidth,
                DisplayBottomTradeStats = ConfigManager.DOM.DisplayBottomTradeStats,
                TimeZone = ConfigManager.General.TimeZone,
                SizeByVolumeDealsFeed = ConfigManager.DOM.SizeByVolumeDealsFeed,
                ShowOvalPrints = ConfigManager.DOM.ShowOvalPrints,
                ShowDealsLine = showDealsLine
            };
            ApplySymbolRenderOptions(renderOptions, Symbol);
            ApplyOrderRenderOptions(renderOptions, Symbol);
            ApplyPositionRenderOptions(renderOptions, Symbol);

            return renderOptions;
        }

        // Orders are refreshed only on full frames, so light frames render the order list fetched
        // by the last full frame.
        Orders = TradingSystem.TradingCore.TradingSystem.GetOrders(ActiveConnection, Symbol);
        // The first frame, with no previous options, and any forced frame are key frames. The
        // checks below can only add to this with OR.
        var keyFrame = LastRenderOptions == null || force;

        if (LastRenderOptions != null)
        {
            // Any setting or state differing from the previous frame forces a full redraw. For
            // example, changing the time zone makes ConfigManager.General.TimeZone differ from
            // LastRenderOptions.TimeZone, which sets keyFrame.
            keyFrame |= RenderScalePrice != LastRenderOptions.ScalePrice;
            keyFrame |= ConfigManager.DOM.MinimalShortSymbolsCount != LastRenderOptions.MinimalShortSymbolsCount;
            keyFrame |= IsPriceLevelChanged;
            keyFrame |= !Equals(Symbol, LastRenderOptions.Symbol);
            keyFrame |= ConfigManager.General.TimeZone != LastRenderOptions.TimeZone;
            keyFrame |= ConfigManager.DOM.SizeByVolumeDealsFeed != LastRenderOptions.SizeByVolumeDealsFeed || ConfigManager.DOM.ShowOvalPrints != LastRenderOptions.ShowOvalPrints;
            keyFrame |= ConfigManager.DOM.ShowOvalPrints != LastRenderOptions.ShowOvalPrints;
            keyFrame |= ConfigManager.DOM.OrderSpaceWidth != LastRenderOptions.OrderSpaceWidth;
            keyFrame |= DensityLifetimeRenderVersion != LastRenderOptions.DensityLifetimeRenderVersion;

            // A change in the ticker's price range forces a key frame. A missing ticker compares
            // as null against the stored bounds.
            keyFrame |= Symbol?.LastTicker?.PriceMin != LastRenderOptions.PriceMin || Symbol?.LastTicker?.PriceMax != LastRenderOptions.PriceMax;
            // Toggling the bottom trade stats, or gaining or losing a position while they are
            // shown, changes the layout. The root area bounds and the deals-area volume and
            // control buttons are refreshed here. A position change alone only refreshes the
            // control buttons.
            if (ConfigManager.DOM.DisplayBottomTradeStats != LastRenderOptions.DisplayBottomTradeStats ||
                (ConfigManager.DOM.DisplayBottomTradeStats && HasPosition != LastRenderOptions.HasPosition))
            {
                keyFrame = true;
                OwnerWindow?.RootArea?.UpdateBounds();
                var dealsArea = OwnerWindow?.DealsArea;

                if (dealsArea != null)
                {
                    dealsArea.UpdateVolumeButtons();
                    dealsArea.UpdateControlButtons();
                }
            }
            else if (HasPosition != LastRenderOptions.HasPosition)
            {
                OwnerWindow?.DealsArea?.UpdateControlButtons();
            }
            // The price-level flag is consumed here. On the very first frame this block is
            // skipped, so the flag stays set and also makes the next full frame a key frame.
            IsPriceLevelChanged = false;
        }
        
        VisibleQuotes visibleQuotes;
        // The laid-out middle price, scale and row count are checked, updated and turned into
        // visible quotes inside one lock. Other code taking _visibleQuotesLock therefore sees them
        // change together.
        lock (_visibleQuotesLock)
        {
            var isRecalculationNeeded = true;
            // The layout is kept when no snapshot has been processed and either the middle price
            // matches the laid-out one or the merged scale differs from the laid-out scale. Even
            // then, the row count is checked. With a quotes area of 40 rows laid out as 40,
            // nothing is recalculated. If no quotes area exists, nothing is recalculated either.
            if ((_laidOutMiddlePrice == MiddlePrice || _mergedScalePrice != _laidOutScalePrice) && !IsSnapshotProcessed)
            {
                var quotesArea = OwnerWindow?.QuotesArea;
                isRecalculationNeeded = quotesArea != null && quotesArea.PriceCount != _laidOutRowCount;
            }

            if (isRecalculationNeeded)
            {
                // Clearing the flag means one processed snapshot triggers one recalculation, not
                // one per frame.
                IsSnapshotProcessed = false;
                RecalculateMiddlePrice();
                UpdateQuotesOffset();
            }

            visibleQuotes = GetVisibleQuotes();
        }

        // MinimalShortSymbolsCount is recorded here so that the next full frame can compare
        // against it.
        var renderOptions2 = new DomRenderOptions(this, visibleQuotes)
        {
            IsKeyFrame = keyFrame,
            IsSubscribed = _isSubscribed && IsOrderbookStarted,
            IsPreTrading = IsPreTradingMode,
            OrderSpaceWidth = ConfigManager.DOM.OrderSpaceWidth,
            DisplayBottomTradeStats = ConfigManager.DOM.DisplayBottomTradeStats,
            TimeZone = ConfigManager.General.TimeZone,
            SizeByVolumeDealsFeed = ConfigManager.DOM.SizeByVolumeDealsFeed,
            ShowOvalPrints = ConfigManager.DOM.ShowOvalPrints,
            ShowDealsLine = showDealsLine,
            MinimalShortSymbolsCount = ConfigManager.DOM.MinimalShortSymbolsCount
        };

        if (LastRenderOptions != null)
        {
            // ScalePrice and MiddlePrice are read back from the new options. IsMiddlePriceChanged
            // is set only when previous options exist, and keeps its default on the first frame.
            renderOptions2.IsKeyFrame |= renderOptions2.ScalePrice != LastRenderOptions.ScalePrice;
            renderOptions2.IsMiddlePriceChanged = renderOptions2.MiddlePrice != LastRenderOptions.MiddlePrice;
        }

        // Both paths finish with the same symbol, order and position options, applied in this
        // order.
        ApplySymbolRenderOptions(renderOptions2, Symbol);
        ApplyOrderRenderOptions(renderOptions2, Symbol);
        ApplyPositionRenderOptions(renderOptions2, Symbol);

        return renderOptions2;
    }

    public DomRenderOptions GetRenderOptions(bool full, bool force)
    {
        return PrepareDomRenderOptions(full, force);
    }

    /// <summary>
    /// With no owner window the call does nothing, and the flag is not raised for a later frame
    /// either.
    /// </summary>
    public void PriceLevelChanged()
    {
        if (OwnerWindow == null)
        {
            return;
        }
        IsPriceLevelChanged = true;
        UpdateBackground();
        UpdateMiddle();
    }

    public void UpdateMiddle()
    {
        OwnerWindow?.UpdateMiddle();
    }

    public void UpdateBackground()
    {
        OwnerWindow?.UpdateBackground();
    }

    /// <summary>
    /// The first item is "no linking", checked when LinkedSenderID is blank; its command parameter
    /// is an empty string. Other senders are grouped into submenus by runtime type, and single-item
    /// senders are appended flat after those groups. Every item runs AddLinkSenderIDCommand with
    /// the sender's ID as parameter.
    /// </summary>
    public ContextMenuRoot GetLinkMenuItem(string classType = "")
    {
        var contextMenuRoot = new ContextMenuRoot
        {
            Tag = "LinkToWindow",
            RootText =
            {
                Text = Localizer["LinkToWindow"]
            }
        };
        contextMenuRoot.Classes.Add(classType);
        var contextMenuRoot2 = contextMenuRoot;
        
        var contextMenuItem = new ContextMenuItem
        {
            ItemText =
            {
                Text = Localizer["NoLinking"]
            }
        };
        contextMenuItem.Classes.Add(classType);
        contextMenuItem.IconPath.Data = string.IsNullOrWhiteSpace(LinkedSenderID) ? (Avalonia.Media.Geometry)PathsProvider.GetPath("check") : null;
        contextMenuItem.Command = AddLinkSenderIDCommand;
        contextMenuItem.CommandParameter = string.Empty;
        var noLinkingMenuItem = contextMenuItem;
        
        contextMenuRoot2.Controls.Add(noLinkingMenuItem);
        // With no senders, the menu holds only the "no linking" item.
        var linkSenders = ProgramCore.DockingManager.GetLinkSenders();
        if (linkSenders.Count == 0)
        {
            return contextMenuRoot2;
        }

        var dictionary = new Dictionary<Type, List<Control>>();
        var list = new List<Control>();

        foreach (var sender in linkSenders)
        {
            // The view model never offers itself. The external API server is offered only when
            // external linking is allowed.
            if (sender == this)
            {
                continue;
            }

            if (sender is ExternalApiServer && !ConfigManager.General.AllowExternaLinking)
            {
                continue;
            }

            Control linkerControl = null;
            // Other DOM tabs get a richer item showing their base and quote titles, symbol type
            // label and connection colour. Other senders get a plain item with their SenderName.
            if (sender is DomViewModel domTab)
            {
                var linkerContextMenuItem = new DOMLinkerContextMenuItem
                {
                    TabBaseAssetTitle =
                    {
                        Text = domTab.TabBaseAssetTitle
                    },
                    TabQuoteAssetTitle =
                    {
                        Text = domTab.TabQuoteAssetTitle
                    },
                    SymbolTypeTitle =
                    {
                        Text = domTab.Symbol?.Type.GetLabel()
                    },
                    ConnectionColor =
                    {
                        Background = domTab.ConnectionColor
                    }
                };
                linkerContextMenuItem.Classes.Add(classType);
                linkerContextMenuItem.IconPath.Data = string.Equals(sender.SenderID, LinkedSenderID, StringComparison.Ordinal) ? (Avalonia.Media.Geometry)PathsProvider.GetPath("check") : null;
                linkerContextMenuItem.Command = AddLinkSenderIDCommand;
                linkerContextMenuItem.CommandParameter = sender.SenderID;
                // The item keeps a reference to its sender in Tag.
                linkerContextMenuItem.Tag = sender;
                linkerControl = linkerContextMenuItem;
            }
            else
            {
                var contextMenuItem2 = new ContextMenuItem
                {
                    ItemText =
                    {
                        Text = sender.SenderName
                    }
                };
                contextMenuItem2.Classes.Add(classType);
                contextMenuItem2.IconPath.Data = string.Equals(sender.SenderID, LinkedSenderID, StringComparison.Ordinal) ? (Avalonia.Media.Geometry)PathsProvider.GetPath("check") : null;
                contextMenuItem2.Command = AddLinkSenderIDCommand;
                contextMenuItem2.CommandParameter = sender.SenderID;
                contextMenuItem2.Tag = sender;
                linkerControl = contextMenuItem2;
            }

            // Hover and detach handlers are attached to every sender item, whichever kind it is.
            linkerControl.PointerEntered += LinkControlButton_PointerEntered;
            linkerControl.PointerExited += LinkControlButton_PointerExited;
            linkerControl.DetachedFromVisualTree += LinkControlButton_WhenAnyValue;
            
            // Single-item senders skip grouping and are added after all type submenus.
            if (sender.IsSingleItem)
            {
                list.Add(linkerControl);
                continue;
            }

            var type = sender.GetType();
            // The first sender of each type creates that type's group. For watchlists, a "link to
            // active window" entry is placed at the top of the group. It uses
            // LinkUtility.ActiveWindowID as its parameter and is checked when that ID is the
            // current link.
            if (!dictionary.TryGetValue(type, out var value))
            {
                value = new List<Control>();
                dictionary.Add(type, value);
                
                if (sender is WatchlistViewModel)
                {
                    var contextMenuItem3 = new ContextMenuItem
                    {
                        ItemText =
                        {
                            Text = Localizer["LinkToActiveWindow"]
                        }
                    };
                    contextMenuItem3.Classes.Add(classType);
                    contextMenuItem3.IconPath.Data = string.Equals(LinkedSenderID, LinkUtility.ActiveWindowID, StringComparison.Ordinal) ? (Avalonia.Media.Geometry)PathsProvider.GetPath("check") : null;
                    contextMenuItem3.Command = AddLinkSenderIDCommand;
                    contextMenuItem3.CommandParameter = LinkUtility.ActiveWindowID;
                    value.Add(contextMenuItem3);
                }
            }

            value.Add(linkerControl);
        }

        foreach (var keyValuePair in dictionary)
        {
            // Each submenu title is localised using the runtime type's Name as the key.
            var contextMenuRoot3 = new ContextMenuRoot
            {
                RootText =
                {
                    Text = Localizer[keyValuePair.Key.Name]
                }
            };
            contextMenuRoot3.Classes.Add(classType);
            var contextMenuRoot4 = contextMenuRoot3;
            contextMenuRoot4.Controls.AddRange(keyValuePair.Value);
            contextMenuRoot2.Controls.Add(contextMenuRoot4);
        }

        foreach (var item in list)
        {
            contextMenuRoot2.Controls.Add(item);
        }

        return contextMenuRoot2;
    }

    public bool IsSenderReceiving(IBusSender sender)
    {
        // Only ticks from TickersProcessor are filtered, by the ShowPriceChangesInTab setting. All
        // other senders are accepted.
        return sender is not TickersProcessor || ConfigManager.DOM.ShowPriceChangesInTab;
    }

    public void ReceiveTick(Tick message)
    {
        // The tick is queued into TickMessages through TryWriteSafe instead of being handled on
        // the caller's thread here.
        IBusListener.TryWriteSafe(TickMessages, message);
    }

    public void Highlight(bool isActive)
    {
        // Both the DOM window and the owning tab reflect the highlight. Either call is skipped
        // when its target is null.
        OwnerWindow?.Highlight(isActive);
        _owner?.HighlightTab(isActive);
    }

    public void SetAlertedState()
    {
        // The tab is flagged and the owner is passed the symbol's price levels. The enclosing
        // TabDocumentViewModel, found through DockFactory, is marked as alerted too.
        IsTabAlerted = true;
        _owner?.SetAlertedState(Symbol?.PriceLevels, null);
        DockFactory.FindOwner<TabDocumentViewModel>(this)?.SetAlertedState();
    }


    #endregion
}
