/*
 * One exchange row in the notification settings, holding the exchange type, its icon and a checked
 * flag. The command does not flip IsChecked itself. It passes this item to the owner's
 * SelectExchangeAsync, called without awaiting.
 */
using Avalonia.Svg.Skia;
using ReactiveUI;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class NotificationConfigExchangeItem : ViewModelBase
{
    public NotificationConfigExchangeItem(IExchange exchange, NotificationsSettingsViewModel owner, bool isChecked)
    {
        ExchangeType = exchange.Type;
        IconPath = exchange.Icon;
        this.isChecked = isChecked;

        ToggleCommand = ReactiveCommand.Create(() => { owner.SelectExchangeAsync(this); });
    }

    public ReactiveCommand<Unit, Unit> ToggleCommand { get; }

    public ExchangeType ExchangeType { get; }
    public object IconPath { get; }

    private bool isChecked;
    public bool IsChecked
    {
        get => isChecked;
        set => RaiseAndSetIfChanged(ref isChecked, value);
    }
}
