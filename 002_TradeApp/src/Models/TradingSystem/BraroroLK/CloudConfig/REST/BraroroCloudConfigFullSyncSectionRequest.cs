/*
 * Sends a whole section's contents in one request: the section and its data held as a string,
 * which goes through a custom converter.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST
{
	public sealed record BraroroCloudConfigFullSyncSectionRequest
	{
		[DataMember(Name = "section")]
		public BraroroCloudConfigSectionType Section
		{
			get
			{
				return _section;
			}
			set
			{
				_section = value;
			}
		}

		private BraroroCloudConfigSectionType _section;

		[DataMember(Name = "data")]
		[JsonCustomSerializer(typeof(SpanRawJsonConverter))]
		public string Data
		{
			get
			{
				return _data;
			}
			set
			{
				_data = value;
			}
		}

		private string _data;

		/// <summary>
		/// Setting Data to an empty string here means a new instance starts with non-null data
		/// before any value is assigned.
		/// </summary>
		public BraroroCloudConfigFullSyncSectionRequest()
		{
			this._data = string.Empty;
		}
	}
}
