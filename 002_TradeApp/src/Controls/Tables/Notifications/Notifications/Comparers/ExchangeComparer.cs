using System;
using System.Collections;
using TradeApp.Models.Tables.Notifications;
using Braroro.Utils;

namespace TradeApp.Controls.Tables.Notifications.Notifications.Comparers;

internal sealed class ExchangeComparer : IComparer
{
	public int Compare(object x, object y)
	{
		NotificationRecord notificationRecord = x as NotificationRecord;
		NotificationRecord notificationRecord2 = y as NotificationRecord;
		// A missing record compares lower than a present one.
		if (notificationRecord == null || notificationRecord2 == null)
		{
			// Yields -1, 0 or 1. For example, present versus missing gives 1 - 0 = 1.
			return (notificationRecord != null ? 1 : 0) - (notificationRecord2 != null ? 1 : 0);
		}
		int num = ExchangeTypeUtility.GetPriority(notificationRecord.Exchange).CompareTo(ExchangeTypeUtility.GetPriority(notificationRecord2.Exchange));
		if (num != 0)
		{
			return num;
		}
		// Ties in priority fall back to the case-insensitive display name, so the order is
		// deterministic.
		return Math.Sign(string.Compare(notificationRecord.Exchange.GetDescription(), notificationRecord2.Exchange.GetDescription(), StringComparison.OrdinalIgnoreCase));
	}
}
