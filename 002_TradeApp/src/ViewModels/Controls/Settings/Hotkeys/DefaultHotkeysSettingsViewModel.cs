/*
 * Builds the default hotkey settings page from the manager's HotkeyType.Default commands, routing
 * Action commands to ActionItems and Tables commands to TableItems. Each row's HotKeyStr change
 * raises OnValidation. Rows listen to that event only while the page is active, and _isActive lets
 * Initialize re-subscribe rows it rebuilds. SetDefaults and SetEmptyHotkeys reset the manager's
 * Default commands and then rebuild all rows.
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

namespace TradeApp.ViewModels.Controls.Settings.Hotkeys
{
    internal sealed class DefaultHotkeysSettingsViewModel : ViewModelBase, IHotkeyValidationProvider, IActivatableViewModel
    {
        /// <summary>
        /// Raised when a row's HotKeyStr observable emits, including the initial value emitted as
        /// each row is built.
        /// </summary>
        public event EventHandler OnValidation;

        private AvaloniaList<HotkeyCommandViewModel> _actionItems;
        private AvaloniaList<HotkeyCommandViewModel> _tableItems;
        private ViewModelActivator _activator;
        /// <summary>
        /// Set while the ReactiveUI activation scope is live, and Initialize consults it before and
        /// after rebuilding.
        /// </summary>
        private bool _isActive;

        public DefaultHotkeysSettingsViewModel()
        {
            _activator = new ViewModelActivator();
            ActionItems = new AvaloniaList<HotkeyCommandViewModel>(5);
            TableItems = new AvaloniaList<HotkeyCommandViewModel>(5);

            SetDefaultsCommand = ReactiveCommand.Create(SetDefaults);
            SetEmptyHotkeysCommand = ReactiveCommand.Create(SetEmptyHotkeys);

            // Called while inactive, so rows are created without an OnValidation subscription
            // until OnActivated runs.
            Initialize();

            this.WhenActivated(OnActivated);
        }

        public AvaloniaList<HotkeyCommandViewModel> ActionItems
        {
            get { return _actionItems; }
            set { _actionItems = value; }
        }

        public AvaloniaList<HotkeyCommandViewModel> TableItems
        {
            get { return _tableItems; }
            set { _tableItems = value; }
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
        /// Title and Hint are read from the localizer on demand, so each row only needs to re-raise
        /// their notifications.
        /// </summary>
        internal void OnLanguageChanged()
        {
            foreach (HotkeyCommandViewModel commandViewModel in ActionItems)
            {
                commandViewModel.OnLanguageChanged();
            }

            foreach (HotkeyCommandViewModel commandViewModel in TableItems)
            {
                commandViewModel.OnLanguageChanged();
            }
        }

        #region Private Methods

        private void SetDefaults()
        {
            // The manager resets the Default set first, and the rows are then rebuilt to reflect
            // it.
            ProgramCore.HotKeysManager.SetDefaults(HotkeyType.Default);
            Initialize();
        }

        private void SetEmptyHotkeys()
        {
            ProgramCore.HotKeysManager.SetEmptyHotkeys(HotkeyType.Default);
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

            ActionItems.Clear();
            TableItems.Clear();

            // Rows keep the manager's enumeration order, and commands hidden in the current
            // product menu are skipped.
            foreach (HotkeyCommand command in ProgramCore.HotKeysManager[HotkeyType.Default])
            {
                if (!command.IsVisibleInCurrentProductMenu)
                {
                    continue;
                }

                HotkeyCommandViewModel vm = new HotkeyCommandViewModel(this, command);

                // Subscribing emits the current HotKeyStr immediately, so building a row raises
                // OnValidation once.
                vm.WhenAnyValue(x => x.HotKeyStr).Subscribe(Vm_HotkeyStrChanged);

                // A group not named in this switch, like None and Hidden, adds no row to either
                // list, so that row is never shown or activated.
                switch (command.Group)
                {
                    case HotkeyGroup.None:
                    case HotkeyGroup.Hidden:
                        break;
                    case HotkeyGroup.Action:
                        ActionItems.Add(vm);
                        break;
                    case HotkeyGroup.Tables:
                        TableItems.Add(vm);
                        break;
                }
            }

            if (_isActive)
            {
                // Subscribes the new rows and lets each run its validation at once.
                Activate();
            }
        }

        private void Deactivate()
        {
            foreach (HotkeyCommandViewModel viewModel in ActionItems)
            {
                viewModel.Deactivate();
            }

            foreach (HotkeyCommandViewModel viewModel in TableItems)
            {
                viewModel.Deactivate();
            }
        }

        private void Activate()
        {
            foreach (HotkeyCommandViewModel viewModel in ActionItems)
            {
                viewModel.Activate();
            }

            foreach (HotkeyCommandViewModel viewModel in TableItems)
            {
                viewModel.Activate();
            }
        }

        private void OnActivated(ReactiveUI.Primitives.Disposables.MultipleDisposable disposable)
        {
            // Rows subscribe before _isActive turns true. On disposal the flag is cleared first
            // and the rows are then unsubscribed.
            Activate();

            _isActive = true;

            // Deactivate walks the lists as they are at disposal time, so rows rebuilt by
            // Initialize while active are released too.
            Disposable.Create(() =>
            {
                _isActive = false;
                Deactivate();
            }).DisposeWith(disposable);
        }

        /// <summary>
        /// The string argument is ignored, and any change asks every active row to re-check its
        /// pending key.
        /// </summary>
        private void Vm_HotkeyStrChanged(string s)
        {
            OnValidation?.Invoke(this, EventArgs.Empty);
        }

        #endregion Private Methods
    }
}
