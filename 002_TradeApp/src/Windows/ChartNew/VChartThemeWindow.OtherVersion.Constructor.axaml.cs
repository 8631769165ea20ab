/*
 * Builds the chart theme window: it loads the markup, sets a new ChartThemeViewModel as the data
 * context and makes the window focusable.
 */
using TradeApp.Core;
using TradeApp.Core.Extensions;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using HarfBuzzSharp;
using ReactiveUI;
using System.Timers;
using TradeApp.ViewModels;

namespace TradeApp.Windows.ChartNew
{
    internal sealed partial class VChartThemeWindow : Window
    {
        public VChartThemeWindow()
        {
            this.InitializeComponent();
            DataContext = new ChartThemeViewModel();

            Focusable = true;

            Unloaded += VChartThemeWindow_Unloaded;
        }

        private void VChartThemeWindow_Unloaded(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The handler removes itself on the first Unloaded event, so it runs at most once for
            // each subscription.
            Unloaded -= VChartThemeWindow_Unloaded;
        }
    }
}
