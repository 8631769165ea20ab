/*
 * Orders notification records by their Date for table sorting, using a shared nullable date
 * comparison.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Notifications.Comparers;

internal sealed class DateComparer : IComparer
{
	public int Compare(object x, object y)
	{
		NotificationRecord left = x as NotificationRecord;
		NotificationRecord right = y as NotificationRecord;
		// A null or non-record argument passes a null date rather than throwing.
		return NullableDateTimeComparer.CompareDateTime((left?.Date), (right?.Date), true);
	}
}
