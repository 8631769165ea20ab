/*
 * Flips the volume-in-money display for one DOM only and records whether it now differs from the
 * global setting. It then stores the DOM's settings under its symbol's hash code.
 */
using System.Globalization;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Models.Configuration.DOM;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class DomInMoneyLocalCommand : HotkeyCommand
    {
        public DomInMoneyLocalCommand()
        {
            Name = TitleKey = nameof(DomInMoneyLocalCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 12;
            IsAvailableInProp = false;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Action;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel vm)
            {
                return;
            }

            vm.UserSettings.GeneralConfig.VolumeInDollars = !vm.UserSettings.GeneralConfig.VolumeInDollars;
            // Example: global is true and the DOM is true. One press makes the DOM false, so the
            // flag becomes true. A second press restores true, and the flag goes back to false.
            vm.UserSettings.GeneralConfig.IsVolumeInDollarsSetLocally = ProgramCore.ConfigManager.DOM.VolumeInDollars != vm.UserSettings.GeneralConfig.VolumeInDollars;

            if (!vm.UserSettings.GeneralConfig.IsVolumeInDollarsSetLocally)
            {
                // When the DOM matches the global setting again, its orders-in-money setting is
                // also reset to the global value.
                vm.UserSettings.GeneralConfig.OrdersInDollars = ProgramCore.ConfigManager.DOM.OrdersInDollars;
            }

            // Without a symbol, the change stays in memory and is not stored.
            if (vm.Symbol != null)
            {
                int hashcode = vm.Symbol.GetHashCode();
                // The hash code is the storage key, and its invariant-culture text is passed to
                // Clone, so both refer to the same symbol.
                DOMUserConfig.AddOrUpdateSettings(hashcode, vm.UserSettings.Clone(hashcode.ToString(CultureInfo.InvariantCulture)), true);
            }
        }
    }
}
