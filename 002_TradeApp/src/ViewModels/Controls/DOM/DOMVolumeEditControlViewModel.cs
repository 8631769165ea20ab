/*
 * View model for a popup that edits one preset volume slot of a DOM window: its value, whether it
 * is in USD, and a lock flag. Setting PanelEditVolumeVisibleIndex to a 1-based slot number loads
 * that slot from the owner's UserSettings.Volumes and places the panel over the matching DealsArea
 * button. Setting it to 0 clears the owner's editing flags and posts a hide of the popup.
 * ApplyValue writes the edits back and saves a clone of the settings keyed by the symbol's hash
 * code. OnUpdateTheme takes the brushes from the owner's render settings, or from the defaults
 * while there is no owner.
 */
#region Using directives

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using ReactiveUI;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using TradeApp.Core.Configuration;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Docking.Documents;
using DOMUserConfig = TradeApp.Models.Configuration.DOM.DOMUserConfig;

#endregion

namespace TradeApp.ViewModels.Controls.DOM
{
    internal class DOMVolumeEditControlViewModel : ViewModelBase, IActivatableViewModel
    {
        #region Fields

        private readonly DomViewModel ownerViewModel;
        private Avalonia.Media.SolidColorBrush _checkBrush;
        private Avalonia.Media.SolidColorBrush _closeBrush;
        private Avalonia.Media.StreamGeometry _lockPath;
        /// <summary>
        /// 0 means no slot is open. Any other value is 1-based, so index 3 reads Volumes[2] and
        /// VolumeButtons[2].
        /// </summary>
        private int _panelEditVolumeVisibleIndex;
        private int _editorWidth;
        private Avalonia.Thickness _panelMargin;
        private int _editorHeight;
        private Avalonia.Media.SolidColorBrush _text02Brush;
        private Avalonia.Media.SolidColorBrush _icon2Brush;
        private Avalonia.Media.SolidColorBrush _themeBackground2Brush;
        /// <summary>
        /// Shared by every instance and filled once, by the static constructor, from application
        /// resources.
        /// </summary>
        private static Avalonia.Media.StreamGeometry locked;
        private static Avalonia.Media.StreamGeometry unLocked;
        private readonly ViewModelActivator _activator;
        private bool _panelVisible;
        private int _panelShiftX;
        private int _panelShiftY;
        private int _panelWidth;
        private bool _inUSDValue;
        private decimal? _volumeValue;
        private int _panelHeight;
        private bool _lockState;

        #endregion

        #region Properties

        public static Avalonia.Media.StreamGeometry Locked
        {
            get { return locked; }
            set { locked = value; }
        }
        public static Avalonia.Media.StreamGeometry UnLocked
        {
            get { return unLocked; }
            set { unLocked = value; }
        }

        public ViewModelActivator Activator => _activator;

        public SolidColorBrush CheckBrush
        {
            get { return _checkBrush; }
            set
            {
                if (value == _checkBrush) return;
                _checkBrush = value;
                RaisePropertyChanged(nameof(CheckBrush));
            }
        }
        public SolidColorBrush CloseBrush
        {
            get { return _closeBrush; }
            set
            {
                if (value == _closeBrush) return;
                _closeBrush = value;
                RaisePropertyChanged(nameof(CloseBrush));
            }
        }
        public StreamGeometry LockPath
        {
            get { return _lockPath; }
            set
            {
                if (value == _lockPath) return;
                _lockPath = value;
                RaisePropertyChanged(nameof(LockPath));
            }
        }
        public SolidColorBrush Text02Brush
        {
            get { return _text02Brush; }
            set { this.RaiseAndSetIfChanged(ref _text02Brush, value); }
        }

