/*
 * A Bybit socket request built from op, args and req_id. RequestStr serializes it to a UTF-16 JSON
 * string, and its hash depends on the argument values.
 */
using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;

internal sealed record BybitSocketRequest : ISocketRequest
{
	public BybitSocketRequest()
	{
	}

	public BybitSocketRequest(string operation, object[]? parameters = null, string? requestId = null)
	{
		Operation = operation;
		Parameters = parameters;
		RequestId = requestId;
	}

	[DataMember(Name = "op")]
	public string Operation { get; set; } = string.Empty;

	[DataMember(Name = "args")]
	public object[]? Parameters { get; set; }

	[DataMember(Name = "req_id")]
	public string? RequestId { get; set; }

	[IgnoreDataMember]
	public Func<ISocketRequest, string>? Authenticate { get; }

	/// <summary>
	/// IgnoreDataMember keeps this property and Authenticate out of the JSON, so serializing does
	/// not read RequestStr again inside itself.
	/// </summary>
	[IgnoreDataMember]
	public string RequestStr => JsonSerializer.Generic.Utf16.Serialize(this);

	/// <summary>
	/// Only the argument elements are hashed, in order, so ["a","b"] and ["b","a"] usually hash
	/// differently. With no arguments, the record's generated hash is used.
	/// </summary>
	public override int GetHashCode()
	{
		var hashCode = new HashCode();
		if (Parameters == null)
			return base.GetHashCode();

		foreach (var parameter in Parameters)
			hashCode.Add(parameter);

		return hashCode.ToHashCode();
	}
}
