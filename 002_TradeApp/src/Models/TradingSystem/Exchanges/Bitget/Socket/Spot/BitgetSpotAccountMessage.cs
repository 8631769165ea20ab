/*
 * Spot account balance for one asset, mapping "coin", "available" and "frozen" onto the abstract
 * members of BitgetAccountMessage. Equality and hashing chain to the base and then compare Asset,
 * AvailableBalance and FrozenBalance in that order, and the private copy constructor backs
 * with-expressions.
 */
#nullable enable
#pragma warning disable format

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Spot;

using System;
using System.Text;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

internal sealed record BitgetSpotAccountMessage : BitgetAccountMessage
{
    /// <summary>
    /// Asset symbol.
    /// </summary>
    [DataMember(Name = "coin")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public override string Asset { get; set; } = string.Empty;

    /// <summary>
    /// Available balance.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "available")]
    public override decimal AvailableBalance { get; set; }

    /// <summary>
    /// Balance that is locked (in open orders).
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "frozen")]
    public override decimal FrozenBalance { get; set; }

    /// <summary>
    /// Makes base equality reject other account message types even when their fields match.
    /// </summary>
    protected override Type EqualityContract => typeof(BitgetSpotAccountMessage);
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("BitgetSpotAccountMessage");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Adds nothing of its own, so ToString shows only what the base prints.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder) => base.PrintMembers(builder);

    /// <summary>
    /// Each step multiplies the running hash by the same constant before adding the next field's
    /// hash, so field order matters.
    /// </summary>
    public override int GetHashCode() => ((base.GetHashCode() * -1521134295 + System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(this.Asset)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.AvailableBalance)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.FrozenBalance);

    /// <summary>
    /// Balances compare by numeric value, so 1.5 and 1.50 are equal; their hashes also agree,
    /// keeping Equals and GetHashCode consistent.
    /// </summary>
    public bool Equals(BitgetSpotAccountMessage? other) => (object?)this == other || (base.Equals(other) && System.Collections.Generic.EqualityComparer<string?>.Default.Equals(this.Asset, other.Asset) && System.Collections.Generic.EqualityComparer<decimal?>.Default.Equals(this.AvailableBalance, other.AvailableBalance) && System.Collections.Generic.EqualityComparer<decimal?>.Default.Equals(this.FrozenBalance, other.FrozenBalance));

    /// <summary>
    /// The base copy constructor runs first, then the three spot fields are assigned.
    /// </summary>
    private BitgetSpotAccountMessage(BitgetSpotAccountMessage original) : base(original)
    {
        this.Asset = original.Asset;
        this.AvailableBalance = original.AvailableBalance;
        this.FrozenBalance = original.FrozenBalance;
    }

    public BitgetSpotAccountMessage() { }
}
