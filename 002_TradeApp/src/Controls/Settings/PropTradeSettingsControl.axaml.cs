/*
 * Settings panel whose view model wraps the shared trade config. It records whether that config
 * changed while the panel was shown, and it switches numeric inputs between fractional and
 * whole-number entry when a unit toggle is checked. The constructor subscribes to the localizer
 * and config events, and detaching from the logical tree unsubscribes them, so the two must stay
 * paired.
 */
#nullable disable
namespace TradeApp.Controls.Settings {
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Automation.Peers;
    using Avalonia.Collections;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Interactivity;
    using Avalonia.LogicalTree;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Avalonia.Media.Transformation;
    using Avalonia.Metadata;
    using Avalonia.Platform;
    using Avalonia.Rendering;
    using Avalonia.Styling;
    using Avalonia.Utilities;
    using Avalonia.VisualTree;
    using System;
    using TradeApp.Core;
    using TradeApp.Core.Utils;
    
    
    /// <summary>
    /// PropTradeSettingsControl
    /// </summary>
    public partial class PropTradeSettingsControl : global::Avalonia.Controls.UserControl {
        
        /// <summary>
        /// Set by any trade config property change and never cleared in this class.
        /// </summary>
        private bool _isConfigChanged;
        
        public PropTradeSettingsControl() {
            this.InitializeComponent();
            
            // The view model is built over the same config object whose changes are watched below.
            this.DataContext = new TradeApp.ViewModels.Controls.Settings.PropTradeSettingsViewModel(ProgramCore.ConfigManager.Trade);
            ProgramCore.Localizer.OnLanguageChanged += this.LocalizeChanged;
            ProgramCore.ConfigManager.Trade.OnPropertyChanged += this.Trade_OnPropertyChanged;
        }
        
        public bool IsConfigChanged { get => this._isConfigChanged; private set => this._isConfigChanged = value; }

        private TradeApp.ViewModels.Controls.Settings.PropTradeSettingsViewModel ViewModel => (TradeApp.ViewModels.Controls.Settings.PropTradeSettingsViewModel)this.DataContext;
        
        /// <summary>
        /// Without these unsubscriptions the localizer and config would keep referencing this
        /// control and run its handlers after it is gone.
        /// </summary>
        protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e) {
            this.DataContext = null;
            ProgramCore.Localizer.OnLanguageChanged -= this.LocalizeChanged;
            ProgramCore.ConfigManager.Trade.OnPropertyChanged -= this.Trade_OnPropertyChanged;

            base.OnDetachedFromLogicalTree(e);
        }
        
        private void LocalizeChanged(object sender, string e) {
            UserControlUtility.RefreshComboBoxes(this);
        }
        
        private void Trade_OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            this.IsConfigChanged = true;
        }
        
        private void BasePriceUnitToggle_IsCheckedChanged(object sender, RoutedEventArgs e) {
            ToggleButton button = sender as ToggleButton;
            // Acts only when the toggle becomes checked and its Tag holds the numeric control it
            // governs, so unchecking does nothing.
            if ((button == null || button.IsChecked != true || !(button.Tag is NumericUpDownExtended target))) {
                return;
            }

            string value = (button.Content as TextBlock)?.Text;
            // Text matching the money caption or "%", ignoring case, means a fractional unit, and
            // any other caption means whole units.
            bool isMoneyUnit = string.Equals(value, TextUtility.MoneyUnitCaption, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "%", StringComparison.OrdinalIgnoreCase);
            bool isDecimalControl = target == this.AutoStopNud || target == this.AutoTakeNud;

            if (isMoneyUnit)
            {
                // Auto stop and auto take step by 0.01, other controls by 0.1, and an empty value
                // becomes 0.
                target.Increment = isDecimalControl ? 0.01M : 0.1M;
                target.ParsingNumberStyle = System.Globalization.NumberStyles.Any;
                if (target.Value == null)
                {
                    target.Value = 0.0M;
                }
            }
            else
            {
                target.Increment = 1M;
                target.ParsingNumberStyle = System.Globalization.NumberStyles.Integer;
                // Auto stop and auto take round to even, so 2.5 becomes 2 and 3.7 becomes 4. Other
                // controls truncate, so 3.7 becomes 3. An empty value becomes 0.
                target.Value = isDecimalControl
                    ? Math.Round(target.Value ?? 0.0M, 0, MidpointRounding.ToEven)
                    : (long)(target.Value ?? 0.0M);
            }
        }

    }
}
