/*
 * Replaces the pressed DOM's symbol with a copy whose tick size is derived from its TickSizeCount.
 * The copy goes to the symbol's own market data provider in Modify mode. The command is hidden
 * from the menu.
 */
using System.Security;
using System.Text.RegularExpressions;
using Avalonia.Input;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class DownTickSizeCommand : HotkeyCommand
    {
        public DownTickSizeCommand()
        {
            Name = TitleKey = nameof(DownTickSizeCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 1;
            IsVisibleInMenu = false;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Trading;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel vm)
            {
                return;
            }

            Symbol sym = vm.Symbol;
            if (sym == null)
            {
                return;
            }

            IMarketDataProvider provider = sym.Owner;
            
            // A new instance is built from name, exchange and type and then filled through Map.
            // The tick size change therefore goes through the provider rather than by editing the
            // current object.
            Symbol newSym = new (sym.Name, sym.Exchange, sym.Type);
            sym.Map(newSym);
            // Example: with TickSizeCount 3 the divisor is Pow10Decimal(2). If that is 100, the
            // tick size becomes 0.01.
            newSym.TickSize = decimal.One / NumericUtility.Pow10Decimal(newSym.TickSizeCount - 1);

            provider.AddSymbols([newSym], sym.Type, SymbolsStorageInsertMode.Modify);
        }
    }
}
