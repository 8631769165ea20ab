namespace TradeApp.Core.Attributes;

/// <summary>States what a class is for (a marker, read by nothing at run time).</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class IntentAttribute(string intent) : Attribute
{
	public string Intent { get; } = intent;
}
