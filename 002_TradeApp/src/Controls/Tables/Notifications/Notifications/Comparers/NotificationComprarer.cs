/*
 * Orders notification records by exception message, ignoring case. Null or non-record arguments
 * sort first.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Notifications.Comparers;

internal sealed class NotificationComprarer : IComparer
{
	public int Compare(object x, object y)
	{
		NotificationRecord left = x as NotificationRecord;
		NotificationRecord right = y as NotificationRecord;
		if (left == null && right == null)
		{
			return 0;
		}
		if (left != null && right == null)
		{
			return 1;
		}
		if (left == null && right != null)
		{
			return -1;
		}
		// A null message sorts before any non-null message, and Math.Sign limits the result to -1,
		// 0 or 1.
		return Math.Sign(string.Compare(left?.ExceptionMessage, right?.ExceptionMessage, StringComparison.OrdinalIgnoreCase));
	}
}
