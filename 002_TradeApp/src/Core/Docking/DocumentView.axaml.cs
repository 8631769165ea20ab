/*
 * Maps dockable view models to Avalonia controls for the docking layout. DocumentTemplateSelector
 * looks up a template by the data's exact runtime type in Templates, which starts with the chart
 * tab. Without a match, it falls back to the dockable's title, or logs the type and shows a
 * placeholder. DocumentViewLocator creates a new control from each IWindowViewModel's WindowType
 * and stores it back on OwnerControl.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Metadata;
using Dock.Model.Core;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Avalonia.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Core.Docking;

/// <summary>
///     Основной шаблон отображения документов в окне
/// </summary>
internal sealed class DocumentTemplateSelector : IDataTemplate
{
    public DocumentTemplateSelector()
    {
        Templates[typeof(ChartViewModel)] = new FuncDataTemplate<ChartViewModel>((_, _) => new ChartTab());
    }

    [Content] public Dictionary<Type, IDataTemplate> Templates { get; set; } = new();

    /// <inheritdoc />
    public Control? Build(object? data)
    {
        if (data is null) return null;

        var type = data.GetType();

        // The lookup uses the exact runtime type, so a subclass of ChartViewModel gets no entry
        // unless it is added itself.
        if (!Templates.TryGetValue(type, out var template))
        {
            // A document dock gets no content control here.
            if (data is DocumentDock) return null;

            if (data is DockableBase dockable) return new TextBlock { Text = dockable.Title };

            LogManager.Logging(AppNotification.NotFoundDocumentTemplateControl, type.Name);
            return new TextBlock { Text = $"Not Found: {type.Name}" };
        }

        return template.Build(data);
    }

    /// <inheritdoc />
    public bool Match(object? data) => data is DockableBase;
}

/// <summary>
///     Шаблон отображения документа
/// </summary>
internal sealed class DocumentViewLocator : IDataTemplate
{
    /// <inheritdoc />
    public Control? Build(object? data)
    {
        if (data is null) return null;

        if (data is not IWindowViewModel viewModel)
        {
            LogManager.Logging(AppNotification.NotFoundDocumentControl, data.GetType().FullName ?? "Unknown ViewModel");
            return new TextBlock { Text = "Not Found: data" };
        }

        try
        {
            // Disposes the control from the previous Build before replacing it, so only the newest
            // control stays on the view model.
            if (viewModel.OwnerControl is IDisposable cachedDisposable)
                cachedDisposable.Dispose();

            // WindowType needs a parameterless constructor and must derive from Control; otherwise
            // the exception is logged and the placeholder is returned below.
            return viewModel.OwnerControl = (Control)Activator.CreateInstance(viewModel.WindowType)!;
        }
        catch (Exception e)
        {
            LogManager.Logging(AppNotification.DocumentInitializationFailed, e);
        }

        LogManager.Logging(AppNotification.NotFoundDocumentControl, data.GetType().FullName ?? "Unknown ViewModel");

        return new TextBlock { Text = "Not Found: data" };
    }

    /// <inheritdoc />
    public bool Match(object? data) => data is IDockable;
}
