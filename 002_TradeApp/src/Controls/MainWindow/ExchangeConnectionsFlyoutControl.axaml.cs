/*
 * Presents connection options for one exchange type, building a fresh view model whenever a
 * different non-null ExchangeType is assigned. Its button closes the hosting window, clears
 * docking focus and runs the registered settings hotkey command.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Controls.MainWindow;
using TradeApp.Windows.MainWindow.Commands;

namespace TradeApp.Controls.MainWindow;

internal sealed partial class ExchangeConnectionsFlyoutControl :
    TradeAppReactiveUserControl<ExchangeConnectionsFlyoutControlViewModel>
{
	internal static readonly StyledProperty<ExchangeType?> ExchangeTypeProperty =
		AvaloniaProperty.Register<ExchangeConnectionsFlyoutControl, ExchangeType?>(
			nameof(ExchangeType),
			defaultBindingMode: BindingMode.OneWay);

	internal ExchangeType? ExchangeType {
		get => this.GetValue(ExchangeTypeProperty);

		set {
			// Skipping an unchanged value keeps the existing view model and its state.
			if (this.ExchangeType == value) {
				return;
			}

			_ = this.SetValue(ExchangeTypeProperty, value);

			// A null value clears the property but leaves the previous DataContext in place.
			if (!value.HasValue) {
				return;
			}

			this.DataContext = new ExchangeConnectionsFlyoutControlViewModel(this.ExchangeType!.Value);
		}
	}

	internal TradeApp.MainWindow MainWindow { get; set; } = null!;

	public ExchangeConnectionsFlyoutControl()
	{
		this.InitializeComponent();
	}

	/// <summary>
	/// Re-runs Init on the current view model; before any ExchangeType is set, DataContext holds no
	/// such model and nothing happens.
	/// </summary>
	internal void OnConnectionsListChanged()
	{
		(this.DataContext as ExchangeConnectionsFlyoutControlViewModel)?.Init();
	}

	private void BtnOnClick(object? sender, RoutedEventArgs args)
	{
		(TopLevel.GetTopLevel(this) as Window)?.Close();
		DockingManager.ClearFocus(this);

		// If MainWindow was never assigned, the command receives a null view model.
		HotkeyCommandArgs commandArgs = new(this.MainWindow?.ViewModel);
		commandArgs.Args.Add(1);
		ProgramCore.HotKeysManager[typeof(OpenSettingsCommand)].Command.Execute(commandArgs);
	}

	private void OnFocusableElementClicked(object? sender, RoutedEventArgs args) => DockingManager.ClearFocus(this);
}
