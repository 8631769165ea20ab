/*
 * Code-behind for a view whose data context is a ChartExtensionWidget. Pressing the color element
 * turns the widget's ShowAboveSeriesColor into a ChartLineColor. It then either activates an
 * already open chart of that color or asks the main window's view model to create one. Checkbox
 * changes recompute which option controls are enabled: the price-line and last-price toggles
 * depend on LockToCandleData, and each toggle's group of settings depends on whether that toggle
 * is checked.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using System.Linq;
using TradeApp.ViewModels;

namespace TradeApp.Components;

public partial class ChartExtensionView : UserControl
{
    public ChartExtensionView()
    {
        InitializeComponent();
    }

    private void OnColorPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not ChartExtensionWidget w || w.ShowAboveSeriesColor == null)
            return;

        var c = w.ShowAboveSeriesColor;
        // Parsing goes through the value's string form and ignores case. A value with no matching
        // ChartLineColor name makes the press do nothing.
        if (Enum.TryParse<ChartLineColor>(c.ToString(), true, out var parsed))
        {
            // The view must have a MainWindow among its logical ancestors, because First throws
            // when there is none.
            var vm = this.GetLogicalAncestors().OfType<MainWindow>().First().ViewModel;
            var chart = vm.OpenChartIds.FirstOrDefault(x => x.Item1 == parsed);
            if (chart != null)
            {
                vm.ActivateChart(parsed, chart.Item2);
            }
            else
            {
                vm.NewChartCommand.Execute(parsed);
            }
        }
    }

    private void TextBoxCheckBox_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty)
        {
            var chartExtension = DataContext as ChartExtensionWidget;
            // A missing widget is treated like a locked one. Disabling the toggles does not clear
            // their checked state, so the groups below still follow IsChecked.
            if (chartExtension == null || chartExtension.LockToCandleData == true)
            {
                TogglePriceLine.IsEnabled = false;
                ToggleLastPrice.IsEnabled = false;
            }
            else
            {
                TogglePriceLine.IsEnabled = true;
                ToggleLastPrice.IsEnabled = true;
            }

            if (TogglePriceLine?.IsChecked == true)
            {
                ValueLine.IsEnabled = true;
                PriceColorSelector.IsEnabled = true;
                PriceDashStyleSelector.IsEnabled = true;
                PriceLineThicknessSelector.IsEnabled = true;
                LinesCheckBox.IsEnabled = true;
            }
            else
            {
                ValueLine.IsEnabled = false;
                PriceColorSelector.IsEnabled = false;
                PriceDashStyleSelector.IsEnabled = false;
                PriceLineThicknessSelector.IsEnabled = false;
                LinesCheckBox.IsEnabled = false;
            }

            if (ToggleLastPrice?.IsChecked == true)
            {
                LastPriceBackgroundColorSelector.IsEnabled = true;
                LastPriceTextColorSelector.IsEnabled = true;
                LastPriceCheckBox.IsEnabled = true;
            }
            else
            {
                LastPriceBackgroundColorSelector.IsEnabled = false;
                LastPriceTextColorSelector.IsEnabled = false;
                LastPriceCheckBox.IsEnabled = false;
            }
        }
    }
}
