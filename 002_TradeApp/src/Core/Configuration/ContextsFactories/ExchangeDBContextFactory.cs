/*
 * Lets EF Core design-time tools build an ExchangeDBContext over a relative path to exchanges.db.
 */
using Microsoft.EntityFrameworkCore.Design;
using TradeApp.Core.Configuration.Contexts;

namespace TradeApp.Core.Configuration.ContextsFactories;

internal sealed class ExchangeDBContextFactory : IDesignTimeDbContextFactory<ExchangeDBContext>
{
    public ExchangeDBContext CreateDbContext(string[] args)
        => new ExchangeDBContext("Migrations\\Tables\\exchanges.db");
}
