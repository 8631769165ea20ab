/*
 * Backs the DOM scale popup, which lets the user switch the scale between price and percent mode,
 * pick a scale, and edit the preset scale lists. Mode, the current scale and the pending (temp)
 * scale all live on the owner DomViewModel, and this class forwards to them. Editable copies of
 * the global ScalesPrice and ScalesPercent arrays sit in two lists, which are rebuilt from config
 * after apply or cancel. Apply writes the edited values back into those arrays by index and passes
 * the settings save to a static executor. Switching mode updates the settings, sends a sync
 * message and re-raises every mode-dependent property.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Styling;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.ViewModels.Controls.DOM;

internal sealed class DOMScalePopupViewModel : ViewModelBase
{
	/// <summary>
	/// Static, so every popup instance hands its settings save to this one executor.
	/// </summary>
	private static readonly DeferredExecutor __editExec = new(2000);

	private readonly DomViewModel __ownerVm;
	private readonly AvaloniaList<DOMScaleValueViewModel> __editScalesPrice;
	private readonly AvaloniaList<DOMScaleValueViewModel> __editScalesPercent;
	/// <summary>
	/// True only while __reinitProperties raises notifications; the ScalePriceTemp setter uses it
	/// to drop writes that arrive in that window.
	/// </summary>
	private bool __isProcessingFlag;
	private bool __isEditMode;

	private readonly ReactiveCommand<Unit, Unit> __enabledEditModeCommand;
	private readonly ReactiveCommand<Unit, Unit> __applyEditCommand;
	private readonly ReactiveCommand<Unit, Unit> __cancelEditCommand;
	private readonly ReactiveCommand<Unit, Unit> __applyToGroupCommand;

	public ReactiveCommand<Unit, Unit> EnabledEditModeCommand => __enabledEditModeCommand;
	public ReactiveCommand<Unit, Unit> ApplyEditCommand => __applyEditCommand;
	public ReactiveCommand<Unit, Unit> CancelEditCommand => __cancelEditCommand;
	public ReactiveCommand<Unit, Unit> ApplyToGroupCommand => __applyToGroupCommand;

	public SolidColorBrush MainHeaderBgBrush => __ownerVm.MainHeaderBgBrush;
	public SolidColorBrush ThemeBackgroundAlpha1Brush => __ownerVm.ThemeBackgroundAlpha1Brush;
	public SolidColorBrush ThemeBackgroundAlpha2Brush => __ownerVm.ThemeBackgroundAlpha2Brush;
	public ThemeVariant DOMTheme => __ownerVm.DOMTheme;

	public object? ScalePriceTemp
	{
		get => __ownerVm.ScalePriceTemp;
		set
		{
			// Any write made while properties are being re-raised is dropped, so a refreshing
			// binding cannot push a value into the owner in the middle of a mode switch.
			if (__isProcessingFlag)
			{
				return;
			}
			__ownerVm.ScalePriceTemp = value;
		}
	}

	/// <summary>
	/// Both lists are kept filled, so the visible one simply follows the current mode.
	/// </summary>
	public AvaloniaList<DOMScaleValueViewModel> ScaleEditValues => IsScaleInValue ? __editScalesPrice : __editScalesPercent;

	public string FormatString => IsScaleInPercent ? "#,0.#" : DOMScaleValueViewModel.PriceScaleFormat;
	/// <summary>
	/// new decimal(1, 0, 0, false, 1) is 0.1 (low bits 1, scale 1), so percent mode steps by 0.1
	/// and price mode steps by 1.
	/// </summary>
	public decimal Increment => IsScaleInPercent ? new decimal(1, 0, 0, false, 1) : 1;
	public NumberStyles ParsingNumberStyle => IsScaleInPercent ? NumberStyles.AllowDecimalPoint : NumberStyles.Integer;
	public decimal MinValue => IsScaleInPercent ? new decimal(1, 0, 0, false, 1) : 1;
	/// <summary>
	/// So the percent range is 0.1 to 100 and the price range is 1 to 10,000,000.
	/// </summary>
	public decimal MaxValue => IsScaleInPercent ? 100 : 10000000;

	public bool IsScaleInValue
	{
		get => __ownerVm.UserSettings.ScalesViewMode == DOMScalesViewMode.Price;
		set
		{
			// Acts only on a switch into price mode; setting false, or setting true while already
			// in price mode, does nothing, so this and IsScaleInPercent behave like a radio pair.
			if (__ownerVm.UserSettings.ScalesViewMode == DOMScalesViewMode.Price || value == false)
			{
				return;
			}
			__ownerVm.UserSettings.ScalesViewMode = DOMScalesViewMode.Price;
			// The pending value is reset to the stored price scale.
			__ownerVm.ScalePriceTemp = __ownerVm.UserSettings.ScalePrice;
			__ownerVm.SendScaleSyncMessage();
			__reinitProperties();
		}
	}

	public bool IsScaleInPercent
	{
		get => __ownerVm.UserSettings.ScalesViewMode == DOMScalesViewMode.Percent;
		set
		{
			if (__ownerVm.UserSettings.ScalesViewMode == DOMScalesViewMode.Percent || value == false)
			{
				return;
			}
			__ownerVm.UserSettings.ScalesViewMode = DOMScalesViewMode.Percent;
			// The percent is derived from the stored price scale, not from the previous
			// ScalePercent, and the chained assignment stores it in both ScalePercent and the
			// pending value.
			__ownerVm.ScalePriceTemp = __ownerVm.UserSettings.ScalePercent = __ownerVm.ConvertScaleInPriceToPercent(__ownerVm.UserSettings.ScalePrice);
			__ownerVm.SendScaleSyncMessage();
			__reinitProperties();
		}
	}

	public bool IsEditMode
	{
		get => __isEditMode;
		set
		{
			if (__isEditMode == value)
			{
				return;
			}
			__isEditMode = value;

			RaisePropertyChanged();
		}
	}

	public bool IsGroup => __ownerVm.IsGroup;
	public bool IsScaleChevronVisible => IsGroup;

	public DOMScalePopupViewModel(DomViewModel ownerVm)
	{
		__editScalesPrice = [];
		__editScalesPercent = [];

		// The owner must be set before __initScaleEditValues and __reinitProperties, because both
		// read its settings.
		__ownerVm = ownerVm;
		__initScaleEditValues();
		__reinitProperties();

		__enabledEditModeCommand = ReactiveCommand.Create(() => { IsEditMode = true; });
		__applyEditCommand = ReactiveCommand.Create(__handlerApplyEdit);
		__cancelEditCommand = ReactiveCommand.Create(__handlerCancel);
		__applyToGroupCommand = ReactiveCommand.Create(__handlerApplyToGroup);
	}

	/// <summary>
	/// Copies edits back by position; the lists were built from the same config arrays, so index i
	/// maps to the entry it came from.
	/// </summary>
	private void __handlerApplyEdit()
	{
		for (int i = 0; i < __editScalesPrice.Count; i++)
		{
			// A null Value converts to 0 and is skipped, leaving the old config entry; invariant
			// info means '.' is the decimal separator.
			int v = Convert.ToInt32(__editScalesPrice[i].Value, NumberFormatInfo.InvariantInfo);
			if (v == 0)
			{
				continue;
			}
			ProgramCore.ConfigManager.DOM.ScalesPrice[i] = v;
		}

		for (int i = 0; i < __editScalesPercent.Count; i++)
		{
			var v = Convert.ToDecimal(__editScalesPercent[i].Value, NumberFormatInfo.InvariantInfo);
			if (v == 0)
			{
				continue;
			}
			ProgramCore.ConfigManager.DOM.ScalesPercent[i] = v;
		}

		// Queued only after every in-memory array entry has been updated.
		__editExec.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);

		IsEditMode = false;
		// Rebuilding from config refreshes the values and the checked marks from what was just
		// stored.
		__initScaleEditValues();
	}

	private void __handlerCancel()
	{
		// Cancel discards edits by rebuilding both lists from the unchanged config.
		__initScaleEditValues();
		IsEditMode = false;
	}

	private void __initScaleEditValues()
	{
		// Only the list for the active mode gets checked items, and every entry equal to the
		// active scale is checked, including duplicates.
		bool isPrice = __ownerVm.UserSettings.ScalesViewMode == DOMScalesViewMode.Price;

		__editScalesPrice.Clear();
		foreach (int val in ProgramCore.ConfigManager.DOM.ScalesPrice)
		{
			__editScalesPrice.Add(new DOMScaleValueViewModel(val, isPrice && val.Equals(__ownerVm.UserSettings.ScalePrice)));
		}

		__editScalesPercent.Clear();
		for (int i = 0; i < ProgramCore.ConfigManager.DOM.ScalesPercent.Length; i++)
		{
			decimal val = ProgramCore.ConfigManager.DOM.ScalesPercent[i];
			// decimal.Equals compares by value, so 0.50 matches 0.5.
			__editScalesPercent.Add(new DOMScaleValueViewModel(val, isPrice == false && val.Equals(__ownerVm.UserSettings.ScalePercent)));
		}
	}

	private void __reinitProperties()
	{
		// The finally block clears the flag even if a change handler throws.
		__isProcessingFlag = true;
		try
		{
			RaisePropertyChanged(nameof(MinValue));
			RaisePropertyChanged(nameof(MaxValue));
			RaisePropertyChanged(nameof(IsScaleInValue));
			RaisePropertyChanged(nameof(IsScaleInPercent));
			RaisePropertyChanged(nameof(ScaleEditValues));
			RaisePropertyChanged(nameof(Increment));
			RaisePropertyChanged(nameof(ParsingNumberStyle));
			RaisePropertyChanged(nameof(FormatString));

			// Raised inside the guarded window, so a write-back caused by this refresh is ignored.
			RaisePropertyChanged(nameof(ScalePriceTemp));
		}
		finally
		{
			__isProcessingFlag = false;
		}
	}

	private void __handlerApplyToGroup()
	{
		object? val = ScalePriceTemp;
		// With nothing pending, the stored scale for the current mode is sent; for example,
		// percent mode with a null temp sends ScalePercent.
		val ??= __ownerVm.UserSettings.ScalesViewMode == DOMScalesViewMode.Price ? __ownerVm.UserSettings.ScalePrice : __ownerVm.UserSettings.ScalePercent;
		__ownerVm.ChangeScalePriceToGroup(val, __ownerVm.UserSettings.ScalesViewMode);
	}
}
