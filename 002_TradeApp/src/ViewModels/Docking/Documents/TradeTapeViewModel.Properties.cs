/*
 * Public and internal state of the trade tape view model. Most members simply wrap a backing
 * field; the title, icon, connection and selector-open properties raise change notifications so
 * bindings refresh. The Symbol setter drives instrument changes: it releases the old trade
 * subscription, clears the feed and scroll state, subscribes for the new symbol, refreshes the tab
 * title, then notifies listeners. NewTradesSincePause and ScrollOffset are derived from the scroll
 * mode and the feed counters kept in the main file.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using ReactiveUI;
using System;
using System.Threading.Channels;
using TradeApp.Controls;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.TradeTape;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.ViewModels.Controls.SymbolsSelector;
using TradeApp.Core.Bus;
using TradeApp.Windows.TradeTape;
using TradeApp.Windows.TradeTape.Elements;
using TradeApp.Windows.TradeTape.Enums;
using Braroro.Enums;

namespace TradeApp.ViewModels.Docking.Documents
{
    internal sealed partial class TradeTapeViewModel
    {
        /// <summary>
        /// A plain field with no change notification; it is read by SetupTab and changed by the
        /// alert and Activate paths.
        /// </summary>
        public bool IsTabAlerted
        {
            get => _isTabAlerted;
            private set => _isTabAlerted = value;
        }

        public string TabBaseAssetTitle
        {
            get => _tabBaseAssetTitle;
            set => this.RaiseAndSetIfChanged(ref _tabBaseAssetTitle, value);
        }

        public string TabQuoteAssetTitle
        {
            get => _tabQuoteAssetTitle;
            set => this.RaiseAndSetIfChanged(ref _tabQuoteAssetTitle, value);
        }

        public string SymbolTypeTitle
        {
            get => _symbolTypeTitle;
            set => this.RaiseAndSetIfChanged(ref _symbolTypeTitle, value);
        }

        public TradeTapeFeed Feed => _feed;

        public TradeTapeUserConfig UserSettings
        {
            get => _userSettings;
            private set => _userSettings = value;
        }

        public Channel<BusMessage> Messages
        {
            get => _messages;
            set => _messages = value;
        }

        /// <summary>
        /// Declared but not drained anywhere in these files; ticks go through TickMessages and
        /// ProcessTicks.
        /// </summary>
        public Channel<Ticker> TickerMessages
        {
            get => _tickerMessages;
            set => _tickerMessages = value;
        }

        public Channel<Tick> TickMessages
        {
            get => _tickMessages;
            set => _tickMessages = value;
        }

        public Type WindowType => typeof(TradeTapeWindow);

        public long AdditionalConditionHash
        {
            get => _additionalConditionHash;
            set => _additionalConditionHash = value;
        }

        public long ConditionHash
        {
            get => _conditionHash;
            set => _conditionHash = value;
        }

        public bool UseConnection => true;

        public string LinkedSenderID
        {
            get => _linkedSenderID;
            set => _linkedSenderID = value;
        }

        public SymbolFilterType SymbolFilterType
        {
            get => _symbolFilterType;
            set => _symbolFilterType = value;
        }

        /// <summary>
        /// Example: paused when TotalPushed was 1000 and now 1025 gives 25; in any other mode the
        /// result is 0, and the Math.Max keeps it from going negative after the feed resets its
        /// counters.
        /// </summary>
        public long NewTradesSincePause =>
            ScrollMode != TradeTapeScrollMode.Paused
                ? 0
                : Math.Max(0, Feed.TotalPushed - _pausedTotalPushed);

        public SymbolsSelectorViewModel SymbolsSelectorViewModel
        {
            get => _symbolsSelectorViewModel;
            set => _symbolsSelectorViewModel = value;
        }

        public ReactiveCommand<string, Unit> AddLinkSenderIDCommand
        {
            get => _addLinkSenderIDCommand;
            set => _addLinkSenderIDCommand = value;
        }

        public bool IsHotkeysBlocked
        {
            get => _isHotkeysBlocked;
            set => _isHotkeysBlocked = value;
        }

        public bool IsVolumeEditing
        {
            get => _isVolumeEditing;
            set => _isVolumeEditing = value;
        }

        public string TabTitle
        {
            get => _tabTitle;
            set => _tabTitle = value;
        }

        public Control OwnerControl
        {
            get => _ownerControl;
            set => _ownerControl = value;
        }

        public event EventHandler<Symbol> OnSymbolChanged;

        public Symbol Symbol
        {
            get => _symbol;
            set
            {
                // With a null current symbol this guard does not stop the setter, so assigning
                // null again still clears the feed and refreshes the title.
                if (_symbol != null && _symbol.Equals(value))
                    return;

                // --- Release trade subscription for the previous instrument
                if (_isSubscribed)
                    UnsubscribeTrades();

                _symbol = value;
                // long.MaxValue stands for no symbol, the same as the field's initial value.
                ConditionHash = _symbol?.GetHashCode() ?? long.MaxValue;

                // --- Start fresh each time the instrument changes
                Feed.Clear();
                ResetScrollState();

                if (_symbol != null)
                    SubscribeTrades(_symbol);

                // This runs after _symbol changes so the title, icon and asset labels reflect the
                // new instrument.
                UpdateTabTitle();

                this.RaisePropertyChanged();
                OnSymbolChanged?.Invoke(this, Symbol);
            }
        }

        public TradeTapeScrollMode ScrollMode
        {
            get => _scrollMode;
            private set => _scrollMode = value;
        }

        /// <summary>
        /// LiveFollow always reports 0 even if _scrollOffset still holds an older value.
        /// </summary>
        public int ScrollOffset => ScrollMode == TradeTapeScrollMode.LiveFollow ? 0 : _scrollOffset;

        /// <summary>
        /// ProductContext.Current is read only when ProductContext.IsInitialized is true; before
        /// that this is false, so IsCryptoMode is true.
        /// </summary>
        internal static bool IsPropMode => ProductContext.IsInitialized && ProductContext.Current.IsProp;

        internal static bool IsCryptoMode => !IsPropMode;

        internal bool IsBraroroConnection
        {
            get => _isBraroroConnection;
            set => this.RaiseAndSetIfChanged(ref _isBraroroConnection, value);
        }

        internal bool SymbolsSelectorIsOpen
        {
            get => _symbolsSelectorIsOpen;

            set
            {
                // Repeated identical values are ignored so no extra change notification goes out.
                if (_symbolsSelectorIsOpen == value)
                    return;

                _symbolsSelectorIsOpen = value;
                this.RaisePropertyChanged();
            }
        }

        internal SvgImage ExchangeIcon
        {
            get => _exchangeIcon;
            set => this.RaiseAndSetIfChanged(ref _exchangeIcon, value);
        }

        internal TradeTapeWindow OwnerWindow => OwnerControl as TradeTapeWindow;

        internal bool ShowExchangeIconInTab => ProgramCore.ConfigManager.TradeTape.ShowExchangeIconInTab;

        internal SolidColorBrush AlertsTabBackground
            => _alertsTabBackground ??= new SolidColorBrush(ColorsUtility.GetColor("AlertsTabBackground"));

        internal TradeTapeColumnLayout Columns
        {
            get => _columns;
            private set => _columns = value;
        }

        /// <summary>
        /// Unique per document Id, so each tape's selector popup can be opened and closed
        /// independently.
        /// </summary>
        private string SymbolsSelectorMenuName => "TradeTapeSymbolsSelector" + Id;
    }
}
