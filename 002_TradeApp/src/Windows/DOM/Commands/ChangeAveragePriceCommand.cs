/*
 * Defines a DOM hotkey action that switches the global average-price calculation mode and tells
 * DOM view models about it through the message bus. The settings change is then saved through a
 * deferred executor.
 */
namespace TradeApp.Windows.DOM.Commands;

using Core.HotKeys;
using Core.Utils;
using ViewModels;

/// <summary>
/// Команда для смены типа расчета средней цены.
/// </summary>
internal sealed class ChangeAveragePriceCommand : HotkeyCommand
{
    /// <summary>
    /// Экземпляр отложенного запуска.
    /// </summary>
    private static readonly DeferredExecutor _deferredExecutor = new(2000);

    /// <summary>
    /// Конструктор.
    /// </summary>
    public ChangeAveragePriceCommand()
    {
        // Name and title use one key, and the tooltip key is that key with HintKey appended.
        Name = TitleKey = "ChangeAveragePriceCommand";
        ToolTipKey = Name + HintKey;
        // No key combination is bound by default.
        DefaultValue = null;
        IsUnique = true;
        VisualOrder = 12;
        Type = Core.Enums.HotKeys.HotkeyType.DOM;
        Group = Core.Enums.HotKeys.HotkeyGroup.Action;

        // Only the main window is listed, matching the type check in CommandExecute.
        HandledList.Add(typeof(MainWindowViewModel));
    }

    /// <inheritdoc/>
    protected override void CommandExecute(HotkeyCommandArgs args)
    {
        // Calls from any other window do nothing.
        if (args.Window is not MainWindowViewModel model)
            return;

        // Toggles between the two modes: AverageFixed becomes Dynamic, and any other
        // value becomes AverageFixed.
        Core.ProgramCore.ConfigManager.Trade.CalculateAveragePrice = Core.ProgramCore.ConfigManager.Trade.CalculateAveragePrice is TradeApp.Models.Configuration.App.Enums.CalculateAveragePriceType.AverageFixed
            ? TradeApp.Models.Configuration.App.Enums.CalculateAveragePriceType.Dynamic
            : TradeApp.Models.Configuration.App.Enums.CalculateAveragePriceType.AverageFixed;

        // Sent after the config value changes, so DomViewModel receivers see the new mode.
        Core.ProgramCore.BusService.SendMessage(model, typeof(ViewModels.Docking.Documents.DomViewModel), new Messages.ChangeAveragePriceMessage() { });

        // Saving goes through the deferred executor instead of writing the global settings at
        // once.
        _deferredExecutor.Execute(Core.ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
    }
}
