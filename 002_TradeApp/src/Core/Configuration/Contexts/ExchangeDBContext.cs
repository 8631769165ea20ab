/*
 * Stores exchange settings in a SQLite file: connection settings for each exchange, config and
 * market data items, trades, deals, DOM price levels, chart drawing objects, exceptions, messages
 * and executed alerts. The constructor resolves the file path, then runs CreateOrMigrate while an
 * ExchangeMigrationContext on the same path is open. EF Core calls OnConfiguring to point the
 * context at that file and attach the WalAndSynchronousInterceptor. It calls OnModelCreating to
 * store colors as strings, with ConfigureEntity also turning each connection type's credentials
 * into strings.
 */
using Avalonia.Media;
using TradeApp.Core.Configuration;
using TradeApp.Core.DB;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.Layout;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Binance.BraroroLink;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.BraroroLink;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;
using TradeApp.Models.TradingSystem.Exchanges.OKX;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using static TradeApp.Core.ProgramCore;
using System.IO;

namespace TradeApp.Core.Configuration.Contexts
{
    internal sealed class ExchangeDBContext : DbContext
    {
        /// <summary>
        /// File name joined onto the settings folder when the constructor gets no path.
        /// </summary>
        internal const string DBFileName = "exchanges.db";
        internal const string DBFileNameBackup = "exchanges65.db";

        private readonly string filePath;

        /// <summary>
        /// A null filePath falls back to DBFileName under ProgramCore.SavingManager.SettingsPath,
        /// and any other value is used as given.
        /// </summary>
        public ExchangeDBContext(string filePath = null)
        {
            // This must be assigned before the Database call below, because OnConfiguring builds
            // the connection string from this field when EF Core first sets up the context.
            this.filePath = filePath ?? Path.Combine(ProgramCore.SavingManager.SettingsPath, DBFileName);

            // The migration context is opened on the same file and disposed as soon as
            // CreateOrMigrate returns, so it exists only for the duration of that call.
            using (var migrationContext = new ExchangeMigrationContext(this.filePath))
            {
                Database.CreateOrMigrate();
            }
        }

        #region DB SETS
        public DbSet<DBSettingItem> Config { get; set; }

        public DbSet<DBMarketDataSettings> MarketDataSettings { get; set; }

        public DbSet<BinanceUserConnectionSettings> BinanceUserConnections { get; set; }
        public DbSet<BraroroUserConnectionSettings> BraroroUserConnections { get; set; }

        public DbSet<BybitUserConnectionSettings> BybitUserConnections { get; set; }
        public DbSet<BybitBraroroUserConnectionSettings> BybitBraroroUserConnections { get; set; }

        public DbSet<OKXUserConnectionSettings> OKXUserConnections { get; set; }
        public DbSet<GateIoUserConnectionSettings> GateIoUserConnections { get; set; }
        public DbSet<BitgetUserConnectionSettings> BitgetUserConnections { get; set; }
        public DbSet<MexcUserConnectionSettings> MexcUserConnections { get; set; }
        public DbSet<KucoinUserConnectionSettings> KucoinUserConnections { get; set; }
        public DbSet<AsterUserConnectionSettings> AstertUserConnections { get; set; }
        public DbSet<HyperliquidUserConnectionSettings> HyperliquidUserConnections { get; set; }

        public DbSet<DBTrade> Trades { get; set; }
        public DbSet<DBFinancialResult> FinancialResults { get; set; }

        public DbSet<DBDeal> Deals { get; set; }
        public DbSet<DBPriceLevel> DOMPriceLevels { get; set; }

        public DbSet<DBDrawingObject> ChartDrawingObjects { get; set; }

        public DbSet<DBExceptionRecord> Exceptions { get; set; }
        public DbSet<DBMessageRecord> Messages { get; set; }

        public DbSet<DBExecutedAlertRecord> ExecutedAlertsRecords { get; set; }

