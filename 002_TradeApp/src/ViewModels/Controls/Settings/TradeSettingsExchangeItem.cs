/*
 * Represents one exchange toggle in TradeSettingsViewModel. It copies the exchange's type and icon
 * when constructed, and its toggle command passes the item to the owner's SelectExchange. The
 * command does not change IsChecked itself.
 */
#nullable enable

#region Using Directives


using ReactiveUI;

using Braroro.Enums;

using TradeApp.TradingSystem.Interfaces;

#endregion

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class TradeSettingsExchangeItem : ViewModelBase
{
	private readonly TradeSettingsViewModel _owner;
	private readonly ReactiveCommand<Unit, Unit> _toggleCommand;

	private bool _isChecked;
	private ExchangeType _exchangeType;
	private object? _iconPath;

	public TradeSettingsExchangeItem(IExchange exchange, TradeSettingsViewModel owner, bool isChecked)
	{
		ExchangeType = exchange.Type;
		IconPath = exchange.Icon;
		_owner = owner;
		// The initial state goes to the field, so construction raises no change notification.
		_isChecked = isChecked;
		_toggleCommand = ReactiveCommand.Create(Execute);
	}

	public ReactiveCommand<Unit, Unit> ToggleCommand => _toggleCommand;

	public ExchangeType ExchangeType
	{
		get => _exchangeType;
		set => _exchangeType = value;
	}

	public object? IconPath
	{
		get => _iconPath;
		set => _iconPath = value;
	}

	public bool IsChecked
	{
		get => _isChecked;
		set => this.RaiseAndSetIfChanged(ref _isChecked, value);
	}

	private void Execute()
	{
		_owner.SelectExchange(this);
	}
}
