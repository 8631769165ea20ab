/*
 * Coarse three-state exchange status: connected, disconnected, or in progress between them.
 */
using System.ComponentModel;

namespace Braroro.Enums;

public enum ExchangeStatus{
	[Description("Connected")]
	Connected,
	[Description("Disconnected")]
	Disconnected,
	[Description("InProgress")]
	InProgress
}
