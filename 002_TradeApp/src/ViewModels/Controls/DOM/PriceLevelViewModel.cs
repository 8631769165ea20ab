/*
 * Wraps one price level for binding in the DOM views. It reads most values straight from the level
 * and writes edits back to it, or through the symbol's level collection when the source is a
 * PriceLevel. Edits to thickness, dash style and color also update the storage defaults, so later
 * levels start with the last chosen look. Change notifications from the level are reposted to the
 * UI thread and raised again along with the derived properties that depend on them. Type changes
 * go through an async save that refuses to start while another is running and reports limit or
 * save failures. Dispose detaches from the level's events.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Braroro;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Drawings;
using Braroro.Enums;
using Braroro.Utils;
using DashStyle = TradeApp.Core.Enums.DashStyle;

namespace TradeApp.ViewModels.Controls.DOM
{
    internal sealed class PriceLevelViewModel : ViewModelBase, IDisposable
    {
        private BraroroUserLimitsViewModel _limitsViewModel;
        private Symbol _symbol;
        /// <summary>
        /// The wrapped level is fixed for the life of the view model, so the subscription made in
        /// the constructor can be removed from the same object in Dispose.
        /// </summary>
        private readonly IPriceLevel _source;
        /// <summary>
        /// Set while this view model's own type change is running; IsChangingType also checks the
        /// PriceLevel's own flag.
        /// </summary>
        private bool _isChangingType;
        /// <summary>
        /// Local copy of the color: the Color setter changes only this field, and UpdateSourceColor
        /// writes it to the level.
        /// </summary>
        private Color _color;

        public PriceLevelViewModel(Symbol symbol, IPriceLevel source)
        {
            _symbol = symbol;
            _source = source;
            // Seeds the local color from the level; later color changes on the level arrive
            // through OnSourcePropertyChanged.
            Color = source.Color;
            if (source is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged += OnSourcePropertyChanged;
            }
        }

        /// <summary>
        /// Raised with the reached limit when a type change is refused for hitting a push limit;
        /// with no subscriber, ChangeTypeAsync shows the limit through ProgramCore instead.
        /// </summary>
        public event EventHandler<int> PushLimitReached;

        public decimal? Price
        {
            get => Source.Price;
            set
            {
                if (Source.Price == value)
                {
                    return;
                }
                // Only PriceLevel sources are moved here, through the symbol's collection, and a
                // null value is passed as zero; the change is announced for every source kind.
                if (Source is PriceLevel level)
                {
                    _symbol.PriceLevels.ChangePrice(level, value.GetValueOrDefault());
                }
                RaisePropertyChanged(nameof(Price));
            }
        }

        /// <summary>
        /// Uses group separators and up to 16 fractional digits with trailing zeros dropped, in
        /// invariant culture: 1234.5000 shows as "1,234.5".
        /// </summary>
        public string PriceText => Source.Price.ToString("#,0.################", NumericUtility.InvariantCultureInfo);

        public IPriceLevel Source => _source;

        /// <summary>
        /// Created on first access; Dispose disposes it only if it was created.
        /// </summary>
        public BraroroUserLimitsViewModel LimitsViewModel =>
            _limitsViewModel ??= new BraroroUserLimitsViewModel(TradingCore.BraroroLK.UserLimits);

        public bool CanChangeType
        {
            // Simple, signal and server-alert PriceLevel objects can switch type, as can a drawing
            // that is a level or a signal; any other source cannot.
            get
            {
                IPriceLevel source = Source;
                if (source is PriceLevel level)
                {
                    return level.Type is PriceLevelType.Simple or PriceLevelType.Signal or PriceLevelType.ServerAlert;
                }
                return source is DrawingObject drawing && (drawing.IsLevel || drawing.Type == PriceLevelType.Signal);
            }
        }

        public bool IsSignal => Source.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert;

        /// <summary>
        /// Push needs a type-switchable level and an exchange that supports server alerts;
        /// IsPushAvailable adds the user's setting on top.
        /// </summary>
        public bool IsPushSupported => CanChangeType && BraroroCloudConfig.IsSupportServerAlerts(_symbol.Exchange);

        public GeneralConfig General => ProgramCore.ConfigManager.General;

        public bool IsPushAvailable => IsPushSupported && General.IsLevelPushEnabled;

        public bool IsServerAlert => Source.Type == PriceLevelType.ServerAlert;

        public string SignalState
        {
            get
            {
                // Empty while the level is not yet activated or is repeatable; only an activated
                // one-shot level shows the executed caption.
                if (!Source.IsActivated || Source.IsRepeatable)
                {
                    return string.Empty;
                }
                return ProgramCore.Localizer["ExecutedAlertsMenuCaption"];
            }
        }

        public bool IsChangingType
        {
            // ChangeTypeAsync returns early while this is true, whether the flag was set by this
            // view model or by the level.
            get => _isChangingType || (Source is PriceLevel level && level.IsChangingType);
            private set => this.RaiseAndSetIfChanged(ref _isChangingType, value, nameof(IsChangingType));
        }

        public PriceLevelViewModel Self => this;

        public int? Thick
        {
            get => Source.Thick;
            // A null value is stored as zero, and the new thickness also becomes the default for
            // later levels.
            set
            {
                if (Source.Thick == value)
                {
                    return;
                }
                int thick = value.GetValueOrDefault();
                bool changed = Source.Thick != thick;
                Source.Thick = thick;
                if (changed)
                {
                    PriceLevelsStorage.DefaultThick = thick;
                }
                RaisePropertyChanged(nameof(Thick));
            }
        }

        public bool IsRepeatable
        {
            get => Source.IsRepeatable;
            // For PriceLevel sources, toggling resets the level's activated state through the
            // symbol's collection and announces the change. For other sources the change is
            // announced only if the level raises its own notification, which
            // OnSourcePropertyChanged forwards.
            set
            {
                if (Source.IsRepeatable == value)
                {
                    return;
                }
                Source.IsRepeatable = value;
                if (Source is PriceLevel level)
                {
                    _symbol.PriceLevels.ResetActiveState(level);
                    RaisePropertyChanged(nameof(IsRepeatable));
                }
            }
        }

        public DashStyleModel DashStyle
        {
            // Looks up the display model by the level's style, so DashStyles must hold an entry
            // for every style a level can have.
            get => DashStyleModel.DashStyles[Source.DashStyle];
            set
            {
                if (Source.DashStyle == value.Style)
                {
                    return;
                }
                DashStyle style = value.Style;
                bool changed = Source.DashStyle != style;
                Source.DashStyle = style;
                // The style becomes a default only for levels with a positive price: simple levels
                // set the simple default, and signal and server-alert levels set the signal
                // default. Other types change no default.
                if (Source.Type == PriceLevelType.Simple && Source.PriceLong > 0L && changed)
                {
                    PriceLevelsStorage.DefaultDashStyle = style;
                }
                else
                {
                    bool isSignal = Source.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert;
                    if (isSignal && Source.PriceLong > 0L && changed)
                    {
                        PriceLevelsStorage.DefaultSignalDashStyle = style;
                    }
                }
                RaisePropertyChanged(nameof(DashStyle));
            }
        }

        public Color Color
        {
            get => _color;
            set
            {
                if (_color.Equals(value))
                {
                    return;
                }
                _color = value;
                RaisePropertyChanged(nameof(Color));
            }
        }

        /// <summary>
        /// Disposes the limits view model if it was created and detaches from the level, so the
        /// level's event no longer references this instance.
        /// </summary>
        public void Dispose()
        {
            _limitsViewModel?.Dispose();
            if (Source is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged -= OnSourcePropertyChanged;
            }
        }

        /// <summary>
        /// Writes the locally edited color to the level. For a level with a positive price, the
        /// color also becomes a default: the simple default for simple levels, and the signal
        /// default for every other type.
        /// </summary>
        internal void UpdateSourceColor()
        {
            if (Source.Color.Equals(Color))
            {
                return;
            }
            Color color = Color;
            bool changed = Source.Color != color;
            Source.Color = color;
            if (Source.PriceLong > 0L && changed)
            {
                if (Source.Type == PriceLevelType.Simple)
                {
                    PriceLevelsStorage.DefaultSimpleColor = color;
                    return;
                }
                PriceLevelsStorage.DefaultSignalColor = color;
            }
        }

        /// <summary>
        /// A server alert goes back to a plain signal, and anything else becomes a server alert;
        /// does nothing when push is unavailable.
        /// </summary>
        internal Task TogglePushAsync()
        {
            if (!IsPushAvailable)
            {
                return Task.CompletedTask;
            }
            return ChangeTypeAsync(IsServerAlert ? PriceLevelType.Signal : PriceLevelType.ServerAlert);
        }

        /// <summary>
        /// PriceLevel sources are saved through the symbol's collection, and other sources through
        /// TradingViewSignalLevels by their ID; both report a refused limit through the callback.
        /// If the save fails, a reached limit goes to PushLimitReached, and any other failure
        /// publishes a save-failed notification with the sync error or the exception message.
        /// </summary>
        internal async Task ChangeTypeAsync(PriceLevelType type)
        {
            if (!CanChangeType || IsChangingType)
            {
                return;
            }
            // Set before the first await, so a second call made during the save returns early.
            IsChangingType = true;
            try
            {
                int? reachedLimit = null;
                bool saved;
                if (Source is PriceLevel level)
                {
                    // ConfigureAwait(true) resumes on the calling context, so the flag reset and
                    // notifications in finally run where the call started.
                    saved = await _symbol.PriceLevels.ChangeTypeAsync(level, type, limit => reachedLimit = limit).ConfigureAwait(true);
                }
                else
                {
                    saved = await TradingViewSignalLevels.ChangeTypeAsync(_symbol, Source.ID.ToString(), type, limit => reachedLimit = limit).ConfigureAwait(true);
                }
                if (!saved)
                {
                    if (reachedLimit.HasValue)
                    {
                        EventHandler<int> handler = PushLimitReached;
                        if (handler != null)
                        {
                            handler(this, reachedLimit.Value);
                        }
                        else
                        {
                            ProgramCore.ShowSignalPushLimit(reachedLimit.Value);
                        }
                    }
                    else
                    {
                        string error = TradingCore.BraroroLK.CloudConfig.SynchronizationError ?? string.Empty;
                        ProgramCore.Notifier.Publish(AppNotification.SignalLevelSaveFailed, new NotificationSettings(NotificationType.Both), new object[] { error });
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramCore.Notifier.Publish(AppNotification.SignalLevelSaveFailed, new NotificationSettings(NotificationType.Both), new object[] { ex.Message });
            }
            finally
            {
                // Runs after success, failure or an exception alike, clearing the flag and
                // refreshing the type-dependent properties.
                IsChangingType = false;
                RaisePropertyChanged(nameof(IsSignal));
                RaisePropertyChanged(nameof(IsServerAlert));
                RaisePropertyChanged(nameof(DashStyle));
            }
        }

        private void OnSourcePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Level notifications can come from any thread; they are reposted to the UI thread and
            // handled there.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => OnSourcePropertyChanged(sender, e));
                return;
            }
            // A Color change on the level replaces any local color not yet written by
            // UpdateSourceColor. Other names are forwarded as they are, which works because names
            // such as Price, Thick and IsRepeatable match this class's properties.
            if (e.PropertyName == "Color")
            {
                Color = Source.Color;
            }
            else
            {
                RaisePropertyChanged(e.PropertyName);
            }
            if (e.PropertyName == "Price")
            {
                RaisePropertyChanged(nameof(PriceText));
            }
            if (e.PropertyName == "Type")
            {
                RaisePropertyChanged(nameof(IsSignal));
                RaisePropertyChanged(nameof(IsServerAlert));
                RaisePropertyChanged(nameof(IsPushSupported));
                RaisePropertyChanged(nameof(IsPushAvailable));
            }
            if (e.PropertyName is "IsActivated" or "IsRepeatable")
            {
                RaisePropertyChanged(nameof(SignalState));
            }
        }
    }
}