        public DbSet<DBVDrawingObject> VChartDrawingObjects { get; set; }
        #endregion

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Data Source is the raw path, so a path like C:\Settings\exchanges.db gives "Data
            // Source=C:\Settings\exchanges.db", and the interceptor is attached to every instance
            // of this context.
            optionsBuilder.UseSqlite($"Data Source={filePath}");

             optionsBuilder.AddInterceptors(
                new WalAndSynchronousInterceptor()
            );
        }

        /// <summary>
        /// OKX and Gate.io settings rows get a string column named Discriminator that holds their
        /// class name, and the remaining calls register value conversions.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // OKXUserConnectionSettings
            modelBuilder.Entity<OKXUserConnectionSettings>()
                .HasDiscriminator<string>("Discriminator")
                .HasValue<OKXUserConnectionSettings>("OKXUserConnectionSettings");

            // GateIoUserConnectionSettings
            modelBuilder.Entity<GateIoUserConnectionSettings>()
                .HasDiscriminator<string>("Discriminator")
                .HasValue<GateIoUserConnectionSettings>("GateIoUserConnectionSettings");

            // Colors are written with ToString and parsed back through ColorsUtility, with
            // Colors.White passed as the default, and the same pair is repeated for both drawing
            // object types below.
            modelBuilder.Entity<DBPriceLevel>().Property(e => e.Color).HasConversion(
                v => v.ToString(),
                v => ColorsUtility.ConvertStringToColor(v, Colors.White));

            modelBuilder.Entity<DBDrawingObject>().Property(e => e.Color).HasConversion(
               v => v.ToString(),
               v => ColorsUtility.ConvertStringToColor(v, Colors.White));

            modelBuilder.Entity<DBVDrawingObject>().Property(e => e.Color).HasConversion(
               v => v.ToString(),
               v => ColorsUtility.ConvertStringToColor(v, Colors.White));

            // Every connection settings type needs this call, or this context gives EF Core no
            // conversion for its Color and Credential properties.
            ConfigureEntity<BinanceUserConnectionSettings>(modelBuilder);
            ConfigureEntity<BraroroUserConnectionSettings>(modelBuilder);

            ConfigureEntity<BybitUserConnectionSettings>(modelBuilder);
            ConfigureEntity<BybitBraroroUserConnectionSettings>(modelBuilder);

            // OKX is the only type read with allowPassPhrase set and Aster the only one with
            // allowPublicWallet, while all others keep both false.
            ConfigureEntity<OKXUserConnectionSettings>(modelBuilder, true);
            ConfigureEntity<GateIoUserConnectionSettings>(modelBuilder);
            ConfigureEntity<BitgetUserConnectionSettings>(modelBuilder);
            ConfigureEntity<MexcUserConnectionSettings>(modelBuilder);
            ConfigureEntity<KucoinUserConnectionSettings>(modelBuilder);
            ConfigureEntity<AsterUserConnectionSettings>(modelBuilder, false, true);

            ConfigureEntity<HyperliquidUserConnectionSettings>(modelBuilder);
        }

        /// <summary>
        /// Applies the shared color and credential conversions to one connection settings type, and
        /// the IUserConnectionSettings constraint is what makes Color and Credential reachable in
        /// the lambdas.
        /// </summary>
        private static void ConfigureEntity<T>(ModelBuilder modelBuilder, bool allowPassPhrase = false, bool allowPublicWallet = false) where T : class, IUserConnectionSettings
        {
            modelBuilder.Entity<T>().Property(e => e.Color).HasConversion(
                v => v.ToString(),
                v => ColorsUtility.ConvertStringToColor(v, Colors.White)
            );

            // Credentials are written with SaveToString and rebuilt with LoadFromString, and the
            // lambda captures both flags so each entity type reads its credentials back with the
            // options given for it here.
            modelBuilder.Entity<T>().Property(e => e.Credential).HasConversion(
                v => v.SaveToString(),
                v => ExchangeCredential.LoadFromString(v, allowPassPhrase, allowPublicWallet)
            );
        }
    }
}
