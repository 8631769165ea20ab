/*
 * Orders notification records by exception ID. IDs that parse as invariant-culture integers
 * compare by value and sort after IDs that do not parse, which compare as text ignoring case.
 */
using System;
using System.Collections;
using System.Globalization;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Notifications.Comparers;

internal sealed class ExceptionIDComparer : IComparer
{
	public int Compare(object x, object y)
	{
		NotificationRecord left = x as NotificationRecord;
		NotificationRecord right = y as NotificationRecord;
		// Null or non-record arguments sort before records, and two of them are equal.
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
		string leftID = left.ExceptionID;
		string rightID = right.ExceptionID;
		bool isLeftNumber = int.TryParse(leftID, NumberStyles.Integer, CultureInfo.InvariantCulture, out var leftNumber);
		bool isRightNumber = int.TryParse(rightID, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rightNumber);
		if (isLeftNumber && isRightNumber)
		{
			// Comparing by value puts "9" before "10", unlike text order.
			return leftNumber.CompareTo(rightNumber);
		}
		if (isLeftNumber && !isRightNumber)
		{
			return 1;
		}
		if (!isLeftNumber && isRightNumber)
		{
			return -1;
		}
		// Math.Sign limits the result to -1, 0 or 1.
		return Math.Sign(string.Compare(leftID, rightID, StringComparison.OrdinalIgnoreCase));
	}
}
