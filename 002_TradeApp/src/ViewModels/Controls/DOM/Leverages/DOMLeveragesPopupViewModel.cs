/*
 * Fills a DOM leverage popup from the owning DOM view model's symbol and active connection, all at
 * construction. It reads the account's leverage bounds and current leverage, formats the maximum
 * position for that leverage, and adds one row per step between the bounds. The two preset
 * commands pass a LeverageSetupType to the owner and then close the owner's leverages context
 * menu. Brushes and theme are read straight from the owner.
 */
using Avalonia.Media;
using System;
using Avalonia.Collections;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Leverages;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.ViewModels.Controls.DOM.Leverages;

internal sealed class DOMLeveragesPopupViewModel : ViewModelBase
{
	/// <summary>
	/// The list and string are set before InitData because InitData can return early and leave them
	/// untouched.
	/// </summary>
	public DOMLeveragesPopupViewModel(DomViewModel ownerVm)
	{
		_leveragesList = [];

		_currentMaxPS = string.Empty;

		_ownerVm = ownerVm;

		SetMaxPSCommand = ReactiveCommand.Create(SetMaxPSCommandMethod);
		SetOptimumCommand = ReactiveCommand.Create(SetOptimumCommandMethod);

		InitData();
	}

	private readonly DomViewModel _ownerVm;

	internal SolidColorBrush? MainHeaderBgBrush => _ownerVm.MainHeaderBgBrush;

	internal SolidColorBrush? ThemeBackgroundAlpha1Brush => _ownerVm.ThemeBackgroundAlpha1Brush;

	internal SolidColorBrush? ThemeBackgroundAlpha2Brush => _ownerVm.ThemeBackgroundAlpha2Brush;

	internal Avalonia.Styling.ThemeVariant DOMTheme => _ownerVm.DOMTheme;

	#region Bindable Properties
	
	internal AvaloniaList<DOMLeverageValueViewModel> Leverages => _leveragesList;
	private readonly AvaloniaList<DOMLeverageValueViewModel> _leveragesList;

	internal decimal? CurrentLeverage
	{
		get => _currentLeverage;
		set
		{
			// A null value is stored as 1, unless the current value is already null, in which case
			// the equality check returns first. Example: setting null while the value is 5 stores
			// 1.
			if (value == _currentLeverage)
				return;

			value ??= 1;

			_currentLeverage = value;

			RaisePropertyChanged();
		}
	}
	private decimal? _currentLeverage;

	/// <summary>
	/// This and the properties below raise no change notification; InitData assigns them during
	/// construction.
	/// </summary>
	internal string CurrentMaxPS 
	{
		get => _currentMaxPS;
		set => _currentMaxPS = value;
	}
	private string _currentMaxPS;

	internal decimal MinLeverage
	{ 
		get => _minLeverage;
		set => _minLeverage = value;
	}
	/// <summary>
	/// <inheritdoc cref="LeverageBounds.MinLeverage"/>
	/// </summary>
	private decimal _minLeverage;

	internal decimal MaxLeverage
	{
		get => _maxLeverage;
		set => _maxLeverage = value;
	}
	/// <summary>
	/// <inheritdoc cref="LeverageBounds.MaxLeverage"/>
	/// </summary>
	private decimal _maxLeverage;

	internal bool IsButtonsVisible
	{
		get => _isButtonsVisible;
		set => _isButtonsVisible = value;
	}
	private bool _isButtonsVisible;

	internal bool IsButtonsEnabled
	{
		get => _isButtonsEnabled;
		set => _isButtonsEnabled = value;
	}
	private bool _isButtonsEnabled;

	internal string MaxPSToolTip 
	{
		get => _maxPSToolTip;
		set => _maxPSToolTip = value;
	}
	private string _maxPSToolTip;

	internal string OptimumToolTip 
	{
		get => _optimumToolTip;
		set => _optimumToolTip = value;
	}
	private string _optimumToolTip;

	#endregion

	public ReactiveCommand<Unit, Unit> SetMaxPSCommand { get; }
	public ReactiveCommand<Unit, Unit> SetOptimumCommand { get; }
	
