/*
 * Builds a trade tape settings window centred on the main window and passes it to the docking
 * manager in a bus message instead of showing it here. The command does nothing when the tape has
 * no owner window or when the active docking window is not hosted by the main window.
 */
using System.Security;
using Avalonia;
using Avalonia.Controls;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.TradeTape.Commands;

internal sealed class OpenTradeTapeSettingsCommand : HotkeyCommand
{
    public OpenTradeTapeSettingsCommand()
    {
        Name = TitleKey = "OpenTradeTapeSettingsCommand";
        ToolTipKey = Name + HintKey;
        DefaultValue = null;
        // Listed on the DOM page, with the DOM's other commands that serve the trade tape.
        Type = HotkeyType.DOM;
        Group = HotkeyGroup.Action;
        HandledList.Add(typeof(TradeTapeViewModel));
    }

    protected override void CommandExecute(HotkeyCommandArgs args)
    {
        if (args.Window is not TradeTapeViewModel tradeTapeViewModel)
            throw new VerificationException("You have to pass DOMWindow argument here.");

        if (tradeTapeViewModel.OwnerWindow is not { } ownerWindow)
            return;

        if (ProgramCore.DockingManager.ActiveWindow?.Host is not global::TradeApp.MainWindow mainWindow)
            return;

        // Centre of the main window is its position plus half its size, so X 100 and width 800
        // give 500.
        var position = new PixelPoint(
            (int)(mainWindow.Position.X + mainWindow.Bounds.Width / 2),
            (int)(mainWindow.Position.Y + mainWindow.Bounds.Height / 2)
        );

        var window = new TradeTapeSettingsWindow(ownerWindow, tradeTapeViewModel.UserSettings, position);

        // The message carries the new settings window, the main window and the source tape to the
        // docking manager.
        ProgramCore.BusService.SendMessage(
            tradeTapeViewModel,
            ProgramCore.DockingManager,
            new ShowTradeTapeSettingsMessage(window, mainWindow, tradeTapeViewModel)
        );
    }
}
