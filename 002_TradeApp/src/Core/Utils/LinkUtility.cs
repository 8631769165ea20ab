/*
 * Decides whether a listener accepts a link message from a given sender ID, and adds a listener's
 * link item to a context menu.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using TradeApp.Controls;
using TradeApp.Core.Interfaces;

namespace TradeApp.Core.Utils;

internal static class LinkUtility
{
    public const string DefaultLinkTag = "LinkToWindow";
    public static readonly string ActiveWindowID;
    
    static LinkUtility()
    {
        ActiveWindowID = "ActiveWindowID";
    }

    internal static bool CheckLinkSenderID(string? expectedLinkSenderID, string? linkSenderID, bool isRaisedByActiveWindow)
    {
        // The ActiveWindowID marker matches only the sender ID of the docking manager's current
        // active window. When no window is active, the plain comparison below is used instead.
        if (string.Equals(expectedLinkSenderID, ActiveWindowID, StringComparison.Ordinal)
            && ProgramCore.DockingManager.ActiveWindow is not null)
        {
            // If the active window is not an ILinkSender, its ID reads as null, which matches only
            // a null linkSenderID.
            return string.Equals((ProgramCore.DockingManager.ActiveWindow.ActiveWindow as ILinkSender)?.SenderID, linkSenderID, StringComparison.Ordinal);
        }
        
        // A plain ID match is refused when the message was raised by the active window.
        if (!isRaisedByActiveWindow && string.Equals(expectedLinkSenderID, linkSenderID, StringComparison.Ordinal)) return true;
        
        return false;
    }

    internal static void UpdateLinkContextMenu(ILinkListener? linkListener,
        ref List<Control> newContextMenuItems)
    {
        if (linkListener is null) return;
        
        ContextMenuRoot wincovertoLinkToThisItem = linkListener.GetLinkMenuItem("");
        newContextMenuItems.Add(wincovertoLinkToThisItem);
    }
}
