/*
 * Holds the last traded price and the side it moved on for a BinanceAlpha instrument, with value
 * semantics. Equality, hashing and ToString all compare or print LastPrice and Direction, and
 * Clone yields an independent copy through a private copy constructor. Both properties are
 * settable, so an instance used as a dictionary key or set member must not be mutated afterwards,
 * because its hash code changes with them.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha
{
    internal sealed class BinanceAlphaTickState : IEquatable<BinanceAlphaTickState>
    {
        /// <summary>
        /// Takes part in equality and hashing. Because the class is sealed it is always this type,
        /// so it only rules out matches with objects of other types.
        /// </summary>
        private Type EqualityContract
        {
            get
            {
                return typeof(BinanceAlphaTickState);
            }
        }
        public BinanceAlphaTickState(decimal lastPrice, OrderSide direction)
        {
            LastPrice = lastPrice;
            Direction = direction;
        }

        public decimal LastPrice
        {
            get;
            set;
        }

        public OrderSide Direction
        {
            get;
            set;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("BinanceAlphaTickState");
            stringBuilder.Append(" { ");
            // Produces, for example, "BinanceAlphaTickState { LastPrice = 1.5, Direction = Buy }".
            // The trailing space is added because PrintMembers always returns true.
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException when the stack is nearly exhausted,
            // instead of overflowing.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("LastPrice = ");
            builder.Append(LastPrice.ToString());
            builder.Append(", Direction = ");
            builder.Append(Direction.ToString());

            return true;
        }

        public static bool operator !=(BinanceAlphaTickState? left, BinanceAlphaTickState? right)
        {
            return !(left == right);
        }

        public static bool operator ==(BinanceAlphaTickState? left, BinanceAlphaTickState? right)
        {
            // The reference check comes first, so two nulls compare equal. A null left with a
            // non-null right is unequal without calling Equals.
            return (object?)left == right || ((object?)left != null && left.Equals(right));
        }

        public override int GetHashCode()
        {
            // Combines the type, price and direction hashes with a fixed multiplier, matching the
            // fields that Equals compares.
            return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(LastPrice)) * -1521134295 + EqualityComparer<OrderSide>.Default.GetHashCode(Direction);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as BinanceAlphaTickState);
        }

        public bool Equals(BinanceAlphaTickState? other)
        {
            return (object)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<decimal>.Default.Equals(LastPrice, other.LastPrice) && EqualityComparer<OrderSide>.Default.Equals(Direction, other.Direction));
        }

        public BinanceAlphaTickState Clone()
        {
            return new BinanceAlphaTickState(this);
        }

        private BinanceAlphaTickState(BinanceAlphaTickState original)
        {
            LastPrice = original.LastPrice;
            Direction = original.Direction;
        }
    }
}
