/*
 * Hotkey commands for the DOM window, each built by setting its keys, default binding, order,
 * group and flags in the constructor and registering DomViewModel in HandledList, with the action
 * itself in the CommandExecute override. Most actions first cast args.Window to DomViewModel and
 * do nothing for any other window. The hold commands switch a trading indicator while the key is
 * down and reset it to None on key-up, refreshing the cursor only when the state really changes.
 * The other commands pick a volume button, toggle display options, step the price scale, open or
 * close a full-screen DOM window, or re-register the current symbol with a finer tick size.
 */
using System;
using System.Collections.Generic;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Indicators;

namespace TradeApp.Windows.DOM.Commands
{
    /// <summary>
    /// Hold command bound to S by default: key-down sets the SL/TP indicator and key-up returns it
    /// to None.
    /// </summary>
    internal sealed class SetSLTPCommand : HotkeyCommand
    {
        public SetSLTPCommand()
        {
            // The name doubles as the title key, and the tooltip key is the name with HintKey
            // appended, a pattern every command here follows.
            Name = TitleKey = nameof(SetSLTPCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = new HotKey(Avalonia.Input.Key.S, Avalonia.Input.KeyModifiers.None);
            VisualOrder = 1;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Action;
            IsHold = true;
            IsGlobal = true;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            // The old state is kept so the cursor is updated only on a real change; a second
            // key-down while already in SlTp leaves the state equal and skips UpdateCursor.
            var state = DomViewModel.TradingIndicator;
            // This does not read args.Window; the indicator is set through DomViewModel itself
            // rather than on a particular DOM instance.
            DomViewModel.TradingIndicator = args.IsKeyUp ? IndicatorState.None : IndicatorState.SlTp;
            if (state != DomViewModel.TradingIndicator)
                DomViewModel.UpdateCursor();
        }
    }

    /// <summary>
    /// Same hold pattern as SetSLTPCommand but for the Stop indicator, with no default key.
    /// </summary>
    internal sealed class SetStopCommand : HotkeyCommand
    {
        public SetStopCommand()
        {
            Name = TitleKey = nameof(SetStopCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 3;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Action;
            IsHold = true;
            IsGlobal = true;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            var state = DomViewModel.TradingIndicator;
            DomViewModel.TradingIndicator = args.IsKeyUp ? IndicatorState.None : IndicatorState.Stop;
            if (state != DomViewModel.TradingIndicator)
                DomViewModel.UpdateCursor();
        }
    }

    /// <summary>
    /// Same hold pattern for the Trigger indicator, with no default key.
    /// </summary>
    internal sealed class SetTriggerCommand : HotkeyCommand
    {
        public SetTriggerCommand()
        {
            Name = TitleKey = nameof(SetTriggerCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 4;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Action;
            IsHold = true;
            IsGlobal = true;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            var state = DomViewModel.TradingIndicator;
            DomViewModel.TradingIndicator = args.IsKeyUp ? IndicatorState.None : IndicatorState.Trigger;
            if (state != DomViewModel.TradingIndicator)
                DomViewModel.UpdateCursor();
        }
    }

    /// <summary>
    /// Digit keys 1 to 5 select the volume button of the same number; SetVolume2 to SetVolume5
    /// repeat this shape.
    /// </summary>
    internal sealed class SetVolume1Command : HotkeyCommand
    {
        public SetVolume1Command()
        {
            Name = TitleKey = nameof(SetVolume1Command);
            ToolTipKey = Name + HintKey;
            DefaultValue = new HotKey(Avalonia.Input.Key.D1, Avalonia.Input.KeyModifiers.None);
            VisualOrder = 11;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Trading;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel dom)
                return;
            // A DOM in preview mode ignores volume selection.
            if (dom.IsPreviewMode)
                return;

            dom.SetActiveVolumeButton(1);
        }
    }

    internal sealed class SetVolume2Command : HotkeyCommand
    {
        public SetVolume2Command()
        {
            Name = TitleKey = nameof(SetVolume2Command);
            ToolTipKey = Name + HintKey;
            DefaultValue = new HotKey(Avalonia.Input.Key.D2, Avalonia.Input.KeyModifiers.None);
            VisualOrder = 12;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Trading;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel dom)
                return;
            if (dom.IsPreviewMode)
                return;

            dom.SetActiveVolumeButton(2);
        }
    }

