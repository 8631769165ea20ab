/*
 * Describes one item of a server-pushed update: an action paired with a settings payload of type
 * T.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Core.Converters.JSON;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.Socket
{
	public sealed record BraroroCloudConfigServerUpdateItem<T>
	{
		[DataMember(Name = "action")]
		[JsonCustomSerializer(typeof(SpanCloudConfigEnumConverter<BraroroCloudConfigAction>))]
		public BraroroCloudConfigAction Action
		{
			get
			{
				return _action;
			}
			set
			{
				_action = value;
			}
		}

		private BraroroCloudConfigAction _action;

		[DataMember(Name = "settings_data")]
		public required T SettingsData
		{
			get
			{
				return _settingsData;
			}
			set
			{
				_settingsData = value;
			}
		}

		private T _settingsData;
	}
}
