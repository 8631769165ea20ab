/*
 * Carries one on/off flag under the key enabled, which defaults to false.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.Socket
{
	public sealed record BraroroCloudConfigSettingsMessage
	{
		[DataMember(Name = "enabled")]
		public bool Enabled
		{
			get
			{
				return _enabled;
			}
			set
			{
				_enabled = value;
			}
		}

		private bool _enabled;
	}
}
