/*
 * Turns a financial result into a storable row with a Guid key, the exchange connection's ID, the
 * symbol's hash code, and the result's date, fee and FinRes. The symbol itself is not kept, so a
 * row can be matched to a symbol only through that hash.
 */
using System;
using System.ComponentModel.DataAnnotations;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Core.Utils;

namespace TradeApp.Models.Configuration
{
    internal sealed class DBFinancialResult
    {
        public DBFinancialResult()
        {
        }

        public DBFinancialResult(IExchangeUserConnection connection, FinancialResult financialResult)
        {
            this.ID = GuidUtility.GenerateNotCryptoQualityGuid();
            this.ConnectionID = connection.ID;
            this.SymbolHash = financialResult.Symbol.GetHashCode();
            this.Date = financialResult.Date;
            this.Fee = financialResult.Fee;
            this.FinRes = financialResult.FinRes;
        }

        [Key]
        public Guid ID { get; set; }

        public Guid ConnectionID { get; set; }

        public Int32 SymbolHash { get; set; }

        public DateTime Date { get; set; }

        public Decimal Fee { get; set; }

        public Decimal FinRes { get; set; }
    }
}
