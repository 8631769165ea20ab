/*
 * Holds the header shared by server update messages: previous version, nullable new version and
 * section. The record is not sealed, so the generic response record extends it with its data
 * array.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Core.Converters.JSON;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.Socket
{
	public record BraroroCloudConfigServerUpdateMessage
	{
		[DataMember(Name = "prev_version")]
		public long PrevVersion
		{
			get
			{
				return _prevVersion;
			}
			set
			{
				_prevVersion = value;
			}
		}

		private long _prevVersion;

		/// <summary>
		/// A message may carry no new version, so readers must handle null.
		/// </summary>
		[DataMember(Name = "new_version")]
		public long? NewVersion
		{
			get
			{
				return _newVersion;
			}
			set
			{
				_newVersion = value;
			}
		}

		private long? _newVersion;

		/// <summary>
		/// Section goes through SpanCloudConfigEnumConverter, while the REST request types read
		/// their section without a custom converter.
		/// </summary>
		[JsonCustomSerializer(typeof(SpanCloudConfigEnumConverter<BraroroCloudConfigSectionType>))]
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
	}
}
