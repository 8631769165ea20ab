/*
 * Defines bus messages that open modal windows on the Avalonia UI thread, plus a message that
 * carries symbol-link data between windows. Each Show message keeps its windows from construction,
 * and its ShowDialog call posts the work to the dispatcher, so the call returns before the dialog
 * opens. On macOS the dialog helpers can disable the main docking windows while the modal is open
 * and enable them again afterwards. Exceptions raised while showing a window are logged, not
 * rethrown.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TradeApp.Core.Bus;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Core.Bus.GeneralMessages;

internal sealed record ShowTradeTapeSettingsMessage
{
    private readonly Window parent;
    private readonly Window window;

    internal ShowTradeTapeSettingsMessage(Window window, Window parent, TradeTapeViewModel tradeTapeViewModel)
    {
        this.parent = parent;
        this.window = window;
    }

    internal void ShowDialog()
    {
        Dispatcher.UIThread.Post(
#nullable disable
        async () =>
        {
            try
            {
                // Off macOS an empty list is used, so the later ForEach calls never hit null.
                var macOSWindows = ProgramCore.IsMacOS ? ProgramCore.DockingManager.GetMainWindows() : new();
                if (ProgramCore.IsMacOS)
                    macOSWindows.ForEach(w => w.IsEnabled = false);

                await window.ShowDialog(parent).ConfigureAwait(true);
                // Global settings are saved only after the dialog closes, through the view model's
                // executor.
                TradeTapeViewModel.Executor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);

                if (ProgramCore.IsMacOS)
                    macOSWindows.ForEach(w => w.IsEnabled = true);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.AvaloniaException, ex);
            }
        }
        );
    }
}

internal sealed record ShowUpdateWindowMessage
{
    private readonly Window parent;

    internal ShowUpdateWindowMessage(Window parent)
    {
        this.parent = parent;
    }

    internal void ShowDialog()
    {
        // Posting lets any thread raise this message, since window work must happen on the UI
        // thread.
        Dispatcher.UIThread.Post(() => ProgramCore.ShowUpdateWindowAsync(parent));
    }
}

internal sealed record ShowWindowMessage
{
    private readonly Window parent;
    private readonly Window window;
    private readonly bool disableMainWindowsOnMacOS;

    internal ShowWindowMessage(Window window, Window parent, bool disableMainWindowsOnMacOS = false)
    {
        this.parent = parent;
        this.window = window;
        this.disableMainWindowsOnMacOS = disableMainWindowsOnMacOS;
    }

    internal void ShowDialog()
        => Dispatcher.UIThread.Post(async () => await DisplayWindow().ConfigureAwait(true));

    private async Task DisplayWindow()
    {
        List<MainWindow> macOSWindows = null;
        try
        {
            // Only windows that are enabled now are collected, so the finally block re-enables
            // just these and leaves windows disabled elsewhere untouched.
            macOSWindows = disableMainWindowsOnMacOS && ProgramCore.IsMacOS
                ? ProgramCore.DockingManager.GetMainWindows().FindAll(window => window.IsEnabled)
                : null;

            macOSWindows?.ForEach(w => w.IsEnabled = false);
            await window.ShowDialog(parent).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(Models.Notification.AppNotification.AvaloniaException, ex);
        }
        finally
        {
            // Running in finally restores the windows even when ShowDialog throws.
            macOSWindows?.ForEach(w => w.IsEnabled = true);
        }
    }
}

internal sealed record SymbolLinkMessage
{
    /// <summary>
    /// Chains to the full constructor with no active connection.
    /// </summary>
    public SymbolLinkMessage(Symbol symbol, bool isRaisedByActiveWindow)
        : this(symbol, null, isRaisedByActiveWindow)
    {
    }

    public SymbolLinkMessage(Symbol symbol, IExchangeUserConnection activeConnection, bool isRaisedByActiveWindow)
    {
        Symbol = symbol;
        ActiveConnection = activeConnection;
        IsRaisedByActiveWindow = isRaisedByActiveWindow;
    }

    public Symbol Symbol { get; init; }

    /// <summary>
    /// Unlike Symbol, this can be replaced after construction.
    /// </summary>
    public IExchangeUserConnection ActiveConnection { get; set; }

    public bool IsRaisedByActiveWindow { get; init; }

    /// <summary>
    /// Defaults to false unless a receiver sets it.
    /// </summary>
    public bool IsTriggeredByLink { get; set; }
}
