/*
 * Holds the property surface of the DOM view model: the active exchange connection, render and
 * rebuild flags, order book extremes, typefaces, paint caches, and a few static flags that every
 * DOM instance shares. Setting ActiveConnection is the main control path. It moves event handlers
 * to the new connection, may start loading risk tiers, and then refreshes the pre-trading mode,
 * leverage, connection and buying power state before posting the tab colour to the UI thread.
 * Several getters compute their value on each read. RenderActive does this and also fires a change
 * callback as a side effect, while AuctionMode reads the symbol's order book. Most other members
 * are plain stored fields, and only some of them raise change notifications.
 */
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.Core.Render;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Controls.SymbolsSelector;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.Windows.DOM.Elements.Quotes;
using Braroro.Utils;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class DomViewModel : RenderContextBase, IAssetListener, IWindowViewModel, IBusSender, IRenderObjectModel, IHasConnection, IBusListener, IDockTabProvider, ILinkListener, ILinkSender, ISymbolsSelector, ITickListener, IOrderBookListener, IOrderListener, IPositionListener, IBannedStatusListener, IBatchTickersListener, IFundingInfoListener, IMarkPriceListener, IAuctionInfoListener, IPropBraroroPortfolioListener
{
	public IExchangeUserConnection? ActiveConnection
	{
		get
		{
			return _activeConnection;
		}
		set
		{
			// Assigning the same connection again returns here, so its handlers are not attached a
			// second time and the refresh calls below are skipped.
			if (ActiveConnection == value)
			{
				return;
			}
			// This runs before the field is overwritten, so the field still holds the outgoing
			// connection while unsubscribing runs.
			UnsubscribeConnectionEvents();
			_activeConnection = value;
			// Transparent is used when the connection is cleared. In that case the ConnectionColor
			// getter returns the theme brush anyway, so this colour is never displayed.
			Color color = Colors.Transparent;
			if (_activeConnection != null)
			{
				_activeConnection.Settings.PropertyChanged += OnConnectionSettingsChanged;
				_activeConnection.OnStatusChanged += OnUserConnectionStatusChanged;
				// Copies the A, R, G and B components of the settings colour one by one into an
				// Avalonia colour.
				color = new Color(_activeConnection.Settings.Color.A, _activeConnection.Settings.Color.R, _activeConnection.Settings.Color.G, _activeConnection.Settings.Color.B);
				Symbol symbol = Symbol;
				// Risk tiers are requested only when the connection's exchange matches the
				// symbol's exchange and the connection is up; the task is started and not
				// awaited.
				if (symbol != null && _activeConnection.Type == symbol.Exchange && _activeConnection.Status == Braroro.Enums.ExchangeStatus.Connected)
				{
					_activeConnection?.GetUserConnection(symbol.Type)?.LoadRiskTiersAsync(symbol, null).ConfigureAwait(false);
				}
			}
			// These refreshes run for a null connection as well, so the mode, leverage and buying
			// power state are reset when the connection is removed.
			DefinePreTradingMode();
			UpdateLeveragesButtonState();
			RefreshConnectionState();
			RefreshPropBuyingPower();
			// The brush is replaced later on the UI thread. A read of ConnectionColor straight
			// after this setter can still return the previous brush. No change notification is
			// raised for ConnectionColor here.
			Dispatcher.UIThread.Post(() => ConnectionColor = new SolidColorBrush(color));
			this.RaisePropertyChanged("ActiveConnection");
		}
	}

	public SolidColorBrush ConnectionColor
	{
		get
		{
			if (ActiveConnection != null)
			{
				return _connectionColor;
			}
			// When there is no connection, a theme brush looked up by key is returned instead of
			// the stored brush.
			return ColorsUtility.GetBrush("tabheader_hover_bg_brush");
		}
		private set
		{
			_connectionColor = value;
		}
	}

	public TimeFrame TimeFrame
	{
		get
		{
			return _timeFrame;
		}
		set
		{
			if (_timeFrame != value)
			{
				_timeFrame = value;
				// The display string is recomputed only when the frame actually changes, so it
				// always matches the current TimeFrame.
				TimeFrameStr = DateTimeUtility.FrameToFormat(_timeFrame);
			}
		}
	}

	public string TimeFrameStr
	{
		get
		{
			return _timeFrameStr;
		}
		private set
		{
			_timeFrameStr = value;
		}
	}

	public int MaxClustersCount
	{
		get
		{
			return _maxClustersCount;
		}
		set
		{
			_maxClustersCount = value;
		}
	}

	public int MaxDealsCount
	{
		get
		{
			return _maxDealsCount;
		}
		set
		{
			_maxDealsCount = value;
		}
	}

	public bool NeedRebuildClustes
	{
		get
		{
			return _needRebuildClusters;
		}
		set
		{
			_needRebuildClusters = value;
		}
	}

	public bool NeedUpdateDealsElements
	{
		get
		{
			return _needUpdateDealsElements;
		}
		set
		{
			_needUpdateDealsElements = value;
		}
	}

	public bool NeedRebuildDeals
	{
		get
		{
			return _needRebuildDeals;
		}
		set
		{
			// Writes are serialized on the large print scheduler's lock. Setting true cancels any
			// scheduled large print work under that same lock, and setting false only stores the
			// flag.
			lock (_largePrintScheduler.SyncRoot)
			{
				if (value)
				{
					_largePrintScheduler.Cancel();
				}
				_needRebuildDeals = value;
			}
		}
	}

	public DealsSettings? DealsSettings
	{
		get
		{
			return _dealsSettings;
		}
		set
		{
			_dealsSettings = value;
		}
	}

	public bool NeedUpdatePosition
	{
		get
		{
			return _needUpdatePosition;
		}
		set
		{
			_needUpdatePosition = value;
		}
	}

	public SymbolsSelectorViewModel? SymbolsSelectorViewModel
	{
		get
		{
			return _symbolsSelectorViewModel;
		}
		set
		{
			_symbolsSelectorViewModel = value;
		}
	}

	public bool IsHotkeysBlocked
	{
		get
		{
			return _isHotkeysBlocked;
		}
		set
		{
			_isHotkeysBlocked = value;
		}
	}

	public bool IsVolumeEditing
	{
		get
		{
			return _isVolumeEditing;
		}
		set
		{
			_isVolumeEditing = value;
		}
	}

	public DOMUserConfig UserSettings
	{
		get
		{
			return _userSettings;
		}
		private set
		{
			_userSettings = value;
		}
	}

	public string TabTitle
	{
		get
		{
			return _tabTitle;
		}
		set
		{
			_tabTitle = value;
		}
	}

	public string TabBaseAssetTitle
	{
		get
		{
			return _tabBaseAssetTitle;
		}
		set
		{
			// Unlike TabTitle, the asset and type titles notify bindings, and they do so only when
			// the value differs.
			this.RaiseAndSetIfChanged(ref _tabBaseAssetTitle, value, "TabBaseAssetTitle");
		}
	}

	public string TabQuoteAssetTitle
	{
		get
		{
			return _tabQuoteAssetTitle;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref _tabQuoteAssetTitle, value, "TabQuoteAssetTitle");
		}
	}

	public string SymbolTypeTitle
	{
		get
		{
			return _symbolTypeTitle;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref _symbolTypeTitle, value, "SymbolTypeTitle");
		}
	}

	public string? LinkedSenderID
	{
		get
		{
			return _linkedSenderID;
		}
		set
		{
			_linkedSenderID = value;
		}
	}

	/// <summary>
	/// The bus sender identity is the base Id, and the sender name follows whatever TabTitle
	/// currently holds.
	/// </summary>
	public string? SenderID => base.Id;

	public string? SenderName => TabTitle;

	public bool IsSingleItem => false;

	/// <summary>
	/// The paint caches are exposed as the live concurrent dictionaries, not copies, keyed by
	/// tuples of colour, sizes and flags. Renderers add to and reuse the same SKPaint objects
	/// through them.
	/// </summary>
	public ConcurrentDictionary<(SKColor, float, float, bool, int), SKPaint> DrawPaints => _strokePaintCache;

	public ConcurrentDictionary<(SKColor, float, string, int, SKFontStyleSlant), SKPaint> TextPaints => _textPaintCache;

	public ConcurrentDictionary<(SKColor, float, bool), SKPaint> FillPaints => _fillPaintCache;

	public ConcurrentDictionary<long, SKPaint> BlendPaints => _colorPaintCache;

	internal static bool IsPropMode
	{
		get
		{
			// Before the product context is initialized this reports false, so IsCryptoMode
			// reports true during that window.
			if (ProductContext.IsInitialized)
			{
				return ProductContext.Current!.IsProp;
			}
			return false;
		}
	}

	internal static bool IsCryptoMode => !IsPropMode;

	internal static VisualSettings DefaultSettings
	{
		get
		{
			return _defaultSettings;
		}
		set
		{
			_defaultSettings = value;
		}
	}

	internal static int Count
	{
		get
		{
			return _count;
		}
		set
		{
			_count = value;
		}
	}

	internal static bool IsLevelsProcessing
	{
		get
		{
			return _isLevelsProcessing;
		}
		set
		{
			// This static setter always sets IsBlockedDoubleClick and calls PriceLevelsChanged,
			// even when the value is unchanged.
			_isLevelsProcessing = value;
			IsBlockedDoubleClick = value;
			PriceLevelsChanged();
		}
	}

	internal static bool IsSignalLevelsProcessing
	{
		get
		{
			return _isSignalLevelsProcessing;
		}
		set
		{
			// IsBlockedDoubleClick is written on every set, while PriceLevelsChanged fires only on
			// an actual change. Both processing flags write the same blocking flag, so the last
			// write wins. For example, clearing this flag while level processing is still true
			// unblocks double clicks.
			IsBlockedDoubleClick = value;
			if (_isSignalLevelsProcessing != value)
			{
				_isSignalLevelsProcessing = value;
				PriceLevelsChanged();
			}
		}
	}

	internal static bool IsBlockedDoubleClick
	{
		get
		{
			return _isBlockedDoubleClick;
		}
		set
		{
			_isBlockedDoubleClick = value;
		}
	}

	internal static AvaloniaList<VisualSettings> UserThemes
	{
		get
		{
			return _userThemes;
		}
		set
		{
			_userThemes = value;
		}
	}

	internal int MobileNotificationIconSize
	{
		get
		{
			return _mobileNotificationIconSize;
		}
		private set
		{
			_mobileNotificationIconSize = value;
		}
	}

	internal bool IsDensityLifetimeVisible
	{
		get
		{
			return _isDensityLifetimeVisible;
		}
		private set
		{
			_isDensityLifetimeVisible = value;
		}
	}

	internal int DensityLifetimeRenderVersion
	{
		get
		{
			return _densityLifetimeRenderVersion;
		}
		private set
		{
			_densityLifetimeRenderVersion = value;
		}
	}

	internal bool ShowHorisontalHeader
	{
		get
		{
			return _showHorizontalHeader;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref _showHorizontalHeader, value, "ShowHorisontalHeader");
		}
	}

	internal bool AwaitClear
	{
		get
		{
			return _awaitClear;
		}
		set
		{
			_awaitClear = value;
		}
	}

	internal bool ShowFPS
	{
		get
		{
			return _showFPS;
		}
		set
		{
			_showFPS = value;
		}
	}

	internal bool ShowVerticalHeader
	{
		get
		{
			return _showVerticalHeader;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref _showVerticalHeader, value, "ShowVerticalHeader");
		}
	}

	internal SKTypeface NormalTypeFace
	{
		get
		{
			return _normalTypeFace;
		}
		set
		{
			_normalTypeFace = value;
			// The family name is cached together with the typeface, so the assigned typeface must
			// be non-null. The same holds for the other three typeface setters.
			NormalTypeFaceFamilyName = _normalTypeFace.FamilyName;
		}
	}

	internal SKTypeface SemiBoldTypeFace
	{
		get
		{
			return _semiBoldTypeFace;
		}
		set
		{
			_semiBoldTypeFace = value;
			SemiBoldTypeFaceFamilyName = _semiBoldTypeFace.FamilyName;
		}
	}

	internal SKTypeface RobotoBoldTypeFace
	{
		get
		{
			return _robotoBoldTypeFace;
		}
		set
		{
			_robotoBoldTypeFace = value;
			RobotoBoldTypeFaceFamilyName = _robotoBoldTypeFace.FamilyName;
		}
	}

	internal SKTypeface ControlButtonTypeFace
	{
		get
		{
			return _controlButtonTypeFace;
		}
		set
		{
			_controlButtonTypeFace = value;
			ControlButtonTypeFaceFamilyName = _controlButtonTypeFace.FamilyName;
		}
	}

	internal string? NormalTypeFaceFamilyName
	{
		get
		{
			return _normalTypeFaceFamilyName;
		}
		private set
		{
			_normalTypeFaceFamilyName = value;
		}
	}

	internal string? SemiBoldTypeFaceFamilyName
	{
		get
		{
			return _semiBoldTypeFaceFamilyName;
		}
		private set
		{
			_semiBoldTypeFaceFamilyName = value;
		}
	}

	internal string? RobotoBoldTypeFaceFamilyName
	{
		get
		{
			return _robotoBoldTypeFaceFamilyName;
		}
		set
		{
			_robotoBoldTypeFaceFamilyName = value;
		}
	}

	internal string? ControlButtonTypeFaceFamilyName
	{
		get
		{
			return _controlButtonTypeFaceFamilyName;
		}
		private set
		{
			_controlButtonTypeFaceFamilyName = value;
		}
	}

	internal bool IsPriceLevelChanged
	{
		get
		{
			return _isPriceLevelChanged;
		}
		set
		{
			_isPriceLevelChanged = value;
		}
	}

	internal bool IsSnapshotProcessed
	{
		get
		{
			return _isSnapshotProcessed;
		}
		private set
		{
			_isSnapshotProcessed = value;
		}
	}

	internal bool IsOrderBookOutdated
	{
		get
		{
			// A stale order book is never reported while pre-trading mode is on.
			if (_isOrderBookOutdated)
			{
				return !IsPreTradingMode;
			}
			return false;
		}
	}

	internal bool IsRenderOnUpdateSettingsRequested
	{
		get
		{
			return _isRenderOnUpdateSettingsRequested;
		}
		private set
		{
			_isRenderOnUpdateSettingsRequested = value;
		}
	}

	internal bool IsOrderbookStarted
	{
		get
		{
			return _isOrderbookStarted;
		}
		set
		{
			_isOrderbookStarted = value;
		}
	}

	internal Dictionary<int, VisualOrder>? VisualOrders
	{
		get
		{
			return _visualOrders;
		}
		set
		{
			_visualOrders = value;
		}
	}

	internal bool IsPreviewMode
	{
		get
		{
			return _isPreviewMode;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref _isPreviewMode, value, "IsPreviewMode");
		}
	}

	internal string PreviewModeTitle
	{
		get
		{
			return _previewModeTitle;
		}
		private set
		{
			_previewModeTitle = value;
		}
	}

	internal bool RenderActive
	{
		get
		{
			// The value is derived on each read. AwaitClear or pre-trading mode gives true
			// outright. Otherwise it needs a subscription, a started order book and an owner
			// window whose area is initialized. For example, subscribed and started but with the
			// area not initialized gives false.
			bool isActive;
			if (!AwaitClear && !IsPreTradingMode)
			{
				if (_isSubscribed && IsOrderbookStarted)
				{
					DOMWindow ownerWindow = OwnerWindow;
					isActive = ownerWindow != null && ownerWindow.IsAreaInitialized;
				}
				else
				{
					isActive = false;
				}
			}
			else
			{
				isActive = true;
			}
			// The callback runs before _renderActive is updated, so inside OnRenderActiveChanged
			// the field still holds the previous value. Because the check happens on reads, the
			// callback fires only when some code reads this property.
			if (isActive != _renderActive)
			{
				OnRenderActiveChanged();
			}
			_renderActive = isActive;
			return _renderActive;
		}
	}

	internal bool NeedFullRefresh
	{
		get
		{
			return _needFullRefresh;
		}
		private set
		{
			_needFullRefresh = value;
		}
	}

	internal bool IsPreTradingMode
	{
		get
		{
			return _isPreTradingMode;
		}
		private set
		{
			// Only a real change resizes the cluster/deals and quotes areas, redraws the
			// background and notifies. Assigning the same value does nothing.
			if (_isPreTradingMode != value)
			{
				_isPreTradingMode = value;
				OwnerWindow?.ClusterDealsArea?.UpdateBounds();
				OwnerWindow?.QuotesArea?.UpdateBounds();
				UpdateBackground();
				this.RaisePropertyChanged("IsPreTradingMode");
			}
		}
	}

	internal bool IsLeverageVisible
	{
		get
		{
			return _isLeverageVisible;
		}
		private set
		{
			_isLeverageVisible = value;
		}
	}

	internal bool IsLeverageEnabled
	{
		get
		{
			return _isLeverageEnabled;
		}
		private set
		{
			_isLeverageEnabled = value;
		}
	}

	internal bool IsConnectionPreviewMode
	{
		get
		{
			return _isConnectionPreviewMode;
		}
		set
		{
			// UpdateMiddle is called before the backing field changes, so the window still sees
			// the old value if it reads this property during that call.
			if (_isConnectionPreviewMode != value)
			{
				OwnerWindow?.UpdateMiddle();
			}
			this.RaiseAndSetIfChanged(ref _isConnectionPreviewMode, value, "IsConnectionPreviewMode");
		}
	}

	internal List<int>? ProcessedCount
	{
		get
		{
			return _processedCount;
		}
		set
		{
			_processedCount = value;
		}
	}

	internal List<int>? PrevBuildTime
	{
		get
		{
			return _prevBuildTime;
		}
		set
		{
			_prevBuildTime = value;
		}
	}

	internal decimal ClustersAreaWidth
	{
		get
		{
			return _clustersAreaWidth;
		}
		set
		{
			_clustersAreaWidth = value;
		}
	}

	internal long ClustersAreaPosition
	{
		get
		{
			return _clustersAreaPosition;
		}
		set
		{
			_clustersAreaPosition = value;
		}
	}

	internal decimal QuotesAreaWidth
	{
		get
		{
			return _quotesAreaWidth;
		}
		set
		{
			_quotesAreaWidth = value;
		}
	}

	internal decimal DealsAreaWidth
	{
		get
		{
			return _dealsAreaWidth;
		}
		set
		{
			_dealsAreaWidth = value;
		}
	}

	internal int FontSize
	{
		get
		{
			return _fontSize;
		}
		set
		{
			_fontSize = value;
		}
	}

	internal bool IsClustersAreaExpanded
	{
		get
		{
			return _isClustersAreaExpanded;
		}
		set
		{
			_isClustersAreaExpanded = value;
		}
	}

	internal bool IsDealsAreaExpaned
	{
		get
		{
			return _isDealsAreaExpanded;
		}
		set
		{
			_isDealsAreaExpanded = value;
		}
	}

	internal bool IsScaleChanged
	{
		get
		{
			return _isScaleChanged;
		}
		set
		{
			_isScaleChanged = value;
		}
	}

	internal int CurrentPriceY
	{
		get
		{
			return _currentPriceY;
		}
		private set
		{
			_currentPriceY = value;
		}
	}

	internal Dictionary<long, BidRange>? Bids
	{
		get
		{
			return _bidRanges;
		}
		private set
		{
			_bidRanges = value;
		}
	}

	internal Dictionary<long, AskRange>? Asks
	{
		get
		{
			return _askRanges;
		}
		private set
		{
			_askRanges = value;
		}
	}

	/// <summary>
	/// This lock object is exposed so that other parts of the view model can guard access to the
	/// order book state.
	/// </summary>
	internal object OrderBookSyncRoot => _orderBookSyncRoot;

	internal long BestBid
	{
		get
		{
			return _bestBid;
		}
		private set
		{
			_bestBid = value;
		}
	}

	internal long BestAsk
	{
		get
		{
			return _bestAsk;
		}
		private set
		{
			_bestAsk = value;
		}
	}

	internal bool AuctionMode
	{
		get
		{
			// Auction mode requires an order book that supports auctions and a crossed or locked
			// book. For example, bid 100 with ask 100 gives true and bid 99 with ask 100 gives
			// false. A zero on either side counts as missing and gives false.
			OrderBook orderBook = Symbol?.OrderBook;
			if (orderBook == null || !orderBook.IsAuctionSupported)
			{
				return false;
			}
			long bestBid = orderBook.BestBid;
			long bestAsk = orderBook.BestAsk;
			if (bestBid != 0L && bestAsk != 0L)
			{
				return !(bestBid < bestAsk);
			}
			return false;
		}
	}

	internal long WorstBid
	{
		get
		{
			return _worstBid;
		}
		private set
		{
			_worstBid = value;
		}
	}

	internal long WorstAsk
	{
		get
		{
			return _worstAsk;
		}
		private set
		{
			_worstAsk = value;
		}
	}

	internal byte RenderScaleAccuracy
	{
		get
		{
			return _renderScaleAccuracy;
		}
		private set
		{
			_renderScaleAccuracy = value;
		}
	}

	internal List<long> MajorGridPrices
	{
		get
		{
			return _majorGridPrices;
		}
		private set
		{
			_majorGridPrices = value;
		}
	}

	internal List<long> MinorGridPrices
	{
		get
		{
			return _minorGridPrices;
		}
		private set
		{
			_minorGridPrices = value;
		}
	}

	internal bool IsRangeRulerModeEnabled
	{
		get
		{
			return _isRangeRulerModeEnabled;
		}
		set
		{
			if (_isRangeRulerModeEnabled != value)
			{
				_isRangeRulerModeEnabled = value;
				// A quotes refresh is sent over the bus and the owner window's background is
				// updated, but only when the mode actually toggles.
				ProgramCore.BusService.SendMessage(this, this, new RefreshQuotesMessage(true));
				OwnerWindow?.UpdateBackground();
			}
		}
	}

	internal decimal? ChangePercent
	{
		get
		{
			return _changePercent;
		}
		set
		{
			// Nullable equality: null and zero differ.
			if (_changePercent == value)
			{
				return;
			}
			// The old value is kept so that a property change is raised only when the displayed
			// value differs, and the tab colour is refreshed only when the sign comparison reports
			// a change. For example, going from 0.5 to -0.2 recolours the tab.
			decimal? previous = _changePercent;
			_changePercent = value;
			if (!ChangePercentUtility.IsShownEqual(previous, value))
			{
				this.RaisePropertyChanged("ChangePercent");
			}
			if (!ChangePercentUtility.IsSignEqual(previous, value))
			{
				UpdatePriceChangesTabColor();
			}
		}
	}

	internal decimal? PriceStepValue
	{
		get
		{
			return _priceStepValue;
		}
		set
		{
			// The comparison is nullable, so null to zero counts as a change and notifies.
			if (_priceStepValue != value)
			{
				_priceStepValue = value;
				this.RaisePropertyChanged("PriceStepValue");
			}
		}
	}

	internal bool SymbolsSelectorIsOpen
	{
		get
		{
			return _symbolsSelectorIsOpen;
		}
		set
		{
			if (_symbolsSelectorIsOpen != value)
			{
				_symbolsSelectorIsOpen = value;
				this.RaisePropertyChanged("SymbolsSelectorIsOpen");
			}
		}
	}

	internal SolidColorBrush? ChangePercentBrush
	{
		get
		{
			return _changePercentBrush;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref _changePercentBrush, value, "ChangePercentBrush");
		}
	}

	internal SolidColorBrush AlertsTabBackground
	{
		get
		{
			// The brush is built lazily from RenderSettings on first read. Assigning null makes
			// the next read rebuild it from the current RenderSettings.
			if (_alertsTabBackground == null)
			{
				_alertsTabBackground = new SolidColorBrush(RenderSettings.AlertsTabBackground, 1.0);
			}
			return _alertsTabBackground;
		}
		[param: AllowNull]
		private set
		{
			_alertsTabBackground = value;
		}
	}

	internal bool ShowPriceChangesInTab
	{
		get
		{
			// Price changes appear in the tab only when the global DOM option is on and this view
			// model is subscribed.
			if (ProgramCore.ConfigManager.DOM.ShowPriceChangesInTab)
			{
				return _isSubscribed;
			}
			return false;
		}
	}

	/// <summary>
	/// This reads the global configuration on every call, so a change to the option takes effect on
	/// the next read.
	/// </summary>
	internal bool ShowExchangeIconInTab => ProgramCore.ConfigManager.DOM.ShowExchangeIconInTab;
}
