/*
 * Lets EF Core design-time tools build a HotkeysDBContext over a relative path to hotkeys.db.
 */
using Microsoft.EntityFrameworkCore.Design;
using TradeApp.Core.Configuration.Contexts;

namespace TradeApp.Core.Configuration.ContextsFactories;

internal sealed class HotkeysDBContextFactory : IDesignTimeDbContextFactory<HotkeysDBContext>
{
    public HotkeysDBContext CreateDbContext(string[] args)
        => new HotkeysDBContext("Migrations\\Tables\\hotkeys.db");
}
