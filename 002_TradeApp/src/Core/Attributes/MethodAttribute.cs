namespace TradeApp.Core.Attributes;

/// <summary>Marks a drawing element's render and mouse handlers (a marker, read by nothing at run time).</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class MethodAttribute : Attribute;
