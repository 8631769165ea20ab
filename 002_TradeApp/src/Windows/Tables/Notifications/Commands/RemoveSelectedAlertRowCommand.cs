/*
 * A hotkey command, defaulting to Delete with no modifiers and hidden from menus, that calls
 * RemoveSelected on an alerts window view model.
 */
using System;
using Avalonia.Input;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Localization;
using TradeApp.ViewModels.Tables.Notifications;

namespace TradeApp.Windows.Tables.Notifications.Commands;

internal sealed class RemoveSelectedAlertRowCommand : HotkeyCommand
{
    public RemoveSelectedAlertRowCommand()
    {
        // Name and TitleKey both take the class name string.
        Name = TitleKey = nameof(RemoveSelectedAlertRowCommand);
        DefaultValue = new HotKey(Key.Delete, KeyModifiers.None);
        Value = DefaultValue;
        Type = HotkeyType.AlertsTable;
        Group = HotkeyGroup.Action;
        IsVisibleInMenu = false;

        HandledList.Add(typeof(AlertsWindowViewModel));
    }

    protected override void CommandExecute(HotkeyCommandArgs args)
    {
        // Any other window type, or a null window, makes the command do nothing.
        if (args.Window is not AlertsWindowViewModel viewModel)
            return;
        viewModel.RemoveSelected();
    }
}
