using Avalonia.Svg.Skia;
using ReactiveUI;
using System;
using TradeApp.TradingSystem;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.Settings
{
    /// <summary>
    /// Представляет модель представления для управления рыночными данными с тремя состояниями для отдельных бирж.
    /// </summary>
    /// <remarks>Используйте этот класс для предоставления пользовательского интерфейса с возможностью включения или выключения
    /// рыночных данных от нескольких источников, включая иерархическую связь между различными биржами и их
    /// соединениями. Он поддерживает отображение состояния в трех различных состояниях (включено, выключено, неопределено)
    /// в зависимости от выбранности дочерних опций. Класс предназначен для привязки к графическим элементам управления,
    /// связанным с рыночными данными, в клиентских приложениях.</remarks>
    internal sealed class MarketDataViewModeVIewModel : ViewModelBase
    {
        private ConnectionSettingsViewModel ownerViewModel;

        // Добавил, чтобы обращаться после инициализации IsChecked.
        private bool internalUpdateThreeState;
        private bool? isChecked;
        private bool isBraroroConnection;
        // Для инициализации барнд-иконки биржи.
        private SvgImage exchangeIcon;
        // Команда смены выбранного состояния на противоположное.
        private readonly ReactiveCommand<Unit, Unit> toggleChecked;

        /// <summary>
        /// Mirrors MarketDataProxyViewModel but toggles each exchange's market-data provider
        /// instead of the proxy.
        /// </summary>
        public MarketDataViewModeVIewModel(ConnectionSettingsViewModel ownerViewModel, string name, bool? isChecked, bool isThreeState)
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
        public MarketDataViewModeVIewModel(ConnectionSettingsViewModel ownerViewModel, ExchangeType exchange, bool? isChecked, bool isThreeState)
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
                if (isChecked == value)
                {
                    return;
                }
                // Для кнопки "Все", т.к. хоть при нажатии выбранности опций бирж нет (null) и мы и выбираем все возможные, нажатие на опцию "Все" не будет происходить как
                // false -> true, если нужно, чтобы все опции бирж были включены, так что будет true, поэтому делаем обратно false.
                isChecked = !value.HasValue && !internalUpdateThreeState ? false : value;
                // During owner initialisation the other options are not updated, but the provider
                // of this option's exchange still is.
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
        /// Как задан рыночный поток данных для конкретной биржи.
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
        /// Установка состояния диалогового окна при не ручном изменении потока данных.
        /// </summary>
        internal void UpdateThreeState(bool? value)
        {
            // Set so a null value is kept and the change is not pushed to every exchange again.
            internalUpdateThreeState = true;
            IsChecked = value;
            internalUpdateThreeState = false;
        }

        /// <summary>
        /// Работа с ручным изменеием потока данных.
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
        /// Обработка потоков данных для доступ опций в виде трех состояний
        /// </summary>
        private void UpdateThreeState()
        {
            ownerViewModel.UpdateAllSingleExchangesState(isChecked);
            foreach (ExchangeType exchangeType in EnumsNET.Enums.GetValues<ExchangeType>())
            {
                if (TradingCore.ExchangeStorage.Contains(exchangeType))
                {
                    var exchange = TradingCore.ExchangeStorage[exchangeType];
                    // Unlike the proxy option, every stored exchange is switched here, Braroro
                    // ones and those with connections included.
                    exchange.MarketDataProvider.IsUserEnabled = isChecked.GetValueOrDefault();
                }
            }
            ownerViewModel.UpdateMarketDataFiltersState();
        }

        /// <summary>
        /// Работа с ручным изменение состояния потока данных.
        /// </summary>
        private void UpdateExchangeState()
        {
            // No linked exchange means the "All" option; a null state or an internal update
            // changes no provider.
            if (false == Exchange.HasValue)
            {
                if (isChecked.HasValue && !internalUpdateThreeState)
                {
                    foreach (ExchangeType exchangeType in EnumsNET.Enums.GetValues<ExchangeType>())
                    {
                        if (TradingCore.ExchangeStorage.Contains(exchangeType))
                        {
                            var exchange = TradingCore.ExchangeStorage[exchangeType];
                            exchange.MarketDataProvider.IsUserEnabled = isChecked.Value;
                        }
                    }
                }
                return;
            }

            // Indexed lookup assumes the linked exchange is in storage.
            var changedExchange = TradingCore.ExchangeStorage[Exchange.Value];
            changedExchange.MarketDataProvider.IsUserEnabled = isChecked.GetValueOrDefault();
            ownerViewModel.UpdateMarketDataFiltersState();
        }

        /// <summary>
        /// Действие для нажатия на список потоков данных
        /// </summary>
        private void ToggleChecked() => IsChecked = !(IsChecked ?? true);
    }
}
