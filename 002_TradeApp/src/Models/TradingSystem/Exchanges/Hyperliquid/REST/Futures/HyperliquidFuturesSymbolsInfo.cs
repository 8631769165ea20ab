/*
 * Holds the futures symbols read from the "universe" key, with value-style equality, hashing,
 * printing and cloning. Equality and hashing check the exact type first and then the Symbols
 * array. The array is compared by reference, not element by element.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST.Futures;

internal sealed class HyperliquidFuturesSymbolsInfo : IEquatable<HyperliquidFuturesSymbolsInfo>
{
    /// <summary>
    /// Starts as an empty array, so it is only null if set to null.
    /// </summary>
    [DataMember(Name = "universe")]
    public HyperliquidFuturesSymbol[] Symbols { get; set; } = [];

    public HyperliquidFuturesSymbolsInfo()
    {
    }

    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("HyperliquidFuturesSymbolsInfo");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder stringBuilder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        stringBuilder.Append("Symbols = ");
        // StringBuilder.Append(object) calls the array's ToString, which writes the array's type
        // name rather than its elements.
        stringBuilder.Append(Symbols);
        return true;
    }

    public static bool operator !=(HyperliquidFuturesSymbolsInfo? left, HyperliquidFuturesSymbolsInfo? right)
    {
        return !(left == right);
    }

    public static bool operator ==(HyperliquidFuturesSymbolsInfo? left, HyperliquidFuturesSymbolsInfo? right)
    {
        // Two nulls are equal. A null left side with a non-null right side is unequal, and Equals
        // is never called on null.
        return (object?) left == right || ((object?) left != null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // The type hash is multiplied by a fixed constant and the Symbols hash is added to it. The
        // array hash is per instance, so equal contents in two different arrays usually hash
        // differently.
        return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<HyperliquidFuturesSymbol[]?>.Default.GetHashCode(Symbols));
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as HyperliquidFuturesSymbolsInfo);
    }
    
    private Type EqualityContract => typeof(HyperliquidFuturesSymbolsInfo);

    public bool Equals(HyperliquidFuturesSymbolsInfo? other)
    {
        // Two instances are equal only if they share the same Symbols array, or if both Symbols
        // are null.
        return (object) this == other || (object?) other != null && EqualityContract == other.EqualityContract && EqualityComparer<HyperliquidFuturesSymbol[]?>.Default.Equals(Symbols, other.Symbols);
    }
    
    public HyperliquidFuturesSymbolsInfo Clone()
    {
        return new HyperliquidFuturesSymbolsInfo(this);
    }
    
    /// <summary>
    /// Copies the array reference, so a clone and its source share one Symbols array and changes to
    /// its elements show in both.
    /// </summary>
    private HyperliquidFuturesSymbolsInfo(HyperliquidFuturesSymbolsInfo original)
    {
        Symbols = original.Symbols;
    }
}
