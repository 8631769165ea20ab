/*
 * Sends a team alert built from the breaking template when the hotkey fires in a DOM or chart
 * document. A DOM sends the alert itself after turning off range ruler mode and preparing price
 * and volume. Chart documents instead build an options object from their symbol and time frame and
 * send it on a background task. Nothing happens unless the teams service reports that sending
 * alerts is available.
 */
using System.Threading.Tasks;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using Braroro.Enums;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class BreakingTeamAlertCommand : HotkeyCommand
   {
      public BreakingTeamAlertCommand()
      {
         Name = TitleKey = "BreakingTeamAlertCommand";
         ToolTipKey = $"{Name}{HintKey}";
         IsUnique = true;
         VisualOrder = 0;
         IsAvailableInProp = false;
         Type = HotkeyType.Default;
         Group = HotkeyGroup.Action;

         HandledList.Add(typeof(DomViewModel));
         HandledList.Add(typeof(ChartViewModel));
         HandledList.Add(typeof(ChartViewModelNew));
      }

      protected override void CommandExecute(HotkeyCommandArgs args)
      {
         if (!TradeApp.TradingSystem.TradingCore.BraroroLK.BraroroTeams.SendAlertsAvailable)
            return;

         Symbol symbol = null;
         KlineIntervalType? timeFrame = null;

         if (args.Window is DomViewModel dom)
         {
            symbol = dom.Symbol;
            // Range ruler mode is switched off before the alert price and volume are prepared, and
            // the early return keeps a DOM from also reaching the generic send below.
            dom.IsRangeRulerModeEnabled = false;
            dom.PrepareTeamAlertPriceVolume();
            dom.SendTeamAlert(BraroroTeamAlertTemplate.BreakingTemplate);
            return;
         }

         if (args.Window is ChartViewModel chart)
         {
            timeFrame = chart.TimeFrame;
            symbol = chart.Symbol;
         }
         else if (args.Window is ChartViewModelNew chartNew)
         {
            timeFrame = chartNew.TimeFrame;
            symbol = chartNew.Symbol;
         }

         // If the window is neither chart type, symbol and time frame stay null. The two zeros and
         // false fill the constructor's positional slots unchanged.
         BraroroTeamAlertOptions options = new BraroroTeamAlertOptions( BraroroTeamAlertTemplate.BreakingTemplate, null, symbol, 0, 0, false, timeFrame );

         // Send runs on the thread pool and is not awaited, so the hotkey returns at once and any
         // exception from Send is not observed here.
         _ = Task.Run(() => TradeApp.TradingSystem.TradingCore.BraroroLK.BraroroTeams.Send(options)).ConfigureAwait( false );
      }
   }
