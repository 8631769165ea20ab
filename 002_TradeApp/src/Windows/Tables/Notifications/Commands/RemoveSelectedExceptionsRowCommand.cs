/*
 * A hotkey command for the notifications table, defaulting to Delete with no modifiers and hidden
 * from menus. When the args carry a NotificationsTableViewModel as the window, it calls
 * RemoveSelected on that view model.
 */
using System;
using Avalonia.Input;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Localization;
using TradeApp.ViewModels.Tables.Notifications;

namespace TradeApp.Windows.Tables.Notifications.Commands;

internal sealed class RemoveSelectedExceptionsRowCommand : HotkeyCommand
{
    public RemoveSelectedExceptionsRowCommand()
    {
        Name = TitleKey = nameof(RemoveSelectedExceptionsRowCommand);
        DefaultValue = new HotKey(Key.Delete, KeyModifiers.None);
        Value = DefaultValue;
        Type = HotkeyType.NotificationsTable;
        Group = HotkeyGroup.Action;
        IsVisibleInMenu = false;

        HandledList.Add(typeof(NotificationsTableViewModel));
    }

    protected override void CommandExecute(HotkeyCommandArgs args)
    {
        // The pattern match rejects null and other window types, so execution then silently does
        // nothing.
        if (args.Window is not NotificationsTableViewModel viewModel)
            return;

        viewModel.RemoveSelected();
    }
}
