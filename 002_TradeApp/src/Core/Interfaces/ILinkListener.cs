/*
 * Holds a linked sender ID, offers a ReactiveUI command that adds one and builds a link menu item.
 */
using System.Reactive;
using ReactiveUI;
using TradeApp.Controls;

namespace TradeApp.Core.Interfaces
{
    internal interface ILinkListener
    {
        string LinkedSenderID { get; set; }
        ReactiveCommand<string, Unit> AddLinkSenderIDCommand { get; set; }
        ContextMenuRoot GetLinkMenuItem(string classType = "");
    }
}
