/*
 * Lets EF Core design-time tools build a TradingSystemDBContext over a relative path to
 * trading.db.
 */
using Microsoft.EntityFrameworkCore.Design;
using TradeApp.Core.Configuration.Contexts;

namespace TradeApp.Core.Configuration.ContextsFactories;

internal sealed class TradingSystemDBContextFactory : IDesignTimeDbContextFactory<TradingSystemDBContext>
{
    public TradingSystemDBContext CreateDbContext(string[] args)
        => new TradingSystemDBContext("Migrations\\Tables\\trading.db");
}
