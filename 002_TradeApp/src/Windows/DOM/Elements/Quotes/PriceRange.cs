/*
 * A price span given by its minimum and maximum, as long values.
 */
namespace TradeApp.Windows.DOM.Elements.Quotes;

internal struct PriceRange{
	public long MinPrice;
	public long MaxPrice;
}
