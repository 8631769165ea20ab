using System;
using Braroro;
using TradeApp.TradingSystem.Exchanges.Mexc.JsonFormatters;
using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot
{
	/// <summary>
	/// Single order book entry (price, quantity).
	/// Uses custom formatter to handle MEXC's array format [price, quantity].
	/// </summary>
	[JsonCustomSerializer(typeof(MexcSpotOrderbookEntryFormatter))]
	internal readonly struct MexcSpotOrderBookEntry
	{
		/// <summary>
		/// Price and quantity are kept as RawDecimal and are not converted to decimal when the
		/// entry is built.
		/// </summary>
		private readonly RawDecimal PriceField;
		private readonly RawDecimal QuantityField;

		/// <summary>
		/// Initializes a new instance of the <see cref="MexcSpotOrderBookEntry" /> struct.
		/// </summary>
		/// <param name="price"> A <see cref="RawDecimal"/> </param>
		/// <param name="quantity"> A <see cref="RawDecimal"/> </param>
		public MexcSpotOrderBookEntry(RawDecimal price, RawDecimal quantity)
		{
			// The struct is readonly, so a level never changes after construction; to change one,
			// create a new entry.
			PriceField = price;
			QuantityField = quantity;
		}

		/// <summary>
		/// Get the Price.
		/// </summary>
		/// <value>
		/// A <see cref="RawDecimal"/> value.
		/// </value>
		public RawDecimal Price { get => PriceField; }

		/// <summary>
		/// Get the Quantity.
		/// </summary>
		/// <value>
		/// A <see cref="RawDecimal"/> value.
		/// </value>
		public RawDecimal Quantity { get => QuantityField; }
	}

	/// <summary>
	/// Order book response from MEXC API.
	/// </summary>
	internal sealed class MexcSpotOrderBookResponse
	{
		/// <summary>
		/// Gets or sets the Asks.
		/// </summary>
		/// <value>
		/// A <see cref="MexcSpotOrderBookEntry"/> array.
		/// </value>
		/// <seealso cref="MexcSpotOrderBookEntry"/>
		[DataMember(Name = "asks")]
		public MexcSpotOrderBookEntry[] Asks { get; set; }
		/// <summary>
		/// Gets or sets the Bids.
		/// </summary>
		/// <value>
		/// A <see cref="MexcSpotOrderBookEntry"/> array.
		/// </value>
		/// <seealso cref="MexcSpotOrderBookEntry"/>
		[DataMember(Name = "bids")]
		public MexcSpotOrderBookEntry[] Bids { get; set; }
		/// <summary>
		/// Gets or sets the LastUpdateId.
		/// </summary>
		/// <value>
		/// A <see langword="long"/> value.
		/// </value>
		[DataMember(Name = "lastUpdateId")]
		public long LastUpdateId { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="MexcSpotOrderBookResponse" /> class.
		/// </summary>
		public MexcSpotOrderBookResponse()
		{
			// Both sides start as empty arrays, so a reply that lacks asks or bids still gives a
			// zero-length array that can be iterated instead of null.
			Asks = Array.Empty<MexcSpotOrderBookEntry>();
			Bids = Array.Empty<MexcSpotOrderBookEntry>();
		}
	}
}
