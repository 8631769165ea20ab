/*
 * Contract for a type that copies itself onto a destination of type T.
 */
namespace TradeApp.Core.Interfaces;

internal interface IMappable<in T>
{
	void Map(T destination);
}
