/*
 * Describes one configurable hotkey action: its name, title key, default and current HotKey, menu
 * visibility and the window types it applies to. Its Command is a ReactiveCommand that routes each
 * execution through CommandExecuteInternal. That method drops the call when the current product is
 * prop and the action is not available there; otherwise it calls the virtual CommandExecute, which
 * subclasses override.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Input;
using ReactiveUI;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;

namespace TradeApp.Core.HotKeys
{
    internal partial class HotkeyCommand : AvaloniaObject, ICommandSource
    {
        protected const string HintKey = "Hint";
        private bool _isVisibleInMenu = true;

        public System.Windows.Input.ICommand? Command { get; set; }
        public object? CommandParameter { get; set; }

        internal HotkeyCommand()
        {
            Name = string.Empty;
            TitleKey = string.Empty;
            HandledList = [];
            DefaultValue = null;
            // Assigning a different Command later bypasses CommandExecuteInternal and its product
            // check.
            Command = ReactiveCommand.Create<HotkeyCommandArgs>(CommandExecuteInternal);
            CommandParameter = null;
            IsAvailableInProp = true;
        }


        public bool IsEffectivelyEnabled { get; } = false;

        public string Name { get; init; }
        public string TitleKey { get; init; }
        public string? ToolTipKey { get; set; }
        public HotkeyType Type { get; set; }
        public bool IsHold { get; set; }
        public HotkeyGroup Group { get; set; }
        public int VisualOrder { get; protected set; }

        /// <summary>
        /// default Hotkey
        /// </summary>
        public HotKey? DefaultValue { get; init; }

        /// <summary>
        /// current Hotkey
        /// </summary>
        public HotKey? Value { get; set; }

        public virtual bool IsVisibleInMenu
        {
            get => _isVisibleInMenu;
            set => _isVisibleInMenu = value;
        }

        public bool IsAvailableInProp { get; protected set; }

        /// <summary>
        /// Crypto products show every menu-visible command; other products also require
        /// IsAvailableInProp.
        /// </summary>
        public bool IsVisibleInCurrentProductMenu
        {
            get => IsVisibleInMenu && (ProductContext.Current.IsCrypto || IsAvailableInProp);
        }

        public bool IsUnique { get; set; } = false;

        /// <summary>
        /// handled window types
        /// </summary>
        internal HashSet<Type> HandledList { get; set; }
        internal bool IsGlobal { get; set; } = false;

        public virtual void CanExecuteChanged(object? sender, EventArgs e)
        {
            //nothing
        }

        /// <summary>
        /// Matches the exact runtime type only; HashSet.Contains does not consider base classes.
        /// </summary>
        public bool CanHandle(Type windowType) => HandledList.Contains(windowType);
        protected virtual void CommandExecute(HotkeyCommandArgs args)
        {
            //nothing
        }

        private void CommandExecuteInternal(HotkeyCommandArgs a)
        {
            // The product is checked at execution time, so a product change after setup still
            // takes effect.
            if (ProductContext.Current.IsProp && !IsAvailableInProp)
                return;
            CommandExecute(a);
        }
    }
}
