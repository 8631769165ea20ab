/*
 * Adds the typed item array to the shared update header; each item holds a settings payload of
 * type T.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.Socket
{
	public sealed record BraroroCloudConfigServerUpdateResponse<T> : BraroroCloudConfigServerUpdateMessage
	{
		[DataMember(Name = "data")]
		public required BraroroCloudConfigServerUpdateItem<T>[] Data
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

		private BraroroCloudConfigServerUpdateItem<T>[] _data;
	}
}
