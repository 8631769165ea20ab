/*
 * Futures contract kinds: perpetual, with no expiry, or timed.
 */
namespace Braroro.Enums;

internal enum ContractType{
	Perpetual,
	Timed
}
