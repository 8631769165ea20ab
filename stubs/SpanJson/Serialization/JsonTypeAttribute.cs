// Stand-in for the SpanJson package (not served): a formatter for a whole type.
namespace SpanJson.Serialization;

/// <summary>The type is read and written through <see cref="Formatter"/>, as if every member of that
/// type stood under <see cref="JsonCustomSerializerAttribute"/>.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class JsonTypeAttribute : Attribute
{
    public Type? Formatter { get; set; }
}
