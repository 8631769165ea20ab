/*
 * Holds one immutable DOM quote row with prices and volumes paired with their display texts, plus
 * auction bid and ask volumes. WithType and Clone rebuild it, and IsAskVolume decides which side
 * its volume belongs to.
 */
using System;
using Braroro.Enums;

namespace TradeApp.Windows.DOM.Elements.Quotes;

internal readonly struct QuoteRenderElement(
    long price,
    string priceText,
    Int128 volume,
    string volumeText,
    QuoteType type,
    bool volumeInDollars,
    Int128 auctionBidVolume,
    string auctionBidVolumeText,
    Int128 auctionAskVolume,
    string auctionAskVolumeText,
    bool isAuctionPrice = false,
    OrderSide? volumeSide = null)
{
    public readonly string VolumeText = volumeText;

    public readonly Int128 Volume = volume;

    public readonly QuoteType Type = type;

    public readonly string PriceText = priceText;

    public readonly long Price = price;

    public readonly bool VolumeInDollars = volumeInDollars;

    public readonly Int128 AuctionBidVolume = auctionBidVolume;

    public readonly string AuctionBidVolumeText = auctionBidVolumeText;

    public readonly Int128 AuctionAskVolume = auctionAskVolume;

    public readonly string AuctionAskVolumeText = auctionAskVolumeText;

    public readonly bool IsAuctionPrice = isAuctionPrice;

    public readonly OrderSide? VolumeSide = volumeSide;

    public override string ToString() => $"{VolumeText} - {PriceText} : {Type}";

    /// <summary>
    /// Rebuilds an equal element through WithType, passing the current type and auction flag.
    /// </summary>
    public QuoteRenderElement Clone() => WithType(Type, IsAuctionPrice);

    /// <summary>
    /// Only the type and auction flag change; every other field is carried over unchanged.
    /// </summary>
    public QuoteRenderElement WithType(QuoteType type, bool isAuctionPrice) =>
        new(
            Price,
            PriceText,
            Volume,
            VolumeText,
            type,
            VolumeInDollars,
            AuctionBidVolume,
            AuctionBidVolumeText,
            AuctionAskVolume,
            AuctionAskVolumeText,
            isAuctionPrice,
            VolumeSide);

    internal bool IsAskVolume(long bestAsk)
    {
        // With no known side, the side comes from price: with bestAsk 100, a Price of 100 gives
        // true and 99 gives false.
        if (!VolumeSide.HasValue)
            return Price >= bestAsk;

        // A known side takes precedence over price, and only Sell counts as ask volume.
        return VolumeSide.Value == OrderSide.Sell;
    }
}
