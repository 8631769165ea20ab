/*
 * Returns the "check" geometry when the team name equals the selected team, ignoring case, and
 * null otherwise, so a multi-binding can mark the selected team.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using TradeApp.Core.Utils;

namespace TradeApp.Controls.DOM;

internal sealed class SelectedTeamStatusConverter
    : IMultiValueConverter
{
    public object? Convert(
        IList<object?> values,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        // With fewer than two bound values, nothing is marked.
        if (values.Count < 2)
            return null;

        var teamName = values[0] as string;
        var selectedTeam = values[1] as string;

        // A null or empty name is marked only when no team is selected, so "" with null shows the
        // check.
        if (string.IsNullOrEmpty(teamName))
            return string.IsNullOrEmpty(selectedTeam)
                ? (Geometry)PathsProvider.GetPath("check")
                : null;

        return teamName.Equals(selectedTeam, StringComparison.OrdinalIgnoreCase)
            ? (Geometry)PathsProvider.GetPath("check")
            : null;
    }
}
