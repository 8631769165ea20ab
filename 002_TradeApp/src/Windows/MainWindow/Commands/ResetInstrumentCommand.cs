/*
 * Clears the instrument of the DOM, chart or trade tape document that received the hotkey, handing
 * the work to each view model's ClearInstrument.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class ResetInstrumentCommand : HotkeyCommand
   {
      #region Ctor

      public ResetInstrumentCommand()
      {
         Name = TitleKey = "ResetInstrumentCommand";
         ToolTipKey = $"{Name}{HintKey}";
         DefaultValue = null;
         IsUnique = true;
         VisualOrder = 1;
         Type = HotkeyType.Default;
         Group = HotkeyGroup.Action;

         HandledList.Add(typeof(DomViewModel));
         HandledList.Add(typeof(ChartViewModel));
         HandledList.Add(typeof(ChartViewModelNew));
         HandledList.Add(typeof(TradeTapeViewModel));
      }

      #endregion

      #region Public methods

      protected override void CommandExecute(HotkeyCommandArgs args)
      {
         // The branches mirror HandledList in the constructor. A new document type needs a branch
         // here as well as a HandledList entry; otherwise it falls through and nothing is cleared.
         if (args.Window is DomViewModel dom)
         {
            dom.ClearInstrument();
         }
         else if (args.Window is ChartViewModel chart)
         {
            chart.ClearInstrument();
         }
         else if (args.Window is ChartViewModelNew chartNew)
         {
            chartNew.ClearInstrument();
         }
         else if (args.Window is TradeTapeViewModel ttape)
         {
            ttape.ClearInstrument();
         }
      }

      #endregion
   }
