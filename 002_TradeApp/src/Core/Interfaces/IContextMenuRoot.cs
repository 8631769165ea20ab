/*
 * Root of a context menu. It raises OnMenuOpened with routed event arguments and exposes its
 * controls. It can hide the menu, close its window or report whether the menu is active.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TradeApp.Core.Interfaces
{
    internal interface IContextMenuRoot
    {
        event EventHandler<RoutedEventArgs> OnMenuOpened;
        List<Control> Controls { get; }
        void HideContextMenu();
        void CloseMenuWindow();
        bool CheckContextMenuActive();
    }
}
