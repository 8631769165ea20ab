/*
 * Edits the shared chart configuration in place. It binds to that config, fills the PnL
 * multi-select from the enum values, and flags any change made while the control exists. The
 * button loads a saved TradingView layout database and then restarts the app with that layout's
 * path. Event subscriptions made in the constructor are removed when the control is detached.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using TradeApp.ViewModels.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using EnumsNET;
using TradeApp.Core;
using TradeApp.Core.DB;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using System.IO;
using TradeApp.Windows;
using Avalonia.Threading;

namespace TradeApp.Controls.Settings
{
    public partial class ChartSettingsControl : UserControl
    {
        /// <summary>
        /// There are changes in config
        /// </summary>
        public bool IsConfigChanged { get; private set; }

        public ChartSettingsControl()
        {
            InitializeComponent(true);

            if (ProductContext.Current.IsProp)
                ShowPriceChangesToggle.Margin = new Avalonia.Thickness(0, 0, 6, 0);

            // Setting DataContext runs OnDataContextChanged, which fills the PnL combo box, so
            // this must follow InitializeComponent.
            DataContext = ProgramCore.ConfigManager.Chart;

            InitLanguages();

            //Subscribe on the events
            ProgramCore.Localizer.OnLanguageChanged += Localizer_OnLanguageChanged;
            // The config and localizer are global, so these handlers keep the control reachable
            // until they are removed on detach.
            ProgramCore.ConfigManager.Chart.PropertyChanged += ConfigManager_Chart_PropertyChanged;
        }

        /// <summary>
        /// Handle data context changed
        /// </summary>
        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);

            // When DataContext is not a ChartConfig, for example after it is set to null on
            // detach, the selection becomes null.
            PnlSettingsComboBox.Items = Enums.GetValues(typeof(ChartPnLSettingsType));
            PnlSettingsComboBox.SelectedItems = (DataContext as ChartConfig)?.PnlSettings;
        }

        /// <summary>
        /// Unsubscribe from the events
        /// </summary>
        protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
        {
            // Clearing DataContext here runs OnDataContextChanged again, which leaves the combo
            // box with no selection.
            DataContext = null;

            ProgramCore.Localizer.OnLanguageChanged -= Localizer_OnLanguageChanged;
            ProgramCore.ConfigManager.Chart.PropertyChanged -= ConfigManager_Chart_PropertyChanged;

            base.OnDetachedFromLogicalTree(e);
        }

        #region Private methods
        private static void InitLanguages()
        {
        }

        /// <summary>
        /// Language has changed
        /// </summary>
        private void Localizer_OnLanguageChanged(object sender, string a)
        {
            (PnlSettingsComboBox.DataContext as MultiSelectComboboxViewModel)?.TextUpdate();

            // Runs after the multi-select text update so that every combo box shows labels in the
            // new language.
            UserControlUtility.RefreshComboBoxes(this);
        }

        /// <summary>
        /// Config has changed
        /// </summary>
        private void ConfigManager_Chart_PropertyChanged(object sender, PropertyChangedEventArgs a)
        {
            // The flag is never reset here, so one change keeps it true for the life of the
            // control.
            IsConfigChanged = true;
        }
        #endregion

        #region Event handlers
        /// <summary>
        ///  Load TradingView config button clicked
        /// </summary>
        private async void ButtonClick(object sender, RoutedEventArgs a)
        {
            // The message boxes need an owner window; without one the click does nothing.
            var parent = TopLevel.GetTopLevel(this) as Window;
            if (parent is null)
                return;

            var tvConfigPath = System.IO.Path.Combine(ProgramCore.SavingManager.SettingsPath, $"layoutTV.db");
            // A missing file and a failed integrity check show the same error and stop the load.
            if (!File.Exists(tvConfigPath) || !DatabaseRecovery.CheckIntegrity(tvConfigPath))  // Checking integrity
            {
                await MessageBox.ShowDialog(parent, ProgramCore.Localizer["TradingViewLayoutLoadError"], ProgramCore.Localizer["Notification"], MessageBox.ButtonsType.Ok, MessageBox.ConfirmationType.Message);
                return;
            }

            if (!await MessageBox.ShowDialog(parent, ProgramCore.Localizer["LoadTradingViewConfigConfirmation"], ProgramCore.Localizer["Confirmation"], MessageBox.ButtonsType.YesNo, MessageBox.ConfirmationType.Message))
                return;

            ProgramCore.ConfigManager.Chart.TradingViewCharts = true;
            // The setting is saved before the restart so the new process starts with TradingView
            // charts enabled.
            ProgramCore.ConfigManager.SaveToDB(true);

            // Posting lets this handler finish first; the layout path travels in a ":::"-separated
            // argument.
            Dispatcher.UIThread.Post(() => ProgramCore.RestartApplication(new List<string>() { $"/tv_layout_path:::{tvConfigPath}" }));
        }
        #endregion
    }
}
