/*
 * Applies an EF Core schema change to the ExchangeDBContext database: Up adds a required
 * Discriminator text column to BitgetUserConnections and then deletes the rows whose Type is 9,
 * while Down only drops that column.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using TradeApp.Core.Configuration.Contexts;

#nullable disable

namespace TradeApp.Migrations.Exchanges
{
    [DbContext(typeof(ExchangeDBContext))]
    [Migration("20261106120000_RestoreBitgetRollbackCompatibility")]
    public class RestoreBitgetRollbackCompatibility : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default value fills every existing row and lets
            // the column be added to a populated table.
            migrationBuilder.AddColumn<string>(
                name: "Discriminator",
                table: "BitgetUserConnections",
                type: "TEXT",
                nullable: false,
                defaultValue: "BitgetUserConnectionSettings");

            migrationBuilder.Sql("DELETE FROM \"BitgetUserConnections\" WHERE \"Type\" = 9;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only the column is removed; rows deleted in Up are not restored.
            migrationBuilder.Sql("ALTER TABLE \"BitgetUserConnections\" DROP COLUMN \"Discriminator\";");
        }
    }
}
