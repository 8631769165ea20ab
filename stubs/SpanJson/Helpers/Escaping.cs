// Stand-in for the SpanJson package (not served): text helpers for resolvers and formatters.

namespace SpanJson.Helpers;

public static class Escaping
{
    /// <summary>The name a camel-case resolver gives a member: its first letter in lower case.</summary>
    public static string ToCamelCase(string name) =>
        name.Length == 0 || char.IsLower(name[0]) ? name : char.ToLowerInvariant(name[0]) + name[1..];
}

public static class SpanExtensions
{
    /// <summary>The UTF-8 text without leading and trailing ASCII whitespace.</summary>
    public static ReadOnlySpan<byte> Trim(this ReadOnlySpan<byte> span) => span[System.Text.Ascii.Trim(span)];
}
