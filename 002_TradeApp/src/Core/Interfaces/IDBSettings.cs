/*
 * Database-backed settings that also build a property ID from key values.
 */
namespace TradeApp.Core.Interfaces
{
    internal interface IDBSettings : IDBData
    {
        string GetPropertyID(params object[] keys);
    }
}
