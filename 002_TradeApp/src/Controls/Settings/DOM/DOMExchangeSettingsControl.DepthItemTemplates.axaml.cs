/*
 * Builds the item templates for the spot and futures depth combo boxes, showing each item's
 * localized title with a tooltip that joins the item's hint and its box's validation errors. The
 * converters are stored as resources by AddDepthConverterResources and looked up by key each time
 * an item is built, so that method must run before any item is created.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using TradeApp.Core.Converters.XAML;

namespace TradeApp.Controls.Settings.DOM;

public partial class DOMExchangeSettingsControl : UserControl
{
    /// <summary>
    /// Each access builds a new template object rather than reusing one.
    /// </summary>
    private IDataTemplate SpotDepthItemTemplate => CreateDepthItemTemplate("SpotDepthComboBox");

    private IDataTemplate FuturesDepthItemTemplate => CreateDepthItemTemplate("FuturesDepthComboBox");

    private void AddDepthConverterResources()
    {
        Resources["localizeConverter"] = new LocalizeConverter();
        Resources["hintConverter"] = new HintErrorConverter();
    }

    private IDataTemplate CreateDepthItemTemplate(string depthComboBoxName)
    {
        // Both lambda arguments are ignored; the built control gets the item as its data context,
        // so the Title and Hint paths resolve against that item.
        return new FuncDataTemplate<object>((_, _) => CreateDepthItem(depthComboBoxName));
    }

    private Control CreateDepthItem(string depthComboBoxName)
    {
        var localizeConverter = this.FindResource("localizeConverter") as IValueConverter;
        // The hint converter receives two values in order: the localized hint, then the combo
        // box's errors.
        var hintConverter = this.FindResource("hintConverter") as IMultiValueConverter;

        var titleText = new TextBlock();
        titleText.Bind(TextBlock.TextProperty, new ReflectionBinding { Path = "Title", Converter = localizeConverter });

        var toolTip = new ToolTip();
        ToolTip.SetTip(titleText, toolTip);

        var hint = new MultiBinding { Converter = hintConverter };
        hint.Bindings.Add(new ReflectionBinding { Path = "Hint", Converter = localizeConverter });
        // The binding reads validation errors from the owning combo box (found by its name), not the
        // item, so the tooltip shows the box's errors alongside each item's hint.
        hint.Bindings.Add(new ReflectionBinding { Path = "(DataValidationErrors.Errors)", Source = this.FindControl<Control>(depthComboBoxName), TypeResolver = (_, _) => typeof(DataValidationErrors) });
        toolTip.Bind(ContentControl.ContentProperty, hint);

        // Only the text block is returned; the tooltip travels with it through the attached
        // property set above.
        return titleText;
    }
}
