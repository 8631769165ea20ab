/*
 * Bid-side DomRange indexing upward: price 107 with StartPrice 105 gives index 2.
 */
namespace TradeApp.ViewModels.Docking.Documents;

internal sealed class BidRange : DomRange
{
    public BidRange(long startPrice, long scale) : base(startPrice, scale) { }

    protected override long CalculateIndex(long price) => price - StartPrice;
}