	private void InitData()
	{
		var symbol = _ownerVm.Symbol;
		var connection = _ownerVm.ActiveConnection;
		// Without a symbol, a connection or a user connection, the popup keeps an empty list, zero
		// bounds and hidden, disabled buttons.
		if (symbol is null || connection is null)
			return;

		var exchangeState = TradingCore.ExchangeStorage[connection.Type];
		var exchangeUserConnection = connection.GetUserConnection(symbol.Type);
		if (exchangeUserConnection is null)
			return;

		// Presets are shown for the four Binance and Bybit types but enabled only for the
		// Braroro-linked two; the plain ones display the "only for Braroro" tooltip instead.
		IsButtonsVisible = exchangeState.Type switch
		{
			Braroro.Enums.ExchangeType.Binance => true,
			Braroro.Enums.ExchangeType.Bybit => true,
			Braroro.Enums.ExchangeType.BinanceBraroro => true,
			Braroro.Enums.ExchangeType.BybitBraroro => true,
			_ => false
		};

		IsButtonsEnabled = exchangeState.Type switch
		{
			Braroro.Enums.ExchangeType.BinanceBraroro => true,
			Braroro.Enums.ExchangeType.BybitBraroro => true,
			_ => false
		};

		MaxPSToolTip = IsButtonsEnabled 
			? ProgramCore.Localizer["BraroroMaxLeverageHint"]
			: ProgramCore.Localizer["FuncsOnlyForBraroroTitle"];

		OptimumToolTip = IsButtonsEnabled 
			? ProgramCore.Localizer["BraroroOptimumLeverageHint"]
			: ProgramCore.Localizer["FuncsOnlyForBraroroTitle"];

		var leverageBounds = connection.Account.GetLeverageBounds(symbol);
		MinLeverage = leverageBounds.MinLeverage;
		MaxLeverage = leverageBounds.MaxLeverage;

		// A step below 1, including zero, becomes 1, so the loop always advances. For example,
		// bounds 1 to 125 with step 0 give 125 rows.
		var step = Math.Max(1, leverageBounds.Step);

		//select current leverage
		CurrentLeverage = connection.Account.GetCurrentLeverage(symbol) 
			?? connection.Account.DefaultCurrentLeverage 
			?? 1;

		// Prefixed with "$" when the DOM shows orders in dollars; empty when the user connection
		// gives no maximum position for this leverage.
		CurrentMaxPS = exchangeUserConnection
			.GetMaxPositionByLeverage(symbol, CurrentLeverage.Value)
			is { } maxPs
				? $"{(ProgramCore.ConfigManager.DOM.OrdersInDollars ? "$" : string.Empty)}{TextUtility.ValueToText(maxPs)}"
				: string.Empty;

		//fill Leverages
		Leverages.Clear();
		// Example: bounds 1 to 5 with step 2 give rows 1, 3 and 5. A row is checked only on an
		// exact match, so a current leverage of 4 checks none.
		for (var i = MinLeverage; i <= MaxLeverage; i += step)
		{
			Leverages.Add(new DOMLeverageValueViewModel(i,
				exchangeUserConnection.GetMaxPositionByLeverage(symbol, i),
				i == CurrentLeverage));
		}
	}

	#region Commands Methods

	/// <summary>
	/// The owner applies the preset before the menu closes. SetOptimumCommandMethod follows the
	/// same order with LeverageSetupType.Optimum.
	/// </summary>
	private void SetMaxPSCommandMethod()
	{
		//safely pass DOM
		_ownerVm.SetLeverage(LeverageSetupType.Max);

		//safety close menu
		ProgramCore.ContextMenuManager.CloseContextMenu(_ownerVm.LeveragesMenuId);
	}

	private void SetOptimumCommandMethod()
	{
		//safely pass DOM
		_ownerVm.SetLeverage(LeverageSetupType.Optimum);

		//safety close menu
		ProgramCore.ContextMenuManager.CloseContextMenu(_ownerVm.LeveragesMenuId);
	}

	#endregion
}
