using System.ComponentModel.DataAnnotations;

namespace TradeApp.Models.Configuration;

/// <summary>
/// Сохраняет StaticHash создавемого инструмента в базу данных.
/// </summary>
internal sealed class DBSymbolHash
{
    /// <summary>
    /// Takes the hash directly as the key, so storing the same hash twice collides on the primary
    /// key.
    /// </summary>
    public DBSymbolHash(int hash) => Hash = hash;

    [Key]
    public int Hash { get; set; }
}
