/*
 * Hosts the hotkey settings sub-controls and relays two global events to them: language changes go
 * to all four children, and chart configuration changes go to the chart child only. It subscribes
 * in the constructor and unsubscribes on detach.
 */
using Avalonia.Controls;
using TradeApp.Core;
using TradeApp.Core.Localization;

namespace TradeApp.Controls.Settings.Hotkeys
{
    public partial class HotkeysSettingsControl : UserControl
    {
        #region Constructor

        public HotkeysSettingsControl()
        {
            // ReSharper disable once VirtualMemberCallInConstructor
            InitializeComponent();

            // These events belong to long-lived shared objects, so each subscription must be
            // removed in OnDetachedFromLogicalTree or the handler keeps this control alive.
            ProgramCore.Localizer.OnLanguageChanged += OnLanguageChanged;
            ProgramCore.ConfigManager.Chart.PropertyChanged += OnChartPropertiesChanged;
        }

        /// <inheritdoc />
        protected override void OnDetachedFromLogicalTree(Avalonia.LogicalTree.LogicalTreeAttachmentEventArgs e)
        {
            DataContext = null;

            ProgramCore.Localizer.OnLanguageChanged -= OnLanguageChanged;
            ProgramCore.ConfigManager.Chart.PropertyChanged -= OnChartPropertiesChanged;

            base.OnDetachedFromLogicalTree(e);
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// The new-language string is ignored; each child re-reads its own localized text.
        /// </summary>
        private void OnLanguageChanged(object sender, string _)
        {
            DOMControl.OnLanguageChanged();
            ChartControl.OnLanguageChanged();
            DefaultsControl.OnLanguageChanged();
            WatchlistControl.OnLanguageChanged();
        }

        /// <summary>
        /// Метод обробки події зміни параметрів Графіку.
        /// </summary>
        private void OnChartPropertiesChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Passes the original sender and arguments through unchanged.
            ChartControl.OnChartPropertiesChanged(sender, e);
        }

        #endregion Methods
    }
}
