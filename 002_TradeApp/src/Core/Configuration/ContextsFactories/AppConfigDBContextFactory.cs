/*
 * Lets EF Core design-time tools build an AppConfigDBContext over a relative path to
 * general_config.db.
 */
using Microsoft.EntityFrameworkCore.Design;
using TradeApp.Core.Configuration.Contexts;

namespace TradeApp.Core.Configuration.ContextsFactories;

internal sealed class AppConfigDBContextFactory : IDesignTimeDbContextFactory<AppConfigDBContext>
{
    public AppConfigDBContext CreateDbContext(string[] args)
        => new AppConfigDBContext("Migrations\\Tables\\general_config.db");
}
