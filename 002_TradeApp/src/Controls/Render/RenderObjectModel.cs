/*
 * Implements the paint-cache interface by forwarding each property to the matching dictionary on
 * SettingsHolder.Settings. These properties keep no state of their own and return whatever
 * dictionaries the current settings object holds.
 */
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using SkiaSharp;
using TradeApp.Core.Configuration;

using static System.Net.Mime.MediaTypeNames;
using System.Runtime.CompilerServices;
using TradeApp.Core.Interfaces;
using Google.Protobuf.WellKnownTypes;

namespace TradeApp.Controls.Render;

public partial class RenderObjectModel : IRenderObjectModel
{
    /// <summary>
    /// An expression-bodied property is evaluated on every access, so if Settings is replaced,
    /// later reads return the new object's dictionary.
    /// </summary>
    public ConcurrentDictionary<(SKColor, float, float, bool, int), SKPaint> DrawPaints => SettingsHolder.Settings.DrawPaints;

    public ConcurrentDictionary<(SKColor, float, string, int, SKFontStyleSlant), SKPaint> TextPaints => SettingsHolder.Settings.TextPaints;

    public ConcurrentDictionary<(SKColor, float, bool), SKPaint> FillPaints => SettingsHolder.Settings.FillPaints;

    public ConcurrentDictionary<long, SKPaint> BlendPaints => SettingsHolder.Settings.BlendPaints;
}
