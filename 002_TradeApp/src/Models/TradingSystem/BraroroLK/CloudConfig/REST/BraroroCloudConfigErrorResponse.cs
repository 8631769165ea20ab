/*
 * Wraps an error body whose message key holds a list of per-field errors.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST
{
	internal sealed class BraroroCloudConfigErrorResponse
	{
		[DataMember(Name = "message")]
		public BraroroCloudConfigFieldError[]? Message
		{
			get
			{
				return _message;
			}
			set
			{
				_message = value;
			}
		}

		/// <summary>
		/// Stays null when nothing assigns it.
		/// </summary>
		private BraroroCloudConfigFieldError[]? _message;
	}
}
