/*
 * Holds one conditional order as read from JSON: identifiers, price and quantity, side, status,
 * trigger price, time in force, order type and two timestamps, several of them read through the
 * custom converters named on each property. Equality and hashing cover every property plus the
 * fixed class type, ToString prints them all in declaration order, and Clone copies them through a
 * private copy constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures
{
	internal sealed class BinanceFuturesAlgoOrder : IEquatable<BinanceFuturesAlgoOrder>
	{
		private Type _actualType { get { return typeof( BinanceFuturesAlgoOrder ); } }
		
		[DataMember( Name = "symbol" )]
		[JsonCustomSerializer( typeof( SpanStringPoolConverter ) )]
		public string Symbol
		{
			get;
			set;
		}

		/// <summary>
		/// Several members take a JSON key unlike their property name (Id from algoId,
		/// ClientOrderId from clientAlgoId, StopPrice from triggerPrice, Type from orderType); the
		/// DataMember Name, not the property name, sets the key.
		/// </summary>
		[DataMember( Name = "algoId" )]
		public long Id
		{
			get;
			set;
		}

		[DataMember( Name = "clientAlgoId" )]
		public string ClientOrderId
		{
			get;
			set;
		}

		[DataMember( Name = "price" )]
		[JsonCustomSerializer( typeof( SpanDecimalConverter ) )]
		public decimal Price
		{
			get;
			set;
		}

		[DataMember( Name = "quantity" )]
		[JsonCustomSerializer( typeof( SpanDecimalConverter ) )]
		public decimal Quantity
		{
			get;
			set;
		}

		[DataMember( Name = "closePosition" )]
		public bool ClosePosition
		{
			get;
			set;
		}

		/// <summary>
		/// Side and TimeInForce carry no custom converter, unlike Status and Type, so they use the
		/// serializer's default enum handling.
		/// </summary>
		[DataMember( Name = "side" )]
		public BinanceOrderSide Side
		{
			get;
			set;
		}

		[DataMember( Name = "algoStatus" )]
		[JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceOrderStatus>))]
		public BinanceOrderStatus Status
		{
			get;
			set;
		}

		/// <summary>
		/// Nullable, so an order without a trigger price keeps null here; it prints as an empty
		/// string and compares equal only to another null.
		/// </summary>
		[JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
		[DataMember( Name = "triggerPrice" )]
		public decimal? StopPrice
		{
			get;
			set;
		}

		[DataMember( Name = "timeInForce" )]
		public BinanceTimeInForce TimeInForce
		{
			get;
			set;
		}

		[JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceFuturesOrderType>))]
		[DataMember( Name = "orderType" )]
		public BinanceFuturesOrderType Type
		{
			get;
			set;
		}

		/// <summary>
		/// Both timestamps go through the same converter; ToString prints them with
		/// DateTime.ToString, so the text follows the current culture.
		/// </summary>
		[JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
		[DataMember( Name = "updateTime" )]
		public DateTime UpdateTime
		{
			get;
			set;
		}

		[DataMember( Name = "createTime" )]
		[JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
		public DateTime CreateTime
		{
			get;
			set;
		}

		public BinanceFuturesAlgoOrder()
		{
			// A fresh order holds empty strings, not null, for Symbol and ClientOrderId; every
			// other member has its type's default value.
			this.Symbol = String.Empty;
			this.ClientOrderId = String.Empty;
		}


		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append( nameof( BinanceFuturesAlgoOrder ) );
			sb.Append( " { " );
			if( BuildToString( sb ) )
				sb.Append( ' ' );
			sb.Append( '}' );
			return sb.ToString();
		}

		private bool BuildToString( StringBuilder sb )
		{
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			sb.Append( "Symbol = " );
			sb.Append( this.Symbol );
			sb.Append( ", Id = " );
			sb.Append( this.Id.ToString() );
			sb.Append( ", ClientOrderId = " );
			sb.Append( this.ClientOrderId );
			sb.Append( ", Price = " );
			// Price and Quantity print via decimal.ToString, which uses the current culture's
			// decimal separator.
			sb.Append( this.Price.ToString() );
			sb.Append( ", Quantity = " );
			sb.Append( this.Quantity.ToString() );
			sb.Append( ", ClosePosition = " );
			sb.Append( this.ClosePosition.ToString() );
			sb.Append( ", Side = " );
			sb.Append( this.Side.ToString() );
			sb.Append( ", Status = " );
			sb.Append( this.Status.ToString() );
			sb.Append( ", StopPrice = " );
			sb.Append( this.StopPrice.ToString() );
			sb.Append( ", TimeInForce = " );
			sb.Append( this.TimeInForce.ToString() );
			sb.Append( ", Type = " );
			sb.Append( this.Type.ToString() );
			sb.Append( ", UpdateTime = " );
			sb.Append( this.UpdateTime.ToString() );
			sb.Append( ", CreateTime = " );
			sb.Append( this.CreateTime.ToString() );
			return true;
		}

		public static bool operator != ( BinanceFuturesAlgoOrder left, BinanceFuturesAlgoOrder right )
		{
			return !( left == right );
		}

		public static bool operator == ( BinanceFuturesAlgoOrder left, BinanceFuturesAlgoOrder right )
		{
			// Both null gives true; only left null gives false; otherwise the typed Equals
			// decides.
			return ( object ) left == ( object ) right || ( ( ( object ) left != null ) && left.Equals( right ) );
		}

		public override int GetHashCode()
		{
			// Uses the same fields as Equals in declaration order; decimal hashes are value-based,
			// so Price 1.0 and 1.00 hash alike, matching Equals.
			return ( ( ( ( ( ( ( ( ( ( ( ( EqualityComparer<Type>.Default.GetHashCode( this._actualType ) * -1521134295 + EqualityComparer<string>.Default.GetHashCode( this.Symbol ) ) * -1521134295 + EqualityComparer<long>.Default.GetHashCode( this.Id ) ) * -1521134295 + EqualityComparer<string>.Default.GetHashCode( this.ClientOrderId ) ) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode( this.Price ) ) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode( this.Quantity ) ) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode( this.ClosePosition ) ) * -1521134295 + EqualityComparer<BinanceOrderSide>.Default.GetHashCode( this.Side ) ) * -1521134295 + EqualityComparer<BinanceOrderStatus>.Default.GetHashCode( this.Status ) ) * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode( this.StopPrice ) ) * -1521134295 + EqualityComparer<BinanceTimeInForce>.Default.GetHashCode( this.TimeInForce ) ) * -1521134295 + EqualityComparer<BinanceFuturesOrderType>.Default.GetHashCode( this.Type ) ) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode( this.UpdateTime ) ) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode( this.CreateTime );
		}
		public override bool Equals( object obj )
		{
			// Any object that is not an order, or null, becomes null here, for which the typed
			// Equals returns false.
			return this.Equals( obj as BinanceFuturesAlgoOrder );
		}
		public bool Equals( BinanceFuturesAlgoOrder other )
		{
			// Compares every property in declaration order and stops at the first mismatch;
			// decimal equality is numeric, so Price 1.0 equals 1.00, and DateTime equality
			// compares ticks only, so two times with the same ticks but different Kind are equal.
			return ( object ) this == ( object ) other || null != ( object ) other
				&& this._actualType == other._actualType
							&& EqualityComparer<string>.Default.Equals( this.Symbol, other.Symbol )
							&& EqualityComparer<long>.Default.Equals( this.Id, other.Id )
							&& EqualityComparer<string>.Default.Equals( this.ClientOrderId, other.ClientOrderId )
							&& EqualityComparer<decimal>.Default.Equals( this.Price, other.Price )
							&& EqualityComparer<decimal>.Default.Equals( this.Quantity, other.Quantity )
							&& EqualityComparer<bool>.Default.Equals( this.ClosePosition, other.ClosePosition )
							&& EqualityComparer<BinanceOrderSide>.Default.Equals( this.Side, other.Side )
							&& EqualityComparer<BinanceOrderStatus>.Default.Equals( this.Status, other.Status )
							&& EqualityComparer<decimal?>.Default.Equals( this.StopPrice, other.StopPrice )
							&& EqualityComparer<BinanceTimeInForce>.Default.Equals( this.TimeInForce, other.TimeInForce )
							&& EqualityComparer<BinanceFuturesOrderType>.Default.Equals( this.Type, other.Type )
							&& EqualityComparer<DateTime>.Default.Equals( this.UpdateTime, other.UpdateTime )
							&& EqualityComparer<DateTime>.Default.Equals( this.CreateTime, other.CreateTime );
		}

		public BinanceFuturesAlgoOrder Clone()
		{
			return new BinanceFuturesAlgoOrder( this );
		}

		/// <summary>
		/// Every member is a value type or an immutable string, so the clone is fully independent
		/// of the original.
		/// </summary>
		private BinanceFuturesAlgoOrder( BinanceFuturesAlgoOrder original )
		{
			this.Symbol = original.Symbol;
			this.Id = original.Id;
			this.ClientOrderId = original.ClientOrderId;
			this.Price = original.Price;
			this.Quantity = original.Quantity;
			this.ClosePosition = original.ClosePosition;
			this.Side = original.Side;
			this.Status = original.Status;
			this.StopPrice = original.StopPrice;
			this.TimeInForce = original.TimeInForce;
			this.Type = original.Type;
			this.UpdateTime = original.UpdateTime;
			this.CreateTime = original.CreateTime;
		}
	}
}