    internal sealed class SetVolume3Command : HotkeyCommand
    {
        public SetVolume3Command()
        {
            Name = TitleKey = nameof(SetVolume3Command);
            ToolTipKey = Name + HintKey;
            DefaultValue = new HotKey(Avalonia.Input.Key.D3, Avalonia.Input.KeyModifiers.None);
            VisualOrder = 13;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Trading;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel dom)
                return;
            if (dom.IsPreviewMode)
                return;

            dom.SetActiveVolumeButton(3);
        }
    }

    internal sealed class SetVolume4Command : HotkeyCommand
    {
        public SetVolume4Command()
        {
            Name = TitleKey = nameof(SetVolume4Command);
            ToolTipKey = Name + HintKey;
            DefaultValue = new HotKey(Avalonia.Input.Key.D4, Avalonia.Input.KeyModifiers.None);
            VisualOrder = 14;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Trading;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel dom)
                return;
            if (dom.IsPreviewMode)
                return;

            dom.SetActiveVolumeButton(4);
        }
    }

    internal sealed class SetVolume5Command : HotkeyCommand
    {
        public SetVolume5Command()
        {
            Name = TitleKey = nameof(SetVolume5Command);
            ToolTipKey = Name + HintKey;
            DefaultValue = new HotKey(Avalonia.Input.Key.D5, Avalonia.Input.KeyModifiers.None);
            VisualOrder = 15;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Trading;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel dom)
                return;
            if (dom.IsPreviewMode)
                return;

            dom.SetActiveVolumeButton(5);
        }
    }

    /// <summary>
    /// Hold command hidden from the property list (IsAvailableInProp is false); density lifetime is
    /// shown only while the key is down.
    /// </summary>
    internal sealed class ShowDensityLifetimeCommand : HotkeyCommand
    {
        public ShowDensityLifetimeCommand()
        {
            Name = TitleKey = nameof(ShowDensityLifetimeCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Action;
            VisualOrder = 14;
            IsAvailableInProp = false;
            IsHold = true;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel dom)
                return;

            // Passes true on key-down and false on key-up, so release always turns the display
            // off.
            dom.SetDensityLifetimeHotkeyState(!args.IsKeyUp);
        }
    }

    internal sealed class ShowDOMFullScreenWindowCommand : HotkeyCommand
    {
        /// <summary>
        /// Static, so the timestamp is shared by every instance of this command across all DOM
        /// windows.
        /// </summary>
        private static long _lastKeyPressTime;

        public ShowDOMFullScreenWindowCommand()
        {
            Name = TitleKey = nameof(ShowDOMFullScreenWindowCommand);
            ToolTipKey = Name + HintKey;
            // Default key is F on macOS and F11 elsewhere.
            DefaultValue = new HotKey(ProgramCore.IsMacOS ? Avalonia.Input.Key.F : Avalonia.Input.Key.F11, Avalonia.Input.KeyModifiers.None);
            VisualOrder = 18;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Action;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel dom)
                return;

            long ms = TradingCore.GetFastUnixTimeMs();

            if (dom.FullScreenWindowOwner != null)
            {
                // While a full-screen window is open, a press less than 100 ms after the last
                // recorded one is ignored and does not update the timestamp, so the window stays
                // open.
                if (ms - _lastKeyPressTime < 100)
                    return;

                dom.FullScreenWindowOwner.Close();
            }
            else
            {
                // Any drag in progress in any main window is cancelled before the modal window
                // opens.
                foreach (var mw in ProgramCore.DockingManager.GetMainWindows())
                {
                    mw.DragInstance?.OnDragCancelled();
                }

                // With no active main window nothing is shown, but the timestamp below is still
                // recorded.
                var mainWindow = ProgramCore.DockingManager.ActiveWindow;
                if (mainWindow != null)
                {
                    var w = new DOMFullScreenWindow(dom);
                    // The window is added to the shared list before ShowDialog so it is already
                    // tracked while shown.
                    ProgramCore.FullScreenWindowActivatedWindow.Add(w);
                    w.ShowDialog(mainWindow.MainWindow);
                }
            }

            _lastKeyPressTime = ms;
        }
    }

    internal sealed class ShowFPSDOMCommand : HotkeyCommand
    {
        public ShowFPSDOMCommand()
        {
            Name = TitleKey = nameof(ShowFPSDOMCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 2;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Hidden;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel dom)
                return;

            dom.ToggleShowFPS();
        }
    }

    /// <summary>
    /// Zooms out one step: in Price mode it moves to the next multiple of ZoomStep above the
    /// current scale, in percent mode it adds 0.1.
    /// </summary>
    internal sealed class SqueezeDOMCommand : HotkeyCommand
    {
        public SqueezeDOMCommand()
        {
            Name = TitleKey = nameof(SqueezeDOMCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 1;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Scaling;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel dom)
                return;

            if (dom.UserSettings.ScalesViewMode == DOMScalesViewMode.Price)
            {
                // Math.Max keeps the divisor at least 1, so a ZoomStep of 0 or less cannot cause
                // division by zero.
                int scale = Math.Max(1, ProgramCore.ConfigManager.DOM.ZoomStep);
                // Integer division rounds down to a multiple: with ZoomStep 5, ScalePrice 12 gives
                // 2 and the new scale is 15; ScalePrice 15 gives 3 and the new scale is 20.
                int lastNearestScale = dom.UserSettings.ScalePrice / scale;
                dom.ChangeScalePrice(((lastNearestScale + 1) * scale));
            }
            else
            {
                // Percent mode is capped at 100, so 99.95 becomes 100 rather than 100.05.
                dom.ChangeScalePrice(Math.Min(100, dom.UserSettings.ScalePercent + 0.1m));
            }

            // The owner window's background is refreshed after the scale change.
            dom.OwnerWindow?.UpdateBackground();
        }
    }

    /// <summary>
    /// Zooms in one step, the mirror of SqueezeDOMCommand: to the previous multiple of ZoomStep
    /// below the current scale, or 0.1 percent less.
    /// </summary>
    internal sealed class UnclenchDOMCommand : HotkeyCommand
    {
        public UnclenchDOMCommand()
        {
            Name = TitleKey = nameof(UnclenchDOMCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 2;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Scaling;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel dom)
                return;

            if (dom.UserSettings.ScalesViewMode == DOMScalesViewMode.Price)
            {
                int scale = Math.Max(1, ProgramCore.ConfigManager.DOM.ZoomStep);
                int currentScale = dom.UserSettings.ScalePrice;
                int lastNearestScale = currentScale / scale;
                // When the scale already sits on a multiple, step one lower so the value always
                // changes: with ZoomStep 5, ScalePrice 15 gives 3, reduced to 2, so 10; ScalePrice
                // 12 gives 2, kept, so also 10.
                if (lastNearestScale * scale == currentScale)
                    lastNearestScale--;

                dom.ChangeScalePrice(lastNearestScale * scale);
            }
            else
            {
                // Percent mode is floored at 0.1, so 0.15 becomes 0.1 rather than 0.05.
                dom.ChangeScalePrice(Math.Max(0.1m, dom.UserSettings.ScalePercent - 0.1m));
            }

            dom.OwnerWindow?.UpdateBackground();
        }
    }

    /// <summary>
    /// Builds a fresh symbol from the current one's name, exchange and type, runs the original's
    /// Map on it, then sets its tick size from TickSizeCount plus one and hands it to the owner in
    /// Modify mode.
    /// </summary>
    internal sealed class UpTickSizeCommand : HotkeyCommand
    {
        public UpTickSizeCommand()
        {
            Name = TitleKey = nameof(UpTickSizeCommand);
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
            if (args.Window is not DomViewModel dom)
                return;
            var originalSymbol = dom.Symbol;
            // A DOM with no symbol has nothing to modify.
            if (originalSymbol == null)
                return;

            var owner = originalSymbol.Owner;
            var newSymbol = new Models.TradingSystem.Symbol(originalSymbol.Name, originalSymbol.Exchange, originalSymbol.Type);
            originalSymbol.Map(newSymbol);
            // TickSize is set after Map, so this value overrides whatever Map left on the new
            // symbol.
            newSymbol.TickSize = 1 / Braroro.Utils.NumericUtility.Pow10Decimal(newSymbol.TickSizeCount + 1);
            // The original symbol object is not changed here; the new one goes to the owner's
            // AddSymbols with SymbolsStorageInsertMode.Modify.
            owner.AddSymbols(new List<Models.TradingSystem.Symbol>(){ newSymbol }, originalSymbol.Type, Braroro.Enums.SymbolsStorageInsertMode.Modify);
        }
    }

    /// <summary>
    /// Flips whether limit orders are visible in the DOM; no default key is assigned in this
    /// constructor.
    /// </summary>
    internal sealed class VisibleOfLimitsCommand : HotkeyCommand
    {
        public VisibleOfLimitsCommand()
        {
            Name = TitleKey = nameof(VisibleOfLimitsCommand);
            ToolTipKey = Name + HintKey;
            VisualOrder = 0;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.None;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel dom)
                return;

            dom.VisibleLimitsOrders = !dom.VisibleLimitsOrders;
        }
    }
}
