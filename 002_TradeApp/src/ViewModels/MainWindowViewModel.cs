/*
 * Backs the main trading window. It holds the state that the window's bindings read: title, window
 * state, the open-order counter, the financial result, a connection flag, icon and status brush
 * per exchange, and the commands that open docked tools. The constructor attaches it to shared
 * static services, namely the docking manager, trading system, theme manager and exchange storage.
 * Their events then push values into properties, and each change is raised by hand through the
 * private handler field or through ReactiveUI's RaiseAndSetIfChanged. Theme changes reload brushes
 * and recompute the colours derived from them. Activation refreshes exchange statuses and the
 * result; deactivation detaches exchange handlers, and Dispose detaches the rest.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using Dock.Model.Core;
using Dock.Model.Avalonia.Core;
using EnumsNET;
using ReactiveUI;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Tables.Notifications;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.ViewModels.Controls;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.MainWindow;
using TradeApp.Windows.MainWindow.Commands;
using TradeApp.Windows.MainWindow.Message;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.ViewModels
{
    /// <summary>
    /// Derives from the docking window, so it owns a dock layout. It implements IReactiveObject by
    /// hand instead of inheriting ReactiveObject, so ReactiveUI's helpers work through the explicit
    /// members below.
    /// </summary>
    internal sealed class MainWindowViewModel : DockWindow, IBusSender, IActivatableViewModel, IWindow, IReactiveObject
    {

        /// <summary>
        /// Name-based change notices (ReactiveUI's RaisePropertyChanged and RaiseAndSetIfChanged):
        /// the Avalonia base notifies only its own styled properties.
        /// </summary>
        private System.ComponentModel.PropertyChangedEventHandler? _propertyChanged;

        /// <summary>
        /// Routes the interface event to the private field, so ReactiveUI's raise hook and the
        /// local RaisePropertyChanged helper reach the same subscribers.
        /// </summary>
        event System.ComponentModel.PropertyChangedEventHandler? System.ComponentModel.INotifyPropertyChanged.PropertyChanged
        {
            add => _propertyChanged += value;
            remove => _propertyChanged -= value;
        }

        /// <summary>
        /// Raised only through IReactiveObject.RaisePropertyChanging, which happens when a property
        /// is set with RaiseAndSetIfChanged. The hand-written setters below raise no changing
        /// notice.
        /// </summary>
        public event System.ComponentModel.PropertyChangingEventHandler? PropertyChanging;

        /// <summary>
        /// ReactiveUI calls these two hooks from RaiseAndSetIfChanged. Each one invokes its event
        /// only if something has subscribed.
        /// </summary>
        void IReactiveObject.RaisePropertyChanging(System.ComponentModel.PropertyChangingEventArgs args) => PropertyChanging?.Invoke(this, args);

        void IReactiveObject.RaisePropertyChanged(System.ComponentModel.PropertyChangedEventArgs args) => _propertyChanged?.Invoke(this, args);

        /// <summary>
        /// Used where a setter must announce more than one name. WindowState also announces
        /// WindowStateMargin, and the first six connection flags also announce HasAnyConnection.
        /// </summary>
        private void RaisePropertyChanged(string propertyName) => _propertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Theme brushes for a positive, negative and zero result. They stay null until
        /// onAppThemeChanged first runs in the constructor and are reloaded on every theme change.
        /// </summary>
        private SolidColorBrush? positiveResultBrush;

        private SolidColorBrush? negativeResultBrush;

        private SolidColorBrush? neutralResultBrush;

        /// <summary>
        /// Margin used for every window state other than Maximized.
        /// </summary>
        internal static readonly Thickness NormalWindowStateMargin = new(0.0);
        private WindowState windowState;
        private string title;
        private int titleHeight;
        private PixelPoint windowPosition;
        private int openOrdersAmount;
        private bool hasOpenOrders;
        private SolidColorBrush ordersForeground;
        private SolidColorBrush ordersBackground;
        private SolidColorBrush ordersButtonBackground;
        /// <summary>
        /// Every connection flag starts true, meaning no visible user connection for that exchange,
        /// until an initializer or OnUserConnectionsUpdated computes the real value.
        /// </summary>
        private bool isBinanceConnectionsEmpty = true;
        private bool isBinanceBraroroConnectionsEmpty = true;
        private bool isBybitConnectionsEmpty = true;
        private bool isBybitBraroroConnectionsEmpty = true;
        private bool isOKXConnectionsEmpty = true;
        private bool isGateIoConnectionsEmpty = true;
        private bool isBitgetConnectionsEmpty = true;
        private bool isMexcConnectionsEmpty = true;
        private bool isKucoinConnectionsEmpty = true;
        private bool isAsterConnectionsEmpty = true;
        private bool isHyperliquidConnectionsEmpty = true;
        /// <summary>
        /// Static backing fields, filled once by the static constructor and shared by every
        /// instance.
        /// </summary>
        private static Thickness maximizedWindowStateMargin;
        private static Thickness maximizedWindowFrame;
        /// <summary>
        /// Last value passed to updateFinResult. It starts at zero to match the initial "0" text,
        /// so a first update of zero changes nothing.
        /// </summary>
        private decimal financialResult;
        private IWindow? activeWindow;
        private bool lkConnectedFlag = true;
        private SolidColorBrush? financialResultBrush;
        /// <summary>
        /// Null until SetExchannelBrush stores a theme brush for the matching exchange.
        /// </summary>
        private SolidColorBrush? binanceStatusBrush;
        private SolidColorBrush? binanceBraroroStatusBrush;
        private SolidColorBrush? bybitStatusBrush;
        private SolidColorBrush? bybitBraroroStatusBrush;
        private SolidColorBrush? okxStatusBrush;
        private SolidColorBrush? gateIoStatusBrush;
        private SolidColorBrush? bitgetStatusBrush;
        private SolidColorBrush? mexcStatusBrush;
        private SolidColorBrush? hyperliquidStatusBrush;
        private SolidColorBrush? asterStatusBrush;
        private SolidColorBrush? kucoinStatusBrush;
        private bool isGroupSelected;
        private bool hasMessages;
        /// <summary>
        /// Filled only by the crypto initializers; for other products they keep their default of
        /// null.
        /// </summary>
        private SvgImage binanceIcon;
        private SvgImage bybitIcon;
        private SvgImage okxIcon;
        private SvgImage gateIoIcon;
        private SvgImage bitgetIcon;
        private SvgImage mexcIcon;
        private SvgImage kucoinIcon;
        private SvgImage asterIcon;
        private SvgImage hyperliquidIcon;
        private Thickness windowStateMargin;
        /// <summary>
        /// Each command is created once in the constructor and never replaced, so bindings always
        /// see the same instance.
        /// </summary>
        private ReactiveCommand<Unit, Unit> openDomCommand;
        private ReactiveCommand<Unit, Unit> openChartCommand;
        private ReactiveCommand<Unit, Unit> openQuotesCommand;
        private ReactiveCommand<Unit, Unit> openGroupCommand;
        private ReactiveCommand<Unit, Unit> openTradeTapeCommand;
        private readonly ReactiveCommand<Unit, Unit> cancelAllOrdersCommand;
        private ReactiveCommand<Unit, Unit> openTablesCommand;
        private ReactiveCommand<Unit, Unit> openTablesWidgetCommand;
        /// <summary>
        /// Backs WhenActivated. onActivated runs on each activation, and its registered disposables
        /// are released on deactivation.
        /// </summary>
        private readonly ViewModelActivator activator;
        /// <summary>
        /// Display text of the result, formatted by updateFinResult.
        /// </summary>
        private string? financialResultStr;
        /// <summary>
        /// Reset to the default point by the constructor; this class only stores the value.
        /// </summary>
        private PixelPoint lastPosition;
        private bool isMain;
        private HeaderPanelViewModel? headerViewModel;

        static MainWindowViewModel()
        {
            // Windows gets an 8-unit frame around a maximized window and other systems get none.
            // The maximized margin is zero on every system.
            MaximizedWindowFrame = ProgramCore.CurrentOS == TradeApp.Core.Enums.OperatingSystem.Windows ? new Thickness(8.0) : new Thickness(0.0);
            MaximizedWindowStateMargin = new Thickness(0.0);
        }

        /// <summary>
        /// The private setter raises nothing, so updateFinResult raises the change itself after
        /// assigning.
        /// </summary>
        public string? FinancialResultStr
        {
            get => financialResultStr;
            private set => financialResultStr = value;
        }

        /// <summary>
        /// Static pass-through, so every window binds the same clock.
        /// </summary>
        public static Clock Clock => ProgramCore.Clock;

        /// <summary>
        /// Read from the current product on each access, not cached. updateExchangeStatus and
        /// unsubscribeExchanges return early when it is true.
        /// </summary>
        public bool IsProp => ProductContext.Current.IsProp;

        internal bool IsMacOS => ProgramCore.IsMacOS;

        /// <summary>
        /// True until the user's data has loaded; the menu's window buttons wait for it.
        /// </summary>
        public bool IsLoading => !ProgramCore.IsUserDataLoaded;

        /// <summary>
        /// Created in the constructor and not replaced afterwards.
        /// </summary>
        internal HeaderPanelViewModel? HeaderViewModel
        {
            get => headerViewModel;
            private set => headerViewModel = value;
        }

        /// <summary>
        /// Static and read on demand; nothing in this class raises a change notice for it.
        /// </summary>
        public static bool HasUpdates => ProgramCore.UpdateManager.NewUpdate;

        /// <summary>
        /// The command properties have private setters used only by the constructor, and they raise
        /// no change notice.
        /// </summary>
        internal ReactiveCommand<Unit, Unit> OpenDomCommand
        {
            get => openDomCommand;
            private set => openDomCommand = value;
        }

        internal ReactiveCommand<Unit, Unit> OpenChartCommand
        {
            get => openChartCommand;
            private set => openChartCommand = value;
        }

        internal ReactiveCommand<Unit, Unit> OpenQuotesCommand
        {
            get => openQuotesCommand;
            private set => openQuotesCommand = value;
        }

        internal ReactiveCommand<Unit, Unit> OpenGroupCommand
        {
            get => openGroupCommand;
            private set => openGroupCommand = value;
        }

        internal ReactiveCommand<Unit, Unit> OpenTradeTapeCommand
        {
            get => openTradeTapeCommand;
            private set => openTradeTapeCommand = value;
        }

        internal ReactiveCommand<Unit, Unit> OpenTablesCommand
        {
            get => openTablesCommand;
            private set => openTablesCommand = value;
        }

        internal ReactiveCommand<Unit, Unit> OpenTablesWidgetCommand
        {
            get => openTablesWidgetCommand;
            private set => openTablesWidgetCommand = value;
        }

        /// <summary>
        /// Plain flag with no change notice. This class never reads it; outside code sets and reads
        /// it.
        /// </summary>
        internal bool IsMain
        {
            get => isMain;
            set => isMain = value;
        }

        /// <summary>
        /// The main window always reports the default hotkey set.
        /// </summary>
        TradeApp.Core.Enums.HotKeys.HotkeyType TradeApp.Core.Interfaces.IWindow.HotkeyType => TradeApp.Core.Enums.HotKeys.HotkeyType.Default;

        /// <summary>
        /// The setters are private and used only by the static constructor, so these values stay
        /// fixed for the life of the process.
        /// </summary>
        public static Thickness MaximizedWindowStateMargin
        {
            get
            {
                return maximizedWindowStateMargin;
            }
            private set
            {
                maximizedWindowStateMargin = value;
            }
        }

        public static Thickness MaximizedWindowFrame
        {
            get
            {
                return maximizedWindowFrame;
            }
            private set
            {
                maximizedWindowFrame = value;
            }
        }

        /// <summary>
        /// Seeded from the unviewed-message state in the constructor. The public setter lets
        /// outside code update it with a change notice.
        /// </summary>
        public bool HasMessages
        {
            get => hasMessages;
            set => this.RaiseAndSetIfChanged(ref hasMessages, value);
        }

        /// <summary>
        /// Null when the dock host is not a MainWindow. ShowMessage tolerates that, but the focus
        /// branch of onActiveWindowChanged uses the null-forgiving operator.
        /// </summary>
        public MainWindow? MainWindow => Host as MainWindow;

        /// <summary>
        /// Each icon is set once by the matching initialize method and raises no change notice, so
        /// a binding made before initialization keeps seeing null.
        /// </summary>
        public SvgImage BinanceIcon
        {
            get
            {
                return binanceIcon;
            }
            private set
            {
                binanceIcon = value;
            }
        }

        public SvgImage BybitIcon
        {
            get
            {
                return bybitIcon;
            }
            private set
            {
                bybitIcon = value;
            }
        }

        public SvgImage OKXIcon
        {
            get
            {
                return okxIcon;
            }
            private set
            {
                okxIcon = value;
            }
        }

        public SvgImage GateIoIcon
        {
            get
            {
                return gateIoIcon;
            }
            private set
            {
                gateIoIcon = value;
            }
        }

        public SvgImage BitgetIcon
        {
            get
            {
                return bitgetIcon;
            }
            private set
            {
                bitgetIcon = value;
            }
        }

        public SvgImage MexcIcon
        {
            get
            {
                return mexcIcon;
            }
            private set
            {
                mexcIcon = value;
            }
        }

        public SvgImage KucoinIcon
        {
            get
            {
                return kucoinIcon;
            }
            private set
            {
                kucoinIcon = value;
            }
        }

        public SvgImage AsterIcon
        {
            get
            {
                return asterIcon;
            }
            private set
            {
                asterIcon = value;
            }
        }

        public SvgImage HyperliquidIcon
        {
            get
            {
                return hyperliquidIcon;
            }
            private set
            {
                hyperliquidIcon = value;
            }
        }

        public PixelPoint WindowPosition
        {
            get => windowPosition;
            set => this.RaiseAndSetIfChanged(ref windowPosition, value);
        }

        public int TitleHeight
        {
            get => titleHeight;
            set => this.RaiseAndSetIfChanged(ref titleHeight, value);
        }

        public string? Title
        {
            get => title;
            set => this.RaiseAndSetIfChanged(ref title, value);
        }

        /// <summary>
        /// Setting the current state again does nothing. On a change the margin is picked first,
        /// with Maximized giving MaximizedWindowStateMargin and any other state the normal margin.
        /// Then both names are raised, because WindowStateMargin's own setter raises nothing.
        /// </summary>
        public WindowState WindowState
        {
            get => windowState;
            set
            {
                if (windowState != value)
                {
                    windowState = value;
                    WindowStateMargin = ((windowState == WindowState.Maximized) ? MaximizedWindowStateMargin : NormalWindowStateMargin);
                    RaisePropertyChanged("WindowState");
                    RaisePropertyChanged("WindowStateMargin");
                }
            }
        }

        public Thickness WindowStateMargin
        {
            get
            {
                return windowStateMargin;
            }
            private set
            {
                windowStateMargin = value;
            }
        }

        public int OpenOrdersAmount
        {
            get => openOrdersAmount;
            set => this.RaiseAndSetIfChanged(ref openOrdersAmount, value);
        }

        /// <summary>
        /// The field is assigned before UpdateOrdersColors runs, because that method reads
        /// HasOpenOrders to choose the brushes. Setting the same value skips the rebuild and the
        /// notice.
        /// </summary>
        public bool HasOpenOrders
        {
            get => hasOpenOrders;
            set
            {
                if (hasOpenOrders != value)
                {
                    hasOpenOrders = value;
                    UpdateOrdersColors();
                    RaisePropertyChanged("HasOpenOrders");
                }
            }
        }

        /// <summary>
        /// These three brushes are set as a group by the constructor and by UpdateOrdersColors.
        /// </summary>
        public SolidColorBrush OrdersForeground
        {
            get => ordersForeground;
            set => this.RaiseAndSetIfChanged(ref ordersForeground, value);
        }

        public SolidColorBrush OrdersBackground
        {
            get => ordersBackground;
            set => this.RaiseAndSetIfChanged(ref ordersBackground, value);
        }

        public SolidColorBrush OrdersButtonBackground
        {
            get => ordersButtonBackground;
            set => this.RaiseAndSetIfChanged(ref ordersButtonBackground, value);
        }

        /// <summary>
        /// Runs cancelAllOrders, which only sends a bus message to the trading system.
        /// </summary>
        public ReactiveCommand<Unit, Unit> CancelAllOrdersCommand => cancelAllOrdersCommand;

        public ViewModelActivator Activator => activator;

        /// <summary>
        /// The first six exchange flags also announce HasAnyConnection because it is computed from
        /// them. A change to any of them re-evaluates that summary in the view.
        /// </summary>
        public bool IsBinanceConnectionsEmpty
        {
            get => isBinanceConnectionsEmpty;
            set
            {
                if (isBinanceConnectionsEmpty != value)
                {
                    isBinanceConnectionsEmpty = value;
                    RaisePropertyChanged("IsBinanceConnectionsEmpty");
                    RaisePropertyChanged("HasAnyConnection");
                }
            }
        }

        public bool IsBinanceBraroroConnectionsEmpty
        {
            get => isBinanceBraroroConnectionsEmpty;
            set
            {
                if (isBinanceBraroroConnectionsEmpty != value)
                {
                    isBinanceBraroroConnectionsEmpty = value;
                    RaisePropertyChanged("IsBinanceBraroroConnectionsEmpty");
                    RaisePropertyChanged("HasAnyConnection");
                }
            }
        }

        public bool IsBybitConnectionsEmpty
        {
            get => isBybitConnectionsEmpty;
            set
            {
                if (isBybitConnectionsEmpty != value)
                {
                    isBybitConnectionsEmpty = value;
                    RaisePropertyChanged("IsBybitConnectionsEmpty");
                    RaisePropertyChanged("HasAnyConnection");
                }
            }
        }

        public bool IsBybitBraroroConnectionsEmpty
        {
            get => isBybitBraroroConnectionsEmpty;
            set
            {
                if (isBybitBraroroConnectionsEmpty != value)
                {
                    isBybitBraroroConnectionsEmpty = value;
                    RaisePropertyChanged("IsBybitBraroroConnectionsEmpty");
                    RaisePropertyChanged("HasAnyConnection");
                }
            }
        }

        public bool IsOKXConnectionsEmpty
        {
            get => isOKXConnectionsEmpty;
            set
            {
                if (isOKXConnectionsEmpty != value)
                {
                    isOKXConnectionsEmpty = value;
                    RaisePropertyChanged("IsOKXConnectionsEmpty");
                    RaisePropertyChanged("HasAnyConnection");
                }
            }
        }

        public bool IsGateIoConnectionsEmpty
        {
            get => isGateIoConnectionsEmpty;
            set
            {
                if (isGateIoConnectionsEmpty != value)
                {
                    isGateIoConnectionsEmpty = value;
                    RaisePropertyChanged("IsGateIoConnectionsEmpty");
                    RaisePropertyChanged("HasAnyConnection");
                }
            }
        }

        /// <summary>
        /// The last five flags use RaiseAndSetIfChanged and are not part of HasAnyConnection, so
        /// they announce only their own name.
        /// </summary>
        public bool IsBitgetConnectionsEmpty
        {
            get => isBitgetConnectionsEmpty;
            set => this.RaiseAndSetIfChanged(ref isBitgetConnectionsEmpty, value);
        }

        public bool IsMexcConnectionsEmpty
        {
            get => isMexcConnectionsEmpty;
            set => this.RaiseAndSetIfChanged(ref isMexcConnectionsEmpty, value);
        }

        public bool IsKucoinConnectionsEmpty
        {
            get => isKucoinConnectionsEmpty;
            set => this.RaiseAndSetIfChanged(ref isKucoinConnectionsEmpty, value);
        }

        public bool IsAsterConnectionsEmpty
        {
            get => isAsterConnectionsEmpty;
            set => this.RaiseAndSetIfChanged(ref isAsterConnectionsEmpty, value);
        }

        public bool IsHyperliquidConnectionsEmpty
        {
            get => isHyperliquidConnectionsEmpty;
            set => this.RaiseAndSetIfChanged(ref isHyperliquidConnectionsEmpty, value);
        }

        /// <summary>
        /// True when at least one of the six listed exchanges has a visible user connection; for
        /// example, only OKX non-empty gives true. It has no backing field and is recomputed on
        /// each read.
        /// </summary>
        public bool HasAnyConnection => !IsBinanceConnectionsEmpty || !IsBinanceBraroroConnectionsEmpty || !IsBybitConnectionsEmpty || !IsBybitBraroroConnectionsEmpty || !IsOKXConnectionsEmpty || !IsGateIoConnectionsEmpty;

        /// <summary>
        /// Set by onActiveTabChanged when the active tab of this window is a group tab.
        /// </summary>
        public bool IsGroupSelected
        {
            get => isGroupSelected;
            set => this.RaiseAndSetIfChanged(ref isGroupSelected, value);
        }

        /// <summary>
        /// Not null after construction: the constructor sets it to this window, and
        /// onActiveWindowChanged falls back to this window when the event carries none.
        /// </summary>
        internal IWindow? ActiveWindow
        {
            get => activeWindow;
            set => this.RaiseAndSetIfChanged(ref activeWindow, value);
        }

        internal PixelPoint LastPosition
        {
            get => lastPosition;
            set => lastPosition = value;
        }

        internal bool LkConnectedFlag
        {
            get => lkConnectedFlag;
            set => this.RaiseAndSetIfChanged(ref lkConnectedFlag, value);
        }

        /// <summary>
        /// Chosen by updateFinResultBrush from the three theme brushes. It is null only until the
        /// constructor's first theme pass.
        /// </summary>
        internal SolidColorBrush? FinancialResultBrush
        {
            get => financialResultBrush;
            set => this.RaiseAndSetIfChanged(ref financialResultBrush, value);
        }

        /// <summary>
        /// Each status brush holds the theme brush for one exchange's current status and is set
        /// only through SetExchannelBrush.
        /// </summary>
        internal SolidColorBrush? BinanceStatusBrush
        {
            get => binanceStatusBrush;
            set => this.RaiseAndSetIfChanged(ref binanceStatusBrush, value);
        }

        internal SolidColorBrush? BinanceBraroroStatusBrush
        {
            get => binanceBraroroStatusBrush;
            set => this.RaiseAndSetIfChanged(ref binanceBraroroStatusBrush, value);
        }

        internal SolidColorBrush? BybitStatusBrush
        {
            get => bybitStatusBrush;
            set => this.RaiseAndSetIfChanged(ref bybitStatusBrush, value);
        }

        internal SolidColorBrush? BybitBraroroStatusBrush
        {
            get => bybitBraroroStatusBrush;
            set => this.RaiseAndSetIfChanged(ref bybitBraroroStatusBrush, value);
        }

        internal SolidColorBrush? OKXStatusBrush
        {
            get => okxStatusBrush;
            set => this.RaiseAndSetIfChanged(ref okxStatusBrush, value);
        }

        internal SolidColorBrush? GateIoStatusBrush
        {
            get => gateIoStatusBrush;
            set => this.RaiseAndSetIfChanged(ref gateIoStatusBrush, value);
        }

        internal SolidColorBrush? BitgetStatusBrush
        {
            get => bitgetStatusBrush;
            set => this.RaiseAndSetIfChanged(ref bitgetStatusBrush, value);
        }

        internal SolidColorBrush? MexcStatusBrush
        {
            get => mexcStatusBrush;
            set => this.RaiseAndSetIfChanged(ref mexcStatusBrush, value);
        }

        internal SolidColorBrush? HyperliquidStatusBrush
        {
            get => hyperliquidStatusBrush;
            set => this.RaiseAndSetIfChanged(ref hyperliquidStatusBrush, value);
        }

        internal SolidColorBrush? AsterStatusBrush
        {
            get => asterStatusBrush;
            set => this.RaiseAndSetIfChanged(ref asterStatusBrush, value);
        }

        internal SolidColorBrush? KucoinStatusBrush
        {
            get => kucoinStatusBrush;
            set => this.RaiseAndSetIfChanged(ref kucoinStatusBrush, value);
        }

        /// <summary>
        /// Product name, one space, then the program version.
        /// </summary>
        internal static string VersionStr => Program.DefaultAppName + " " + ProgramCore.Version;

        public MainWindowViewModel()
        {
            // ReactiveUI raises a hand-written IReactiveObject's PropertyChanged (RaiseAndSetIfChanged)
            // only once this is called, as ReactiveObject's constructor does.
            this.SubscribePropertyChangedEvents();
            title = string.Empty;
            financialResultStr = "0";
            // The activator must exist before WhenActivated runs, since WhenActivated registers
            // onActivated against it. Registration only schedules onActivated for each activation
            // and runs nothing now.
            activator = new ViewModelActivator();
            HeaderViewModel = new HeaderPanelViewModel();
            this.WhenActivated((Action<ReactiveUI.Primitives.Disposables.MultipleDisposable>)onActivated);
            ActiveWindow = this;
            LastPosition = default;
            WindowState = WindowState.Normal;
            // These starting colours are the same ones UpdateOrdersColors picks when there are no
            // open orders.
            OrdersForeground = ColorsUtility.GetBrush("text_03_brush");
            OrdersBackground = ColorsUtility.GetBrush("input_bg_brush");
            OrdersButtonBackground = ColorsUtility.GetBrush("input_hover_bg_brush");
            HasMessages = TradingCore.BraroroLK.HasUnviewedMessages;
            LkConnectedFlag = true;
            // Each command wraps a synchronous method. The chart command goes through
            // OpenChartv2's config choice, and the group command always opens a new group tab.
            OpenTablesCommand = ReactiveCommand.Create(OpenTables);
            OpenTablesWidgetCommand = ReactiveCommand.Create(OpenTabledWidget);
            OpenDomCommand = ReactiveCommand.Create(OpenDom);
            OpenChartCommand = ReactiveCommand.Create(OpenChartv2);
            OpenQuotesCommand = ReactiveCommand.Create(OpenQuotes);
            OpenGroupCommand = ReactiveCommand.Create(OpenNewGroup);
            OpenTradeTapeCommand = ReactiveCommand.Create(OpenTradeTape);
            cancelAllOrdersCommand = ReactiveCommand.Create(cancelAllOrders);
            // Exchange handlers and icons are set up only for crypto products. Otherwise the icons
            // stay null, every connection flag stays true and no exchange events are hooked.
            if (ProductContext.Current.IsCrypto)
            {
                initializeBinanceConnection();
                initializeBinanceBraroroConnection();
                initializeBybitConnection();
                initializeBybitBraroroConnection();
                initializeOKXConnection();
                initializeGateIoConnection();
                initializeBitgetConnection();
                initializeMexcConnection();
                initializeKucoinConnection();
                initializeHyperliquidConnection();
                initializeAsterConnection();
            }
            // Runs the theme handler once by hand. This loads the result brushes and computes the
            // order and exchange brushes before any event can call updateFinResultBrush.
            onAppThemeChanged(this, EventArgs.Empty);
            // The static publishers hold a reference to this view model through these handlers
            // until Dispose removes them, so each subscription added here needs a matching removal
            // there.
            ProgramCore.DockingManager.ActiveWindowChanged += onActiveWindowChanged;
            ProgramCore.DockingManager.ActiveTabChanged += onActiveTabChanged;
            TradingCore.TradingSystem.OnOrdersAmountChangedEvent += onOrdersAmountChanged;
            TradingCore.TradingSystem.OnFinancialResultChanged += onFinancialResultChanged;
            TradingCore.TradingSystem.OnFinancialResultCleared += onFinancialResultCleared;
            ProgramCore.ThemesManager.OnAppThemeChanged += onAppThemeChanged;
            TradingCore.BraroroLK.BraroroSocket.OnStatusChanged += onBraroroSocketStatusChanged;
            TradingCore.BraroroLK.BraroroTeams.OnBraroroTeamsInitialized += onBraroroTeamsInitialized;
        }

        /// <summary>
        /// Each opener hands this window to the docking manager as the target window for the new
        /// tool.
        /// </summary>
        public void OpenDom()
        {
            ProgramCore.DockingManager.OpenDom(this);
        }

        public void OpenChartv2()
        {
            // The chart config is read on each call, so switching the TradingView setting takes
            // effect on the next open without rebuilding the command.
            if (ProgramCore.ConfigManager.Chart.TradingViewCharts)
            {
                OpenChart();
            }
            else
            {
                OpenChartNew();
            }
        }

        public void OpenChart()
        {
            ProgramCore.DockingManager.OpenChart(this);
        }

        public void OpenChartNew()
        {
            ProgramCore.DockingManager.OpenChartNew(this);
        }

        public void OpenQuotes()
        {
            ProgramCore.DockingManager.OpenQuotes(this);
        }

        /// <summary>
        /// OpenGroup and OpenNewGroup differ only in the last flag passed to OpenGroupTab.
        /// </summary>
        public void OpenGroup()
        {
            ProgramCore.DockingManager.OpenGroupTab(this, null, false);
        }

        public void OpenNewGroup()
        {
            ProgramCore.DockingManager.OpenGroupTab(this, null, true);
        }

        public void OpenTables()
        {
            // Goes through the command registered for OpenTablesWindowCommand instead of the
            // docking manager, so this menu path and the hotkey run the same code. The argument
            // selects the first table: Equity for prop products and Orders otherwise.
            HotkeyCommandArgs commandArgs = new(this, true);
            commandArgs.Args = [ProductContext.Current.IsProp ? TableType.Equity : TableType.Orders];
            ProgramCore.HotKeysManager[typeof(OpenTablesWindowCommand)].Command.Execute(commandArgs);
        }

        public void OpenTabledWidget()
        {
            // Same route as OpenTables, but it always asks for the Orders table whatever the
            // product.
            HotkeyCommandArgs commandArgs = new(this, true);
            commandArgs.Args = [TableType.Orders];
            ProgramCore.HotKeysManager[typeof(OpenTablesWindowCommand)].Command.Execute(commandArgs);
        }

        /// <summary>
        /// Calls OpenAlertsTable; the notifications table itself is opened by
        /// OpenNotificationsTableTable.
        /// </summary>
        public void OpenNotificationsTable()
        {
            ProgramCore.DockingManager.OpenAlertsTable(this);
        }

        public void OpenNotificationsTableTable()
        {
            ProgramCore.DockingManager.OpenNotificationsTable(this);
        }

        public void OpenFinResultsTable()
        {
            ProgramCore.DockingManager.OpenFinResultsTable(this);
        }

        public void OpenPositionsTable()
        {
            ProgramCore.DockingManager.OpenPositionsTable(this);
        }

        public void OpenDealsTable()
        {
            ProgramCore.DockingManager.OpenDealsTable(this);
        }

        public void OpenOrdersTable()
        {
            ProgramCore.DockingManager.OpenOrdersTable(this);
        }

        public void OpenListingsTable()
        {
            ProgramCore.DockingManager.OpenListingsTable(this);
        }

        public void OpenEquityTable()
        {
            ProgramCore.DockingManager.OpenEquityTable(this);
        }

        public void OpenTradeTape()
        {
            ProgramCore.DockingManager.OpenTradeTape(this);
        }

        /// <summary>
        /// Closing only closes the dock layout. Event handlers stay attached until Dispose runs.
        /// </summary>
        public void Close()
        {
            CloseLayout();
        }

        /// <summary>
        /// Removes every global handler the constructor attached. Exchange handlers are not touched
        /// here; unsubscribeExchanges removes them when the view model is deactivated.
        /// </summary>
        public void Dispose()
        {
            ProgramCore.DockingManager.ActiveWindowChanged -= onActiveWindowChanged;
            ProgramCore.DockingManager.ActiveTabChanged -= onActiveTabChanged;
            TradingCore.TradingSystem.OnOrdersAmountChangedEvent -= onOrdersAmountChanged;
            TradingCore.TradingSystem.OnFinancialResultChanged -= onFinancialResultChanged;
            TradingCore.TradingSystem.OnFinancialResultCleared -= onFinancialResultCleared;
            ProgramCore.ThemesManager.OnAppThemeChanged -= onAppThemeChanged;
            TradingCore.BraroroLK.BraroroSocket.OnStatusChanged -= onBraroroSocketStatusChanged;
            TradingCore.BraroroLK.BraroroTeams.OnBraroroTeamsInitialized -= onBraroroTeamsInitialized;
        }

        public void CloseLayout()
        {
            // Does nothing when there is no layout or its Close command reports it cannot run.
            // Null is passed as the command parameter both times.
            IDock? layout = Layout;
            if (layout != null && layout.Close.CanExecute(null))
            {
                layout.Close.Execute(null);
            }
        }

        internal static bool IsMaximizedSize(double size, double frame, double workingSize)
        {
            // A size counts as maximized when it is within 2 units of the working-area size,
            // either as it is or after subtracting the frame. For example, with a working size of
            // 1920 and a frame of 16, size 1919 matches directly (1 ≤ 2), 1936 matches after the
            // frame (1936 − 16 − 1920 = 0), and 1900 matches neither.
            return Math.Abs(size - workingSize) <= 2.0 || Math.Abs(size - frame - workingSize) <= 2.0;
        }

        internal void ShowMessage(MessageRecord message)
        {
            // Safe to call from any thread, because the header update is posted to the UI thread.
            // It is skipped if the window or its header panel is absent when the post runs.
            Dispatcher.UIThread.Post(delegate
            {
                MainWindow?.HeaderPanel?.ShowBraroroMessage(message);
            });
        }

        private void cancelAllOrders()
        {
            // Cancels nothing itself. It posts InputCancelAllOrders to the trading system through
            // the bus service, with this view model as the sender.
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelAllOrders());
        }

        private void updateExchangeStatus(object? sender, EventArgs _)
        {
            // Prop products and senders that are not exchanges are ignored. Connected and
            // Disconnected map straight to a brush. Any status other than the three cases below
            // leaves the brush unchanged.
            if (IsProp || sender is not IExchange exchange)
            {
                return;
            }
            switch (exchange.Status)
            {
                case ExchangeStatus.Connected:
                    SetExchannelBrush(exchange.Type, ExchangeStatus.Connected);
                    break;
                case ExchangeStatus.Disconnected:
                    SetExchannelBrush(exchange.Type, ExchangeStatus.Disconnected);
                    break;
                case ExchangeStatus.InProgress:
                    {
                        // For InProgress the colour is derived from the user connections: any
                        // InProgress connection wins, then any Disconnected one, and otherwise the
                        // result is Connected.
                        bool hasDisconnected = false;
                        bool hasInProgress = false;
                        foreach (IExchangeUserConnection userConnection in exchange.UserConnections)
                        {
                            if (userConnection.Status == ExchangeStatus.Disconnected)
                            {
                                hasDisconnected = true;
                            }
                            else if (userConnection.Status == ExchangeStatus.InProgress)
                            {
                                hasInProgress = true;
                            }
                        }

                        // For example, connections [Connected, Disconnected] give Disconnected,
                        // [Disconnected, InProgress] give InProgress, and an empty list gives
                        // Connected.
                        ExchangeStatus status = hasInProgress ? ExchangeStatus.InProgress : (hasDisconnected ? ExchangeStatus.Disconnected : ExchangeStatus.Connected);
                        SetExchannelBrush(exchange.Type, status);
                        break;
                    }
            }
        }

        [MemberNotNull("BinanceIcon")]
        private void initializeBinanceConnection()
        {
            // Each initializer hooks the exchange's status and user-connection events and copies
            // its icon. It counts only connections that pass CheckConnectionVisibility for the
            // empty flag and starts the brush at Disconnected; activation later replaces that
            // brush with the live status.
            IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
            exchange.OnStatusChanged += updateExchangeStatus;
            exchange.UserConnections.OnCollectionChanged += OnUserConnectionsUpdated;
            BinanceIcon = TradingCore.ExchangeStorage[ExchangeType.Binance].Icon;
            IsBinanceConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
            SetExchannelBrush(ExchangeType.Binance, ExchangeStatus.Disconnected);
        }

        private void initializeBinanceBraroroConnection()
        {
            // Same steps as the Binance initializer but without an icon.
            IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.BinanceBraroro];
            exchange.OnStatusChanged += updateExchangeStatus;
            exchange.UserConnections.OnCollectionChanged += OnUserConnectionsUpdated;
            IsBinanceBraroroConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
            SetExchannelBrush(ExchangeType.BinanceBraroro, ExchangeStatus.Disconnected);
        }

        private void initializeBybitConnection()
        {
            IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Bybit];
            exchange.OnStatusChanged += updateExchangeStatus;
            exchange.UserConnections.OnCollectionChanged += OnUserConnectionsUpdated;
            BybitIcon = TradingCore.ExchangeStorage[ExchangeType.Bybit].Icon;
            IsBybitConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
            SetExchannelBrush(ExchangeType.Bybit, ExchangeStatus.Disconnected);
        }

        private void initializeBybitBraroroConnection()
        {
            // Unlike the other initializers, this one tolerates a null exchange from storage. In
            // that case nothing is hooked, and the flag and brush keep their starting values.
            IExchange? exchange = TradingCore.ExchangeStorage[ExchangeType.BybitBraroro];
            if (exchange != null)
            {
                exchange.OnStatusChanged += updateExchangeStatus;
                exchange.UserConnections.OnCollectionChanged += OnUserConnectionsUpdated;
                IsBybitBraroroConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
                SetExchannelBrush(ExchangeType.BybitBraroro, ExchangeStatus.Disconnected);
            }
        }

        private void initializeOKXConnection()
        {
            IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.OKX];
            exchange.OnStatusChanged += updateExchangeStatus;
            exchange.UserConnections.OnCollectionChanged += OnUserConnectionsUpdated;
            OKXIcon = TradingCore.ExchangeStorage[ExchangeType.OKX].Icon;
            IsOKXConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
            SetExchannelBrush(ExchangeType.OKX, ExchangeStatus.Disconnected);
        }

        [MemberNotNull("GateIoIcon")]
        private void initializeGateIoConnection()
        {
            IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.GateIo];
            exchange.OnStatusChanged += updateExchangeStatus;
            exchange.UserConnections.OnCollectionChanged += OnUserConnectionsUpdated;
            GateIoIcon = TradingCore.ExchangeStorage[ExchangeType.GateIo].Icon;
            IsGateIoConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
            SetExchannelBrush(ExchangeType.GateIo, ExchangeStatus.Disconnected);
        }

        [MemberNotNull("BitgetIcon")]
        private void initializeBitgetConnection()
        {
            IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Bitget];
            exchange.OnStatusChanged += updateExchangeStatus;
            exchange.UserConnections.OnCollectionChanged += OnUserConnectionsUpdated;
            BitgetIcon = TradingCore.ExchangeStorage[ExchangeType.Bitget].Icon;
            IsBitgetConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
            SetExchannelBrush(ExchangeType.Bitget, ExchangeStatus.Disconnected);
        }

        [MemberNotNull("MexcIcon")]
        private void initializeMexcConnection()
        {
            IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Mexc];
            exchange.OnStatusChanged += updateExchangeStatus;
            exchange.UserConnections.OnCollectionChanged += OnUserConnectionsUpdated;
            MexcIcon = TradingCore.ExchangeStorage[ExchangeType.Mexc].Icon;
            IsMexcConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
            SetExchannelBrush(ExchangeType.Mexc, ExchangeStatus.Disconnected);
        }

        [MemberNotNull("KucoinIcon")]
        private void initializeKucoinConnection()
        {
            IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Kucoin];
            exchange.OnStatusChanged += updateExchangeStatus;
            exchange.UserConnections.OnCollectionChanged += OnUserConnectionsUpdated;
            KucoinIcon = TradingCore.ExchangeStorage[ExchangeType.Kucoin].Icon;
            IsKucoinConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
            SetExchannelBrush(ExchangeType.Kucoin, ExchangeStatus.Disconnected);
        }

        [MemberNotNull("AsterIcon")]
        private void initializeAsterConnection()
        {
            IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Aster];
            exchange.OnStatusChanged += updateExchangeStatus;
            exchange.UserConnections.OnCollectionChanged += OnUserConnectionsUpdated;
            AsterIcon = TradingCore.ExchangeStorage[ExchangeType.Aster].Icon;
            IsAsterConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
            SetExchannelBrush(ExchangeType.Aster, ExchangeStatus.Disconnected);
        }

        [MemberNotNull("HyperliquidIcon")]
        private void initializeHyperliquidConnection()
        {
            IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Hyperliquid];
            exchange.OnStatusChanged += updateExchangeStatus;
            exchange.UserConnections.OnCollectionChanged += OnUserConnectionsUpdated;
            HyperliquidIcon = TradingCore.ExchangeStorage[ExchangeType.Hyperliquid].Icon;
            IsHyperliquidConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
            SetExchannelBrush(ExchangeType.Hyperliquid, ExchangeStatus.Disconnected);
        }

        private void unsubscribeExchanges()
        {
            // Registered in the activation disposables, so it runs on deactivation. It walks every
            // ExchangeType value and detaches only from exchanges present in storage. Prop
            // products return before touching anything.
            if (IsProp)
            {
                return;
            }
            foreach (ExchangeType item in Enums.GetValues(typeof(ExchangeType)).Cast<ExchangeType>())
            {
                if (TradingCore.ExchangeStorage.Contains(item))
                {
                    IExchange exchange = TradingCore.ExchangeStorage[item];
                    exchange.OnStatusChanged -= updateExchangeStatus;
                    exchange.UserConnections.OnCollectionChanged -= OnUserConnectionsUpdated;
                }
            }
        }

        private void onActiveWindowChanged(object? sender, ActiveWindowChangedEventArgs e)
        {
            // Only events whose parent is this window count.
            if (e.ParentWindow == this)
            {
                ActiveWindow = e.ActiveWindow ?? this;
                // Focus goes to the active tool's own control when that control can take focus,
                // and otherwise to the main dock. No focus change happens while a context menu is
                // open.
                if (ActiveWindow is IWindowViewModel windowViewModel && !ProgramCore.ContextMenuManager.IsMenuOpened)
                {
                    Control? ownerControl = windowViewModel.OwnerControl;
                    if (ownerControl != null && ownerControl.Focusable)
                    {
                        windowViewModel.OwnerControl.Focus(NavigationMethod.Unspecified);
                    }
                    else
                    {
                        MainWindow!.MainDock.Focus(NavigationMethod.Unspecified);
                    }
                }
                // A tool that is both a link sender and a bus listener is told over the bus that
                // it became active.
                if (ActiveWindow is ILinkSender linkSender && linkSender is IBusListener busListener)
                {
                    ProgramCore.BusService.SendMessage(this, busListener, new ActiveWindowMessage());
                }
            }
        }

        private void onActiveTabChanged(object? sender, ActiveTabChangedEventArgs e)
        {
            if (e.ParentWindow == this)
            {
                // Any tab that is not a group tab, including a null tab, clears the flag.
                IsGroupSelected = e.ActiveTab is TabGroupViewModel;
            }
        }

        private void OnUserConnectionsUpdated(object? sender, UserConnectionsUpdatedEventArgs e)
        {
            // Recomputes the empty flag only for the exchange that raised the change; types
            // without a case are ignored. The cases from GateIo onward also treat a null exchange
            // as empty, while the first five expect one to exist.
            switch (e.Sender.Type)
            {
                case ExchangeType.Binance:
                    {
                        IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
                        IsBinanceConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
                        break;
                    }
                case ExchangeType.BinanceBraroro:
                    {
                        IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.BinanceBraroro];
                        IsBinanceBraroroConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
                        break;
                    }
                case ExchangeType.Bybit:
                    {
                        IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Bybit];
                        IsBybitConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
                        break;
                    }
                case ExchangeType.BybitBraroro:
                    {
                        IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.BybitBraroro];
                        IsBybitBraroroConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
                        break;
                    }
                case ExchangeType.OKX:
                    {
                        IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.OKX];
                        IsOKXConnectionsEmpty = !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
                        break;
                    }
                case ExchangeType.GateIo:
                    {
                        IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.GateIo];
                        IsGateIoConnectionsEmpty = exchange == null || !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
                        break;
                    }
                case ExchangeType.Bitget:
                    {
                        IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Bitget];
                        IsBitgetConnectionsEmpty = exchange == null || !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
                        break;
                    }
                case ExchangeType.Mexc:
                    {
                        IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Mexc];
                        IsMexcConnectionsEmpty = exchange == null || !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
                        break;
                    }
                case ExchangeType.Kucoin:
                    {
                        IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Kucoin];
                        IsKucoinConnectionsEmpty = exchange == null || !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
                        break;
                    }
                case ExchangeType.Aster:
                    {
                        IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Aster];
                        IsAsterConnectionsEmpty = exchange == null || !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
                        break;
                    }
                case ExchangeType.Hyperliquid:
                    {
                        IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Hyperliquid];
                        IsHyperliquidConnectionsEmpty = exchange == null || !exchange.UserConnections.Any(BaseRootUserConnection.CheckConnectionVisibility);
                        break;
                    }
            }
        }

        private void onOrdersAmountChanged(object? _, OrdersAmountChangedEventArgs args)
        {
            // The count and the flag come from the same value, so the brushes are rebuilt only
            // when the count crosses zero. For example, 3 to 5 updates only the count, while 1 to
            // 0 also switches the colours.
            OpenOrdersAmount = args.OpenOrdersAmount;
            HasOpenOrders = args.OpenOrdersAmount > 0;
        }

        private void onFinancialResultChanged(object? sender, FinancialResultChangedEventArgs args)
        {
            updateFinResult(args.FinancialResult);
        }

        private void onFinancialResultCleared(object? sender, EventArgs e)
        {
            // A cleared result is shown exactly as a result of zero.
            updateFinResult(0.0m);
        }

        private void SetExchannelBrush(ExchangeType ExchType, ExchangeStatus status)
        {
            // Looks up the theme brush named for the status and stores it in that exchange's
            // property. The listed types without a property are ignored, and any other type throws
            // NotSupportedException. A new ExchangeType held in storage must therefore be added
            // here, because onActivated and onAppThemeChanged can pass every stored exchange
            // through.
            SolidColorBrush brush = ColorsUtility.GetBrush(ExchangeStatusEx.GetBrushCaption(status));
            switch (ExchType)
            {
                case ExchangeType.Binance:
                    BinanceStatusBrush = brush;
                    break;
                case ExchangeType.BinanceBraroro:
                    BinanceBraroroStatusBrush = brush;
                    break;
                case ExchangeType.Bybit:
                    BybitStatusBrush = brush;
                    break;
                case ExchangeType.BybitBraroro:
                    BybitBraroroStatusBrush = brush;
                    break;
                case ExchangeType.OKX:
                    OKXStatusBrush = brush;
                    break;
                case ExchangeType.GateIo:
                    GateIoStatusBrush = brush;
                    break;
                case ExchangeType.Bitget:
                    BitgetStatusBrush = brush;
                    break;
                case ExchangeType.Mexc:
                    MexcStatusBrush = brush;
                    break;
                case ExchangeType.Kucoin:
                    KucoinStatusBrush = brush;
                    break;
                case ExchangeType.Aster:
                    AsterStatusBrush = brush;
                    break;
                case ExchangeType.Hyperliquid:
                    HyperliquidStatusBrush = brush;
                    break;
                case ExchangeType.BitgetBraroro:
                case ExchangeType.UpBit:
                case ExchangeType.BingX:
                case ExchangeType.BinanceAlpha:
                case ExchangeType.Coinbase:
                case ExchangeType.Kraken:
                    break;
                default:
                    throw new NotSupportedException("Unsupported exchange type.");
            }
        }

        private void updateFinResultBrush()
        {
            // When results are hidden by config, the brush is always neutral. Otherwise the sign
            // picks it: −12.5 gives the negative brush, 0 the neutral one and 3 the positive one.
            if (ProgramCore.ConfigManager.General.DisplayFinResults)
            {
                switch (Math.Sign(financialResult))
                {
                    case -1:
                        FinancialResultBrush = negativeResultBrush;
                        break;
                    case 1:
                        FinancialResultBrush = positiveResultBrush;
                        break;
                    default:
                        FinancialResultBrush = neutralResultBrush;
                        break;
                }
            }
            else
            {
                FinancialResultBrush = neutralResultBrush;
            }
        }

        private void onAppThemeChanged(object? sender, EventArgs e)
        {
            // Brushes are fetched again because they come from the active theme. They must be set
            // before updateFinResultBrush reads them on the next step.
            positiveResultBrush = ColorsUtility.GetBrush("text_green_brush");
            negativeResultBrush = ColorsUtility.GetBrush("text_red_brush");
            neutralResultBrush = ColorsUtility.GetBrush("text_01_brush");
            updateFinResultBrush();
            UpdateOrdersColors();
            // Brushes come from the theme, so every exchange's status colour is recomputed when
            // the theme changes. BitgetBraroro is skipped here, though SetExchannelBrush would
            // ignore it anyway.
            foreach (IExchange item in TradingCore.ExchangeStorage.GetAll())
            {
                if (item.Type != ExchangeType.BitgetBraroro)
                {
                    updateExchangeStatus(item, EventArgs.Empty);
                }
            }
        }

        private void onBraroroSocketStatusChanged(object? sender, ConnectionStatus oldStatus)
        {
            updateLkConnectedFlag();
        }

        private void onBraroroTeamsInitialized()
        {
            updateLkConnectedFlag();
        }

        private void updateLkConnectedFlag()
        {
        }

        private void updateFinResult(decimal finRes)
        {
            // Does nothing when the value is unchanged. The magnitude picks the format: below 10
            // gives up to two decimals (3.456 → "3.46", -0.5 → "-0.5"), 10 to 100 gives one
            // decimal (57.24 → "57.2", 100 → "100"), and above 100 gives whole numbers with
            // invariant grouping (12345.4 → "12,345"). The sign is kept in every case, and the
            // change is raised by hand because the setter raises nothing.
            if (financialResult != finRes)
            {
                decimal num = Math.Abs(finRes);
                financialResult = finRes;
                FinancialResultStr = ((num < 10m) ? finRes.ToString("0.##", NumericUtility.InvariantCultureInfo) : ((num <= 100m) ? finRes.ToString("0.#", NumericUtility.InvariantCultureInfo) : finRes.ToString("#,##0", NumericUtility.InvariantCultureInfo)));
                RaisePropertyChanged("FinancialResultStr");
                updateFinResultBrush();
            }
        }

        private void UpdateOrdersColors()
        {
            // With open orders the counter gets the primary text colour on the counter background;
            // with none it gets the dimmer text on the input background. The button background
            // swaps between the two input brushes in the same way.
            OrdersForeground = HasOpenOrders ? ColorsUtility.GetBrush("text_01_brush") : ColorsUtility.GetBrush("text_03_brush");
            OrdersBackground = HasOpenOrders ? ColorsUtility.GetBrush("order_counter_bg_brush") : ColorsUtility.GetBrush("input_bg_brush");
            OrdersButtonBackground = HasOpenOrders ? ColorsUtility.GetBrush("input_bg_brush") : ColorsUtility.GetBrush("input_hover_bg_brush");
        }

        private void onActivated(ReactiveUI.Primitives.Disposables.MultipleDisposable disposables)
        {
            // Runs on each activation. For crypto products it refreshes every stored exchange's
            // brush from its live status, then reloads the result from the trading system.
            if (ProductContext.Current.IsCrypto)
            {
                foreach (ExchangeType item in Enums.GetValues(typeof(ExchangeType)).Cast<ExchangeType>())
                {
                    if (TradingCore.ExchangeStorage.Contains(item))
                    {
                        updateExchangeStatus(TradingCore.ExchangeStorage[item], EventArgs.Empty);
                    }
                }
            }
            updateFinResult(TradingCore.TradingSystem.GetFinancialResult());
            // WhenAnyValue emits the current value on subscribe, so the brush is also recomputed
            // right away. The subscription is dropped on deactivation.
            ProgramCore.ConfigManager.General.WhenAnyValue((GeneralConfig x) => x.DisplayFinResults).Subscribe(updateFinResultBrush).DisposeWith(disposables);
            // Runs unsubscribeExchanges when the activation's disposables are released.
            Disposable.Create(unsubscribeExchanges).DisposeWith(disposables);
        }

        /// <summary>
        /// Adapter so the bool stream from WhenAnyValue can call the parameterless overload. The
        /// value is ignored, and the config is read again there.
        /// </summary>
        private void updateFinResultBrush(bool _)
        {
            updateFinResultBrush();
        }
    }
}
