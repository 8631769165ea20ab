/*
 * Saves itself to, or loads itself from, an Entity Framework Core DbContext.
 */
using Microsoft.EntityFrameworkCore;

namespace TradeApp.Core.Interfaces
{
    internal interface IDBData
    {
        void SaveToDB(DbContext context);
        void LoadFromDB(DbContext context);
    }
}