        public SolidColorBrush Icon2Brush
        {
            get { return _icon2Brush; }
            set { this.RaiseAndSetIfChanged(ref _icon2Brush, value); }
        }
        public SolidColorBrush ThemeBackground2Brush
        {
            get { return _themeBackground2Brush; }
            set { this.RaiseAndSetIfChanged(ref _themeBackground2Brush, value); }
        }
        public bool PanelVisible
        {
            get { return _panelVisible; }
            internal set
            {
                if (value == _panelVisible) return;
                _panelVisible = value;
                RaisePropertyChanged(nameof(PanelVisible));
            }
        }
        public int PanelShiftX
        {
            get { return _panelShiftX; }
            internal set
            {
                if (value == _panelShiftX) return;
                _panelShiftX = value;
                RaisePropertyChanged(nameof(PanelShiftX));
            }
        }
        public int PanelShiftY
        {
            get { return _panelShiftY; }
            internal set
            {
                if (value == _panelShiftY) return;
                _panelShiftY = value;
                RaisePropertyChanged(nameof(PanelShiftY));
            }
        }
        public int PanelWidth
        {
            get { return _panelWidth; }
            internal set
            {
                if (value == _panelWidth) return;
                _panelWidth = value;
                RaisePropertyChanged(nameof(PanelWidth));
            }
        }
        public bool InUSDValue
        {
            get { return _inUSDValue; }
            set
            {
                if (value == _inUSDValue) return;
                _inUSDValue = value;
                RaisePropertyChanged(nameof(InUSDValue));
            }
        }
        public decimal? VolumeValue
        {
            get { return _volumeValue; }
            set
            {
                // Null is turned into 0, so this setter never stores null. Only the field's
                // initial default is null.
                decimal num = value ?? 0;

                if (!value.HasValue)
                {
                    num = 0.0M;
                    value = num;
                }

                if (value == _volumeValue) return;

                _volumeValue = value;
                RaisePropertyChanged(nameof(VolumeValue));
                // Each real change re-runs UpdateBounds, so the panel picks up the button's
                // current bounds.
                UpdateBounds();
            }
        }
        public int PanelHeight
        {
            get { return _panelHeight; }
            internal set
            {
                if (value == _panelHeight) return;
                _panelHeight = value;
                RaisePropertyChanged(nameof(PanelHeight));
            }
        }
        public int PanelEditVolumeVisibleIndex
        {
            get { return _panelEditVolumeVisibleIndex; }
            internal set
            {
                if (value == _panelEditVolumeVisibleIndex) return;

                // Order matters. PanelVisible follows the index, then Update either loads the slot
                // or posts the hide. After that come the notifications and the owner window's
                // middle refresh, and last AutomationID, which embeds the index.
                _panelEditVolumeVisibleIndex = value;
                PanelVisible = _panelEditVolumeVisibleIndex > 0;

                Update();

                RaisePropertyChanged(nameof(PanelEditVolumeVisibleIndex));
                ownerViewModel?.OwnerWindow?.UpdateMiddle();
                RaisePropertyChanged(nameof(AutomationID));
            }
        }
        /// <summary>
        /// The setter raises no change. UpdateBounds raises EditorWidth and EditorHeight itself
        /// after setting both.
        /// </summary>
        public int EditorWidth
        {
            get { return _editorWidth; }
            set { _editorWidth = value; }
        }
        public Avalonia.Thickness PanelMargin
        {
            get { return _panelMargin; }
            internal set
            {
                if (value == _panelMargin) return;
                _panelMargin = value;
                RaisePropertyChanged(nameof(PanelMargin));
            }
        }
        public int EditorHeight
        {
            get { return _editorHeight; }
            set { _editorHeight = value; }
        }
        public bool LockState
        {
            // The setter neither notifies nor refreshes LockPath. InvertLockState and Update call
            // Initialize afterwards to swap the icon.
            get { return _lockState; }
            set
            {
                _lockState = value;
            }
        }
        /// <summary>
        /// Read from the default settings' theme each time it is accessed. OnUpdateTheme raises its
        /// change so bindings read it again.
        /// </summary>
        internal static ThemeVariant DOMTheme => TradeApp.Core.Configuration.ConfigManager.GetAvaloniaTheme(DomViewModel.DefaultSettings.InterfaceTheme);
        /// <summary>
        /// Index 2 in a window whose ID is 7 gives "2_7". With no owner window, the part after the
        /// underscore is empty.
        /// </summary>
        internal string AutomationID => $"{PanelEditVolumeVisibleIndex}_{ownerViewModel?.OwnerWindow?.ID ?? string.Empty}";

        #endregion

        #region Implementation

        public DOMVolumeEditControlViewModel(DomViewModel ownerViewModel)
        {
            // Both brushes start transparent until OnUpdateTheme replaces them below.
            _closeBrush = new SolidColorBrush(Colors.Transparent);
            _checkBrush = new SolidColorBrush(Colors.Transparent);
            _activator = new ViewModelActivator();

            PanelVisible = true;
            // Initialize and OnUpdateTheme run before ownerViewModel is assigned, so OnUpdateTheme
            // takes its null branch and uses DomViewModel.DefaultSettings.
            Initialize();
            OnUpdateTheme();

            this.ownerViewModel = ownerViewModel;
        }

        static DOMVolumeEditControlViewModel()
        {
            object resource = null;

            // With no current application, both lookups are skipped and the icons stay null, which
            // leaves LockPath null.
            Avalonia.Application.Current?.TryGetResource("locked", out resource);

            Locked = resource as StreamGeometry;

            Avalonia.Application.Current?.TryGetResource("unlocked", out resource);

            UnLocked = resource as StreamGeometry;
        }

        public void Update()
        {
            // The owner flags are written before the window check, so a 0 index unblocks hotkeys
            // even when the window is gone or closing.
            ownerViewModel.IsHotkeysBlocked = ownerViewModel.IsVolumeEditing = PanelEditVolumeVisibleIndex > 0;

            var ownerWindow = ownerViewModel.OwnerWindow;

            if (ownerWindow is null || ownerWindow.IsDisposing)
                return;

            if (PanelEditVolumeVisibleIndex != 0)
            {
                // The slot's nullable Value must hold a value here. Initialize then swaps the lock
                // icon to match the loaded LockState.
                VolumeValue = ownerViewModel.UserSettings.Volumes[PanelEditVolumeVisibleIndex - 1].Value.Value;
                InUSDValue = ownerViewModel.UserSettings.Volumes[PanelEditVolumeVisibleIndex - 1].IsUSD;
                LockState = ownerViewModel.UserSettings.Volumes[PanelEditVolumeVisibleIndex - 1].IsLocked;

                Initialize();
                UpdateBounds();

                return;
            }

            // The hide is queued on the UI thread instead of running inside this call.
            Dispatcher.UIThread.Post(() => ownerViewModel.ChangeVolumeEditPopupVisibility(false));
        }

