/*
 * Shows a dialog for editing a chart theme through a view model built from the given theme. Every
 * way of closing the window passes through OnClosing, which restores defaults if Cancel set the
 * flag first and otherwise saves. Pressing the pointer on the window drags it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

using TradeApp.ViewModels.Controls.VChart.Settings;
using TradeApp.Windows.ChartNew.Settings;

namespace TradeApp.Windows.ChartNew
{
    internal sealed partial class VChartThemeWindow : Window
    {
        /// <summary>
        /// This is set only by Cancel, just before Close. Any other close, including Save,
        /// therefore counts as a save.
        /// </summary>
        private bool _isCanceled;

        public VChartThemeWindow()
        {
            InitializeComponent();
        }

        public VChartThemeWindow(ThemeSettings theme, bool isNewTheme) : this()
        {
            DataContext = new VChartThemeWindowViewModel(theme, isNewTheme);
        }

        /// <summary>
        /// This is null after the parameterless constructor, so OnClosing then neither saves nor
        /// restores.
        /// </summary>
        private VChartThemeWindowViewModel? ViewModel => DataContext as VChartThemeWindowViewModel;

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (_isCanceled)
            {
                ViewModel?.RestoreDefaults();
            }
            else
            {
                ViewModel?.Save();
            }

            base.OnClosing(e);
        }

        private void CancelBtn_OnClick(object? sender, RoutedEventArgs e)
        {
            _isCanceled = true;
            Close();
        }

        private void SaveBtn_OnClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }
    }
}
