/*
 * Keeps exchange proxies in a SQLite file, by default proxies.db in the settings folder, migrates
 * it on construction and gives each new proxy a generated GUID ID.
 */
using Avalonia.Media;
using TradeApp.Core.Configuration;
using TradeApp.Core.DB;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.Layout;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Binance.BraroroLink;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.BraroroLink;
using TradeApp.TradingSystem.Exchanges;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using static TradeApp.Core.ProgramCore;
using System.IO;

namespace TradeApp.Core.Configuration.Contexts
{
    internal sealed class ExchangeProxyDBContext : DbContext
    {
        private readonly string filePath;

        public ExchangeProxyDBContext(string filePath = null)
        {
            // This is set before the Database call because OnConfiguring reads it to build the
            // connection string.
            this.filePath = filePath ?? Path.Combine(ProgramCore.SavingManager.SettingsPath, "proxies.db");

            Database.CreateOrMigrate();
        }

        #region DB SETS
        public DbSet<ExchangeProxy> Proxies { get; set; }
        #endregion

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite($"Data Source={filePath}");

            optionsBuilder.AddInterceptors(
               new WalAndSynchronousInterceptor()
           );
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // HasDefaultValue is evaluated once while the model is built, so it holds a single
            // fixed GUID, while new entities whose ID is unset get a fresh one from
            // ProxyIdGenerator.
            modelBuilder.Entity<ExchangeProxy>()
               .Property(e => e.ID)
               .HasDefaultValue(GuidUtility.GenerateNotCryptoQualityGuid())
               .HasValueGenerator<ProxyIdGenerator>();
        }

        private sealed class ProxyIdGenerator : ValueGenerator
        {
            /// <summary>
            /// False marks the generated GUIDs as permanent, so EF Core writes them to the database
            /// instead of treating them as placeholders to replace on SaveChanges.
            /// </summary>
            public override bool GeneratesTemporaryValues => false;

            protected override object NextValue(EntityEntry entry) => GuidUtility.GenerateNotCryptoQualityGuid();
        }
    }
}