        public void ApplyValue(int val = 0)
        {
            // 0 selects the open slot. A nonzero val names a 1-based slot directly.
            val = val == 0 ? PanelEditVolumeVisibleIndex : val;

            // Writes the value, the USD flag and the symbol text into the slot, then has the deals
            // area recompute its bounds.
            ownerViewModel.UserSettings.Volumes[val - 1].UpdateVolumeValue(VolumeValue.Value, InUSDValue, ownerViewModel.Symbol?.ToString() ?? string.Empty);
            ownerViewModel.UserSettings.Volumes[val - 1].IsLocked = LockState;

            ownerViewModel.OwnerWindow?.DealsArea?.UpdateBounds();

            // The settings store is keyed by the symbol's hash code, or -1 when there is no
            // symbol. The same key, as an invariant-culture string, is passed to Clone.
            int hashCode = ownerViewModel.Symbol?.GetHashCode() ?? -1;

            DOMUserConfig.AddOrUpdateSettings(hashCode, ownerViewModel.UserSettings.Clone(hashCode.ToString(CultureInfo.InvariantCulture)), true);
            ownerViewModel.UpdateMiddle();
        }

        public bool EndEditing()
        {
            // Returns false, and saves nothing, when no edit is open.
            if (!ownerViewModel.IsVolumeEditing) return false;

            ApplyValue(0);

            // Index 0 makes Update clear the owner's editing and hotkey flags and post the popup
            // hide.
            PanelEditVolumeVisibleIndex = 0;
            Update();

            return true;
        }
        public void UpdateBounds()
        {
            var ownerWindow = ownerViewModel.OwnerWindow;

            if (ownerWindow is null || ownerWindow.IsDisposing)
                return;

            // With no slot selected or no deals area, nothing changes and the last layout stays.
            if (PanelEditVolumeVisibleIndex != 0 && ownerWindow.DealsArea != null)
            {
                PanelVisible = true;
                // The button's bounds in the window: its bounds moved by the deals area's shift.
                var volumeButton = ownerWindow.DealsArea.VolumeButtons[PanelEditVolumeVisibleIndex - 1];
                // Fractional bounds are cut to int by the casts below.
                Rect rect = volumeButton.Bounds.Translate(volumeButton.Shift);
                EditorWidth = (int)rect.Width;
                EditorHeight = (int)rect.Height;
                PanelShiftX = (int)rect.Left;
                PanelShiftY = (int)rect.Top;
                // The panel keeps the button's height and reaches 108 past its right edge.
                PanelWidth = (int)rect.Width + 108;
                PanelHeight = (int)rect.Height;
                RaisePropertyChanged(nameof(EditorWidth));
                RaisePropertyChanged(nameof(EditorHeight));

                // The bottom reserve is PositionHeight + 2 only when the owner has a position and
                // bottom trade stats are shown. Otherwise it is 0.
                double margin = ownerViewModel.HasPosition && TradeApp.Core.ProgramCore.ConfigManager.DOM.DisplayBottomTradeStats? DomViewModel.PositionHeight + 2: 0; 

                // A button at (10, 40) sized 60x20 in a 300x500 window with no reserve gives
                // PanelWidth 168 and margins 10, 40, 300-168-10 = 122 and 500-20-40 = 440.
                PanelMargin = new Avalonia.Thickness(PanelShiftX, PanelShiftY, ownerWindow.Bounds.Width - PanelWidth - PanelShiftX, ownerWindow.Bounds.Height - PanelHeight - PanelShiftY - margin);
            }
        }
        public void InvertLockState()
        {
            // The flag is saved only on the next ApplyValue. Initialize updates the icon right
            // away.
            LockState = !LockState;
            Initialize();
        }
        internal void OnUpdateTheme()
        {
            // ownerViewModel is still null during construction, hence the fallback to the
            // defaults.
            var renderSettings = (ownerViewModel == null) ? DomViewModel.DefaultSettings : ownerViewModel.RenderSettings;

            ThemeBackground2Brush = renderSettings.Background3BgBrush;
            Text02Brush = renderSettings.Text02Brush;
            Icon2Brush = ColorsUtility.GetBrush("icon_2_brush");
            CloseBrush = ColorsUtility.GetBrush("stable_icon_error_brush");
            CheckBrush = ColorsUtility.GetBrush("stable_icon_success_brush");

            RaisePropertyChanged(nameof(DOMTheme));
        }
        private void Initialize()
        {
            // Holds null if the resource lookup in the static constructor found nothing.
            LockPath = LockState ? Locked : UnLocked;
        }

        #endregion
    }
}
