/*
 * Binds the DOM settings panel to the shared DOM configuration through a DOMConfigViewModel,
 * except in prop mode, where the control gets no data context and no subscriptions. Setup fills
 * the combo boxes from enum values and the view model's current choices, then listens for language
 * and configuration changes. Detaching disposes the view model and removes both handlers.
 */
namespace TradeApp.Controls.Settings.DOM;

using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Core;
using Core.Enums;
using Core.Product;
using Core.Utils;
using EnumsNET;
using Models.Configuration.App.Enums;
using ViewModels.Controls;
using ViewModels.Controls.Settings;

public partial class DOMSettingsControl : UserControl
{
	public DOMSettingsControl()
	{
		this.InitializeComponent();
		// In prop mode the constructor stops here, so ViewModel stays null and no handlers are
		// attached.
		if (ProductContext.Current.IsProp)
		{
			return;
		}
		this.DataContext = new DOMConfigViewModel(this, ProgramCore.ConfigManager.DOM);
		this.InitializeConfigDataContextComboboxes();
		ProgramCore.Localizer.OnLanguageChanged += this.OnLanguageChanged;
		ProgramCore.ConfigManager.DOM.OnPropertyChanged += this.OnConfigChanged;
	}

	/// <summary>
	/// Becomes true on any DOM config property change after construction; nothing in this class
	/// resets it.
	/// </summary>
	public bool IsConfigChanged { get; private set; }

	private DOMConfigViewModel? ViewModel => this.DataContext as DOMConfigViewModel;

	protected override void OnLoaded(RoutedEventArgs e)
	{
		base.OnLoaded(e);
		if (this.AutoCenteringDistancePercentUpDown.TextBox is not null)
		{
			// Blocks typing into the auto-centering percent box; the inner TextBox may be null,
			// hence the check.
			this.AutoCenteringDistancePercentUpDown.TextBox.IsReadOnly = true;
		}
	}

	protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
	{
		this.ViewModel?.Dispose();
		this.DataContext = null;
		// Removing handlers that were never added, as in prop mode, does nothing, so detach needs
		// no prop check.
		ProgramCore.Localizer.OnLanguageChanged -= this.OnLanguageChanged;
		ProgramCore.ConfigManager.DOM.OnPropertyChanged -= this.OnConfigChanged;
		base.OnDetachedFromLogicalTree(e);
	}

	private void OnLanguageChanged(object? sender, string language)
	{
		// Repopulates items and selections before the refresh so the combo boxes are shown in the
		// new language.
		this.InitializeConfigDataContextComboboxes();
		this.ExchangeSettingsControl.ViewModel?.OnLanguageChanged();
		this.RulerTypesComboBox.EmptySelectionText = ProgramCore.Localizer["DoNotShowText"];
		(this.RulerTypesComboBox.DataContext as MultiSelectComboboxViewModel)?.TextUpdate();
		UserControlUtility.RefreshComboBoxes(this);
	}

	private void InitializeConfigDataContextComboboxes()
	{
		this.RulerTypesComboBox.Items = new DOMRulerType[]
		{
			DOMRulerType.Percent,
			DOMRulerType.Liquidity,
			DOMRulerType.PnL
		};
		this.RulerTypesComboBox.SelectedItems = this.ViewModel?.RulerTypes;
		this.GridPriceModeComboBox.ItemsSource = Enums.GetValues(typeof(DOMGridPriceMode));
		this.GridPriceModeComboBox.SelectedItem = this.ViewModel?.GridPriceMode;
		this.TimeToFundingComboBox.ItemsSource = Enums.GetValues(typeof(TimeToFundingMode));
		this.TimeToFundingComboBox.SelectedItem = this.ViewModel?.TimeToFunding;
		this.ScaleModeComboBox.ItemsSource = Enums.GetValues(typeof(DOMScalesViewMode));
		this.ScaleModeComboBox.SelectedItem = this.ViewModel?.ScaleViewModeByDefault;
		this.RulerTypesComboBox.EmptySelectionText = ProgramCore.Localizer["DoNotShowText"];
	}

	private void OnConfigChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		this.IsConfigChanged = true;
		if (string.Equals(e.PropertyName, "AutoPopulateVolumes", StringComparison.Ordinal))
		{
			// Pushes the global auto-populate setting into the exchange sub-control; with no view
			// model it reads as false.
			this.ExchangeSettingsControl.IsGlobalAutoPopulateVolumesEnabled = this.ViewModel?.AutoPopulateVolumes ?? false;
		}
	}
}
