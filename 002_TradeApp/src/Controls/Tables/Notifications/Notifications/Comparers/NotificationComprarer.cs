using System;
using System.Collections;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Notifications.Comparers;

internal sealed class NotificationComprarer : IComparer
{
	public int Compare(object x, object y)
	{
		NotificationRecord notificationRecord = x as NotificationRecord;
		NotificationRecord notificationRecord2 = y as NotificationRecord;
		if (notificationRecord == null && notificationRecord2 == null)
		{
			return 0;
		}
		if (notificationRecord != null && notificationRecord2 == null)
		{
			return 1;
		}
		if (notificationRecord == null && notificationRecord2 != null)
		{
			return -1;
		}
		// A null message sorts before any text. Math.Sign limits the result to -1, 0 or 1.
		return Math.Sign(string.Compare(notificationRecord?.ExceptionMessage, notificationRecord2?.ExceptionMessage, StringComparison.OrdinalIgnoreCase));
	}
}
