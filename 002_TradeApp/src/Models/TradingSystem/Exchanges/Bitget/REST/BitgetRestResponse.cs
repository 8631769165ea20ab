using JetBrains.Annotations;

using SpanJson;
using SpanJson.Serialization;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST
{
	/// <summary>
	/// Base envelope for every Bitget REST response.
	/// </summary>
	/// <remarks>
	/// <para>
	/// <see cref="Code" /> is <c>"00000"</c> on success; any other value indicates an API-level error.
	/// </para>
	/// </remarks>
	[PublicAPI]
	[DataContract]
	internal class BitgetRestResponse
	{
		/// <summary>
		/// Bitget response status code (<c>00000</c> indicates success).
		/// </summary>
		[DataMember(Name = "code")]
		[JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
		public int Code { get; set; }

		/// <summary>
		/// Human-readable status message returned by Bitget (e.g. <c>success</c> or an error description).
		/// </summary>
		[DataMember(Name = "msg")]
		public string Message { get; set; }
	}

	/// <summary>
	/// Generic Bitget REST response envelope with typed payload.
	/// </summary>
	/// <typeparam name="T">Type of the <c>data</c> payload.</typeparam>
	[PublicAPI]
	internal sealed class BitgetRestResponse<T> : BitgetRestResponse
	{
		/// <summary>
		/// Response payload returned by Bitget.
		/// </summary>
		[DataMember(Name = "data")]
		public T? Data { get; set; }
	}
}
