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
    // For EF Core, which fills the properties after construction.
    private DBTableColumnInfo() : base(string.Empty, string.Empty, false, 0, 0)
    {
    }

    public DBTableColumnInfo(TableType tableType, TableColumnInfo source)
        : base(source.Name, source.TitleKey, source.IsVisible, source.Width, source.VisualOrder)
    {
        TableType = tableType;
    }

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
