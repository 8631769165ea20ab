/*
 * Captures a key combination on key release, stores it as LocalHotKey on the
 * HotkeyCommandViewModel in the DataContext, and shows it as text; ClearHotkeyCommand resets both
 * to empty.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ReactiveUI;
using System;
using System.Windows.Input;
using TradeApp.Controls;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Controls.Settings.Hotkeys;

namespace TradeApp.Controls
{
    public partial class HotKeyBox : TextBoxPreviewKey
    {
        public ICommand ClearHotkeyCommand { get; }

        public HotKeyBox()
        {
            InitializeComponent();
            KeyUp += OnKeyUp;
            ClearHotkeyCommand = ReactiveCommand.Create(ClearHotkey);
        }

        private HotkeyCommandViewModel? ViewModel => DataContext as HotkeyCommandViewModel;

        private void OnKeyUp(object? sender, KeyEventArgs a)
        {
            a.Handled = true;

            var hotKey = new HotKey(HotKeysManager.NormalizeKey(a.Key), a.KeyModifiers);
            if (ViewModel is not null)
                ViewModel.LocalHotKey = hotKey;

            Text = hotKey.ToString();

            // Text is kept only when it matches the view model's HotKeyStr exactly, compared
            // ordinally after the assignment above; otherwise the box shows empty. Without a view
            // model the text stays.
            if (ViewModel is not null && !string.Equals(ViewModel.HotKeyStr, Text, StringComparison.Ordinal))
                Text = string.Empty;
        }

        private void ClearHotkey()
        {
            if (ViewModel is not null)
                ViewModel.LocalHotKey = null;

            Text = string.Empty;
        }
    }
}
