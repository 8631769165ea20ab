/*
 * Holds the spot symbols and tokens read from the "universe" and "tokens" keys, with value-style
 * equality, hashing, printing and cloning. Equality and hashing chain through the type, Symbols
 * and Assets in that order. Arrays count as equal only when they are the same instance. A static
 * table of name overrides is shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST.Spot;

internal sealed class HyperliquidSpotSymbolsInfo : IEquatable<HyperliquidSpotSymbolsInfo>
{
    [DataMember(Name = "universe")]
    public HyperliquidSpotSymbol[] Symbols { get; set; } = [];

    [DataMember(Name = "tokens")]
    public HyperLiquidSpotAsset[] Assets { get; set; }  = [];
    
    /// <summary>
    /// A static table shared by all instances, mapping listed names to override names. It uses
    /// Ordinal comparison, so lookups are case-sensitive and "pump" would not match "PUMP". A
    /// mapping may also leave a name unchanged.
    /// </summary>
    internal static Dictionary<string, string> SymbolNameExceptions { get; } = new(StringComparer.Ordinal)
    {
        ["PUMP"] = "PUMP-26",
        ["UMOG"] = "UMOG",
    };

    public HyperliquidSpotSymbolsInfo()
    {
    }

    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("HyperliquidSpotSymbolsInfo");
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
        stringBuilder.Append(Symbols);
        stringBuilder.Append(", Assets = ");
        // Like Symbols, this writes the array's type name, not its tokens.
        stringBuilder.Append(Assets);
        return true;
    }

    public static bool operator !=(HyperliquidSpotSymbolsInfo? left, HyperliquidSpotSymbolsInfo? right)
    {
        return !(left == right);
    }

    public static bool operator ==(HyperliquidSpotSymbolsInfo? left, HyperliquidSpotSymbolsInfo? right)
    {
        return (object?) left == right || ((object?) left != null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // Applies multiply-and-add twice: first the type hash with Symbols, then that result with
        // Assets. Both array hashes are per instance.
        return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<HyperliquidSpotSymbol[]?>.Default.GetHashCode(Symbols)) * -1521134295 + EqualityComparer<HyperLiquidSpotAsset[]?>.Default.GetHashCode(Assets);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as HyperliquidSpotSymbolsInfo);
    }
    
    private Type EqualityContract => typeof(HyperliquidSpotSymbolsInfo);

    public bool Equals(HyperliquidSpotSymbolsInfo? other)
    {
        // Both arrays must be the same references, or both null, for two instances to be equal.
        return (object) this == other || ((object?) other != null && EqualityContract == other.EqualityContract && EqualityComparer<HyperliquidSpotSymbol[]?>.Default.Equals(Symbols, other.Symbols) && EqualityComparer<HyperLiquidSpotAsset[]?>.Default.Equals(Assets, other.Assets));
    }
    
    public HyperliquidSpotSymbolsInfo Clone()
    {
        return new HyperliquidSpotSymbolsInfo(this);
    }
    
    /// <summary>
    /// Clone shares both arrays with the source rather than copying them.
    /// </summary>
    private HyperliquidSpotSymbolsInfo(HyperliquidSpotSymbolsInfo original)
    {
        Symbols = original.Symbols;
        Assets = original.Assets;
    }
}
