/*
 * Internal chart theme kinds, each with a Description attribute holding its label text. DarkMono
 * and BlackRogue also carry a Display attribute name.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace TradeApp.Models.Configuration.App.Enums
{
    internal enum VChartThemeType
    {

        [Display(Name = "DARK_v1")]
        [Description("StandardDark")]
        DarkMono,

        [Description("ОБСИДИАН")]
        Obsidian,

        [Display(Name = "#BLACKROGUE")]
        [Description("БЛЭКРОУГ")]
        BlackRogue,

        [Description("StandardLight")]
        StandardLight,

        [Description("Пользовательские")]
        Custom

    }

}
