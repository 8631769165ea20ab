/*
 * Stores DOM settings as an ID string paired with a data string, both inherited.
 */
namespace TradeApp.Models.Configuration
{
    /// <summary>
    /// Класс настроек DOM
    /// </summary>
    internal sealed class DBDomSettingItem : DBSettingItemBase
    {
		public DBDomSettingItem()
		{
		}

        public DBDomSettingItem(string id, string data)
        {
            this.ID = id;
            this.Data = data;
        }
    }
}
