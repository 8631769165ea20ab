/*
 * Migration that keeps one VChartThemes row per Theme, then compacts the SQLite file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using TradeApp.Core.Configuration.Contexts;

#nullable disable

namespace TradeApp.Migrations.General
{
    [DbContext(typeof(AppConfigDBContext))]
    [Migration("20261109120000_RemoveDuplicateVChartThemes")]
    public sealed class RemoveDuplicateVChartThemes : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Keeps the lowest rowid per Theme; rowids 3 and 7 sharing a Theme leave only 3.
            migrationBuilder.Sql(@"
DELETE FROM VChartThemes
WHERE rowid NOT IN (SELECT MIN(rowid) FROM VChartThemes GROUP BY Theme);
");
            // SQLite rejects VACUUM inside a transaction, hence suppressTransaction.
            migrationBuilder.Sql("VACUUM;", suppressTransaction: true);
        }

        /// <summary>
        /// Deleted duplicates are not restored on revert.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
