/*
 * A comparer that carries a settable filter string.
 */
namespace TradeApp.Core.Interfaces
{
    internal interface IFilterableComparer
    {
        string Filter { get; set; }
    }
}
