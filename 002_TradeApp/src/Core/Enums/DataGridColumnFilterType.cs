/*
 * Kind of filter a data grid column offers, or none.
 */
namespace TradeApp.Core.Enums
{
    internal enum DataGridColumnFilterType
    {
        None,
        String,
        Numeric,
        Enum
    }
}
