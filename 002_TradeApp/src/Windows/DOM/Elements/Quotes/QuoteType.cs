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
	AuctionBidAsk,

	/// <summary>
	/// Level whose volume is on the buy side.
	/// </summary>
	VolumeBid,

	/// <summary>
	/// Best bid whose volume is on the buy side.
	/// </summary>
	VolumeBestBid,

	/// <summary>
	/// Level whose volume is on the sell side.
	/// </summary>
	VolumeAsk,

	/// <summary>
	/// Best ask whose volume is on the sell side.
	/// </summary>
	VolumeBestAsk
}
