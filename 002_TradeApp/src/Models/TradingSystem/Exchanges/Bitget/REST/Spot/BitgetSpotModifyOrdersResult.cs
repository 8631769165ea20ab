using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;

/// <summary>
/// Contains information about success or failure of a modify-orders request.
/// </summary>
internal sealed class BitgetSpotModifyOrdersResult :
	IEquatable<BitgetSpotModifyOrdersResult> {
	/// <summary>
	/// Gets or Sets OrderId
	/// </summary>
	[DataMember(Name = "orderId")]
	public string OrderId { get; set; }

	/// <summary>
	/// Gets or Sets ClientOrderId
	/// </summary>
	[DataMember(Name = "clientOid")]
	public string ClientOrderId { get; set; }

	/// <summary>
	/// Gets or Sets Status
	/// </summary>
	[DataMember(Name = "success")]
	public string Status { get; set; }

	/// <summary>
	/// Gets or Sets ErrorMessage
	/// </summary>
	[DataMember(Name = "msg")]
	public string ErrorMessage { get; set; }

	/// <summary>
	/// Returns a string representation of the object.
	/// </summary>
	public override string ToString() {
		StringBuilder sb = new();
		sb.Append("BitgetSpotModifyOrdersResult");
		sb.Append(" { ");
		if (PrintMembers(sb))
			sb.Append(' ');
		sb.Append('}');
		return sb.ToString();
	}

	/// <summary>
	/// Prints members of this record.
	/// </summary>
	private bool PrintMembers(StringBuilder builder) {
		System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append("OrderId = ");
		// Appending a null string writes nothing, so a null field shows as an empty value rather
		// than "null".
		builder.Append(OrderId);
		builder.Append(", ClientOrderId = ");
		builder.Append(ClientOrderId);
		builder.Append(", Status = ");
		builder.Append(Status);
		builder.Append(", ErrorMessage = ");
		builder.Append(ErrorMessage);
		return true;
	}

	/// <summary>
	/// Compare two IEquatable objects and return if they are equal or not.
	/// </summary>
	/// <param name="left"></param>
	/// <param name="right"></param>
	/// <returns>bool isEqual</returns>
	public static bool operator !=(BitgetSpotModifyOrdersResult? left, BitgetSpotModifyOrdersResult? right) =>
		!(left == right);

	/// <summary>
	/// Compare two IEquatable objects and return if they are equal or not.
	/// </summary>
	/// <param name="left"></param>
	/// <param name="right"></param>
	/// <returns>bool isEqual</returns>
	public static bool operator ==(BitgetSpotModifyOrdersResult? left, BitgetSpotModifyOrdersResult? right) =>
		(object?)left == right || (left is not null && left.Equals(right));

	/// <inheritdoc />
	public override int GetHashCode() =>
		(((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(OrderId)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ClientOrderId)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Status)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ErrorMessage);

	/// <summary>
	/// Returns true if objects are equal.
	/// </summary>
	/// <param name="obj"></param>
	/// <returns></returns>
	public override bool Equals(object? obj) =>
		Equals(obj as BitgetSpotModifyOrdersResult);

	/// <summary>
	/// Indicates whether the current object is equal to another object of the same type.
	/// </summary>
	public bool Equals(BitgetSpotModifyOrdersResult? other) {
		// String fields are compared ordinally and case-sensitively, so "true" and "True" in
		// Status make two results unequal.
		return (object)this == other || ((object?)other is not null && EqualityContract == other.EqualityContract &&
			EqualityComparer<string>.Default.Equals(OrderId, other.OrderId) &&
			EqualityComparer<string>.Default.Equals(ClientOrderId, other.ClientOrderId) &&
			EqualityComparer<string>.Default.Equals(Status, other.Status) &&
			EqualityComparer<string>.Default.Equals(ErrorMessage, other.ErrorMessage));
	}

	/// <summary>
	/// Clone.
	/// </summary>
	/// <returns>A copy of this record.</returns>
	public BitgetSpotModifyOrdersResult Clone() =>
		new BitgetSpotModifyOrdersResult(this);

	/// <summary>
	/// Copy constructor.
	/// </summary>
	/// <param name="original">Original record to copy from.</param>
	private BitgetSpotModifyOrdersResult(BitgetSpotModifyOrdersResult original) {
		// The strings are shared with the original, which is safe to do because strings are
		// immutable.
		OrderId = original.OrderId;
		ClientOrderId = original.ClientOrderId;
		Status = original.Status;
		ErrorMessage = original.ErrorMessage;
	}

	/// <summary>
	/// Default constructor.
	/// </summary>
	public BitgetSpotModifyOrdersResult() {
		// Fields start empty rather than null, so a result that lacks a JSON field still prints
		// and hashes without null checks.
		OrderId = string.Empty;
		ClientOrderId = string.Empty;
		Status = string.Empty;
		ErrorMessage = string.Empty;
	}

	/// <summary>
	/// Pins equality to this exact type, matching how record equality compares its type.
	/// </summary>
	private Type EqualityContract => typeof(BitgetSpotModifyOrdersResult);
}
