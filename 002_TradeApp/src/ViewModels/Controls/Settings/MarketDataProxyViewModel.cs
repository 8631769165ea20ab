using Avalonia.Svg.Skia;
using ReactiveUI;
using System;
using TradeApp.TradingSystem;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class MarketDataProxyViewModel : ViewModelBase
{
    private ProxySettingsViewModel ownerViewModel;

    // Добавил, чтобы обращаться после инициализации IsChecked.
    private bool internalUpdateThreeState;
    private bool? isChecked;
    private bool isBraroroConnection;
    // Для инициализации барнд-иконки биржи.
    private SvgImage exchangeIcon;
    // Команда смены выбранного состояния на противоположное.
    private readonly ReactiveCommand<Unit, Unit> toggleChecked;

    /// <summary>
    /// The three-state instance stands for the "All" option; others stand for one exchange, linked
    /// through Exchange.
    /// </summary>
    public MarketDataProxyViewModel(ProxySettingsViewModel ownerViewModel, string name, bool? isChecked, bool isThreeState)
    {
        Name = name;
        IsThreeState = isThreeState;
        this.isChecked = isChecked;
        this.ownerViewModel = ownerViewModel;

        toggleChecked = ReactiveCommand.Create(ToggleChecked);
    }

    /// <summary>
    /// One exchange's row, shown with the exchange's title and icon.
    /// </summary>
    public MarketDataProxyViewModel(ProxySettingsViewModel ownerViewModel, ExchangeType exchange, bool? isChecked, bool isThreeState)
        : this(ownerViewModel, TradingCore.ExchangeStorage[exchange].Title, isChecked, isThreeState)
    {
        Exchange = exchange;
        ExchangeIcon = TradingCore.ExchangeStorage[exchange].Icon;
        IsBraroroConnection = TradingCore.ExchangeStorage[exchange].IsBraroro;
    }

    /// <summary>
    /// Команда выбранного состояния на противоположное
    /// </summary>
    public ReactiveCommand<Unit, Unit> ToggleCheckCommand => toggleChecked;

    /// <summary>
    /// Название опции
    /// </summary>
    public string Name { get; init; }

    /// <summary>
    /// Доступна ли опция в виде трех состояний
    /// </summary>
    public bool IsThreeState { get; init; }

    /// <summary>
    /// Включено/Выключено/Неопределено. true, false или null 
    /// </summary>
    public bool? IsChecked
    {
        get => isChecked;
        set
        {
            if(isChecked == value)
            {
                return;
            }
            // Для кнопки "Все", т.к. хоть при нажатии выбранности опций бирж нет (null) и мы и выбираем все возможные, нажатие на опцию "Все" не будет происходить как
            // false -> true, если нужно, чтобы все опции бирж были включены, так что будет true, поэтому делаем обратно false.
            isChecked = !value.HasValue && !internalUpdateThreeState ? false : value;
            // While the owner is initialising, propagation to the other options is suppressed; the
            // exchange state below is still updated.
            if (!ownerViewModel.IsInternalInit)
            {
                // Если выбранность опции происходит при открытии окна настроек, то не делаем ничего, т.к. мы уже сделали иннициализацию.
                // Выбранность у опционов бирж будет установлена автоматически, т.к. на них подписаны bindng'и, но биржи не инициализируются, если не дергался setter - их нет в списке
                UpdateFromUI();
            }
            UpdateExchangeState();
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Как задана фильтрация данных рынка для конкретной биржи.
    /// </summary>
    internal ExchangeType? Exchange { get; private set; }

    /// <summary>
    /// Превью для Braroro
    /// </summary>
    internal bool IsBraroroConnection
    {
        get => isBraroroConnection;
        set => RaiseAndSetIfChanged(ref isBraroroConnection, value);
    }

    /// <summary>
    /// Превью для иконки биржи
    /// </summary>
    internal SvgImage ExchangeIcon
    {
        get => exchangeIcon;
        set => RaiseAndSetIfChanged(ref exchangeIcon, value);
    }

    /// <summary>
    /// Установка состояния диалогового окна при не ручном изменении фильтра котировок.
    /// </summary>
    internal void UpdateThreeState(bool? value)
    {
        // The flag lets null through and stops the "All" option from pushing its value to every
        // exchange; it is reset only if the setter does not throw.
        internalUpdateThreeState = true;
        IsChecked = value;
        internalUpdateThreeState = false;
    }

    /// <summary>
    /// Работа с ручным изменением фильтра котировок
    /// </summary>
    private void UpdateFromUI()
    {
        if (IsThreeState)
        {
            UpdateThreeState();
            return;
        }
        // Простое обновление состояния.
        ownerViewModel.UpdateAllMarketDataState();
    }

    /// <summary>
    /// Обработка фильтров котировок для доступ опций в виде трех состояний
    /// </summary>
    private void UpdateThreeState()
    {
        ownerViewModel.UpdateAllSingleExchangesState(isChecked);
        foreach (ExchangeType exchangeType in EnumsNET.Enums.GetValues<ExchangeType>())
        {
            if (TradingCore.ExchangeStorage.Contains(exchangeType))
            {
                var exchange = TradingCore.ExchangeStorage[exchangeType];
                // Only exchanges that are not Braroro and have no user connections on either
                // themselves or their Braroro counterpart have their market-data proxy changed.
                if (!exchange.IsBraroro && (false == exchange.UserConnections.HasConnections &&
                    false == TradingCore.ExchangeStorage.GetBraroro(exchangeType).UserConnections.HasConnections))
                {
                    ownerViewModel.UpdateChangedMarketDataProxy(exchangeType, isChecked.GetValueOrDefault());
                }
            }
        }
        ownerViewModel.UpdateMarketDataFiltersState();
    }

    /// <summary>
    /// Работа с ручным изменение состояния фильтрации котировок.
    /// </summary>
    private void UpdateExchangeState()
    {
        // With no linked exchange this is the "All" option; a determined value from a user action
        // is applied to every eligible exchange.
        if (false == Exchange.HasValue)
        {
            if (isChecked.HasValue && !internalUpdateThreeState)
            {
                foreach (ExchangeType exchangeType in EnumsNET.Enums.GetValues<ExchangeType>())
                {
                    if (TradingCore.ExchangeStorage.Contains(exchangeType))
                    {
                        var exchange = TradingCore.ExchangeStorage[exchangeType];
                        if (!exchange.IsBraroro && (false == exchange.UserConnections.HasConnections && 
                            false == TradingCore.ExchangeStorage.GetBraroro(exchangeType).UserConnections.HasConnections))
                        {
                            ownerViewModel.UpdateChangedMarketDataProxy(exchangeType, isChecked.Value);
                        }
                    }
                }
            }
            return;
        }

        // A null state stores false for this exchange.
        ownerViewModel.UpdateChangedMarketDataProxy((ExchangeType)Exchange, isChecked.GetValueOrDefault());
        ownerViewModel.UpdateMarketDataFiltersState();
    }

    /// <summary>
    /// Действие для нажатия на список фильтрации котировок
    /// </summary>
    private void ToggleChecked() => IsChecked = !(IsChecked ?? true);
}
