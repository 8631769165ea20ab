/*
 * Lists the watchlist hotkey commands visible in the current product menu as editable item view
 * models. The list is rebuilt from the hotkey manager at construction, after resetting to defaults
 * and after clearing all hotkeys. Items are activated and deactivated together with the page, and
 * _isActive lets a rebuild during activation pass that state to the new items. A change to any
 * item's hotkey text raises OnValidation so a listener can recheck keys.
 */
using Avalonia.Collections;
using ReactiveUI;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Interfaces;

namespace TradeApp.ViewModels.Controls.Settings.Hotkeys;

internal sealed class WatchListHotkeysSettingsViewModel : ViewModelBase, IHotkeyValidationProvider, IActivatableViewModel
{
    private readonly ViewModelActivator _activator;

    private readonly ReactiveCommand<Unit, Unit> _setDefaultsCommand;
    private readonly ReactiveCommand<Unit, Unit> _setEmptyHotkeysCommand;

    private AvaloniaList<HotkeyCommandViewModel> _items;
    /// <summary>
    /// Tracks whether the page is active, so Init deactivates old items and activates new ones only
    /// in that case.
    /// </summary>
    private bool _isActive;

    public WatchListHotkeysSettingsViewModel()
    {
        _activator = new ViewModelActivator();
        Items = new AvaloniaList<HotkeyCommandViewModel>(5);

        _setDefaultsCommand = ReactiveCommand.Create(SetDefaults);
        _setEmptyHotkeysCommand = ReactiveCommand.Create(SetEmptyHotKeys);

        Init();

        this.WhenActivated(disposables =>
        {
            foreach (HotkeyCommandViewModel vm in Items)
            {
                vm.Activate();
            }

            _isActive = true;

            Disposable.Create(() =>
            {
                _isActive = false;
                foreach (HotkeyCommandViewModel vm in Items)
                {
                    vm.Deactivate();
                }
            }).DisposeWith(disposables);
        });
    }

    public event EventHandler? OnValidation;

    public AvaloniaList<HotkeyCommandViewModel> Items
    {
        get => _items;
        set => _items = value;
    }

    public ReactiveCommand<Unit, Unit> SetDefaultsCommand => _setDefaultsCommand;

    public ReactiveCommand<Unit, Unit> SetEmptyHotkeysCommand => _setEmptyHotkeysCommand;

    public ViewModelActivator Activator => _activator;

    /// <summary>
    /// Every key is accepted on this page.
    /// </summary>
    public bool CheckKey(HotKey hotKey)
    {
        return true;
    }

    internal void OnLanguageChanged()
    {
        foreach (HotkeyCommandViewModel val in Items)
        {
            val.OnLanguageChanged();
        }
    }

    private void SetDefaults()
    {
        // The manager resets the stored hotkeys first, and Init then rebuilds the items from the
        // updated list.
        ProgramCore.HotKeysManager.SetDefaults(HotkeyType.Watchlist);
        Init();
    }

    private void SetEmptyHotKeys()
    {
        ProgramCore.HotKeysManager.SetEmptyHotkeys(HotkeyType.Watchlist);
        Init();
    }

    private void Init()
    {
        // Items rebuilt while the page is active are swapped: the old ones are released here and
        // the new ones activated below.
        if (_isActive)
        {
            foreach (HotkeyCommandViewModel vm in Items)
            {
                vm.Deactivate();
            }
        }

        Items.Clear();

        // Copies the manager's watchlist commands into a list before iterating over them.
        IReadOnlyList<HotkeyCommand> collection = [.. ProgramCore.HotKeysManager[HotkeyType.Watchlist]];
        for (int i = 0; i < collection.Count; i++)
        {
            HotkeyCommand command = collection[i];
            if (command.IsVisibleInCurrentProductMenu)
            {
                HotkeyCommandViewModel hotkeyCommandViewModel = new(this, command);
                // WhenAnyValue emits the current HotKeyStr at subscription, so building the list
                // raises OnValidation once per visible item, and again on every later edit.
                hotkeyCommandViewModel.WhenAnyValue(x => x.HotKeyStr).Subscribe(OnValidationEvent);
                Items.Add(hotkeyCommandViewModel);
            }
        }

        if (_isActive)
        {
            foreach (HotkeyCommandViewModel vm in Items)
            {
                vm.Activate();
            }
        }
    }

    /// <summary>
    /// The hotkey text is not passed on; listeners get only the sender and empty args.
    /// </summary>
    private void OnValidationEvent(string hotKeyStr)
    {
        OnValidation?.Invoke(this, EventArgs.Empty);
    }
}
