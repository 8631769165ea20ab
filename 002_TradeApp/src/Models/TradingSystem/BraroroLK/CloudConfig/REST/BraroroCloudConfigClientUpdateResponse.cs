/*
 * Holds the server's reply to a client section update: the section, a previous version and a
 * nullable new version, each mapped to its DataMember key.
 */
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST
{
	/// <summary>
	/// LayoutKind.Auto lets the runtime order the fields, so this struct has no fixed memory layout
	/// for interop.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	internal struct BraroroCloudConfigClientUpdateResponse
	{
		[DataMember(Name = "section")]
		public BraroroCloudConfigSectionType Section
		{
			// Getters are readonly so reading them on a readonly instance needs no defensive copy.
			readonly get
			{
				return _section;
			}
			set
			{
				_section = value;
			}
		}

		private BraroroCloudConfigSectionType _section;

		[DataMember(Name = "prev_version")]
		public long PrevVersion
		{
			readonly get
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
		/// NewVersion may be null, so callers must check HasValue before using it.
		/// </summary>
		[DataMember(Name = "new_version")]
		public long? NewVersion
		{
			readonly get
			{
				return _newVersion;
			}
			set
			{
				_newVersion = value;
			}
		}

		private long? _newVersion;
	}
}
