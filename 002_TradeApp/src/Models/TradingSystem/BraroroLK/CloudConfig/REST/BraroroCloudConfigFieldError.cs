/*
 * Pairs the name of one field with the error text reported for it; both strings are nullable and
 * start as null.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST
{
	internal sealed class BraroroCloudConfigFieldError
	{
		[DataMember(Name = "field")]
		public string? Field
		{
			get
			{
				return _field;
			}
			set
			{
				_field = value;
			}
		}

		private string? _field;

		[DataMember(Name = "error")]
		public string? Error
		{
			get
			{
				return _error;
			}
			set
			{
				_error = value;
			}
		}

		private string? _error;
	}
}
