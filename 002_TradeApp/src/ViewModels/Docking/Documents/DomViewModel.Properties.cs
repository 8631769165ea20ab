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
	/// <summary>
	/// The connection whose colour tints the tab and whose settings and status events this window
	/// listens to; null means no connection is selected.
	/// </summary>
	public IExchangeUserConnection? ActiveConnection
	{
		get
		{
			return JccMugottg;
		}
		set
		{
			// Assigning the same connection again returns early, so event handlers are never
			// attached twice and no refresh runs.
			if (ActiveConnection == value)
			{
				return;
			}
			// Handlers on the previous connection are dropped before the field is replaced;
			// otherwise the old connection would keep calling into this window.
			UnsubscribeConnectionEvents();
			JccMugottg = value;
			// Stays transparent when the connection is cleared, so the posted brush below always
			// has a value.
			Color color = Colors.Transparent;
			if (JccMugottg != null)
			{
				JccMugottg.Settings.PropertyChanged += OnConnectionSettingsChanged;
				JccMugottg.OnStatusChanged += OnUserConnectionStatusChanged;
				color = new Color(JccMugottg.Settings.Color.A, JccMugottg.Settings.Color.R, JccMugottg.Settings.Color.G, JccMugottg.Settings.Color.B);
				Symbol symbol = Symbol;
				// Risk tiers are requested only when the connection's exchange matches the
				// symbol's exchange and the status value is zero; the task is started and not
				// awaited.
				if (symbol != null && JccMugottg.Type == symbol.Exchange && (int)JccMugottg.Status == 0)
				{
					JccMugottg?.GetUserConnection(symbol.Type)?.LoadRiskTiersAsync(symbol, null).ConfigureAwait(false);
				}
			}
			// These refreshes read the new connection, so they must run after the field is
			// assigned.
			DefinePreTradingMode();
			UpdateLeveragesButtonState();
			RefreshConnectionState();
			RefreshPropBuyingPower();
			// The brush is built on the UI thread because this setter may be called from another
			// thread; the property change is raised right away, so bindings may read the old brush
			// until the post runs.
			Dispatcher.UIThread.Post(() => ConnectionColor = new SolidColorBrush(color));
			this.RaisePropertyChanged("ActiveConnection");
		}
	}

	public SolidColorBrush ConnectionColor
	{
		get
		{
			// With no connection the stored brush is ignored and a themed brush is returned
			// instead.
			if (ActiveConnection != null)
			{
				return wMOMz23ceO;
			}
			return ColorsUtility.GetBrush("tabheader_hover_bg_brush");
		}
		private set
		{
			wMOMz23ceO = value;
		}
	}

	public TimeFrame TimeFrame
	{
		get
		{
			return UOlv6Vh5DG;
		}
		set
		{
			if (UOlv6Vh5DG != value)
			{
				UOlv6Vh5DG = value;
				// The display string is recomputed only when the frame actually changes, so it
				// always matches the current frame.
				TimeFrameStr = DateTimeUtility.FrameToFormat(UOlv6Vh5DG);
			}
		}
	}

	public string TimeFrameStr
	{
		get
		{
			return SK1v9aMCKO;
		}
		private set
		{
			SK1v9aMCKO = value;
		}
	}

	public int MaxClustersCount
	{
		get
		{
			return NeOvlhXePj;
		}
		set
		{
			NeOvlhXePj = value;
		}
	}

	public int MaxDealsCount
	{
		get
		{
			return jedvRFOtLc;
		}
		set
		{
			jedvRFOtLc = value;
		}
	}

	public bool NeedRebuildClustes
	{
		get
		{
			return VCfvss5Jnk;
		}
		set
		{
			VCfvss5Jnk = value;
		}
	}

	public bool NeedUpdateDealsElements
	{
		get
		{
			return WhtvKnh25M;
		}
		set
		{
			WhtvKnh25M = value;
		}
	}

	public bool NeedRebuildDeals
	{
		get
		{
			return puZvZU2GFx;
		}
		set
		{
			// Setting true cancels pending deal work under the same lock that guards that work, so
			// a rebuild never overlaps a cancelled build.
			lock (LPN8IPUjm9.SyncRoot)
			{
				if (value)
				{
					LPN8IPUjm9.Cancel();
				}
				puZvZU2GFx = value;
			}
		}
	}

	public DealsSettings? DealsSettings
	{
		get
		{
			return Ujav7bNkx9;
		}
		set
		{
			Ujav7bNkx9 = value;
		}
	}

	public bool NeedUpdatePosition
	{
		get
		{
			return MPBvIC4syJ;
		}
		set
		{
			MPBvIC4syJ = value;
		}
	}

	public SymbolsSelectorViewModel? SymbolsSelectorViewModel
	{
		get
		{
			return PNyvih1EyD;
		}
		set
		{
			PNyvih1EyD = value;
		}
	}

	public bool IsHotkeysBlocked
	{
		get
		{
			return SW8v1ZuH8T;
		}
		set
		{
			SW8v1ZuH8T = value;
		}
	}

	public bool IsVolumeEditing
	{
		get
		{
			return E3qv0rT4rT;
		}
		set
		{
			E3qv0rT4rT = value;
		}
	}

	public DOMUserConfig UserSettings
	{
		get
		{
			return FotvHtYb57;
		}
		private set
		{
			FotvHtYb57 = value;
		}
	}

	public string TabTitle
	{
		get
		{
			return KUsv3LyGIM;
		}
		set
		{
			KUsv3LyGIM = value;
		}
	}

	public string TabBaseAssetTitle
	{
		get
		{
			return DyQvAI6YDH;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref DyQvAI6YDH, value, "TabBaseAssetTitle");
		}
	}

	public string TabQuoteAssetTitle
	{
		get
		{
			return AkgvExBknh;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref AkgvExBknh, value, "TabQuoteAssetTitle");
		}
	}

	public string SymbolTypeTitle
	{
		get
		{
			return r8lvT14sQ3;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref r8lvT14sQ3, value, "SymbolTypeTitle");
		}
	}

	public string? LinkedSenderID
	{
		get
		{
			return SKQvNNUGqr;
		}
		set
		{
			SKQvNNUGqr = value;
		}
	}

	public string? SenderID => base.Id;

	public string? SenderName => TabTitle;

	public bool IsSingleItem => false;

	public ConcurrentDictionary<(SKColor, float, float, bool, int), SKPaint> DrawPaints => KcgveGSMjr;

	public ConcurrentDictionary<(SKColor, float, string, int, SKFontStyleSlant), SKPaint> TextPaints => vrfvSNbNUk;

	public ConcurrentDictionary<(SKColor, float, bool), SKPaint> FillPaints => kkLvcnv9GB;

	public ConcurrentDictionary<long, SKPaint> BlendPaints => f5yvBC5TVm;

	internal static bool IsPropMode
	{
		get
		{
			// Reading the product context before it is initialised would fail, so crypto mode is
			// assumed until then.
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
			return SRjvqHxYr8;
		}
		set
		{
			SRjvqHxYr8 = value;
		}
	}

	internal static int Count
	{
		get
		{
			return N57vXYSZOs;
		}
		set
		{
			N57vXYSZOs = value;
		}
	}

	internal static bool IsLevelsProcessing
	{
		get
		{
			return wT4vOscfpE;
		}
		set
		{
			// Double clicks are blocked for as long as level processing runs, and listeners are
			// told on every assignment, even an unchanged one.
			wT4vOscfpE = value;
			IsBlockedDoubleClick = value;
			PriceLevelsChanged();
		}
	}

	internal static bool IsSignalLevelsProcessing
	{
		get
		{
			return Wvovt8w8TT;
		}
		set
		{
			// The double-click block follows every assignment, but listeners are told only when
			// the value changes.
			IsBlockedDoubleClick = value;
			if (Wvovt8w8TT != value)
			{
				Wvovt8w8TT = value;
				PriceLevelsChanged();
			}
		}
	}

	internal static bool IsBlockedDoubleClick
	{
		get
		{
			return bZ8v52Eb1W;
		}
		set
		{
			bZ8v52Eb1W = value;
		}
	}

	internal static AvaloniaList<VisualSettings> UserThemes
	{
		get
		{
			return ftHv4VXHkC;
		}
		set
		{
			ftHv4VXHkC = value;
		}
	}

	internal int MobileNotificationIconSize
	{
		get
		{
			return wvlvoIdMeE;
		}
		private set
		{
			wvlvoIdMeE = value;
		}
	}

	internal bool IsDensityLifetimeVisible
	{
		get
		{
			return jjYvf2EaHo;
		}
		private set
		{
			jjYvf2EaHo = value;
		}
	}

	internal int DensityLifetimeRenderVersion
	{
		get
		{
			return RZtvaVTCAu;
		}
		private set
		{
			RZtvaVTCAu = value;
		}
	}

	internal bool ShowHorisontalHeader
	{
		get
		{
			return W4svQLCyaO;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref W4svQLCyaO, value, "ShowHorisontalHeader");
		}
	}

	internal bool AwaitClear
	{
		get
		{
			return FffvC0RDdX;
		}
		set
		{
			FffvC0RDdX = value;
		}
	}

	internal bool ShowFPS
	{
		get
		{
			return IFfvwm2iaT;
		}
		set
		{
			IFfvwm2iaT = value;
		}
	}

	internal bool ShowVerticalHeader
	{
		get
		{
			return tV4vmbvuew;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref tV4vmbvuew, value, "ShowVerticalHeader");
		}
	}

	internal SKTypeface NormalTypeFace
	{
		get
		{
			return cw4vrK2UIy;
		}
		set
		{
			cw4vrK2UIy = value;
			// The family name is cached with the typeface; a null typeface throws here.
			NormalTypeFaceFamilyName = cw4vrK2UIy.FamilyName;
		}
	}

	internal SKTypeface SemiBoldTypeFace
	{
		get
		{
			return Y6JvyLmBCw;
		}
		set
		{
			Y6JvyLmBCw = value;
			SemiBoldTypeFaceFamilyName = Y6JvyLmBCw.FamilyName;
		}
	}

	internal SKTypeface RobotoBoldTypeFace
	{
		get
		{
			return CK5vLlbRla;
		}
		set
		{
			CK5vLlbRla = value;
			RobotoBoldTypeFaceFamilyName = CK5vLlbRla.FamilyName;
		}
	}

	internal SKTypeface ControlButtonTypeFace
	{
		get
		{
			return KI6vVLp7Qv;
		}
		set
		{
			KI6vVLp7Qv = value;
			ControlButtonTypeFaceFamilyName = KI6vVLp7Qv.FamilyName;
		}
	}

	internal string? NormalTypeFaceFamilyName
	{
		get
		{
			return Ak0vpRkYVB;
		}
		private set
		{
			Ak0vpRkYVB = value;
		}
	}

	internal string? SemiBoldTypeFaceFamilyName
	{
		get
		{
			return ypQvGZHFYO;
		}
		private set
		{
			ypQvGZHFYO = value;
		}
	}

	internal string? RobotoBoldTypeFaceFamilyName
	{
		get
		{
			return OAivFtkwD5;
		}
		set
		{
			OAivFtkwD5 = value;
		}
	}

	internal string? ControlButtonTypeFaceFamilyName
	{
		get
		{
			return JlOvk1Y3Ld;
		}
		private set
		{
			JlOvk1Y3Ld = value;
		}
	}

	internal bool IsPriceLevelChanged
	{
		get
		{
			return GTSvjoOUB8;
		}
		set
		{
			GTSvjoOUB8 = value;
		}
	}

	internal bool IsSnapshotProcessed
	{
		get
		{
			return e2GvUBel8Q;
		}
		private set
		{
			e2GvUBel8Q = value;
		}
	}

	internal bool IsOrderBookOutdated
	{
		get
		{
			// The book counts as outdated only outside pre-trading mode, where stale data is
			// expected.
			if (NSd848v4mC)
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
			return Vvsvbb3BRb;
		}
		private set
		{
			Vvsvbb3BRb = value;
		}
	}

	internal bool IsOrderbookStarted
	{
		get
		{
			return FasvdQdak7;
		}
		set
		{
			FasvdQdak7 = value;
		}
	}

	internal Dictionary<int, VisualOrder>? VisualOrders
	{
		get
		{
			return YMZv8vXYJ1;
		}
		set
		{
			YMZv8vXYJ1 = value;
		}
	}

	internal bool IsPreviewMode
	{
		get
		{
			return E4HvMaacwa;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref E4HvMaacwa, value, "IsPreviewMode");
		}
	}

	internal string PreviewModeTitle
	{
		get
		{
			return PaavvB6bC2;
		}
		private set
		{
			PaavvB6bC2 = value;
		}
	}

	internal bool RenderActive
	{
		get
		{
			bool isActive;
			// Pending clears and pre-trading mode always render, so those states can be drawn;
			// otherwise rendering needs the started book and an initialised window area.
			if (!AwaitClear && !IsPreTradingMode)
			{
				if (jd98SVNvwP && IsOrderbookStarted)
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
			// The change hook runs before the stored value is updated, so it can still compare
			// against the previous state; each read of this getter may fire it.
			if (isActive != RYIvhgxSqP)
			{
				OnRenderActiveChanged();
			}
			RYIvhgxSqP = isActive;
			return RYIvhgxSqP;
		}
	}

	internal bool NeedFullRefresh
	{
		get
		{
			return ajvvYvGPqO;
		}
		private set
		{
			ajvvYvGPqO = value;
		}
	}

	internal bool IsPreTradingMode
	{
		get
		{
			return Q8RvxSa9tv;
		}
		private set
		{
			// Bounds and background depend on this mode, so they are recomputed only on a real
			// change, before listeners are told.
			if (Q8RvxSa9tv != value)
			{
				Q8RvxSa9tv = value;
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
			return qMXvPN9KFJ;
		}
		private set
		{
			qMXvPN9KFJ = value;
		}
	}

	internal bool IsLeverageEnabled
	{
		get
		{
			return UJCvJbynZl;
		}
		private set
		{
			UJCvJbynZl = value;
		}
	}

	internal bool IsConnectionPreviewMode
	{
		get
		{
			return XPdv2HkybJ;
		}
		set
		{
			// The middle section is updated before the new value is stored and the change is
			// raised.
			if (XPdv2HkybJ != value)
			{
				OwnerWindow?.UpdateMiddle();
			}
			this.RaiseAndSetIfChanged(ref XPdv2HkybJ, value, "IsConnectionPreviewMode");
		}
	}

	internal List<int>? ProcessedCount
	{
		get
		{
			return GhJvntJvbw;
		}
		set
		{
			GhJvntJvbw = value;
		}
	}

	internal List<int>? PrevBuildTime
	{
		get
		{
			return rjPvDfuiQW;
		}
		set
		{
			rjPvDfuiQW = value;
		}
	}

	internal decimal ClustersAreaWidth
	{
		get
		{
			return VvSvW2ukWQ;
		}
		set
		{
			VvSvW2ukWQ = value;
		}
	}

	internal long ClustersAreaPosition
	{
		get
		{
			return XpZvgMKXLC;
		}
		set
		{
			XpZvgMKXLC = value;
		}
	}

	internal decimal QuotesAreaWidth
	{
		get
		{
			return gwvvuUIw1T;
		}
		set
		{
			gwvvuUIw1T = value;
		}
	}

	internal decimal DealsAreaWidth
	{
		get
		{
			return IZ0vzDvInQ;
		}
		set
		{
			IZ0vzDvInQ = value;
		}
	}

	internal int FontSize
	{
		get
		{
			return srGh6FfxhJ;
		}
		set
		{
			srGh6FfxhJ = value;
		}
	}

	internal bool IsClustersAreaExpanded
	{
		get
		{
			return t2hh92j8OK;
		}
		set
		{
			t2hh92j8OK = value;
		}
	}

	internal bool IsDealsAreaExpaned
	{
		get
		{
			return Pq6hllbMmI;
		}
		set
		{
			Pq6hllbMmI = value;
		}
	}

	internal bool IsScaleChanged
	{
		get
		{
			return gGNhRKWbCk;
		}
		set
		{
			gGNhRKWbCk = value;
		}
	}

	internal int CurrentPriceY
	{
		get
		{
			return y0VhsRbKlQ;
		}
		private set
		{
			y0VhsRbKlQ = value;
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

	internal object OrderBookSyncRoot => T2Sh71MjeY;

	internal long BestBid
	{
		get
		{
			return DHdhIYDwlP;
		}
		private set
		{
			DHdhIYDwlP = value;
		}
	}

	internal long BestAsk
	{
		get
		{
			return cY7hihDw8n;
		}
		private set
		{
			cY7hihDw8n = value;
		}
	}

	internal bool AuctionMode
	{
		get
		{
			OrderBook orderBook = Symbol?.OrderBook;
			if (orderBook == null || !orderBook.IsAuctionSupported)
			{
				return false;
			}
			long bestBid = orderBook.BestBid;
			long bestAsk = orderBook.BestAsk;
			// A zero price means that side of the book is empty, so no auction is reported; a
			// crossed or locked book, for example bid 101 and ask 100, or both 100, counts as
			// auction.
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
			return SwXh1haayK;
		}
		private set
		{
			SwXh1haayK = value;
		}
	}

	internal long WorstAsk
	{
		get
		{
			return ryth0SWSBV;
		}
		private set
		{
			ryth0SWSBV = value;
		}
	}

	internal byte RenderScaleAccuracy
	{
		get
		{
			return PwrhHKMfXD;
		}
		private set
		{
			PwrhHKMfXD = value;
		}
	}

	internal List<long> MajorGridPrices
	{
		get
		{
			return AwPh3xep1A;
		}
		private set
		{
			AwPh3xep1A = value;
		}
	}

	internal List<long> MinorGridPrices
	{
		get
		{
			return mS0hAFnL9W;
		}
		private set
		{
			mS0hAFnL9W = value;
		}
	}

	internal bool IsRangeRulerModeEnabled
	{
		get
		{
			return EayhEpCPpo;
		}
		set
		{
			// The quotes refresh and background update run only on a real change, since each one
			// redraws.
			if (EayhEpCPpo != value)
			{
				EayhEpCPpo = value;
				ProgramCore.BusService.SendMessage(this, this, new RefreshQuotesMessage(true));
				OwnerWindow?.UpdateBackground();
			}
		}
	}

	internal decimal? ChangePercent
	{
		get
		{
			return Cm1hTEasbZ;
		}
		set
		{
			decimal? num = Cm1hTEasbZ;
			decimal? num2 = value;
			// Nullable equality: null and zero differ here because HasValue is compared as well.
			if (num.GetValueOrDefault() == num2.GetValueOrDefault() && num.HasValue == num2.HasValue)
			{
				return;
			}
			decimal? obj = Cm1hTEasbZ;
			Cm1hTEasbZ = value;
			// Listeners are told only when the shown value differs, so small changes that display
			// the same are not raised, though the stored value still changes.
			if (!ChangePercentUtility.IsShownEqual(obj, value))
			{
				this.RaisePropertyChanged("ChangePercent");
			}
			// The brush follows the sign, so it is rebuilt only when the sign changes, for example
			// from -0.5 to 0.3.
			if (!ChangePercentUtility.IsSignEqual(obj, value))
			{
				UpdatePriceChangesTabColor();
			}
		}
	}

	internal decimal? PriceStepValue
	{
		get
		{
			return sjuhNPAR3d;
		}
		set
		{
			decimal? obj = sjuhNPAR3d;
			decimal? num = value;
			if (!(obj.GetValueOrDefault() == num.GetValueOrDefault() && obj.HasValue == num.HasValue))
			{
				sjuhNPAR3d = value;
				this.RaisePropertyChanged("PriceStepValue");
			}
		}
	}

	internal bool SymbolsSelectorIsOpen
	{
		get
		{
			return b65heqDH1C;
		}
		set
		{
			if (b65heqDH1C != value)
			{
				b65heqDH1C = value;
				this.RaisePropertyChanged("SymbolsSelectorIsOpen");
			}
		}
	}

	internal SolidColorBrush? ChangePercentBrush
	{
		get
		{
			return pYVhS6qW7F;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref pYVhS6qW7F, value, "ChangePercentBrush");
		}
	}

	internal SolidColorBrush AlertsTabBackground
	{
		get
		{
			// Built on first read from the render settings; setting null makes the next read
			// rebuild it.
			if (EJ3hcGbpBH == null)
			{
				EJ3hcGbpBH = new SolidColorBrush(RenderSettings.AlertsTabBackground, 1.0);
			}
			return EJ3hcGbpBH;
		}
		[param: AllowNull]
		private set
		{
			EJ3hcGbpBH = value;
		}
	}

	internal bool ShowPriceChangesInTab
	{
		get
		{
			if (ProgramCore.ConfigManager.DOM.ShowPriceChangesInTab)
			{
				// Tab price changes need both the global option and this window's own flag.
				return jd98SVNvwP;
			}
			return false;
		}
	}

	internal bool ShowExchangeIconInTab => ProgramCore.ConfigManager.DOM.ShowExchangeIconInTab;
}
