/*
 * Lets EF Core design-time tools such as migrations create a CrmDbContext on the SQLite file
 * crm.db, relative to the working directory; args are ignored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace TradeApp.Database;

public class CrmDbContextFactory : IDesignTimeDbContextFactory<CrmDbContext>
{
    public CrmDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<CrmDbContext>();
        optionsBuilder.UseSqlite(@"Data Source=crm.db");
        return new CrmDbContext(optionsBuilder.Options);
    }
}
