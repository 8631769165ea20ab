/*
 * Holds an account's trade flag with its asset and position arrays read from the JSON keys
 * canTrade, assets and positions, and compares, hashes, prints and clones them like the other
 * models here. Both arrays start out empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures
{
	internal sealed class BinanceFuturesAccount : IEquatable<BinanceFuturesAccount>
	{
		private Type _actualType { get { return typeof( BinanceFuturesAccount ); } }
		
		[DataMember( Name = "canTrade" )]
		public bool CanTrade
		{
			get;
			set;
		}

		[DataMember( Name = "assets" )]
		public BinanceFuturesAsset[] Assets
		{
			get;
			set;
		}

		[DataMember( Name = "positions" )]
		public BinanceFuturesPosition[] Positions
		{
			get;
			set;
		}

		public BinanceFuturesAccount()
		{
			// Array.Empty returns one shared instance per element type, so two fresh accounts hold
			// the same array references and compare equal.
			this.Assets = Array.Empty<BinanceFuturesAsset>();
			this.Positions = Array.Empty<BinanceFuturesPosition>();
		}


		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append( nameof( BinanceFuturesAccount ) );
			sb.Append( " { " );
			if( BuildToString( sb ) )
				sb.Append( ' ' );
			sb.Append( '}' );
			return sb.ToString();
		}

		private bool BuildToString( StringBuilder sb )
		{
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			sb.Append( "CanTrade = " );
			sb.Append( this.CanTrade.ToString() );
			sb.Append( ", Assets = " );
			// Append(object) writes the array's own ToString, which for an array is its type name,
			// not its elements.
			sb.Append( this.Assets );
			sb.Append( ", Positions = " );
			sb.Append( this.Positions );
			return true;
		}

		public static bool operator != ( BinanceFuturesAccount left, BinanceFuturesAccount right )
		{
			return !( left == right );
		}

		public static bool operator == ( BinanceFuturesAccount left, BinanceFuturesAccount right )
		{
			return ( object ) left == ( object ) right || ( ( ( object ) left != null ) && left.Equals( right ) );
		}

		public override int GetHashCode()
		{
			// Arrays are hashed by reference, so accounts holding separate arrays with the same
			// elements usually hash differently.
			return ( ( EqualityComparer<Type>.Default.GetHashCode( this._actualType ) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode( this.CanTrade ) ) * -1521134295 + EqualityComparer<BinanceFuturesAsset[]>.Default.GetHashCode( this.Assets ) ) * -1521134295 + EqualityComparer<BinanceFuturesPosition[]>.Default.GetHashCode( this.Positions );
		}
		public override bool Equals( object obj )
		{
			return this.Equals( obj as BinanceFuturesAccount );
		}
		public bool Equals( BinanceFuturesAccount other )
		{
			// Assets and Positions compare by reference, not element by element: two accounts
			// holding separate arrays with the same elements are unequal.
			return ( object ) this == ( object ) other || null != ( object ) other
				&& this._actualType == other._actualType
							&& EqualityComparer<bool>.Default.Equals( this.CanTrade, other.CanTrade )
							&& EqualityComparer<BinanceFuturesAsset[]>.Default.Equals( this.Assets, other.Assets )
							&& EqualityComparer<BinanceFuturesPosition[]>.Default.Equals( this.Positions, other.Positions );
		}

		public BinanceFuturesAccount Clone()
		{
			return new BinanceFuturesAccount( this );
		}

		private BinanceFuturesAccount( BinanceFuturesAccount original )
		{
			this.CanTrade = original.CanTrade;
			// Copies the array references, so the clone and the original share the same arrays and
			// still compare equal; changing an element through one shows in the other.
			this.Assets = original.Assets;
			this.Positions = original.Positions;
		}
	}
}
