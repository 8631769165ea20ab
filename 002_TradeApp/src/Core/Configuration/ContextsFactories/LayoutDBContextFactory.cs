/*
 * Lets EF Core design-time tools build a LayoutDBContext over a relative path to layout.db.
 */
using Microsoft.EntityFrameworkCore.Design;
using TradeApp.Core.Configuration.Contexts;

namespace TradeApp.Core.Configuration.ContextsFactories;

internal sealed class LayoutDBContextFactory : IDesignTimeDbContextFactory<LayoutDBContext>
{
    public LayoutDBContext CreateDbContext(string[] args)
        => new LayoutDBContext("Migrations\\Tables\\layout.db");
}
