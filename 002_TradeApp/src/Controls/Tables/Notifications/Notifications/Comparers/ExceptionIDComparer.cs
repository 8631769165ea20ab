using System;
using System.Collections;
using System.Globalization;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Notifications.Comparers;

internal sealed class ExceptionIDComparer : IComparer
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
		// Null or non-record inputs were handled above, so both records are non-null here.
		string exceptionID = notificationRecord.ExceptionID;
		string exceptionID2 = notificationRecord2.ExceptionID;
		// Invariant culture keeps parsing independent of the user's locale. A null or non-integer
		// ID fails to parse and is treated as text.
		bool flag = int.TryParse(exceptionID, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result);
		bool flag2 = int.TryParse(exceptionID2, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result2);
		if (flag && flag2)
		{
			return result.CompareTo(result2);
		}
		// A numeric ID compares greater than a text one, so text IDs come first in ascending
		// order.
		if (flag && !flag2)
		{
			return 1;
		}
		if (!flag && flag2)
		{
			return -1;
		}
		// Case is ignored, so "abc" and "ABC" compare equal.
		return Math.Sign(string.Compare(exceptionID, exceptionID2, StringComparison.OrdinalIgnoreCase));
	}
}
