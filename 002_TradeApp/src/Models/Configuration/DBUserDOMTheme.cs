/*
 * A keyed row holding a theme as a string under an ID; the second constructor stores both values,
 * the first leaves both empty.
 */
using System.ComponentModel.DataAnnotations;

namespace TradeApp.Models.Configuration;

internal sealed class DBUserDOMTheme
{
    public DBUserDOMTheme()
    {
        ID = string.Empty;
        Theme = string.Empty;
    }

    public DBUserDOMTheme(string id, string data)
    {
        ID = string.Empty;
        Theme = string.Empty;
        ID = id;
        Theme = data;
    }

    #region Ключевое поле

    [Key]
    public string ID { get; set; }

    public string Theme { get; set; }

    #endregion
}
