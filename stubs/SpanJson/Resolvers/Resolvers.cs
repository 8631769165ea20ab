// Stand-in for the SpanJson package (not served): resolvers, each a set of naming and null rules
// under which formatters for any type are made and cached.
using SpanJson.Internal;

namespace SpanJson.Resolvers;

public abstract class ResolverBase<TSymbol, TResolver>
    where TSymbol : struct
    where TResolver : ResolverBase<TSymbol, TResolver>, new()
{
    internal static readonly TResolver Instance = new();

    private readonly TypeFormatters<TSymbol> _formatters;

    /// <param name="excludeNulls">Members whose value is null are not written.</param>
    /// <param name="camelCase">Member names without a DataMember name are written and read with a
    /// lower-case first letter.</param>
    protected ResolverBase(bool excludeNulls, bool camelCase)
    {
        _formatters = TypeFormatters<TSymbol>.For(excludeNulls, camelCase);
    }

    public IJsonFormatter<T, TSymbol> GetFormatter<T>() => _formatters.GetFormatter<T>();
}

/// <summary>Writes null members; names as declared. The serializer's default.</summary>
public sealed class IncludeNullsOriginalCaseResolver<TSymbol>()
    : ResolverBase<TSymbol, IncludeNullsOriginalCaseResolver<TSymbol>>(false, false)
    where TSymbol : struct;

/// <summary>Leaves null members out; names as declared.</summary>
public sealed class ExcludeNullsOriginalCaseResolver<TSymbol>()
    : ResolverBase<TSymbol, ExcludeNullsOriginalCaseResolver<TSymbol>>(true, false)
    where TSymbol : struct;
