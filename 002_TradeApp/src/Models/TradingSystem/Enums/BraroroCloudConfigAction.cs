/*
 * The kind of change applied to a cloud config entry: create, update or delete.
 */
namespace TradeApp.Models.TradingSystem.Enums;

public enum BraroroCloudConfigAction
{
    CREATE = 0,
    UPDATE = 1,
    DELETE = 2,
}
