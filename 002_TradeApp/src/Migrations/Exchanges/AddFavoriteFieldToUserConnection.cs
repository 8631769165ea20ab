/*
 * Schema migration that adds a non-null boolean IsFavorite column, defaulting to false, to the
 * Bybit and Binance user-connection tables, and removes both columns again on rollback. Up and
 * Down mirror each other, so every column added in one must be dropped in the other.
 * BuildTargetModel describes the whole entity model as it stands after Up has run: deals,
 * financial results, settings, trades and the connection tables, including a Binance table shared
 * with a derived connection type through a discriminator. That description issues no schema
 * changes itself.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.Configuration;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;

#nullable disable

namespace TradeApp.Migrations.Exchanges {
    /// <summary>
    /// These attributes bind the migration to ExchangeDBContext and give its ID; migrations are
    /// applied in the order their IDs sort, so this ID must stay after the IDs of earlier
    /// migrations for the same context.
    /// </summary>
    [DbContext(typeof(ExchangeDBContext))]
    [Migration("20231112052510_AddFavoriteFieldToUserConnection")]
    public class AddFavoriteFieldToUserConnection : Migration {
        protected override void Up(MigrationBuilder migrationBuilder) {
            // Because the column is NOT NULL, the false default is what fills it for rows that
            // already exist, so every existing Bybit connection starts out unfavorited; the bool
            // is stored as INTEGER, so false is written as 0.
            _ = migrationBuilder.AddColumn<bool>(
                name: "IsFavorite",
                table: "BybitUserConnections",
                type: "INTEGER",
                nullable: false,
                defaultValue: false
            );

            // This table also holds Braroro connections through the shared Discriminator column,
            // so this one column gives the flag to both Binance and Braroro rows.
            _ = migrationBuilder.AddColumn<bool>(
                name: "IsFavorite",
                table: "BinanceUserConnections",
                type: "INTEGER",
                nullable: false,
                defaultValue: false
            );
        }

        protected override void Down(MigrationBuilder migrationBuilder) {
            // Dropping discards every stored favorite flag; running Up again brings the column
            // back with all rows set to false.
            _ = migrationBuilder.DropColumn(
                name: "IsFavorite",
                table: "BybitUserConnections"
            );

            _ = migrationBuilder.DropColumn(
                name: "IsFavorite",
                table: "BinanceUserConnections"
            );
        }

        /// <summary>
        /// This only describes the schema once Up has run and touches no database; it should agree
        /// with the column definitions written in Up.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder) {
#pragma warning disable 612, 618
            // Records the EF Core version that produced this model.
            _ = modelBuilder
                .HasAnnotation("ProductVersion", "7.0.11");

            // Entities are named by strings rather than CLR types, so this description does not
            // depend on the model classes still existing under those names.
            _ = modelBuilder.Entity("TradeApp.Models.Configuration.DBDeal", b => {
                // Guid keys marked ValueGeneratedOnAdd are generated by EF when a new row is
                // added, and are stored as TEXT.
                _ = b.Property<Guid>("ID")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                // In this store decimal, Guid and DateTime values are kept as TEXT, while int and
                // bool values use INTEGER.
                _ = b.Property<decimal>("ClosePrice")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTime>("CloseTime")
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("ConnectionID")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("Fee")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("FinRes")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("MaxQuantity")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("OpenPrice")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTime>("OpenTime")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("Profit")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Side")
                    .HasColumnType("INTEGER");

                // SymbolHash holds an int in place of the symbol itself, and rows point to a
                // connection only through the ConnectionID value, with no foreign key declared
                // here.
                _ = b.Property<int>("SymbolHash")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("ID");

                _ = b.ToTable("Deals");
            });

            _ = modelBuilder.Entity("TradeApp.Models.Configuration.DBFinancialResult", b => {
                _ = b.Property<Guid>("ID")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("ConnectionID")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTime>("Date")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("Fee")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("FinRes")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SymbolHash")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("ID");

                _ = b.ToTable("FinancialResults");
            });

            _ = modelBuilder.Entity("TradeApp.Models.Configuration.DBSettingItem", b => {
                // This key has no ValueGeneratedOnAdd, so the caller must supply the string ID for
                // each settings row.
                _ = b.Property<string>("ID")
                    .HasColumnType("TEXT");

                // Data is required, so a row with null Data is rejected.
                _ = b.Property<string>("Data")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("ID");

                _ = b.ToTable("Config");
            });

            _ = modelBuilder.Entity("TradeApp.Models.Configuration.DBTrade", b => {
                _ = b.Property<Guid>("ID")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("ConnectionID")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTime>("CreateTime")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("Fee")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("Price")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("Quantity")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Side")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SymbolHash")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("ID");

                _ = b.ToTable("Trades");
            });

            // Root of a table-per-hierarchy mapping: rows of this type and of its derived type
            // share BinanceUserConnections and are told apart by the Discriminator column.
            _ = modelBuilder.Entity("TradeApp.Models.TradingSystem.Exchanges.Binance.BinanceUserConnectionSettings", b => {
                _ = b.Property<Guid>("ID")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("AutoConnect")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Color")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Credential")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // No default is declared on the model side; the false default exists only in the
                // column definition that Up adds.
                _ = b.Property<bool>("IsFavorite")
                    .HasColumnType("INTEGER");

                // ProxyID is the only optional string here; Color, Credential, Discriminator and
                // Title are required.
                _ = b.Property<string>("ProxyID")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Title")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Type")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("VisualOrder")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("ID");

                _ = b.ToTable("BinanceUserConnections");

                // Rows saved as the base type carry this discriminator value, and EF reads it to
                // choose which class to materialize.
                _ = b.HasDiscriminator<string>("Discriminator").HasValue("BinanceUserConnectionSettings");

                _ = b.UseTphMappingStrategy();
            });

            // Bybit connections have no discriminator, so their table holds only this one type.
            _ = modelBuilder.Entity("TradeApp.Models.TradingSystem.Exchanges.Bybit.BybitUserConnectionSettings", b => {
                _ = b.Property<Guid>("ID")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("AutoConnect")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Color")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Credential")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("IsFavorite")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("ProxyID")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Title")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Type")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("VisualOrder")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("ID");

                _ = b.ToTable("BybitUserConnections");
            });

            _ = modelBuilder.Entity("TradeApp.Models.TradingSystem.Exchanges.Braroro.BraroroUserConnectionSettings", b => {
                // The derived type adds no properties of its own and is mapped into the base
                // table, so only its discriminator value separates its rows from Binance rows.
                _ = b.HasBaseType("TradeApp.Models.TradingSystem.Exchanges.Binance.BinanceUserConnectionSettings");

                _ = b.HasDiscriminator().HasValue("BraroroUserConnectionSettings");
            });
#pragma warning restore 612, 618
        }
    }
}
