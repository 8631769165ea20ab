/*
 * Orders notification records by exchange priority, then by exchange description text, ignoring
 * case.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.Notifications;
using Braroro.Utils;

namespace TradeApp.Controls.Tables.Notifications.Notifications.Comparers;

internal sealed class ExchangeComparer : IComparer
{
	public int Compare(object x, object y)
	{
		NotificationRecord left = x as NotificationRecord;
		NotificationRecord right = y as NotificationRecord;
		if (left == null || right == null)
		{
			// Gives 1 when only the left is a record, -1 when only the right is, and 0 when
			// neither is.
			return (left != null ? 1 : 0) - (right != null ? 1 : 0);
		}
		int priorityOrder = ExchangeTypeUtility.GetPriority(left.Exchange).CompareTo(ExchangeTypeUtility.GetPriority(right.Exchange));
		if (priorityOrder != 0)
		{
			return priorityOrder;
		}
		// Equal priorities fall back to the description order.
		return Math.Sign(string.Compare(left.Exchange.GetDescription(), right.Exchange.GetDescription(), StringComparison.OrdinalIgnoreCase));
	}
}
