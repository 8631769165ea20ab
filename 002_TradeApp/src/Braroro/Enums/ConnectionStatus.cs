/*
 * Lifecycle states of a connection, including the transitional Connecting, Disconnecting and
 * Reconnecting. None is first, so it is the default zero value.
 */
using System.ComponentModel;

namespace Braroro.Enums;

public enum ConnectionStatus{
	[Description("None")]
	None,
	[Description("Connected")]
	Connected,
	[Description("Connecting")]
	Connecting,
	[Description("Disconnected")]
	Disconnected,
	[Description("Disconnecting")]
	Disconnecting,
	[Description("Reconnecting")]
	Reconnecting,
	[Description("Disabled")]
	Disabled,
	[Description("Disposed")]
	Disposed
}
