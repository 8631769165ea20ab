/*
 * A concrete row of the base, built empty or straight from ID and Data.
 */
using System.ComponentModel.DataAnnotations;

namespace TradeApp.Models.Configuration;

internal sealed class DBSettingItem : DBSettingItemBase
{
    public DBSettingItem()
    {
    }

    public DBSettingItem(string id, string data)
    {
        ID = id;
        Data = data;
    }
}
