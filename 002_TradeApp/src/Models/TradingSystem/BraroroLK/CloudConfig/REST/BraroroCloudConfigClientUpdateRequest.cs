/*
 * Carries a client's change to one cloud config section: the section, a version number and the
 * update items, each stored under its DataMember key.
 */
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST
{
	public sealed record BraroroCloudConfigClientUpdateRequest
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

		[DataMember(Name = "version")]
		public long Version
		{
			get
			{
				return _version;
			}
			set
			{
				_version = value;
			}
		}

		private long _version;

		[DataMember(Name = "data")]
		public BraroroCloudConfigUpdateItem[] Data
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

		/// <summary>
		/// Data is not initialized, so it stays null until set; record equality compares this array
		/// by reference, not by contents.
		/// </summary>
		private BraroroCloudConfigUpdateItem[] _data;
	}
}
