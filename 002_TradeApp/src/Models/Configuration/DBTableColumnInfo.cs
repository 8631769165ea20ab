using System.ComponentModel.DataAnnotations;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Models.Configuration;

/// <summary>
/// В этот набор данных сохраняются пользовательские настройки каждого конкретного поля таблицы.
/// </summary>
internal sealed class DBTableColumnInfo : TableColumnInfo
{
    /// <summary>
    /// Основной ключ для БД.
    /// </summary>
    [Key]
    public int ID { get; set; }

    /// <summary>
    /// Тип таблицы.
    /// </summary>
    public TableType TableType { get; set; }


    /// <summary>
    /// Rebuilds the plain column description and drops the key and table type.
    /// </summary>
    public TableColumnInfo GetSource() =>
        new(Name, TitleKey, IsVisible, Width, VisualOrder);
}
