/*
 * Builds the DOM hotkey settings page by reading the DOM-type commands from
 * ProgramCore.HotKeysManager, wrapping each one visible in the current product menu in a
 * HotkeyCommandViewModel row, and sorting the rows into five lists by command group. Each row's
 * HotKeyStr is observed, and a change raises OnValidation. Active rows listen to that event so a
 * row holding a rejected key can clear it once the key is free. Rows subscribe to OnValidation
 * only while the page is active, and _isActive lets Initialize swap rows without leaving old
 * handlers attached. The two mouse settings pass straight through to the manager.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using Avalonia.Collections;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Windows.DOM.Commands;
using TradeApp.Windows.DOM.Enums;

namespace TradeApp.ViewModels.Controls.Settings.Hotkeys
{
    internal sealed class DOMHotkeysSettingsViewModel : ViewModelBase, IHotkeyValidationProvider, IActivatableViewModel
    {
        /// <summary>
        /// Raised when a row's HotKeyStr observable emits, including the first value it emits as
        /// each row is built. Active rows handle it in their own validation.
        /// </summary>
        public event EventHandler OnValidation;

        private AvaloniaList<HotkeyCommandViewModel> _tradingItems;
        private AvaloniaList<HotkeyCommandViewModel> _actionItems;
        private AvaloniaList<HotkeyCommandViewModel> _mouseWheelActionItems;
        private AvaloniaList<HotkeyCommandViewModel> _centeringItems;
        private AvaloniaList<HotkeyCommandViewModel> _scalingItems;
        private ViewModelActivator _activator;
        /// <summary>
        /// True between activation and disposal of the activation scope. Initialize reads it to
        /// decide whether the rows it rebuilds must be deactivated and activated.
        /// </summary>
        private bool _isActive;

        public DOMHotkeysSettingsViewModel()
        {
            _activator = new ViewModelActivator();
            // These capacities are only initial sizes, and the lists grow as Initialize adds rows.
            ActionItems = new AvaloniaList<HotkeyCommandViewModel>(20);
            MouseWheelActionItems = new AvaloniaList<HotkeyCommandViewModel>(2);
            TradingItems = new AvaloniaList<HotkeyCommandViewModel>(20);
            CenteringItems = new AvaloniaList<HotkeyCommandViewModel>(3);
            ScalingItems = new AvaloniaList<HotkeyCommandViewModel>(3);

            SetDefaultsCommand = ReactiveCommand.Create(SetDefaults);
            SetEmptyHotkeysCommand = ReactiveCommand.Create(SetEmptyHotkeys);

            // Runs before WhenActivated is registered and while _isActive is false, so the rows
            // are built but not yet subscribed to OnValidation. OnActivated subscribes them later.
            Initialize();

            this.WhenActivated(OnActivated);
        }

        public AvaloniaList<HotkeyCommandViewModel> TradingItems
        {
            get { return _tradingItems; }
            set { _tradingItems = value; }
        }

        public AvaloniaList<HotkeyCommandViewModel> ActionItems
        {
            get { return _actionItems; }
            set { _actionItems = value; }
        }

        public AvaloniaList<HotkeyCommandViewModel> MouseWheelActionItems
        {
            get { return _mouseWheelActionItems; }
            set { _mouseWheelActionItems = value; }
        }

        public AvaloniaList<HotkeyCommandViewModel> CenteringItems
        {
            get { return _centeringItems; }
            set { _centeringItems = value; }
        }

        public AvaloniaList<HotkeyCommandViewModel> ScalingItems
        {
            get { return _scalingItems; }
            set { _scalingItems = value; }
        }

        public MouseWheelBtnCommandType DomMouseWheelBtnCommand
        {
            // There is no backing field because the value lives in the hotkeys manager, so every
            // instance of this page reads and writes the same setting.
            get { return ProgramCore.HotKeysManager.DomMouseWheelBtnCommand; }
            set
            {
                // Assigning the current value again returns early and raises no change
                // notification.
                if (DomMouseWheelBtnCommand == value)
                    return;

                ProgramCore.HotKeysManager.DomMouseWheelBtnCommand = value;

                RaisePropertyChanged(nameof(DomMouseWheelBtnCommand));
            }
        }

        public MouseTradeType MouseTradeTypeCommand
        {
            // Works like DomMouseWheelBtnCommand, but against the manager's
            // DomMouseTradeTypeCommand.
            get { return ProgramCore.HotKeysManager.DomMouseTradeTypeCommand; }
            set
            {
                if (MouseTradeTypeCommand == value)
                    return;

                ProgramCore.HotKeysManager.DomMouseTradeTypeCommand = value;

                RaisePropertyChanged(nameof(MouseTradeTypeCommand));
            }
        }

        public ReactiveCommand<Unit, Unit> SetDefaultsCommand { get; }

        public ReactiveCommand<Unit, Unit> SetEmptyHotkeysCommand { get; }

        public bool CheckKey(HotKey hotKey)
        {
            return true;
        }

        public ViewModelActivator Activator
        {
            get { return _activator; }
        }

        /// <summary>
        /// Rows fetch Title and Hint from the localizer on each read, so re-raising their
        /// notifications is enough to show the new language.
        /// </summary>
        internal void OnLanguageChanged()
        {
            foreach (HotkeyCommandViewModel commandViewModel in TradingItems)
            {
                commandViewModel.OnLanguageChanged();
            }

            foreach (HotkeyCommandViewModel commandViewModel in ActionItems)
            {
                commandViewModel.OnLanguageChanged();
            }

            foreach (HotkeyCommandViewModel commandViewModel in MouseWheelActionItems)
            {
                commandViewModel.OnLanguageChanged();
            }

            foreach (HotkeyCommandViewModel commandViewModel in CenteringItems)
            {
                commandViewModel.OnLanguageChanged();
            }

            foreach (HotkeyCommandViewModel commandViewModel in ScalingItems)
            {
                commandViewModel.OnLanguageChanged();
            }
        }

        #region Private Methods

        private void SetDefaults()
        {
            // The manager resets the DOM commands first, and Initialize then rebuilds every row
            // from the commands as they now stand.
            ProgramCore.HotKeysManager.SetDefaults(HotkeyType.DOM);
            Initialize();
        }

        private void SetEmptyHotkeys()
        {
            // Same flow as SetDefaults, except the manager empties the DOM commands' keys.
            ProgramCore.HotKeysManager.SetEmptyHotkeys(HotkeyType.DOM);
            Initialize();
        }

        private void Initialize()
        {
            // Rows rebuilt while the page is active are swapped: the old ones are released and
            // the new ones activated below.
            if (_isActive)
            {
                Deactivate();
            }

            TradingItems.Clear();
            ActionItems.Clear();
            MouseWheelActionItems.Clear();
            CenteringItems.Clear();
            ScalingItems.Clear();

            // Rows keep the manager's enumeration order within each list.
            foreach (HotkeyCommand command in ProgramCore.HotKeysManager[HotkeyType.DOM])
            {
                // Commands hidden in the current product menu get no row at all.
                if (!command.IsVisibleInCurrentProductMenu)
                {
                    continue;
                }

                HotkeyCommandViewModel vm = new HotkeyCommandViewModel(this, command);

                // WhenAnyValue emits the current HotKeyStr on subscription, so each new row raises
                // OnValidation once here and again when it reports a change.
                vm.WhenAnyValue(x => x.HotKeyStr).Subscribe(Vm_HotkeyStrChanged);

                // None, Tables and Hidden commands still get a row and a subscription but are
                // never listed. As a result they are not shown, activated or deactivated.
                switch (command.Group)
                {
                    case HotkeyGroup.None:
                    case HotkeyGroup.Tables:
                    case HotkeyGroup.Hidden:
                        break;
                    case HotkeyGroup.Action:
                        // Action commands of type ShowDensityLifetimeCommand go to the mouse-wheel
                        // list, and every other Action command goes to ActionItems.
                        if (command is ShowDensityLifetimeCommand)
                            MouseWheelActionItems.Add(vm);
                        else
                            ActionItems.Add(vm);
                        break;
                    case HotkeyGroup.Trading:
                        TradingItems.Add(vm);
                        break;
                    case HotkeyGroup.Centering:
                        CenteringItems.Add(vm);
                        break;
                    case HotkeyGroup.Scaling:
                        ScalingItems.Add(vm);
                        break;
                }
            }

            // Activate subscribes each new row and lets it run its validation once immediately.
            if (_isActive)
            {
                Activate();
            }
        }

        /// <summary>
        /// Unsubscribes every listed row from OnValidation. Rows that Initialize left out of the
        /// lists were never subscribed.
        /// </summary>
        private void Deactivate()
        {
            foreach (HotkeyCommandViewModel viewModel in TradingItems)
            {
                viewModel.Deactivate();
            }

            foreach (HotkeyCommandViewModel viewModel in ActionItems)
            {
                viewModel.Deactivate();
            }

            foreach (HotkeyCommandViewModel viewModel in MouseWheelActionItems)
            {
                viewModel.Deactivate();
            }

            foreach (HotkeyCommandViewModel viewModel in CenteringItems)
            {
                viewModel.Deactivate();
            }

            foreach (HotkeyCommandViewModel viewModel in ScalingItems)
            {
                viewModel.Deactivate();
            }
        }

        private void Activate()
        {
            foreach (HotkeyCommandViewModel viewModel in TradingItems)
            {
                viewModel.Activate();
            }

            foreach (HotkeyCommandViewModel viewModel in ActionItems)
            {
                viewModel.Activate();
            }

            foreach (HotkeyCommandViewModel viewModel in MouseWheelActionItems)
            {
                viewModel.Activate();
            }

            foreach (HotkeyCommandViewModel viewModel in CenteringItems)
            {
                viewModel.Activate();
            }

            foreach (HotkeyCommandViewModel viewModel in ScalingItems)
            {
                viewModel.Activate();
            }
        }

        private void OnActivated(ReactiveUI.Primitives.Disposables.MultipleDisposable disposable)
        {
            // Rows are activated before _isActive is set, and the disposable below reverses both
            // in the opposite order when the view deactivates.
            Activate();

            _isActive = true;

            // The disposal callback walks the lists as they are at that moment, so rows Initialize
            // created during activation are the ones released.
            Disposable.Create(() =>
            {
                _isActive = false;
                Deactivate();
            }).DisposeWith(disposable);
        }

        /// <summary>
        /// The new string is not used, and any change just prompts every active row to re-check its
        /// pending key.
        /// </summary>
        private void Vm_HotkeyStrChanged(string s)
        {
            OnValidation?.Invoke(this, EventArgs.Empty);
        }

        #endregion Private Methods
    }
}
