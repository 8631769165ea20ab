/*
 * Settings panel code-behind that shows proxies through a ProxiesSettingsViewModel, asks for
 * confirmation before removing one, and opens a popup for choosing which exchanges' market data
 * use the selected proxy. The constructor subscribes to language changes and connection-storage
 * changes. Detaching from the logical tree unsubscribes both handlers and clears the list's item
 * source. Popup edits are collected in ChangedMarketDataProxy and written to the exchange storage
 * only when the popup closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using TradeApp.Controls.Settings.Connections;
using TradeApp.Core;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.ViewModels.Controls.Settings;
using TradeApp.Windows;
using Braroro.Enums;
using static TradeApp.Core.ProgramCore;

namespace TradeApp.Controls.Settings
{
	public partial class ProxySettingsControl : UserControl
	{
		/// <summary>
		/// Holds the open market-data popup, or null when none is open; while it is set, the button
		/// closes the popup instead of opening another.
		/// </summary>
		private ContextMenuWindow? _marketDataProxyWindow;

		public ProxySettingsControl()
		{
			InitializeComponent();
			DataContext = new ProxiesSettingsViewModel();
			Localizer.OnLanguageChanged += Localizer_OnLanguageChanged;
			TradingCore.ExchangeUserConnectionStorage.OnCollectionChanged += Storage_OnCollectionChanged;
		}

		private ProxiesSettingsViewModel? ViewModel => DataContext as ProxiesSettingsViewModel;

		protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
		{
			(DataContext as ProxiesSettingsViewModel)?.Detach();
			proxiesList.ItemsSource = null;
			Localizer.OnLanguageChanged -= Localizer_OnLanguageChanged;
			TradingCore.ExchangeUserConnectionStorage.OnCollectionChanged -= Storage_OnCollectionChanged;
			base.OnDetachedFromLogicalTree(e);
		}

		private void RemoveSelectedButton_OnClick(object? sender, RoutedEventArgs a)
			=> RemoveSelectedProxyHandler();

		private void KeyDownHandler(object? sender, KeyEventArgs a)
		{
			// Space takes the same removal path as the remove button.
			if (a.Key == Key.Space)
				RemoveSelectedProxyHandler();
		}

		private async Task RemoveSelectedProxyHandler()
		{
			if (ViewModel.SelectedProxy == null)
				return;

			// The confirmation dialog needs an owning Window, so nothing happens when the control
			// is not hosted in one.
			if (TopLevel.GetTopLevel(this) is not Window parent)
				return;

			var result = await new MessageBox(string.Format(CultureInfo.CurrentCulture, ProgramCore.Localizer["RemoveProxyConfirmation"], ViewModel.SelectedProxy.Title),
				ProgramCore.Localizer["Confirmation"], MessageBox.ButtonsType.YesNo, MessageBox.ConfirmationType.Removing)
				.ShowDialog<bool>(parent);

			// The proxy is removed only when the user answers yes.
			if (result)
				ViewModel.RemoveSelectedProxy();
		}

		private void Localizer_OnLanguageChanged(object? sender, string a)
			=> ViewModel?.OnLanguageChanged();

		private void MarketDataProxyBtn_Click(object? sender, RoutedEventArgs a)
		{
			var button = sender as Button;
			if (button?.Tag is not ProxySettingsViewModel viewModel)
				return;

			if (_marketDataProxyWindow != null)
			{
				_marketDataProxyWindow.Close();
				return;
			}

			if (viewModel != null)
			{
				viewModel.IsMarketDataProxyMenuVisible = true;
				// Clearing starts a fresh record of edits for this popup session.
				viewModel.ChangedMarketDataProxy.Clear();
			}

			var control = new MarketDataViewModeControl
			{
				DataContext = viewModel,
			};

			_marketDataProxyWindow = new ContextMenuWindow(new[] { control })
			{
				WindowStartupLocation = WindowStartupLocation.Manual,
			};
			// On close, each recorded exchange gets ProxyType.All and either the selected proxy's
			// Source (true) or no proxy (false); for example, {A: true, B: false} assigns the
			// proxy to A and removes it from B. ToList iterates over a copy of the entries.
			_marketDataProxyWindow.Closed += (_, _) =>
			{
				if (viewModel != null)
				{
					viewModel.IsMarketDataProxyMenuVisible = false;
					foreach (var pair in viewModel.ChangedMarketDataProxy.ToList())
					{
						TradingCore.ExchangeStorage[pair.Key].ProxyType = ProxyType.All;
						TradingCore.ExchangeStorage[pair.Key].Proxy =
							pair.Value ? (DataContext as ProxiesSettingsViewModel)?.SelectedProxy?.Source : null;
						(DataContext as ProxiesSettingsViewModel)?.SelectedProxy?.UpdateMarketDataFiltersState();
					}
				}

				// Resetting the field lets the next click open a new popup.
				_marketDataProxyWindow = null;
			};

			if (Parent is Visual)
			{
				// After the manager shows it, the popup is moved just below the button's
				// bottom-left corner on screen, sized to its content's height, and given the
				// button's width.
				ProgramCore.ContextMenuManager.ShowContextMenu(_marketDataProxyWindow, this, button.Bounds.BottomLeft);
				var relativePoint = new Avalonia.Point(0, button.Bounds.Height);
				var screenPosition = button.PointToScreen(relativePoint);
				_marketDataProxyWindow.Position = screenPosition;
				_marketDataProxyWindow.SizeToContent = SizeToContent.Height;
				_marketDataProxyWindow.Width = control.Width = button.Bounds.Width;
			}
		}

		/// <summary>
		/// A change to the connection list rebuilds the selected proxy's market-data state.
		/// </summary>
		private void Storage_OnCollectionChanged(object? sender, UserConnectionsUpdatedEventArgs a)
		{
			(DataContext as ProxiesSettingsViewModel)?.SelectedProxy?.InitMarketData();
		}
	}
}
