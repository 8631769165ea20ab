/*
 * A popup for editing the volume rows of a DOM view. Each row's numeric editor sends its key,
 * value and focus events to handlers here, which forward them to the bound view model. A submenu
 * button toggles a separate context menu window holding two apply commands. The shared
 * _suppressValueChanged flag stops value changes made by the view model's own recalculation from
 * being fed back into it. Binding a new view model hooks its volume-mode callback so that changing
 * mode hides the menu.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

using System;
using System.Collections.Generic;

using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Controls.DOM;
using TradeApp.ViewModels.Controls.Settings;
using TradeApp.ViewModels.Docking.Documents;

using Braroro.Utils;


namespace TradeApp.Controls.DOM;

public partial class DOMVolumeEditPopup : UserControl, IContextMenuRoot
{
    #region Data members

    /// <summary>
    /// Created on the first ShowContextMenu and reused afterwards. It is null until then, so every
    /// member that touches it checks for null first.
    /// </summary>
    private ContextMenuWindow _contextMenuWindow;
    /// <summary>
    /// Set while the view model recalculates or adjusts a row, so editor value changes caused by
    /// that work are not sent back into RecalculateVolumeRow.
    /// </summary>
    private bool _suppressValueChanged;
    private readonly List<Control> _menuItems;

    /// <summary>
    /// Bubbling event raised once the menu window has been shown, so ancestors can react to the
    /// menu opening.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> MenuOpenedEvent =
        RoutedEvent.Register<ContextMenuRoot, RoutedEventArgs>(nameof(OnMenuOpened), RoutingStrategies.Bubble);

    #endregion
    
    #region Properties

    /// <summary>
    /// Null when DataContext is any other type. The handlers below dereference it without a check,
    /// so they rely on the popup being bound to this view model type.
    /// </summary>
    internal DOMVolumeEditPopupViewModel ViewModel => DataContext as DOMVolumeEditPopupViewModel;

    #endregion
    
    #region Constructor

    public DOMVolumeEditPopup()
    {
        InitializeComponent();
    }

    #endregion

    #region Public

    public List<Control> Controls => _menuItems;
    
    /// <summary>
    /// Removes the ":open" pseudo-class that ShowContextMenu added. The window is only hidden, not
    /// closed, so it can be shown again.
    /// </summary>
    public void HideContextMenu()
    {
        PseudoClasses.Remove(":open");
        _contextMenuWindow?.HideMenu();
    }

    public void CloseMenuWindow()
    {
        _contextMenuWindow?.CloseMenuWindow();
    }

    /// <summary>
    /// Returns false when no menu window has been created yet.
    /// </summary>
    public bool CheckContextMenuActive()
    {
        return _contextMenuWindow != null && _contextMenuWindow.CheckActive();
    }

    #endregion

    #region Interactive (Avalonia events - RoutedEvent)

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (ViewModel != null)
        {
            // Assigned again on every DataContext change, so a volume-mode change in the current
            // view model hides an open submenu.
            ViewModel.ChangeVolumeModeCallback = HideContextMenu;
        }
    }

    public event EventHandler<RoutedEventArgs> OnMenuOpened
    {
        add => AddHandler(MenuOpenedEvent, value);
        remove => RemoveHandler(MenuOpenedEvent, value);
    }

    #endregion

    #region Private

    /// <summary>
    /// Checks only visibility, so a hidden window that still exists counts as closed.
    /// </summary>
    private bool IsContextMenuOpened => _contextMenuWindow != null && _contextMenuWindow.IsVisible;

    /// <summary>
    /// Wraps each item in a ThemeVariantScope that uses the DOM's theme variant. The tooltip brush
    /// comes from the interface-theme resources; if the key is not found, the "as IBrush" cast
    /// leaves it null.
    /// </summary>
    private List<Control> CreateSubMenuItems()
    {
        string theme = DomViewModel.DefaultSettings.InterfaceTheme.GetDescription();

        ThemesManager.GetResources(DomViewModel.DefaultSettings.InterfaceTheme)
            .TryGetResource("text_01_brush", ViewModel.DOMTheme, out object menuItemBrush);

        ContextMenuItem applyForAll = new()
        {
            ItemText = { Text = ProgramCore.Localizer["DOMVolumeEditContextMenuApplyForAll"] },
            TooltipForegroundBrush = menuItemBrush as IBrush,
            ToolTip = ProgramCore.Localizer["DOMVolumeEditContextMenuApplyForAllHint"],
            Command = ViewModel.ApplyForAllCommand,
            Classes = { theme }
        };

        ThemeVariantScope applyForAllScope = new()
        {
            RequestedThemeVariant = ViewModel.DOMTheme,
            Child = applyForAll
        };

        // The item text is the localized prefix with the exchange name appended directly after it,
        // with no separator added.
        ContextMenuItem applyForExchange = new()
        {
            ItemText = { Text = $"{ProgramCore.Localizer["DOMVolumeEditContextMenuApplyForExchange"]}{ViewModel.ExchangeName}" },
            TooltipForegroundBrush = menuItemBrush as IBrush,
            ToolTip = ProgramCore.Localizer["DOMVolumeEditContextMenuApplyForExchangeHint"],
            Command = ViewModel.ApplyForExchangeCommand,
            Classes = { theme }
        };

        ThemeVariantScope applyForExchangeScope = new()
        {
            RequestedThemeVariant = ViewModel.DOMTheme,
            Child = applyForExchange
        };

        return [applyForAllScope, applyForExchangeScope];
    }

    /// <summary>
    /// Toggles the menu: hides it if it is visible and shows it otherwise.
    /// </summary>
    private void HandleSubMenuButtonClick(object sender, RoutedEventArgs e)
    {
        if (IsContextMenuOpened)
        {
            HideContextMenu();
        }
        else
        {
            ShowContextMenu();
        }
    }

    private void ShowContextMenu()
    {
        // Для отображения окна необходимо найти TopLevel, на котором отображается наш элемент
        if (TopLevel.GetTopLevel(this) is not ContextMenuWindow parent)
        {
            return;
        }

        if (IsContextMenuOpened)
        {
            return;
        }

        List<Control> menuItems = CreateSubMenuItems();

        // Because of ??=, the window and its items are built only on the first show; later shows
        // reuse them.
        _contextMenuWindow ??= new ContextMenuWindow(menuItems, parent)
        {
            // По-умолчанию WindowStartupLocation = CenterOwner, но при этом не учитываться позиции окна
            WindowStartupLocation = WindowStartupLocation.Manual,
            Background = parent.Background,
            Foreground = parent.Foreground,
            Classes = { DomViewModel.DefaultSettings.InterfaceTheme.GetDescription() }
        };

        // The point is one unit past the popup's right edge and five units above the submenu
        // button's top, converted to screen pixels. For example, width 200 and button Y 40 give
        // the local point (201, 35).
        PixelPoint point = this.PointToScreen(new Point(Bounds.Width + 1, SubMenuButton.Bounds.Y - 5));

        _contextMenuWindow.ShowWindow(point);

        PseudoClasses.Add(":open");

        RaiseEvent(new RoutedEventArgs(MenuOpenedEvent));
    }

    private void OnVolumeValueKeyUp(object sender, KeyEventArgs e)
    {
        // Ignores editors that are not bound to a volume row.
        if (sender is not NumericUpDownExtended { DataContext: VolumeItemInfoViewModel itemViewModel })
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                ViewModel.Close();
                break;

            // Enter makes the edited row the active volume through its Order, then hides the menu
            // and closes the popup. Escape closes the popup without changing the active index.
            case Key.Enter:
                ViewModel.DOMViewModel.UserSettings.VolumesConfig.ActiveVolumeIndex = itemViewModel.Order;
                HideContextMenu();
                ViewModel.Close();
                break;
        }
    }

    private void OnNumericUpDownValueChanged(object sender, NumericUpDownValueChangedEventArgs e)
    {
        if (sender is not NumericUpDownExtended numericUpDown)
        {
            return;
        }

        // A cleared editor is neither validated nor recalculated.
        if (e.NewValue == null)
        {
            return;
        }

        if (numericUpDown.DataContext is not VolumeItemInfoViewModel volumeItem)
        {
            return;
        }

        // Range check for leverage rows only. With a maximum of 50, a value of 60 or -1 adds
        // "errorLeverage", while 20 removes it. This runs before the OldValue check, so even the
        // first value assigned is flagged.
        if (volumeItem.VolumeMode == Core.Enums.LocalVolumeModeType.Leverage &&
            volumeItem.ValueMaximum != null)
        {
            if (e.NewValue > volumeItem.ValueMaximum ||
                e.NewValue < 0)
            {
                if (!numericUpDown.Classes.Contains("errorLeverage"))
                {
                    numericUpDown.Classes.Add("errorLeverage");
                }
            }
            else
            {
                numericUpDown.Classes.Remove("errorLeverage");
            }
        }

        // A null OldValue marks the editor's first assignment; only the error flag above applies
        // to it.
        if (e.OldValue == null)
        {
            return;
        }

        if (_suppressValueChanged)
        {
            return;
        }

        _suppressValueChanged = true;
        // The cast cannot fail because a null NewValue returned earlier.
        ViewModel.RecalculateVolumeRow((decimal)e.NewValue, volumeItem.Order, volumeItem.VolumeMode);
        _suppressValueChanged = false;
    }

    private void OnVolumeValueIsFocusedChanged(object sender, EventArgs e)
    {
        if (sender is not NumericUpDownExtended numericUpDown)
        {
            return;
        }

        if (numericUpDown.DataContext is not VolumeItemInfoViewModel volumeItem)
        {
            return;
        }

        if (volumeItem.IsFocused)
        {
            // Queued at Loaded priority instead of called directly, so the text is selected after
            // the current focus event has finished.
            Dispatcher.UIThread.Post(() => UserControlUtility.NumericUpDownSelectAll(numericUpDown), DispatcherPriority.Loaded);
        }
    }

    private void OnVolumeValueLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not NumericUpDownExtended numericUpDown)
        {
            return;
        }

        if (numericUpDown.DataContext is not VolumeItemInfoViewModel volumeItem)
        {
            return;
        }

        if (_suppressValueChanged)
        {
            return;
        }

        _suppressValueChanged = true;
        // When the editor loses focus, the view model applies its leverage maximum to the row,
        // under the same guard as recalculation.
        ViewModel.ApplyMaxLeverage(volumeItem);
        _suppressValueChanged = false;
    }

    private void OnLotValueLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not NumericUpDownExtended numericUpDown)
        {
            return;
        }

        if (numericUpDown.DataContext is not VolumeItemInfoViewModel volumeItem)
        {
            return;
        }

        if (_suppressValueChanged)
        {
            return;
        }

        _suppressValueChanged = true;
        // Same pattern for lot editors: the view model applies lot precision to the row under the
        // re-entrancy guard.
        ViewModel.ApplyLotPrecision(volumeItem);
        _suppressValueChanged = false;
    }

    #endregion
}
