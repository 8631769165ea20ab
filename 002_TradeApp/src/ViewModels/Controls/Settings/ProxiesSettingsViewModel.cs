/*
 * Manages the list of configured proxies. Each entry of ProgramCore.ConfigManager.Proxies gets a
 * ProxySettingsViewModel, and additions and removals change the config list and the displayed list
 * together. Selecting a proxy rebuilds its market-data checklist. The constructor subscribes to
 * OnProxyChanged on the market-data provider of every registered exchange so the selected proxy
 * can refresh its checkboxes, and Detach must be called to drop those subscriptions. Removing a
 * proxy first clears it from the exchanges using it and disconnects their user connections.
 */
#nullable enable

#region Using Directives


using Avalonia.Collections;

using ReactiveUI;

using TradeApp.Core;
using ExchangeProxy = TradeApp.TradingSystem.Exchanges.ExchangeProxy;
using TradeApp.TradingSystem.Interfaces;
using static TradeApp.TradingSystem.TradingCore;

using Braroro.Enums;

using EnumsNET;

#endregion

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class ProxiesSettingsViewModel : ViewModelBase
{
	private ProxySettingsViewModel? _selectedProxy;

	public ProxiesSettingsViewModel()
	{
		AddNewProxyCommand = ReactiveCommand.Create(AddNewProxy);
		Proxies = new AvaloniaList<ProxySettingsViewModel>(ProgramCore.ConfigManager.Proxies.Count);
		foreach (var config in ProgramCore.ConfigManager.Proxies)
		{
			Proxies.Add(new ProxySettingsViewModel(config));
		}

		// Selecting through the property, not the field, also runs InitMarketData for the first
		// proxy.
		SelectedProxy = Proxies.Count > 0 ? Proxies[0] : null;

		foreach (var type in Enums.GetValues<ExchangeType>())
		{
			if (!ExchangeStorage.Contains(type))
			{
				continue;
			}

			ExchangeStorage[type].MarketDataProvider.OnProxyChanged += OnMarketDataProxyChanged;
		}
	}

	public ReactiveCommand<Unit, Unit> AddNewProxyCommand { get; }

	public AvaloniaList<ProxySettingsViewModel> Proxies { get; }

	public ProxySettingsViewModel? SelectedProxy
	{
		get => _selectedProxy;
		set
		{
			_ = this.RaiseAndSetIfChanged(ref _selectedProxy, value);
			// Runs even when the same value is assigned again, because RaiseAndSetIfChanged only
			// skips the notification.
			_selectedProxy?.InitMarketData();
		}
	}

	internal void OnLanguageChanged()
	{
		foreach (var viewModel in Proxies)
		{
			viewModel.OnLanguageChanged();
		}
	}

	internal void RemoveSelectedProxy()
	{
		if (SelectedProxy is null)
		{
			return;
		}

		DetachProxyFromConnections(SelectedProxy.Source);

		// If the removed proxy was the one used by BraroroLK, that connection and the density and
		// history clients are reinitialized without a proxy. The tasks are not awaited.
		if (SelectedProxy.IsProxyLk)
		{
			BraroroLK.Proxy = null;
			_ = BraroroLK.ReInitializeLnConnecitonAsync();
			DensityLifetimeClient.ReInitializeClient();
			HistoryClient.ReInitializeClient();
		}

		// The index is taken before removal so the neighbour can be picked afterwards.
		var selectedIndex = Proxies.IndexOf(SelectedProxy);
		_ = ProgramCore.ConfigManager.Proxies.Remove(SelectedProxy.Source);
		_ = Proxies.Remove(SelectedProxy);

		// Example: removing index 2 of four selects the new index 1, and removing index 0 selects
		// the new first item. Removing the last remaining proxy leaves no selection.
		SelectedProxy = Proxies.Count == 0 ? null : Proxies[selectedIndex == 0 ? 0 : selectedIndex - 1];
	}

	internal void ClearEmptyProxies()
	{
		// Walks backwards so that removing an entry does not shift the indices still to be
		// visited. A proxy whose title is blank or whitespace is dropped from both lists.
		for (var i = ProgramCore.ConfigManager.Proxies.Count - 1; i >= 0; i--)
		{
			var source = ProgramCore.ConfigManager.Proxies[i];
			if (!string.IsNullOrWhiteSpace(source.Title))
			{
				continue;
			}

			foreach (var vm in Proxies)
			{
				if (!vm.Source.Equals(source))
				{
					continue;
				}

				_ = Proxies.Remove(vm);
				// Stops right after the removal, because continuing to enumerate a collection that
				// has just been changed would fail.
				break;
			}

			_ = ProgramCore.ConfigManager.Proxies.Remove(source);
		}
	}

	internal void Detach()
	{
		foreach (var type in Enums.GetValues<ExchangeType>())
		{
			if (!ExchangeStorage.Contains(type))
			{
				continue;
			}

			ExchangeStorage[type].MarketDataProvider.OnProxyChanged -= OnMarketDataProxyChanged;
		}
	}

	private void DetachProxyFromConnections(ExchangeProxy? source)
	{
		// The removed proxy is cleared only from exchanges that use it. Their user connections are
		// disconnected without awaiting the tasks.
		foreach (var exchange in ExchangeStorage)
		{
			if (exchange.Proxy is null ||
				!exchange.Proxy.Equals(source))
			{
				continue;
			}

			exchange.Proxy = null;
			foreach (var uc in exchange.UserConnections)
			{
				_ = uc.DisconnectAsync().ConfigureAwait(false);
			}
		}
	}

	private void OnMarketDataProxyChanged(object? sender, EventArgs e)
	{
		SelectedProxy?.ReinitMarketData();
	}

	private void AddNewProxy()
	{
		var source = ExchangeProxy.CreateEmpty();
		var viewModel = new ProxySettingsViewModel(source);

		ProgramCore.ConfigManager.Proxies.Add(source);

		Proxies.Add(viewModel);
		SelectedProxy = viewModel;
	}
}
