/*
 * Settings dialog for open-interest options. The constructor caps the height to 80% of the owner's
 * screen, then wraps the given settings in a view model and sets it as the DataContext. That
 * raises OnDataContextChanged, which fills the exchange combo from the view model. Once loaded,
 * the height is re-fitted to the content. When the window leaves the logical tree, the view model
 * is disposed.
 */
#region using

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TradeApp.Core.Localization;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.ViewModels.Controls.VChart.Settings;
using TradeApp.Windows.ChartNew;

#endregion

namespace TradeApp.Controls.VChart.Settings
{
    /// <summary>
    /// Interaction logic for VChartOpenInterestSettingsWindow.axaml
    /// </summary>
    internal sealed partial class VChartOpenInterestSettingsWindow : Window
    {
        private readonly ChartWindowNew mChartOwner;

        public VChartOpenInterestSettingsWindow(
            ChartWindowNew chartOwner,
            OpenInterestSettings settings,
            PixelPoint   ownerPosition)
        {
            InitializeComponent();

            mChartOwner = chartOwner;

            // Constrain height to the screen where the parent window is located
            var ownerScreen = UserControlUtility.GetScreen(this, ownerPosition);

            if (ownerScreen != null)
            {
                // WorkingArea is in physical pixels, so dividing by Scaling gives
                // device-independent units: 1080 × 0.8 / 1.5 = 576.
                MaxHeight = ownerScreen.WorkingArea.Height * 0.8 / ownerScreen.Scaling;
            }

            DataContext = new VChartOpenInterestSettingsWindowViewModel(settings);

            // Only one exchange can be selected at a time
            ExchangesCombo.EnableSingleSelection();
        }

        private VChartOpenInterestSettingsWindowViewModel ViewModel
        {
            // Returns null when the DataContext is absent or of another type, so each caller
            // checks for null.
            get => DataContext as VChartOpenInterestSettingsWindowViewModel;
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);

            // Reset so AutoSize is recalculated
            SizeToContent = SizeToContent.Manual;

            SizeToContent = SizeToContent.Height;
        }

        protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
        {
            // The null-conditional call skips disposal when no view model of this type is
            // attached.
            ViewModel?.Dispose();

            base.OnDetachedFromLogicalTree(e);
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);

            var viewModel = ViewModel;

            if (viewModel == null)
            {
                return;
            }

            // Items are set before the selection, so the selected exchange is applied to an
            // already populated list.
            ExchangesCombo.Items = viewModel.Exchanges;
            ExchangesCombo.SelectedItems = viewModel.Exchange;
        }

        private void OnClientAreaPointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Pressing anywhere in the client area starts a window move with the pressed pointer.
            BeginMoveDrag(e);
        }

        private void OnWindowKeyDown(object sender, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                // Close is posted to the UI dispatcher, so it runs after the current key event
                // finishes.
                Dispatcher.UIThread.Post(Close);
            }
        }
    }
}
