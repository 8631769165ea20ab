/*
 * Builds one dash pattern per DashStyle value once, when the type is first used, and shares them
 * through a dictionary and a list. A pattern holds alternating on and off lengths. Patterns can be
 * copied with every length multiplied by a scale. Two patterns are equal when their Style matches,
 * even if their lengths differ.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using TradeApp.Core.Enums;

namespace TradeApp.Models;

readonly struct DashStyleModel : IEquatable<DashStyleModel>
{
    /// <summary>
    /// The static field initializers run before this body, so the dictionary and the lock already
    /// exist when InitDashStyles fills them.
    /// </summary>
    static DashStyleModel()
    {
        InitDashStyles();
    }
    public DashStyleModel(DashStyle style)
    {
        Style = style;
        Offset = 0;
        // An empty list stands for a solid line. Any enum value not listed here throws
        // NotSupportedException.
        Dashes = style switch
        {
            DashStyle.Solid => [],
            DashStyle.Dash => [12, 2],
            DashStyle.Dot => [2, 2],
            _ => throw new NotSupportedException("Unknown dash style")
        };
    }

    /// <summary>
    /// Only the lengths are scaled, while Offset is copied unchanged. For example, Dash [12, 2]
    /// with a scale of 1.5 becomes [18, 3].
    /// </summary>
    public DashStyleModel(DashStyleModel source, double scale)
    {
        Style = source.Style;
        Offset = source.Offset;
        Dashes = source.Dashes.Select(x => x * scale).ToList();
    }

    public static Dictionary<DashStyle, DashStyleModel> DashStyles { get; } = [];
    public static List<DashStyleModel> DashStylesList { get; private set; }

    public DashStyle Style { get; }
    public bool IsSolid => Style == DashStyle.Solid;
    public bool IsDash => Style == DashStyle.Dash;
    public bool IsDot => Style == DashStyle.Dot;

    /// <summary>
    /// On and off sizes of the dash grid
    /// </summary>
    public List<double> Dashes { get; }
    /// <summary>
    /// Defines pixel indent (default is 0)
    /// </summary>
    public double Offset { get; }
    
    /// <summary>
    /// Силошная линия
    /// </summary>
    public bool IsEmpty => Dashes.Count == 0;

    public static bool operator ==(DashStyleModel left, DashStyleModel right) => left.Equals(right);
    public static bool operator !=(DashStyleModel left, DashStyleModel right) => !left.Equals(right);

    /// <summary>
    /// Equality and the hash both use only Style, so a scaled copy hashes and compares the same as
    /// its base pattern.
    /// </summary>
    public override int GetHashCode()
    {
        return Style.GetHashCode();
    }
    public override bool Equals(object obj)
    {
        return obj is DashStyleModel model && Equals(model);
    }
    public bool Equals(DashStyleModel other)
    {
        return Style == other.Style;
    }

    [MemberNotNull(nameof(DashStylesList))]
    private static void InitDashStyles()
    {
        using (StylesDictionaryLock.EnterScope())
        {
            foreach (var style in Enum.GetValues<DashStyle>())
            {
                // TryAdd keeps the first model stored for a key. The list is then rebuilt from the
                // dictionary values.
                DashStyles.TryAdd(style, new DashStyleModel(style));
            }

            DashStylesList = DashStyles.Values.ToList();
        }
    }
    private static readonly Lock StylesDictionaryLock = new();
}
