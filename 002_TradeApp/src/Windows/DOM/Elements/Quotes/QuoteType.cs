namespace TradeApp.Windows.DOM.Elements.Quotes;

/// <summary>
/// Represents the types of quotes.
/// </summary>
public enum QuoteType{
	/// <summary>
	/// No quote.
	/// </summary>
	None,

	/// <summary>
	/// Bid quote.
	/// </summary>
	Bid,

	/// <summary>
	/// Ask quote.
	/// </summary>
	Ask,

	/// <summary>
	///     Best bid quote.
	/// </summary>
	BestBid,

	/// <summary>
	///     Best ask quote.
	/// </summary>
	BestAsk,

	/// <summary>
	///     Best bid && best ask quote.
	/// </summary>
	BestBidAsk,

	/// <summary>
	///     Spread quote.
	/// </summary>
	Spread,

	/// <summary>
	///     Auction price
	/// </summary>
	AuctionBidAsk
}
