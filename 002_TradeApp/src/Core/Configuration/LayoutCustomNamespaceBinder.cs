/*
 * Newtonsoft.Json binder that rewrites type names from saved layouts before resolving them, so
 * names in older view-model namespaces still load. For the prop product it also maps the financial
 * results table to the accounts table. Each requested name is traced when startup tracing is on,
 * then passed to the default binder.
 */
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using TradeApp.Core.Product;

namespace TradeApp.Core.Configuration;

public class LayoutCustomNamespaceBinder: DefaultSerializationBinder 
{
    /// <summary>
    /// Keys are matched as substrings, so a namespace key such as
    /// "TradeApp.ViewModels.Controls.Tables" rewrites every type name beneath that namespace.
    /// </summary>
    private readonly Dictionary<string, string> _typeNameMappings = new(System.StringComparer.Ordinal)
    {
        { "TradeApp.ViewModels.Docking.Documents.Watchlist", "TradeApp.ViewModels.Tables.Watchlist" },
        { "TradeApp.ViewModels.Controls.Tables", "TradeApp.ViewModels.Tables.TradingTables" },
        { "TradeApp.ViewModels.Docking.Documents.Tables.Notifications.AlertsWindowViewModel", "TradeApp.ViewModels.Tables.Notifications.AlertsWindowViewModel" },
        { "TradeApp.ViewModels.Tables.Notifications.ExceptionsTableViewModel", "TradeApp.ViewModels.Tables.Notifications.NotificationsTableViewModel" }
    };

    public override Type BindToType(string? assemblyName, string typeName)
    {
        if (ProgramCore.IsCryptoStartupTraceEnabled)
        {
            ProgramCore.TraceCryptoStartup("layout/bind-type", typeName);
        }

        // A null type name becomes empty so that the Contains checks below do not throw.
        var boundTypeName = typeName ?? string.Empty;

        if (ProductContext.IsInitialized && ProductContext.Current.IsProp &&
            boundTypeName.Contains("TradeApp.ViewModels.Tables.TradingTables.FinResultsTableViewModel", System.StringComparison.Ordinal))
        {
            boundTypeName = boundTypeName.Replace(
                "TradeApp.ViewModels.Tables.TradingTables.FinResultsTableViewModel",
                "TradeApp.ViewModels.Tables.TradingTables.AccountsTableViewModel",
                System.StringComparison.Ordinal);
        }

        // Only the first matching entry in enumeration order is applied, because the loop stops
        // after one replacement.
        foreach (var map in _typeNameMappings)
        {
            if (!boundTypeName.Contains(map.Key, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            boundTypeName = boundTypeName.Replace(map.Key, map.Value, System.StringComparison.Ordinal);
            break;
        }

        return base.BindToType(assemblyName, boundTypeName);
    }
}
