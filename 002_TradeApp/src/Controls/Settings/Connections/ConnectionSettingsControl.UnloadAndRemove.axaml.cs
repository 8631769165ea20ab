/*
 * Keeps the market-data feeds in line with the user's choices whenever the connection settings
 * page closes, and confirms before removing a connection. On unload, each exchange listed in the
 * view model's market data is connected or disconnected to match its user-enabled flag. The view
 * model is then held in a field and the data context cleared, and Loaded puts it back. Both remove
 * handlers show a modal yes/no box in the control's window and call RemoveSelectedConnection only
 * on a yes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Media;
using TradeApp.Core;
using TradeApp.Core.Converters.XAML;
using TradeApp.Core.Utils;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Windows;
using TradeApp.ViewModels.Controls.Settings;
using Braroro.Enums;

#nullable disable

namespace TradeApp.Controls.Settings.Connections;

internal sealed partial class ConnectionSettingsControl : TradeAppReactiveUserControl<ConnectionSettingsViewModel>
{
	private static readonly EnumDescriptionConverter DescriptionConverter = new();

	private static readonly AutomationIdConverter IdConverter = new();

	/// <summary>
	/// These icon paths are parsed once, when the class is first used, and the geometries are
	/// shared by every instance.
	/// </summary>
	private static readonly StreamGeometry CrossForwardGeometry = StreamGeometry.Parse(
		"M4.17984 11.4865C4.08767 11.3919 4.03609 11.265 4.03609 11.1329C4.03609 11.0009 4.08767 10.874 4.17984 10.7794L10.7795 4.17973C10.8733 4.08596 11.0004 4.03328 11.1331 4.03328C11.2657 4.03328 11.3928 4.08596 11.4866 4.17973C11.5804 4.27349 11.6331 4.40067 11.6331 4.53328C11.6331 4.66589 11.5804 4.79306 11.4866 4.88683L4.88695 11.4865C4.79234 11.5787 4.66548 11.6302 4.53339 11.6302C4.40131 11.6302 4.27445 11.5787 4.17984 11.4865V11.4865Z");

	private static readonly StreamGeometry CrossBackwardGeometry = StreamGeometry.Parse(
		"M10.7796 11.4865L4.17989 4.88683C4.08613 4.79306 4.03345 4.66589 4.03345 4.53328C4.03345 4.40067 4.08613 4.27349 4.17989 4.17973C4.27366 4.08596 4.40084 4.03328 4.53345 4.03328C4.66606 4.03328 4.79323 4.08596 4.887 4.17973L11.4867 10.7794C11.5804 10.8732 11.6331 11.0003 11.6331 11.1329C11.6331 11.2656 11.5804 11.3927 11.4867 11.4865C11.3929 11.5803 11.2657 11.6329 11.1331 11.6329C11.0005 11.6329 10.8733 11.5803 10.7796 11.4865Z");

	private static readonly StreamGeometry CheckMarkGeometry = StreamGeometry.Parse(
		"M7.50001 15.2074C7.41609 15.2045 7.33362 15.1846 7.25768 15.1488C7.18173 15.1129 7.1139 15.062 7.05834 14.999L2.89168 10.8324C2.81223 10.7808 2.74553 10.712 2.69661 10.6309C2.64768 10.5498 2.61781 10.4587 2.60925 10.3644C2.60069 10.2701 2.61366 10.1751 2.64719 10.0866C2.68072 9.99805 2.73393 9.91828 2.8028 9.85331C2.87167 9.78834 2.9544 9.73986 3.04475 9.71154C3.13509 9.68322 3.23069 9.6758 3.32433 9.68983C3.41796 9.70387 3.50718 9.73899 3.58526 9.79255C3.66333 9.84611 3.72821 9.91671 3.77501 9.99902L7.50001 13.699L16.225 4.99902C16.3425 4.92286 16.4821 4.88834 16.6215 4.901C16.7609 4.91365 16.8921 4.97275 16.9939 5.06882C17.0957 5.16488 17.1624 5.29236 17.1831 5.4308C17.2039 5.56925 17.1775 5.71065 17.1083 5.83235L7.94168 14.999C7.88612 15.062 7.81829 15.1129 7.74235 15.1488C7.6664 15.1846 7.58394 15.2045 7.50001 15.2074Z");

	private void ConnectionSettingsControl_Unloaded(object sender, EventArgs e)
	{
		// With no view model there are no feeds to reconcile, but the current (null) view model is
		// still stored and the context cleared below.
		if (ViewModel is not null)
		{
			ViewModel.IsMarketDataFiltersMenuVisible = false;

			foreach (var item in ViewModel.MarketData)
			{
				if (item.Exchange is not null)
				{
					// The exchange is looked up by the item's exchange value; items without one
					// are skipped by the check above.
					IExchange exchange = TradingCore.ExchangeStorage[item.Exchange.Value];
					// Any status other than Disconnected counts here, so a feed that is still
					// connecting is also disconnected when the user has not enabled it. A feed
					// that is disconnected and not enabled, or connected and enabled, is left
					// alone.
					if (exchange.MarketDataProvider.Status is not ConnectionStatus.Disconnected &&
						!exchange.MarketDataProvider.IsUserEnabled)
					{
						// The task is not awaited, so the loop moves to the next exchange without
						// waiting for the disconnect to finish.
						exchange.DisconnectMarketDataAsync().ConfigureAwait(false);
					}
					else if (exchange.MarketDataProvider.Status is ConnectionStatus.Disconnected &&
							 exchange.MarketDataProvider.IsUserEnabled)
					{
						exchange.ConnectMarketDataAsync(null, null).ConfigureAwait(false);
					}
				}
			}
		}

		// Clearing the data context detaches the view model from this view once the feeds have
		// been reconciled; Loaded hands it back when the page is shown again.
		_unloadedViewModel = ViewModel;
		DataContext = null;
	}

	/// <summary>The view model Unloaded took from the page, for Loaded to set again.</summary>
	private ConnectionSettingsViewModel _unloadedViewModel;

	private void ConnectionSettingsControl_Loaded(object sender, EventArgs e)
	{
		// The stored view model is set only when nothing has set the data context since unload. On
		// a first load, before any unload, the field is still null and nothing changes.
		DataContext ??= _unloadedViewModel;
	}

	private async void RemoveConnectionButton_ClickAsync(object sender, EventArgs e)
	{
		if (ViewModel?.SelectedConnection != null)
		{
			// The connection name is shortened before it is formatted into the localized
			// confirmation text.
			var msgBox = new MessageBox(
				string.Format(System.Globalization.CultureInfo.CurrentCulture,
					ProgramCore.Localizer["RemoveConnectionConfirmation"],
					ViewModel.SelectedConnection.Name.Shortener()),
				ProgramCore.Localizer["Confirmation"],
				MessageBox.ButtonsType.YesNo,
				MessageBox.ConfirmationType.Removing);
			// If the control is not inside a Window, no box is shown and nothing is removed.
			// Resuming on the captured context returns to the UI thread before the view model is
			// changed.
			if (TopLevel.GetTopLevel(this) is Window window && await msgBox.ShowDialog<bool>(window)
				.ConfigureAwait(true))
			{
				ViewModel.RemoveSelectedConnection();
			}
		}
	}

	private async void RemoveRouteButton_ClickAsync(object sender, EventArgs e)
	{
		if (ViewModel?.SelectedConnection != null)
		{
			// This handler works like the one above, but it passes the full, unshortened name into
			// the message.
			var msgBox = new MessageBox(
				string.Format(System.Globalization.CultureInfo.CurrentCulture,
					ProgramCore.Localizer["RemoveConnectionConfirmation"],
					ViewModel.SelectedConnection.Name),
				ProgramCore.Localizer["Confirmation"],
				MessageBox.ButtonsType.YesNo,
				MessageBox.ConfirmationType.Removing);
			if (TopLevel.GetTopLevel(this) is Window window && await msgBox.ShowDialog<bool>(window)
				.ConfigureAwait(true))
			{
				ViewModel.RemoveSelectedConnection();
			}
		}
	}
}
