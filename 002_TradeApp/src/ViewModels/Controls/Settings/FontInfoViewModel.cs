using Avalonia.Media;
using System.IO;
using TradeApp.Core.Utils;

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class FontInfoViewModel
{
    public FontInfoViewModel(string title, string fontFamilyName, string dirName)
    {
        Title = title;
        DirName = dirName;

        var fullDirPath = Path.Combine(FontsUtility.FontsDir, dirName);
        // Avalonia's "location#family" syntax loads the family from the font folder under
        // FontsDir.
        FontFamily = new FontFamily($"{fullDirPath}#{fontFamilyName}");
    }

    public string Title { get; set; }
    public string DirName { get; set; }
    public FontFamily FontFamily { get; set; }

    /// <summary>The general page's font list shows each item as it is, so by its title.</summary>
    public override string ToString() => Title;
}
