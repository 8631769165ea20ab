/*
 * Edits the trading settings for the prop exchange system. Four order flags are written straight
 * through to the shared TradingConfig. The slippage, auto-stop and auto-take values live in a
 * child TradingSettingsViewModel built over the exchange's futures settings. When the child
 * reports a change to one of those eight values, they are copied back into the futures settings,
 * and every open DOM whose symbol maps to the same base exchange type reloads its settings from
 * the global config. In a crypto product the exchange config is never loaded, so PropSettings
 * stays null and SaveSettings and Apply do nothing.
 */
#nullable enable

#region Using Directives

using System.ComponentModel;

using TradeApp.Core;
using TradeApp.Core.Product;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using static TradeApp.TradingSystem.TradingCore;

using Braroro.Enums;
using Braroro.Utils;

#endregion

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class PropTradeSettingsViewModel : ViewModelBase
{
	private readonly TradingConfig _tradingConfig;
	/// <summary>
	/// Null in a crypto product; every method that reads it returns early in that case.
	/// </summary>
	private readonly TradingExchangeConfig? _exchangeConfig;

	/// <summary>
	/// True while InitSettings assigns PropSettings, so OnNotifyPropertyChanged ignores child
	/// notifications during that assignment.
	/// </summary>
	private bool _isApplying;

	private TradingSettingsViewModel? _propSettings;

	public PropTradeSettingsViewModel(TradingConfig source)
	{
		_tradingConfig = source;

		// Условие - работаем только на площадках без криптовалют
		if (ProductContext.Current.IsCrypto)
		{
			return;
		}

		_exchangeConfig = ExchangeStorage.GetTradingConfig(ExchangeType.Prop);
		InitSettings();
	}

	public TradingSettingsViewModel? PropSettings
	{
		get => _propSettings;
		// Moves the PropertyChanged subscription from the old child to the new one, so only the
		// current child can trigger Apply. Without the unsubscribe, a replaced child would keep
		// writing its values into the exchange config.
		set
		{
			if (ReferenceEquals(_propSettings, value))
			{
				return;
			}

			if (_propSettings is not null)
			{
				_propSettings.PropertyChanged -= OnNotifyPropertyChanged;
			}

			_propSettings = value;

			if (_propSettings is not null)
			{
				_propSettings.PropertyChanged += OnNotifyPropertyChanged;
			}

			RaisePropertyChanged(nameof(PropSettings));
		}
	}

	public bool CancelOrdersInAltCloseMode
	{
		get => _tradingConfig.CancelOrdersInAltClose;
		set
		{
			if (_tradingConfig.CancelOrdersInAltClose == value)
			{
				return;
			}

			_tradingConfig.CancelOrdersInAltClose = value;
			RaisePropertyChanged(nameof(CancelOrdersInAltCloseMode));
		}
	}

	public bool UseServerStopLoss
	{
		get => _tradingConfig.UseServerStopLoss;
		set
		{
			if (_tradingConfig.UseServerStopLoss == value)
			{
				return;
			}

			_tradingConfig.UseServerStopLoss = value;
			RaisePropertyChanged(nameof(UseServerStopLoss));
		}
	}

	public bool UseServerTakeProfit
	{
		get => _tradingConfig.UseServerTakeProfit;
		set
		{
			if (_tradingConfig.UseServerTakeProfit == value)
			{
				return;
			}

			_tradingConfig.UseServerTakeProfit = value;
			RaisePropertyChanged(nameof(UseServerTakeProfit));
		}
	}

	public bool AutoOrdersCancel
	{
		get => _tradingConfig.AutoOrdersCancel;
		set
		{
			if (value == _tradingConfig.AutoOrdersCancel)
			{
				return;
			}

			_tradingConfig.AutoOrdersCancel = value;
			RaisePropertyChanged(nameof(AutoOrdersCancel));
		}
	}

	/// <summary>
	/// Copies all eight futures values, not only the one that changed, so the exchange config
	/// matches the child as a whole.
	/// </summary>
	internal void SaveSettings()
	{
		var ps = PropSettings;
		if (_exchangeConfig is null || ps is null)
		{
			return;
		}

		_exchangeConfig.FuturesSettings.StopSlippage = ps.StopSlippage;
		_exchangeConfig.FuturesSettings.StopSlippageMode = ps.StopSlippageMode;
		_exchangeConfig.FuturesSettings.TriggerSlippage = ps.TriggerSlippage;
		_exchangeConfig.FuturesSettings.TriggerSlippageMode = ps.TriggerSlippageMode;
		_exchangeConfig.FuturesSettings.AutoStop = ps.AutoStop;
		_exchangeConfig.FuturesSettings.AutoStopMode = ps.AutoStopMode;
		_exchangeConfig.FuturesSettings.AutoTake = ps.AutoTake;
		_exchangeConfig.FuturesSettings.AutoTakeMode = ps.AutoTakeMode;
	}

	private void Apply()
	{
		if (_exchangeConfig is null)
		{
			return;
		}

		// Saving comes first because the DOMs below pull their values from the global settings and
		// must see the new ones.
		SaveSettings();

		// Обновляем только DOM'ы, которые относятся к данной биржевой системе
		foreach (var domVm in ProgramCore.DockingManager.GetDOMs())
		{
			var symbol = domVm.Symbol;
			// DOMs with no symbol are skipped. A symbol qualifies when its exchange reduces to the
			// same base type as the prop config.
			if (symbol is not null && ExchangeTypeUtility.GetBaseExchangeType(symbol.Exchange) == _exchangeConfig.ExchangeType)
			{
				domVm.UpdateTradingSettingsFromGlobal();
			}
		}
	}

	private void OnNotifyPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Any other property name is ignored, including a null one, because string.Equals with
		// null is false for all eight names.
		if (_isApplying ||
		    (!string.Equals(e.PropertyName, nameof(TradingSettingsViewModel.StopSlippage), StringComparison.Ordinal) &&
		     !string.Equals(e.PropertyName, nameof(TradingSettingsViewModel.StopSlippageMode), StringComparison.Ordinal) &&
		     !string.Equals(e.PropertyName, nameof(TradingSettingsViewModel.TriggerSlippage), StringComparison.Ordinal) &&
		     !string.Equals(e.PropertyName, nameof(TradingSettingsViewModel.TriggerSlippageMode), StringComparison.Ordinal) &&
		     !string.Equals(e.PropertyName, nameof(TradingSettingsViewModel.AutoStop), StringComparison.Ordinal) &&
		     !string.Equals(e.PropertyName, nameof(TradingSettingsViewModel.AutoStopMode), StringComparison.Ordinal) &&
		     !string.Equals(e.PropertyName, nameof(TradingSettingsViewModel.AutoTake), StringComparison.Ordinal) &&
		     !string.Equals(e.PropertyName, nameof(TradingSettingsViewModel.AutoTakeMode), StringComparison.Ordinal)))
		{
			return;
		}

		Apply();
	}

	private void InitSettings()
	{
		if (_exchangeConfig is null)
		{
			return;
		}

		// The finally block clears the flag even if the child's constructor throws, so later edits
		// still reach Apply.
		_isApplying = true;
		try
		{
			PropSettings = new TradingSettingsViewModel(_exchangeConfig.FuturesSettings);
		}
		finally
		{
			_isApplying = false;
		}
	}
}
