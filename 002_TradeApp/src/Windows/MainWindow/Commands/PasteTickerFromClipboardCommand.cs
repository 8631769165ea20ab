/*
 * Pastes a ticker from the clipboard into the DOM, chart, watchlist or trade tape document that
 * received the hotkey, by calling that view model's own PasteTickerFromClipboard.
 */
using Avalonia.Input;
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.ViewModels.Tables;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class PasteTickerFromClipboardCommand : HotkeyCommand
   {
      #region Ctor

      public PasteTickerFromClipboardCommand()
      {
         Name = TitleKey = "PasteTickerFromClipboardCommand";
         ToolTipKey = $"{Name}{HintKey}";
         // The default binding is Control+V on Windows and Meta+V for every other OS value. The OS
         // is checked once, when the command is constructed.
         DefaultValue = new HotKey(Key.V, Core.ProgramCore.CurrentOS == Core.Enums.OperatingSystem.Windows ? KeyModifiers.Control : KeyModifiers.Meta);
         VisualOrder = 4;
         Type = HotkeyType.Default;
         Group = HotkeyGroup.Action;
         HandledList.Add(typeof(DomViewModel));
         HandledList.Add(typeof(ChartViewModel));
         HandledList.Add(typeof(ChartViewModelNew));
         HandledList.Add(typeof(ViewModels.Tables.Watchlist.WatchlistViewModel));
         HandledList.Add(typeof(TradeTapeViewModel));
      }

      #endregion

      #region Public methods

      protected override void CommandExecute(HotkeyCommandArgs args)
      {
         // Each type added to HandledList has its own branch here. A document type added to one
         // list also needs a branch here, or its window falls through without effect.
         if (args.Window is DomViewModel dom)
         {
            dom.PasteTickerFromClipboard();
         }
         else if (args.Window is ChartViewModel chart)
         {
            chart.PasteTickerFromClipboard();
         }
         else if (args.Window is ChartViewModelNew chartNew)
         {
            chartNew.PasteTickerFromClipboard();
         }
         else if (args.Window is ViewModels.Tables.Watchlist.WatchlistViewModel watchlist)
         {
            watchlist.PasteTickerFromClipboard();
         }
         else if (args.Window is TradeTapeViewModel tradeTape)
         {
            tradeTape.PasteTickerFromClipboard();
         }
      }

      #endregion
   }
