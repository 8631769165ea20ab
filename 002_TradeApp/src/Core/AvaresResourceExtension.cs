using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Svg.Skia;
using System;

namespace TradeApp.Core;

/// <summary>
/// Расширение для обработки ресурса Avalonia resource URI.
/// </summary>
public class AvaresResourceExtension : MarkupExtension
{
    #region Свойства

    /// <summary>
    /// Путь до ресурса.
    /// </summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// Тип ресурса Avalonia.
    /// </summary>
    public Type AsType { get; set; }

    #endregion

    #region Переопределение

    /// <summary>
    /// Обрабатывает ресурс в формат соответствующий <see cref="AsType" />.
    /// </summary>
    /// <param name="serviceProvider"> Провайдер услуг микроразметки. </param>
    /// <returns> Ресурс Avalonia. </returns>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Конструируем путь до ресурса.
        string path = $"avares://{Program.DefaultAppName}/{Path}";

        // Если AsType не задан — просто возвращает путь ресурса.
        if (AsType is null)
        {
            return path;
        }

        // Если AsType уникального типа Avalonia.Media.FontFamily — возвращаем соответствующий тип.
        if (AsType == typeof(FontFamily))
        {
            // Font family from the packaged path; a family name after '#' in Path is carried along
            // unchanged in the URI.
            return new FontFamily(path);
        }

        // Если AsType уникального типа System.Uri — возвращаем соответствующий тип.
        if (AsType == typeof(Uri))
        {
            // Throws UriFormatException if Path makes the URI invalid.
            return new Uri(path);
        }

        // Если AsType уникального типа Avalonia.Media.IImage — возвращаем соответствующий тип.
        if (AsType == typeof(IImage))
        {
            // IImage is always treated as SVG; a raster file requested as IImage goes through the
            // SVG loader too.
            var svgImage = new SvgImageExtension(path);

            return svgImage.ProvideValue(serviceProvider);
        }

        // Если AsType уникального типа Avalonia.Controls.WindowIcon — возвращаем соответствующий тип.
        if (AsType == typeof(Avalonia.Controls.WindowIcon))
        {
            // The asset stream is opened at markup load; a missing resource throws here rather
            // than later.
            return new Avalonia.Controls.WindowIcon(AssetLoader.Open(new Uri(path)));
        }

        // Для прочих типов (например, Avalonia.Svg.Skia.SvgSource) — возвращаем путь ресурса.
        return path;
    }

    #endregion
}
