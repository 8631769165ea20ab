/*
 * Holds the stop and take amounts and their percent-or-money modes for a settings control. Each
 * amount is kept twice: a decimal value and a nullable input that mirrors the text field. Clearing
 * the field leaves the input null while the value becomes 0. Both public routes for each side go
 * through one private setter, which writes the pair and raises notifications only for the member
 * that actually changed. Each mode is also exposed as two boolean views that only react to being
 * set true.
 */
using TradeApp.Models.Configuration;

namespace TradeApp.ViewModels.Controls.Settings
{
    /// <summary>
    /// Represents UI state for automatic take/stop settings.
    /// </summary>
    internal sealed class AutoTakeStopSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Fields are written directly, so no change notifications are raised here; value and input
        /// start equal so the field shows the stored setting.
        /// </summary>
        public AutoTakeStopSettingsViewModel(decimal autoStop, AutoTakeStopMode autoStopMode, decimal autoTake, AutoTakeStopMode autoTakeMode)
        {
            _autoStop = autoStop;
            _autoStopInput = autoStop;
            _autoStopMode = autoStopMode;

            _autoTake = autoTake;
            _autoTakeInput = autoTake;
            _autoTakeMode = autoTakeMode;
        }

        private decimal _autoStop;
        public decimal AutoStop
        {
            get => _autoStop;
            // Setting the value also overwrites the input with the same number, e.g. AutoStop = 5
            // makes AutoStopInput 5 as well.
            set => SetAutoStopValues(value, value);
        }

        private decimal? _autoStopInput;
        public decimal? AutoStopInput
        {
            get => _autoStopInput;
            // A cleared field (null) stores 0 as the value but keeps null as the input, so the
            // field stays empty instead of showing 0.
            set => SetAutoStopValues(value ?? 0, value);
        }

        private AutoTakeStopMode _autoStopMode;
        public AutoTakeStopMode AutoStopMode
        {
            get => _autoStopMode;
            set
            {
                // Skipping equal values avoids raising three notifications for a mode that did not
                // change.
                if (_autoStopMode == value)
                {
                    return;
                }

                _autoStopMode = value;
                RaisePropertyChanged();
                // The two boolean views derive from the mode, so both are notified whenever it
                // changes; switching from Percent to Money flips both at once.
                RaisePropertyChanged(nameof(AutoStopIsPercent));
                RaisePropertyChanged(nameof(AutoStopIsMoney));
            }
        }

        public bool AutoStopIsPercent
        {
            get => AutoStopMode == AutoTakeStopMode.Percent;
            set
            {
                // Setting false is ignored, so deselecting one option cannot change the mode; only
                // selecting another option does.
                if (!value)
                {
                    return;
                }

                AutoStopMode = AutoTakeStopMode.Percent;
            }
        }

        public bool AutoStopIsMoney
        {
            get => AutoStopMode == AutoTakeStopMode.Money;
            set
            {
                if (!value)
                {
                    return;
                }

                AutoStopMode = AutoTakeStopMode.Money;
            }
        }

        private decimal _autoTake;
        public decimal AutoTake
        {
            get => _autoTake;
            // Same pairing as AutoStop: the value and the input are written together.
            set => SetAutoTakeValues(value, value);
        }

        private decimal? _autoTakeInput;
        public decimal? AutoTakeInput
        {
            get => _autoTakeInput;
            // Null becomes a value of 0 with a null input, as for AutoStopInput.
            set => SetAutoTakeValues(value ?? 0, value);
        }

        private AutoTakeStopMode _autoTakeMode;
        public AutoTakeStopMode AutoTakeMode
        {
            get => _autoTakeMode;
            set
            {
                if (_autoTakeMode == value)
                {
                    return;
                }

                _autoTakeMode = value;
                RaisePropertyChanged();
                // Both boolean views are derived from this mode and are notified with it.
                RaisePropertyChanged(nameof(AutoTakeIsPercent));
                RaisePropertyChanged(nameof(AutoTakeIsMoney));
            }
        }

        public bool AutoTakeIsPercent
        {
            get => AutoTakeMode == AutoTakeStopMode.Percent;
            set
            {
                if (!value)
                {
                    return;
                }

                AutoTakeMode = AutoTakeStopMode.Percent;
            }
        }

        public bool AutoTakeIsMoney
        {
            get => AutoTakeMode == AutoTakeStopMode.Money;
            set
            {
                if (!value)
                {
                    return;
                }

                AutoTakeMode = AutoTakeStopMode.Money;
            }
        }

        /// <summary>
        /// Value and input are compared separately so only the changed member is notified. From
        /// value 0 and input 0, setting the input to null changes only the input. From 5 and 5,
        /// setting the input to null changes both.
        /// </summary>
        private void SetAutoStopValues(decimal value, decimal? input)
        {
            var valueChanged = _autoStop != value;
            var inputChanged = _autoStopInput != input;
            if (!valueChanged && !inputChanged)
            {
                return;
            }

            // Both fields are written before any notification, so a handler reading either
            // property sees the new pair.
            _autoStop = value;
            _autoStopInput = input;
            if (valueChanged)
            {
                RaisePropertyChanged(nameof(AutoStop));
            }
            if (inputChanged)
            {
                RaisePropertyChanged(nameof(AutoStopInput));
            }
        }

        /// <summary>
        /// Mirrors SetAutoStopValues for the take side.
        /// </summary>
        private void SetAutoTakeValues(decimal value, decimal? input)
        {
            var valueChanged = _autoTake != value;
            var inputChanged = _autoTakeInput != input;
            if (!valueChanged && !inputChanged)
            {
                return;
            }

            _autoTake = value;
            _autoTakeInput = input;
            if (valueChanged)
            {
                RaisePropertyChanged(nameof(AutoTake));
            }
            if (inputChanged)
            {
                RaisePropertyChanged(nameof(AutoTakeInput));
            }
        }
    }
}
