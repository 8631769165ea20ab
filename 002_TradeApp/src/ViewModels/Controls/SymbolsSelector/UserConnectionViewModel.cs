/*
 * Represents one user exchange connection in the symbol selector, exposing its title and color for
 * editing and showing whether it is the active connection. Title and color are read from and
 * written to the connection's settings object directly. The toggle command makes this connection
 * active on the hosting view model and the exchange's default, then notifies the owning selector.
 * Because IsActiveConnection is computed, its change notification is raised only through
 * UpdateActiveConnectionState.
 */
using System;
using System.Reactive.Linq;
using Avalonia.Media;
using ReactiveUI;
using TradeApp.Core.Interfaces;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Controls.Settings;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.SymbolsSelector
{
    internal sealed class UserConnectionViewModel : ViewModelBase
    {
        private readonly SymbolsSelectorViewModel _ownerViewModel;
        private readonly IHasConnection _connectionViewModel;
        private readonly ReactiveCommand<Unit, Unit> _toggleCheckCommand;
        private readonly IExchangeUserConnection _connection;
        private bool _isEnabled;
        private SolidColorBrush _colorBrush;
        
        public UserConnectionViewModel(SymbolsSelectorViewModel ownerViewModel, IHasConnection connectionViewModel, IExchangeUserConnection connection)
        {
            _ownerViewModel = ownerViewModel;
            _connectionViewModel = connectionViewModel;
            _connection = connection;
            // IsEnabled is decided once here. The connection for the symbol's type is checked only
            // when the owner chain yields a symbol, and only a Connected status enables it;
            // otherwise it stays false.
            var symbol = ownerViewModel?.OwnerViewModel?.Symbol;
            if (symbol is not null)
            {
                var userConnection = connection.GetUserConnection(symbol.Type);
                var status = userConnection?.Status;
                IsEnabled = status is not null && status == ConnectionStatus.Connected;
            }

            // The brush starts from the current settings color; the Color setter rebuilds it when
            // the color changes.
            ColorBrush = new SolidColorBrush(Connection.Settings.Color);
            _toggleCheckCommand = ReactiveCommand.Create(() =>
            {
                IsActiveConnection = true;
            });
        }

        public ReactiveCommand<Unit, Unit> ToggleCheckCommand => _toggleCheckCommand;

        public bool IsActiveConnection
        {
            // Computed with a reference comparison against the host's active connection, so it has
            // no backing field.
            get => _connectionViewModel.ActiveConnection == Connection;
            set
            {
                // The assigned value is not read. Any assignment sets this connection as the
                // host's active one and then as the exchange default, and then notifies the owner,
                // in that order.
                _connectionViewModel.ActiveConnection = Connection;
                TradingCore.ExchangeStorage[Connection.Type].DefaultExchangeUserConnection = Connection;
                _ownerViewModel.OnActiveConnectionChanged();
            }
        }

        public IExchangeUserConnection Connection => _connection;

        public string Name
        {
            get => Connection.Settings.Title;
            set
            {
                // Ordinal comparison, so a change in letter case alone still counts and is written
                // to settings.
                if (Connection.Settings.Title.Equals(value, StringComparison.Ordinal))
                {
                    return;
                }

                Connection.Settings.Title = value;
                RaisePropertyChanged();
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            private set => _isEnabled = value;
        }

        public Avalonia.Media.Color Color
        {
            get => Connection.Settings.Color;
            set
            {
                if (Connection.Settings.Color.Equals(value))
                {
                    return;
                }

                Connection.Settings.Color = value;
                // The brush is replaced before the notifications, so bindings to ColorBrush read
                // the new one.
                ColorBrush = new SolidColorBrush(value);
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ColorBrush));
            }
        }

        public SolidColorBrush ColorBrush
        {
            get => _colorBrush;
            set => _colorBrush = value;
        }

        internal void UpdateActiveConnectionState()
        {
            // Lets the owner refresh this item's computed active state after another connection
            // becomes active.
            RaisePropertyChanged(nameof(IsActiveConnection));
        }
    }
}
