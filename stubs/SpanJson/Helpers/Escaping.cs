// Stand-in for the SpanJson package (not served): text helpers shared by readers and writers.

namespace SpanJson.Helpers;

public static class Escaping
{
    /// <summary>The name a camel-case resolver gives a member: its first letter in lower case.</summary>
    public static string ToCamelCase(string name) =>
        name.Length == 0 || char.IsLower(name[0]) ? name : char.ToLowerInvariant(name[0]) + name[1..];
}
