/*
 * Holds one funding-rate update for a symbol, read from the JSON keys s, p, r and T, and gives it
 * value equality, a copy and a readable ToString. SpanJson fills the properties through their
 * setters. It uses the custom converters named on Symbol, MarkPrice and FundingRate, while
 * NextFundingTime has no converter and takes the serializer's default long handling. Equals,
 * GetHashCode and the == operator all compare the same four fields, so two instances read from the
 * same payload compare equal and hash alike.
 */
using global::System;
using global::System.Collections;
using global::System.Linq;
using global::System.Reflection;
using global::System.Text;
using global::System.Threading.Tasks;
using global::System.ComponentModel;
using global::SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures
{
    internal sealed class AsterFundingRateMessage : global::System.IEquatable<AsterFundingRateMessage>
    {
        /// <summary>
        /// The public constructor sets this to string.Empty, so Symbol is non-null until JSON or a
        /// caller writes null; a null then prints as nothing after "Symbol = ".
        /// </summary>
        private string _symbol;
        [global::SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
        [global::System.Runtime.Serialization.DataMember(Name = @"s")]
        public string Symbol
        {
            get { return _symbol; }
            set { _symbol = value; }
        }

        [global::SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
        [global::System.Runtime.Serialization.DataMember(Name = @"p")]
        public decimal MarkPrice
        {
            get { return _markPrice; }
            set { _markPrice = value; }
        }

        [global::SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
        [global::System.Runtime.Serialization.DataMember(Name = @"r")]
        public decimal FundingRate
        {
            get { return _fundingRate; }
            set { _fundingRate = value; }
        }

        [global::System.Runtime.Serialization.DataMember(Name = @"T")]
        public long NextFundingTime
        {
            get { return _nextFundingTime; }
            set { _nextFundingTime = value; }
        }

        /// <summary>
        /// Wraps PrintMembers in the type name and braces. For example, Symbol BTCUSDT, MarkPrice
        /// 1.5, FundingRate 0.0001 and NextFundingTime 5 give "AsterFundingRateMessage { Symbol =
        /// BTCUSDT, MarkPrice = 1.5, FundingRate = 0.0001, NextFundingTime = 5 }", with the
        /// decimals formatted by the current culture.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("AsterFundingRateMessage");
            sb.Append(" { ");
            if (PrintMembers(sb))
            {
                sb.Append(' ');
            }
            sb.Append('}');

            return sb.ToString();
        }

        private bool PrintMembers(StringBuilder sb)
        {
            // Throws InsufficientExecutionStackException instead of overflowing the stack when
            // printing nests too deeply.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            sb.Append("Symbol = ");
            sb.Append((object)Symbol);
            sb.Append(", MarkPrice = ");
            sb.Append(MarkPrice.ToString());
            sb.Append(", FundingRate = ");
            sb.Append(FundingRate.ToString());
            sb.Append(", NextFundingTime = ");
            sb.Append(NextFundingTime.ToString());
            return true;
        }
        public static bool operator != (AsterFundingRateMessage left, AsterFundingRateMessage right) { return !(left == right); }
        /// <summary>
        /// Two nulls are equal by reference, and a null left with a non-null right is unequal; in
        /// every other case Equals decides, and it rejects a null right.
        /// </summary>
        public static bool operator == (AsterFundingRateMessage left, AsterFundingRateMessage right) { return ReferenceEquals(left, right) || (!(left is null) && left.Equals(right)); }

        /// <summary>
        /// Always this sealed type, so the contract check in Equals passes for any non-null
        /// instance that the cast let through.
        /// </summary>
        private global::System.Type EqualityContract
        {
            get { return typeof(global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFundingRateMessage); }
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Seeds with the type's hash, then folds in each field as hash * -1521134295 +
                // fieldHash and lets the int wrap inside unchecked. Decimals that differ only in
                // trailing zeros, such as 1.0 and 1.00, hash and compare alike.
                int hash = global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(this.EqualityContract);
                hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_symbol);
                hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(_markPrice);
                hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(_fundingRate);
                hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(_nextFundingTime);
                return hash;
            }
        }

        /// <summary>
        /// An object of any other type becomes null through the as cast and so compares unequal.
        /// </summary>
        public override bool Equals(object obj) { return Equals(obj as global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFundingRateMessage); }
        public bool Equals(global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFundingRateMessage other)
        {
            return ReferenceEquals(this, other) ||
                (
                    (!(other is null)) &&
                    this.EqualityContract == other.EqualityContract &&
                    global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_symbol, other._symbol) &&
                    global::System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(_markPrice, other._markPrice) &&
                    global::System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(_fundingRate, other._fundingRate) &&
                    global::System.Collections.Generic.EqualityComparer<long>.Default.Equals(_nextFundingTime, other._nextFundingTime) 
                );
        }

        /// <summary>
        /// Copies all four fields through the private constructor; the copy is independent because
        /// every field is a string or a value type.
        /// </summary>
        public global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFundingRateMessage Clone() { return new global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFundingRateMessage(this); }

        private AsterFundingRateMessage(global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFundingRateMessage original)
        {
            AssemblyInitializer.EnsureInitialized();
            this._symbol = original._symbol;
            this._markPrice = original._markPrice;
            this._fundingRate = original._fundingRate;
            this._nextFundingTime = original._nextFundingTime;
        }

        /// <summary>
        /// Leaves MarkPrice, FundingRate and NextFundingTime at zero;
        /// AssemblyInitializer.EnsureInitialized runs before any field is set in both constructors.
        /// </summary>
        public AsterFundingRateMessage()
        {
            AssemblyInitializer.EnsureInitialized();
            this._symbol = string.Empty;
        }

        private decimal _markPrice;

        private decimal _fundingRate;

        private long _nextFundingTime;
    }
}
