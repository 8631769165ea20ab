/*
 * A generic message holding an id, an optional event payload of type T and an optional error, with
 * DataMember names that map them to "id", "event" and "error". Instances compare by value over all
 * three fields plus the exact runtime type, and the hash code is built from the same fields so
 * equal messages hash alike. ToString renders the fields in braces, and Clone makes a
 * field-by-field copy through the private copy constructor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket;

/// <summary>
/// The message dto from Binance Alpha socket.
/// </summary>
internal sealed class BinanceAlphaSocketMessage<T> : IEquatable<BinanceAlphaSocketMessage<T>> where T: BinanceAlphaSocketEvent
{
	private int _id;
	private T? _event;
	private BinanceAPIException? _error;

	[DataMember(Name = "id")]
	public int Id
	{
		get { return _id; }
		set { _id = value; }
	}

	[DataMember(Name = "event")]
	public T? Event
	{
		get { return _event; }
		set { _event = value; }
	}

	[DataMember(Name = "error")]
	public BinanceAPIException? Error
	{
		get { return _error; }
		set { _error = value; }
	}


	public override string ToString()
	{
		var stringBuilder = new StringBuilder();
		stringBuilder.Append("BinanceAlphaSocketMessage");
		stringBuilder.Append(" { ");
		// PrintMembers always returns true, so a space is always added before the closing brace,
		// giving e.g. "BinanceAlphaSocketMessage { Id = 5, Event = ..., Error =  }" when Error is
		// null.
		if (PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	private bool PrintMembers(StringBuilder stringBuilder)
	{
		// Throws InsufficientExecutionStackException instead of overflowing the stack if nested
		// ToString calls on Event or Error recurse deeply.
		RuntimeHelpers.EnsureSufficientExecutionStack();
		stringBuilder.Append("Id = ");
		stringBuilder.Append(Id);
		stringBuilder.Append(", Event = ");
		stringBuilder.Append(Event);
		stringBuilder.Append(", Error = ");
		stringBuilder.Append(Error);
		return true;
	}

	public static bool operator !=(BinanceAlphaSocketMessage<T>? left, BinanceAlphaSocketMessage<T>? right)
	{
		return !(left == right);
	}

	public static bool operator ==(BinanceAlphaSocketMessage<T>? left, BinanceAlphaSocketMessage<T>? right)
	{
		// The reference check makes two nulls equal; when only left is null the null-conditional
		// yields false.
		return (object?)left == right || (left?.Equals(right) ?? false);
	}

	public override int GetHashCode()
	{
		// Each field's hash is folded in with the same multiplier; the default comparers hash a
		// null Event or Error to 0, so nulls are allowed despite the suppression operators.
		return ((EqualityComparer<Type>.Default.GetHashCode(typeof(BinanceAlphaSocketMessage<T>)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_id)) * -1521134295 + EqualityComparer<T?>.Default.GetHashCode(_event!)) * -1521134295 + EqualityComparer<BinanceAPIException?>.Default.GetHashCode(_error!);
	}

	public override bool Equals(object? obj)
	{
		return Equals(obj as BinanceAlphaSocketMessage<T>);
	}

	public bool Equals(BinanceAlphaSocketMessage<T>? other)
	{
		// Fields are compared with their default comparers, so Event and Error use their own
		// Equals overrides or reference equality.
		return (object?)this == other || ((object?)other != null && typeof(BinanceAlphaSocketMessage<T>) == other.GetType() && EqualityComparer<int>.Default.Equals(_id, other._id) && EqualityComparer<T?>.Default.Equals(_event, other._event) && EqualityComparer<BinanceAPIException?>.Default.Equals(_error, other._error));
	}

	public BinanceAlphaSocketMessage<T>? Clone()
	{
		return new BinanceAlphaSocketMessage<T>(this);
	}

	/// <summary>
	/// Only references are copied, so a clone shares the same Event and Error objects with the
	/// original.
	/// </summary>
	private BinanceAlphaSocketMessage(BinanceAlphaSocketMessage<T> original)
	{
		_id = original._id;
		_event = original._event;
		_error = original._error;
	}

	public BinanceAlphaSocketMessage()
	{
	}
}
