/*
 * Holds one asset's balances from a futures account response, filled by the SpanJson serializer
 * from the "asset", "unrealizedProfit", "walletBalance" and "availableBalance" JSON keys. The
 * string key and the decimal keys each go through a custom converter. The class gives value
 * equality over its type and all four properties, with a matching hash. It also has a readable
 * text form and a Clone that copies every property into a new instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures
{
    internal sealed class BinanceFuturesAsset : IEquatable<BinanceFuturesAsset>
    {
        /// <summary>
        /// Equals checks this so that an instance only equals another of exactly this type, and
        /// GetHashCode uses it as the seed. Because the class is sealed, it is the same type for
        /// every instance.
        /// </summary>
        private Type EqualityContract => typeof(BinanceFuturesAsset);


        /// <summary>
        /// Asset.
        /// </summary>
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        [DataMember(Name = "asset")]
        public string Asset { get; set; }


        /// <summary>
        /// Unrealized profit.
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "unrealizedProfit")]
        public decimal UnrealizedPnl { get; set; }


        /// <summary>
        /// Wallet balance.
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "walletBalance")]
        public decimal WalletBalance { get; set; }


        /// <summary>
        /// Available balance.
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "availableBalance")]
        public decimal AvailableBalance { get; set; }

        /// <summary>
        /// Builds text such as "BinanceFuturesAsset { Asset = X, UnrealizedPnl = 1.5, WalletBalance
        /// = 10, AvailableBalance = 8.5 }". Decimals are formatted with the current culture.
        /// </summary>
        public override string ToString()
        {
            var str = new System.Text.StringBuilder();
            _ = str.Append("BinanceFuturesAsset");
            _ = str.Append(" { ");
            // PrintMembers returns true on every path, so the space before the closing brace is
            // always added.
            if (PrintMembers(str))
                _ = str.Append(' ');

            _ = str.Append('}');
            return str.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder str)
        {
            // If the stack is nearly exhausted, this throws InsufficientExecutionStackException
            // instead of letting a stack overflow end the process.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            _ = str.Append("Asset = ");
            _ = str.Append(this.Asset);
            _ = str.Append(", UnrealizedPnl = ");
            _ = str.Append(this.UnrealizedPnl.ToString());
            _ = str.Append(", WalletBalance = ");
            _ = str.Append(this.WalletBalance.ToString());
            _ = str.Append(", AvailableBalance = ");
            _ = str.Append(this.AvailableBalance.ToString());
            return true;
        }

        public static bool operator !=(BinanceFuturesAsset left, BinanceFuturesAsset right) => !(left == right);

        public static bool operator ==(BinanceFuturesAsset left, BinanceFuturesAsset right) => left is null ? right is null : left.Equals(right);

        /// <summary>
        /// Each step multiplies the running hash and adds the next member's hash, over the same
        /// members that Equals compares. Keep the two in step when adding a property, or equal
        /// instances could hash differently.
        /// </summary>
        public override int GetHashCode() => ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Asset)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(UnrealizedPnl)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(WalletBalance)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(AvailableBalance);

        public override bool Equals(object obj) => Equals(obj as BinanceFuturesAsset);

        /// <summary>
        /// Returns true at once for the same reference and false for null, then compares all four
        /// values. Decimal equality compares numeric value, so 1.0 equals 1.00, and their hashes
        /// also match.
        /// </summary>
        public bool Equals(BinanceFuturesAsset other) => (object)this == (object)other || other is not null && this.EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(this.Asset, other.Asset) && EqualityComparer<decimal>.Default.Equals(this.UnrealizedPnl, other.UnrealizedPnl) && EqualityComparer<decimal>.Default.Equals(this.WalletBalance, other.WalletBalance) && EqualityComparer<decimal>.Default.Equals(this.AvailableBalance, other.AvailableBalance);

        /// <summary>
        /// The copy shares the Asset string reference and copies the decimals by value.
        /// </summary>
        public BinanceFuturesAsset Clone() => new(this);

        private BinanceFuturesAsset(BinanceFuturesAsset original)
        {
            this.Asset = original.Asset;
            this.UnrealizedPnl = original.UnrealizedPnl;
            this.WalletBalance = original.WalletBalance;
            this.AvailableBalance = original.AvailableBalance;
        }

        /// <summary>
        /// Asset starts as empty rather than null, and the decimals start at 0, until the
        /// deserializer or a caller sets them.
        /// </summary>
        public BinanceFuturesAsset()
        {
            this.Asset = string.Empty;
        }
    }
}
