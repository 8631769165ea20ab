using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using ReactiveUI;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Controls.SymbolsSelector;
using TradeApp.Windows.ChartNew;
using TradeApp.Windows.ChartNew.Elements;
using TradeApp.Windows.ChartNew.Settings;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class ChartViewModelNew :
    WindowDocument,
    IRenderObjectModel,
    IWindowViewModel,
    IDisposable,
    ISymbolsSelector,
    IHasConnection,
    IBusSender,
    IBusListener,
    ILinkListener,
    IDockTabProvider,
    ITickListener,
    IBannedStatusListener,
    ITradeListener,
    IBatchTickersListener,
    IChartViewModel,
    IOrderListener,
    IOpenInterestListener
{
    public Symbol? Symbol
    {
        get => JQbG8QFVii;
        set
        {
            // Setting the same symbol again is a no-op, so subscriptions are not torn down and
            // rebuilt.
            if (JQbG8QFVii != null && JQbG8QFVii.Equals(value)) return;

            // Handlers are detached from the old symbol before it is released, so its drawing and
            // level events no longer reach this tab.
            if (JQbG8QFVii != null)
            {
                JQbG8QFVii.VDrawings.OnDrawingObjectAdded -= VDrawings_OnDrawingObjectAdded;
                JQbG8QFVii.VDrawings.OnDrawingObjectsRemoved -= VDrawings_OnDrawingObjectsRemoved;
                JQbG8QFVii.VDrawings.OnDrawingObjectChanged -= VDrawings_OnDrawingObjectChanged;
                JQbG8QFVii.PriceLevels.OnLevelAdded -= PriceLevels_OnLevelAdded;
                JQbG8QFVii.PriceLevels.OnLevelsRemoved -= PriceLevels_OnLevelsRemoved;
                JQbG8QFVii.PriceLevels.OnLevelChanged -= PriceLevels_OnLevelChanged;
            }

            UnsubscribeFromSymbol();
            UnsubscribeKlines();
            UnsubscribeAdditional();

            // State is saved only when switching from one symbol to another, not on the first
            // assignment or when clearing to null.
            if (JQbG8QFVii != null && value != null)
                SaveTabGroupIndicators();

            // The new symbol is stored before the refresh and subscribe calls below, because they
            // read it.
            JQbG8QFVii = value;
            UpdateTabTitle();
            RefreshTimeFrameState();

            // An absolute time from the previous view would be meaningless for the new data, so it
            // becomes an offset of -10. Values of 1 or less are already offsets and are kept.
            LastVisibleTime = LastVisibleTime > 1 ? -10 : LastVisibleTime;
            OwnerWindow?.RootArea.ChartArea.TimeBar.SetPixelShift(0, false);
            ResetVisibleState();
            // The connected flag comes from the symbol's owner status, not from ActiveConnection.
            IsConnected = JQbG8QFVii != null && JQbG8QFVii.Owner.Status == Braroro.Enums.ConnectionStatus.Connected;
            SubscribeKlines(true);

            if (JQbG8QFVii != null)
            {
                JQbG8QFVii.VDrawings.OnDrawingObjectAdded += VDrawings_OnDrawingObjectAdded;
                JQbG8QFVii.VDrawings.OnDrawingObjectsRemoved += VDrawings_OnDrawingObjectsRemoved;
                JQbG8QFVii.VDrawings.OnDrawingObjectChanged += VDrawings_OnDrawingObjectChanged;
                JQbG8QFVii.PriceLevels.OnLevelAdded += PriceLevels_OnLevelAdded;
                JQbG8QFVii.PriceLevels.OnLevelsRemoved += PriceLevels_OnLevelsRemoved;
                JQbG8QFVii.PriceLevels.OnLevelChanged += PriceLevels_OnLevelChanged;
                ConditionHash = JQbG8QFVii.GetHashCode();
                // Daily trades are loaded only when the active account belongs to the symbol's
                // exchange. Otherwise the previous list is left as it is.
                if (ActiveConnection?.Type == JQbG8QFVii?.Exchange)
                    Trades = ActiveConnection?.Account?.GetDailyTrades(JQbG8QFVii);

                var owner = OwnerWindow;
                if (owner != null)
                {
                    owner.RootArea.RefreshDrawings();
                    owner.RootArea.RefreshPriceLevels();
                    owner.NeedUpdateDrawings = true;
                    owner.NeedUpdateTrades = true;
                }

                // The indexer is assumed to hold an entry for every symbol exchange. Listeners are
                // also attached to the Braroro storage for non-Braroro exchanges, so connection
                // changes on either side are seen.
                var exchange = TradeApp.TradingSystem.TradingCore.ExchangeStorage[JQbG8QFVii!.Exchange];
                exchange.UserConnections.OnCollectionChanged += UserConnections_OnCollectionChanged;
                if (!exchange.IsBraroro)
                    TradeApp.TradingSystem.TradingCore.ExchangeStorage.GetBraroro(JQbG8QFVii.Exchange).UserConnections.OnCollectionChanged += UserConnections_OnCollectionChanged;
                
                // Animated levels put the chart into the alerted state. Otherwise any earlier
                // alert highlight is cleared.
                if (JQbG8QFVii.PriceLevels.IsAnimated)
                {
                    KJIGxDBnAX = true;
                    qXjGYGGhHM?.SetAlertedState(JQbG8QFVii.PriceLevels);
                }
                else
                {
                    KJIGxDBnAX = false;
                    qXjGYGGhHM?.ResetAlertedState();
                }

                IsPreTradingMode = JQbG8QFVii.Status == Braroro.Enums.TradeStatus.PreTrading;
            }

            this.RaisePropertyChanged(nameof(Symbol));
            // The callback gets the new symbol after the property change has been raised, and it
            // also fires for null.
            vBWFC7qAdi?.Invoke(this, Symbol);
        }
    }

    public List<Trade>? Trades
    {
        get => H67FG54SwJ;
        set => H67FG54SwJ = value;
    }

    public SymbolFilterType SymbolFilterType { get => IGfFFMOjpa; set => IGfFFMOjpa = value; }

    public string? SymbolTypeTitle
    {
        get => rNpGbbulmF;
        set => this.RaiseAndSetIfChanged(ref rNpGbbulmF, value);
    }
    
    public string TimeFrameDescription => TimeFrame.GetDescription();

    public Braroro.Enums.KlineIntervalType TimeFrame
    {
        get => LvBF9CVLdI;
        set
        {
            if (LvBF9CVLdI.Equals(value)) return;

            UnsubscribeKlines();
            UnsubscribeAdditional();

            LvBF9CVLdI = value;
            // An interval that is not supported is stored, but nothing is resubscribed or raised.
            // RefreshTimeFrameState is left to correct it. An empty supported list accepts any
            // interval.
            if (SupportedIntervalTypes.Count > 0 && !SupportedIntervalTypes.Contains(TimeFrame))
            {
                RefreshTimeFrameState();
                return;
            }
            // Klines and additional subscriptions are dropped above before the new interval is
            // stored, so the old streams are never read under the new interval.
            LastVisibleTime = LastVisibleTime > 1 ? -10 : LastVisibleTime;
            OwnerWindow?.RootArea.ChartArea.TimeBar.SetPixelShift(0, false);
            ResetVisibleState();
            SubscribeKlines(false);
            UpdateAdditionalSubscribes();
            UpdateOISubscribes();
            this.RaisePropertyChanged(nameof(TimeFrame));
            this.RaisePropertyChanged(nameof(TimeFrameDescription));
        }
    }

    public SolidColorBrush? ConnectionColor
    {
        // With no connection the tab uses the hover background brush, whatever brush is cached.
        get => ActiveConnection == null ? ColorsUtility.GetBrush("tabheader_hover_bg_brush") : mlqGFllncV;
    }

    public bool UseConnection => true;

    public TradeApp.TradingSystem.Interfaces.IExchangeUserConnection? ActiveConnection
    {
        get => VChGGL8nTn;
        set
        {
            // The comparison is by reference, so an equal but different connection object still
            // rebinds.
            if (ActiveConnection == value) return;
            
            if (VChGGL8nTn != null)
            {
                VChGGL8nTn.Settings.PropertyChanged -= OnConnectionSettingsPropertyChanged;
                VChGGL8nTn.OnStatusChanged -= OnStatusChanged;
            }
            
            VChGGL8nTn = value;
            var newColor = Colors.Transparent;

            if (VChGGL8nTn != null)
            {
                VChGGL8nTn.Settings.PropertyChanged += OnConnectionSettingsPropertyChanged;
                VChGGL8nTn.OnStatusChanged += OnStatusChanged;
                // Trades are loaded only if the connection is already up and matches the symbol's
                // exchange.
                if (VChGGL8nTn.Status == ExchangeStatus.Connected && JQbG8QFVii != null &&
                    VChGGL8nTn.Type == JQbG8QFVii?.Exchange)
                    Trades = VChGGL8nTn.Account?.GetDailyTrades(JQbG8QFVii);

                newColor =  new Color(VChGGL8nTn.Settings.Color.A,
                    VChGGL8nTn.Settings.Color.R,
                    VChGGL8nTn.Settings.Color.G,
                    VChGGL8nTn.Settings.Color.B);
            }
            // The brush is built on the UI thread asynchronously. Until that runs, ConnectionColor
            // can return the previous brush, even though the property change below has already
            // been raised.
            Dispatcher.UIThread.InvokeAsync(() => { mlqGFllncV = new SolidColorBrush(newColor); });
            this.RaisePropertyChanged(nameof(ActiveConnection));
        }
    }

    public SymbolsSelectorViewModel? SymbolsSelectorViewModel { get => v75FkOqjID; set => v75FkOqjID = value; }

    public ChartWindowNew? OwnerWindow => OwnerControl as ChartWindowNew;

    public bool IsHotkeysBlocked
    {
        get => JKiFje21wK;
        set => JKiFje21wK = value;
    }

    public bool IsLoaded
    {
        get => jfxFUVxyGX;
        set => jfxFUVxyGX = value;
    }

    public bool IsBanned => Symbol?.Owner?.IsBanned == true;
    
    public bool IsConnected
    {
        get => PiJGhiRq4N;
        set => this.RaiseAndSetIfChanged(ref PiJGhiRq4N, value);
    }

    #region IBusListener
    public string? LinkedSenderID
    {
        get => QudFbO4V5d;
        set => QudFbO4V5d = value;
    }
    #endregion

    internal string? TabGroupSlot
    {
        get => gK5FdkgXw4;
        set => gK5FdkgXw4 = value;
    }

    public List<Braroro.Enums.KlineIntervalType> SupportedIntervalTypes { get => b2dF8OkxGF; }

    /// <summary>
    /// Paints are cached by their drawing parameters so render passes reuse SKPaint objects instead
    /// of allocating them each frame. The concurrent maps allow access from the render thread.
    /// </summary>
    public ConcurrentDictionary<long, SKPaint> BlendPaints { get => SEPFMP6bQx; }

    public ConcurrentDictionary<(SkiaSharp.SKColor, float, float,
        bool, int), SKPaint> DrawPaints { get => kjOFvcOAMv; }

    public ConcurrentDictionary<(SkiaSharp.SKColor, float, string,
        int, SkiaSharp.SKFontStyleSlant), SKPaint> TextPaints { get => pUBFhEstjo; }

    public ConcurrentDictionary<(SkiaSharp.SKColor, float, bool),
        SKPaint> FillPaints{ get => nCLFYDPxEI; }
    
    internal static bool IsPropMode =>
        TradeApp.Core.Product.ProductContext.IsInitialized &&
        TradeApp.Core.Product.ProductContext.Current.IsProp;

    internal static bool IsCryptoMode => !IsPropMode;

    internal static bool SyncOpenChartsLayout => false;

    internal static UpdateAllVolumesMessage? UpdateAllVolumesMessage
    {
        get => zKnFxfLEoW;
        set => zKnFxfLEoW = value;
    }

    internal static UpdateAllOpenInterestMessage? UpdateAllOpenInterestMessage
    {
        get => FfcFPKPv1b;
        set => FfcFPKPv1b = value;
    }
    
    internal static Dictionary<int, List<int[]>> SpacingDict
    {
        get => HguGtyaDxE!;
        set
        {
            HguGtyaDxE = value;
            // Only entries whose first cell is above 1 count. Their third row's first cell becomes
            // a spacing width, sorted ascending. Every value needs at least three non-empty rows.
            SpacingIndexes = value.Where(x => x.Value[0][0] > 1)
                .Select(x => x.Value[2][0])
                .Order()
                .ToList();
        }
    }

    internal static List<int>? SpacingIndexes
    {
        get => YhDFJtuOeh;
        set => YhDFJtuOeh = value;
    }
    
    internal static AvaloniaList<ThemeSettings>? UserThemes
    {
        get => VvmF2Z5pej;
        set => VvmF2Z5pej = value;
    }

    internal bool SocketStateChanged
    {
        get => jMPFn3ZJ0Z;
        set => jMPFn3ZJ0Z = value;
    }

    internal int VisibleCount
    {
        get => aJFFDpaCXD;
        set => aJFFDpaCXD = value;
    }

    internal bool UseMagnet
    {
        // The global magnet state overrides the tab's own flag. The setter changes only the tab
        // flag.
        get => ChartWindowNew.MagnetState || V30FtdUgXB;
        set => V30FtdUgXB = value;
    }

    internal EditPanelSettings EditPanelSettings
    {
        get => nMIFWHTeOO;
        init => nMIFWHTeOO = value;
    }

    internal decimal VisibleMinPrice
    {
        get => Y4MFgwUI9n;
        private set => Y4MFgwUI9n = value;
    }

    internal decimal VisibleMaxPrice
    {
        get => Q3uFu0GaVD;
        private set => Q3uFu0GaVD = value;
    }

    internal bool HasData
    {
        get => q9BFzEwWaM;
        set => q9BFzEwWaM = value;
    }

    internal decimal VisibleMinVolume
    {
        get => CHGk6AeUX3;
        private set => CHGk6AeUX3 = value;
    }

    internal decimal VisibleMaxVolume
    {
        get => M9jk91hS2W;
        private set => M9jk91hS2W = value;
    }

    #region LastSlotTimeMarker

    /// <summary>
    /// Non-positive values are slot offsets from the last kline, and positive values are absolute
    /// start times. -10 is the "not loaded" sentinel. A negative slot distance is stored as the
    /// offset; otherwise the absolute time is stored.
    /// </summary>
    internal long LastVisibleTime
    {
        get => zrFFOpJVBo;
        set
        {
            // not loaded
            if (Klines.GetLast()?.StartTime is not { } lastTime || lastTime <= 0)
            {
                zrFFOpJVBo = -10;
                return;
            }

            var timeBar = OwnerWindow?.RootArea.ChartArea.TimeBar;
            // A non-positive value is turned into a time first. It is shifted by -value slots past
            // the last kline, using the time bar when a window exists and the interval utility
            // when it does not.
            if (value <= 0)
                value = timeBar?.ShiftTime(lastTime, -value)
                    ?? Core.Utils.KlineIntervalTypeUtility.ShiftTime(TimeFrame, lastTime, -value);
            var diff = timeBar?.GetSlotDistance(value, lastTime)
                ?? Core.Utils.KlineIntervalTypeUtility.GetSlotDistance(TimeFrame, value, lastTime);
            // Clamps the offset so the view cannot scroll further right than the visible slot
            // count allows. For example, with VisibleCount 50 and diff -60, 2 - (-60) = 62 >= 50,
            // so diff becomes -48.
            if (2 - diff >= VisibleCount)
                diff = 2 - VisibleCount;
            zrFFOpJVBo = diff < 0 ? diff : value;
        }
    }

    internal long ActualLastVisibleTime
    {
        get => sP3klfdk5B;
        set => sP3klfdk5B = value;
    }

    #endregion

    internal int CurrentIndexWidth
    {
        get => Nk1kRTvEpy;
        set => Nk1kRTvEpy = value;
    }

    /// <summary>
    /// Throws until SpacingDict has been set. CurrentIndexWidth must be a valid index into the
    /// sorted widths.
    /// </summary>
    internal int TimeBarWidth =>
        (SpacingIndexes ?? throw new InvalidOperationException("Chart spacing is not initialized."))[CurrentIndexWidth];

    internal int SpacingIndex
    {
        get => EsfksO0Lcd;
        set => EsfksO0Lcd = value;
    }

    internal bool IsPreTradingMode
    {
        get => dZjFi7AoJo;
        private set
        {
            if (dZjFi7AoJo == value) return;
            dZjFi7AoJo = value;
            this.RaisePropertyChanged(nameof(IsPreTradingMode));
        }
    }

    #region ChangePercent

    internal decimal? ChangePercent
    {
        get => fPUFsbiDCQ;
        set
        {
            // A change notification is raised only when the displayed value differs. The brush is
            // recomputed only when the sign flips, so small moves do not restyle the tab.
            if (fPUFsbiDCQ == value) return;
            
            var prev = fPUFsbiDCQ;
            fPUFsbiDCQ = value;
            
            if (!ChangePercentUtility.IsShownEqual(prev, value))
                this.RaisePropertyChanged(nameof(ChangePercent));
            
            if (!ChangePercentUtility.IsSignEqual(prev, value))
                ChangePercentUpdate();
        }
    }
    
    internal SolidColorBrush? ChangePercentBrush
    {
        get => eXKF7slR08;
        set => this.RaiseAndSetIfChanged(ref eXKF7slR08, value);
    }

    /// <summary>
    /// The global setting and the tab's own flag must both be on.
    /// </summary>
    internal bool ShowPriceChangesInTab => TradeApp.Core.ProgramCore.ConfigManager.Chart.ShowPriceChangesInTab && dZOFRdS6Y9;
    #endregion

    internal bool ShowExchangeIconInTab => TradeApp.Core.ProgramCore.ConfigManager.Chart.ShowExchangeIconInTab;

    /// <summary>
    /// Theme variant of the chart's popups, taken from the chart theme setting.
    /// </summary>
    internal Avalonia.Styling.ThemeVariant ChartThemeTheme => TradeApp.Core.Configuration.ConfigManager.GetAvaloniaTheme(TradeApp.Core.ProgramCore.ConfigManager.General.VChartTheme ?? TradeApp.Models.Configuration.App.GeneralConfig.DefaultVChartTheme);

    internal bool NeedResetScale
    {
        get => dT4kKwqmQs;
        set => dT4kKwqmQs = value;
    }

    internal VChartFullScreenWindow? FullScreenWindowOwner
    {
        get => i4mkZIpQVd;
        set => i4mkZIpQVd = value;
    }

    internal bool SymbolsSelectorIsOpen
    {
        get => vQMFIFugYF;
        set
        {
            if (vQMFIFugYF == value) return;
            vQMFIFugYF = value;
            this.RaisePropertyChanged(nameof(SymbolsSelectorIsOpen));
        }
    }

    internal string SymbolsSelectorId => $"ChartSymbolsSelector{Id}";
    internal string TimeFrameSelectorId => $"ChartTimeFrameSelector{Id}";

    private string GetVChartDrawingButtonsId() => $"VChartDrawingButtons{Id}";

    private string GetVChartIndicatorsButtonsId() => $"VChartIndicatorsButtons{Id}";

    internal bool IsBraroroConnection
    {
        get => tAWF1OCwCR;
        set => this.RaiseAndSetIfChanged(ref tAWF1OCwCR, value);
    }

    internal SvgImage? ExchangeIcon
    {
        get => s7GF0mJiMw;
        set => this.RaiseAndSetIfChanged(ref s7GF0mJiMw, value);
    }

    /// <summary>
    /// Rendering needs a symbol, a live connection and an owner that is not banned.
    /// </summary>
    internal bool RenderActive => Symbol != null && IsConnected && !IsBanned;

    internal KlinesPages Klines
    {
        get => DU9k7CHCdx;
        set => DU9k7CHCdx = value;
    }
    
    internal SkiaSharp.SKTypeface NormalTypeFace
    {
        get => OswGgP12qB!;
        set
        {
            OswGgP12qB = value;
            // The family name is cached when the typeface is set, so the value must not be null.
            NormalTypeFaceFamilyName = OswGgP12qB.FamilyName;
        }
    }
    internal SkiaSharp.SKTypeface SemiBoldTypeFace
    {
        get => KUHGu3FFgj!;
        set
        {
            KUHGu3FFgj = value;
            SemiBoldTypeFaceFamilyName = KUHGu3FFgj.FamilyName;
        }
    }
    internal string NormalTypeFaceFamilyName
    {
        get => SHgkI0QwOJ;
        private set => SHgkI0QwOJ = value;
    }
    internal string SemiBoldTypeFaceFamilyName
    {
        get => mIxkiHOES4;
        private set => mIxkiHOES4 = value;
    }

    internal bool NeedUpdateData
    {
        get => uB4GVb3wWD;
        set
        {
            uB4GVb3wWD = value;
            // Only setting the flag to true requests a render. Clearing it does not trigger a
            // redraw.
            if (value) OwnerWindow?.RenderThread?.RequestRender();
        }
    }

    internal ChartViewModelNew? SyncCross
    {
        // While cross sync is disabled this reads as null, but the stored chart is kept for when
        // it is enabled again.
        get => TradeApp.Core.ProgramCore.ConfigManager.Chart.SyncCross ? bVUF3Hfuby : null;
        set
        {
            bVUF3Hfuby = value;
            // The foreground is redrawn so the synced cross updates at once.
            OwnerWindow?.UpdateForeground(false);
        }
    }

    internal long CurrentTime
    {
        get => PVRk1Ffb0t;
        set => PVRk1Ffb0t = value;
    }

    internal ConcurrentDictionary<Guid, Windows.ChartNew.Elements.ValueAxisSettings> AxisSettings
    {
        get => ahjk0btUTa;
        set => ahjk0btUTa = value;
    }

    internal decimal CurrentPrice
    {
        get => hJokHnwjNg;
        set => hJokHnwjNg = value;
    }

    internal decimal CurrentVolume
    {
        get => aASk3fljaA;
        set => aASk3fljaA = value;
    }

    internal ChartLayout Layout
    {
        get => a9LkA0YrgJ;
        set => a9LkA0YrgJ = value;
    }

    internal Deal? Deal
    {
        get => TLiFNXtjb8;
        set
        {
            // The comparison is by reference. A new object with equal content still marks trades
            // for redraw.
            if (!ReferenceEquals(TLiFNXtjb8, value))
            {
                TLiFNXtjb8 = value;
                if (OwnerWindow != null)
                    OwnerWindow.NeedUpdateTrades = true;
            }
        }
    }

    internal string? TimeToNext
    {
        get => xV4kEX2h32;
        set => xV4kEX2h32 = value;
    }
}
