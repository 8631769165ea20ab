/*
 * Lets EF Core design-time tools build an ExchangeProxyDBContext over a relative path to
 * proxies.db.
 */
using Microsoft.EntityFrameworkCore.Design;
using TradeApp.Core.Configuration.Contexts;

namespace TradeApp.Core.Configuration.ContextsFactories;

internal sealed class ExchangeProxyDBContextFactory : IDesignTimeDbContextFactory<ExchangeProxyDBContext>
{
    public ExchangeProxyDBContext CreateDbContext(string[] args)
        => new ExchangeProxyDBContext("Migrations\\Tables\\proxies.db");
}
