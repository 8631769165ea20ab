/*
 * Kinds of change a collection can report: items added, removed or modified.
 */
namespace Braroro.Enums;

public enum CollectionChangesType{
	Added,
	Removed,
	Modified
}
