/*
 * Wraps one HotkeyCommand as an editable settings row. HotKeyStr shows the command's current key,
 * and setting it asks the hotkeys manager to assign LocalHotKey to the command. A clash leaves the
 * command with no key, keeps the attempted key in _prevAssignedValue, and throws
 * DataValidationException so the bound editor shows the error. While activated, the row listens to
 * its provider's OnValidation and drops the pending key once another command no longer holds it.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Interfaces;

namespace TradeApp.ViewModels.Controls.Settings.Hotkeys
{
    internal sealed class HotkeyCommandViewModel : ViewModelBase
    {
        private readonly HotkeyCommand _command;
        private readonly IHotkeyValidationProvider _validationProvider;
        /// <summary>
        /// The key rejected by the last assignment, or null when nothing is pending.
        /// </summary>
        private HotKey _prevAssignedValue;
        private HotKey _localHotKey;

        public HotkeyCommandViewModel(
            IHotkeyValidationProvider provider,
            HotkeyCommand command)
        {
            _command = command;
            _validationProvider = provider;
        }

        public string Title
        {
            get { return ProgramCore.Localizer[_command.TitleKey]; }
        }

        public string HotKeyStr
        {
            get
            {
                if (_command.Value != null)
                {
                    return _command.Value.ToString();
                }

                return string.Empty;
            }
            // The key assigned is LocalHotKey, not the incoming string, so LocalHotKey must hold
            // the chosen key before this setter runs.
            set
            {
                if (_validationProvider.CheckKey(LocalHotKey))
                {
                    // A non-null result is treated as a clash with that command, and this
                    // command's key is then cleared.
                    HotkeyCommand assignedToCommand = ProgramCore.HotKeysManager.SetKey(LocalHotKey, _command);
                    if (assignedToCommand != null)
                    {
                        ProgramCore.HotKeysManager.SetKey(null, _command);
                        _prevAssignedValue = LocalHotKey;
                        // Raising the change before throwing refreshes the now-empty display and,
                        // through the provider's subscription, raises OnValidation for the other
                        // rows.
                        RaisePropertyChanged(nameof(HotKeyStr));
                        throw new DataValidationException(string.Format(CultureInfo.CurrentCulture,
                            ProgramCore.Localizer["HotkeyAlreadyUsed"],
                            LocalHotKey,
                            ProgramCore.Localizer[assignedToCommand.TitleKey]));
                    }

                    _prevAssignedValue = null;
                    RaisePropertyChanged(nameof(HotKeyStr));
                }
                else
                {
                    ProgramCore.HotKeysManager.SetKey(null, _command);
                    _prevAssignedValue = LocalHotKey;
                    RaisePropertyChanged(nameof(HotKeyStr));
                    throw new DataValidationException(ProgramCore.Localizer["UsedInTradingView"]);
                }
            }
        }

        public string Hint
        {
            get
            {
                // A null tooltip key is looked up as an empty string.
                string tooltipKey = _command.ToolTipKey ?? string.Empty;
                return ProgramCore.Localizer[tooltipKey];
            }
        }

        public string AutomationId
        {
            get { return _command.Name; }
        }

        internal HotKey LocalHotKey
        {
            get { return _localHotKey; }
            set { _localHotKey = value; }
        }

        internal void Activate()
        {
            _validationProvider.OnValidation += Vm_OnValidation;
            // Runs one check immediately, so a key freed while the row was inactive is caught.
            Vm_OnValidation(this, EventArgs.Empty);
        }

        internal void Deactivate()
        {
            _validationProvider.OnValidation -= Vm_OnValidation;
        }

        internal void OnLanguageChanged()
        {
            RaisePropertyChanged(nameof(Title));
            RaisePropertyChanged(nameof(Hint));
        }

        #region Private Methods

        /// <summary>
        /// Example: row B tries Ctrl+K while row A holds it, so B's command is cleared and Ctrl+K
        /// stays pending. When A's key changes, OnValidation reaches B. If the manager now finds no
        /// command on Ctrl+K, or finds B's own, B clears the pending key and refreshes its display.
        /// </summary>
        private void Vm_OnValidation(object sender, EventArgs e)
        {
            if (_prevAssignedValue == null)
                return;

            HotkeyCommand existCommand = ProgramCore.HotKeysManager[_command.Type, _prevAssignedValue];
            if (existCommand == null || existCommand == _command)
            {
                _prevAssignedValue = null;
                RaisePropertyChanged(nameof(HotKeyStr));
            }
        }

        #endregion Private Methods
    }
}
