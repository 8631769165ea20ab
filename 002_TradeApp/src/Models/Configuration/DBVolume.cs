/*
 * Maps one stored volume entry, keyed by its owner hash and order, to a database row, and turns it
 * back into a TradingSystem.Volume. The public constructor derives the key and sets every column,
 * while the private one lets EF Core create instances and fill the properties from stored rows.
 */
using System.ComponentModel.DataAnnotations;
using Braroro.Utils;

namespace TradeApp.Models.Configuration
{
    internal sealed class DBVolume
    {
        // For EF Core, which sets the stored fields ("symbolOwnerHash" below names no property).
        private DBVolume() { }

        public DBVolume(string symbolOwnerHash, int order, bool isUSD, decimal value, bool isActive, bool isLocked = false)
        {
            OwnerID = symbolOwnerHash;
            // The key joins owner hash and order, so owner "abc" with order 2 gives "abc.2"; two
            // entries of one owner with the same order would collide.
            ID = $"{symbolOwnerHash}.{order}";
            Value = value;
            IsUSD = isUSD;
            Order = order;
            IsActive = isActive;
            IsLocked = isLocked;
        }
        [Key]
        public string ID { get; set; } = string.Empty;
        public string OwnerID { get; set; } = string.Empty;
        public int Order { get; set; }
        public bool IsUSD { get; set; }
        public decimal Value { get; set; }
        public bool IsActive { get; set; }
        public bool IsLocked { get; set; }

        /// <summary>
        /// Builds a new Volume from the stored columns only; ID and OwnerID are not passed on.
        /// </summary>
        public TradingSystem.Volume GetSource()
        {
            return new TradingSystem.Volume(Order, IsUSD, Value, IsActive, IsLocked);
        }
    }
}
