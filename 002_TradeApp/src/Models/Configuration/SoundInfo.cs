/*
 * Immutable pair of a sound's name and a flag that marks it as a system sound.
 */
namespace TradeApp.Models.Configuration
{
	public sealed class SoundInfo
	{
		private readonly string _name;
		private readonly bool _isSystem;

		public SoundInfo(string name, bool isSystem)
		{
			_name = name;
			_isSystem = isSystem;
		}

		public string Name => _name;
		public bool IsSystem => _isSystem;
	}
}
