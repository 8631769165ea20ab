/*
 * Represents one selectable exchange for a DOM configuration list, copying the exchange's type and
 * icon and holding a checked state, with ToggleCommand handing the item back to the owning
 * DOMConfigViewModel.
 */
using ReactiveUI;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class DOMConfigExchangeItem : ViewModelBase
{
    private DOMConfigViewModel _owner;
    private bool _isChecked;

    public DOMConfigExchangeItem(IExchange exchange, DOMConfigViewModel owner, bool isChecked)
    {
        ExchangeType = exchange.Type;
        IconPath = exchange.Icon;
        _owner = owner;
        _isChecked = isChecked;
        // The command does not change IsChecked itself; it passes this item to the owner's
        // SelectExchange.
        ToggleCommand = ReactiveCommand.Create(() =>
        {
            _owner.SelectExchange(this);
        });
    }

    public ReactiveCommand<Unit, Unit> ToggleCommand { get; }

    /// <summary>
    /// Биржа
    /// </summary>
    public ExchangeType ExchangeType { get; set; }

    /// <summary>
    /// Ссылка на иконку
    /// </summary>
    public object IconPath { get; set; }

    /// <summary>
    /// Выбранное состояние
    /// </summary>
    public bool IsChecked
    {
        get => _isChecked;
        // Raises a change notification only when the value actually changes.
        set => this.RaiseAndSetIfChanged(ref _isChecked, value);
    }
}
