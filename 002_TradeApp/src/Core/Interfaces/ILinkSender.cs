/*
 * Contract for an item that can be highlighted and can send link messages.
 */
namespace TradeApp.Core.Interfaces;

internal interface ILinkSender
{
	string SenderID { get; }
	string SenderName { get; }
	bool IsSingleItem { get; }
	void Highlight(bool isActive);
	void SendLinkMessage(bool raisedByActiveWindow, bool isTriggeredByLink = false);
}
