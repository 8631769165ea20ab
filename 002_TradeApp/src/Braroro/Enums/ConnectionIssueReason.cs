/*
 * Reasons a connection dropped or was re-established. Each Description holds a key string that
 * differs from the member name, such as PlannedReconnectionReason for Planned.
 */
using System.ComponentModel;

namespace Braroro.Enums;

internal enum ConnectionIssueReason{
	[Description("ListenKeyExpiredReconnectionReason")]
	ListenKeyExpired,
	[Description("PlannedReconnectionReason")]
	Planned,
	[Description("InactivityReconnectionReason")]
	Inactivity,
	[Description("ConnectionLostReconnectionReason")]
	ConnectionLost,
	[Description("ConnectionBannedReconnectionReason")]
	ConnectionBanned,
	[Description("UserDisconnectionReason")]
	User,
	[Description("AppConnectionErrorReason")]
	AppIssue,
}
