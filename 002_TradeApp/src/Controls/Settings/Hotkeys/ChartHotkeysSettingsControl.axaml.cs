/*
 * Builds the chart hotkeys settings view with its own view model, refreshes its labels and passes
 * language and chart property changes on to that view model, and clears both list boxes' item
 * sources when it leaves the logical tree.
 */
using TradeApp.Core;
using TradeApp.ViewModels.Controls.Settings.Hotkeys;
using Avalonia.Controls;
using ReactiveUI;
using Avalonia.LogicalTree;

namespace TradeApp.Controls.Settings.Hotkeys;

internal sealed partial class ChartHotkeysSettingsControl : TradeAppReactiveUserControl<ChartHotkeysSettingsViewModel>
{
	public ChartHotkeysSettingsControl()
	{
		InitializeComponent();
		// Each control instance creates and holds its own view model.
		DataContext = new ChartHotkeysSettingsViewModel();
	}

	internal void OnLanguageChanged()
	{
		// Labels are re-read from the localizer on every language change. The view model is then
		// told to refresh, and the cast skips that step if DataContext is null or another type.
		TimeframeTextBlock.Text = ProgramCore.Localizer["HotkeysTypeTimeframe"];
		ActionTextBlock.Text = ProgramCore.Localizer["HotkeysTypeAction"];
		
		(DataContext as ChartHotkeysSettingsViewModel)?.OnLanguageChanged();
	}
	
	internal void OnChartPropertiesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs s)
	{
		(DataContext as ChartHotkeysSettingsViewModel)?.OnChartPropertiesChanged(sender, s);
	}

	protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
	{
		// The list boxes drop their item collections before the base detach logic runs.
		TimeframeListBox.ItemsSource = null;
		ActionsListBox.ItemsSource = null;
		base.OnDetachedFromLogicalTree(e);
	}
}
