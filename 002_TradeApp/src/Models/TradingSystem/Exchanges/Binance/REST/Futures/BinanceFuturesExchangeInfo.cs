/*
 * Holds the "symbols" array of a futures exchange-info response. Equality and hashing use the
 * array's default comparer, which compares references. So two instances whose separately built
 * arrays hold equal symbols are not equal. Clone and the copy constructor share the same array
 * instance, not a new one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures
{
    internal sealed class BinanceFuturesExchangeInfo : IEquatable<BinanceFuturesExchangeInfo>
    {
        private Type EqualityContract => typeof(BinanceFuturesExchangeInfo);




        /// <summary>
        /// Symbols.
        /// </summary>
        [DataMember(Name = "symbols")]
        public BinanceFuturesSymbol[] Symbols { get; set; }

        public override string ToString()
        {
            var str = new System.Text.StringBuilder();
            _ = str.Append("BinanceFuturesExchangeInfo");
            _ = str.Append(" { ");
            if (PrintMembers(str))
                _ = str.Append(' ');

            _ = str.Append('}');
            return str.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder str)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            _ = str.Append("Symbols = ");
            // Appending the array as an object writes its type name, not its elements.
            _ = str.Append((object)this.Symbols);
            return true;
        }

        public static bool operator !=(BinanceFuturesExchangeInfo left, BinanceFuturesExchangeInfo right) => !(left == right);

        public static bool operator ==(BinanceFuturesExchangeInfo left, BinanceFuturesExchangeInfo right) => left is null ? right is null : left.Equals(right);

        /// <summary>
        /// The array hashes by identity, so the hash changes only when Symbols points to a
        /// different array.
        /// </summary>
        public override int GetHashCode() => EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<BinanceFuturesSymbol[]>.Default.GetHashCode(Symbols);

        public override bool Equals(object obj) => Equals(obj as BinanceFuturesExchangeInfo);

        public bool Equals(BinanceFuturesExchangeInfo other) => (object)this == (object)other || other is not null && this.EqualityContract == other.EqualityContract && EqualityComparer<BinanceFuturesSymbol[]>.Default.Equals(this.Symbols, other.Symbols);

        public BinanceFuturesExchangeInfo Clone() => new(this);

        private BinanceFuturesExchangeInfo(BinanceFuturesExchangeInfo original)
        {
            // Both instances now refer to one array, so changing an element through either one
            // shows in both.
            this.Symbols = original.Symbols;
        }

        public BinanceFuturesExchangeInfo()
        {
            // Starts with an empty array, so Symbols is not null until something assigns it.
            this.Symbols = System.Array.Empty<BinanceFuturesSymbol>();
        }
    }
}
