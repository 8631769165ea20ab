/*
 * Flips the global setting for showing DOM volume in money and pushes it to every open DOM without
 * a local override. It then schedules a save of the global settings. The executor is static, so
 * all instances share one executor and the save goes through it rather than running inline.
 */
using System;
using Avalonia.Input;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class DomInMoneyCommand : HotkeyCommand
    {
        private static readonly DeferredExecutor _deferredExecutor = new(2000);

        public DomInMoneyCommand()
        {
            Name = TitleKey = nameof(DomInMoneyCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 11;
            IsAvailableInProp = false;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Action;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel)
            {
                return;
            }

            ProgramCore.ConfigManager.DOM.VolumeInDollars = !ProgramCore.ConfigManager.DOM.VolumeInDollars;
            // DOMs whose flag was set locally keep their own value. DomInMoneyLocalCommand clears
            // that override once a DOM's value matches the global one again.
            foreach (DomViewModel vm in ProgramCore.DockingManager.GetDOMs())
            {
                if (!vm.UserSettings.GeneralConfig.IsVolumeInDollarsSetLocally)
                {
                    vm.UserSettings.GeneralConfig.VolumeInDollars = ProgramCore.ConfigManager.DOM.VolumeInDollars;
                }
            }
            _deferredExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
        }
    }
}
