/*
 * Code-behind for a user control that exposes three styled properties, Text, ToolTip and WordWrap,
 * for its markup to bind; the constructor only loads that markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TradeApp.Controls;

public partial class TextBlockInfo : UserControl
{
    /// <summary>
    /// Registered without a default value, so Text stays null until it is set.
    /// </summary>
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<TextBlockInfo, string>(nameof(Text));
    
    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);    
    }    
    
    public static readonly StyledProperty<string> ToolTipProperty =
        AvaloniaProperty.Register<TextBlockInfo, string>(nameof(ToolTip));
    
    public string ToolTip
    {
        get => GetValue(ToolTipProperty);
        set => SetValue(ToolTipProperty, value);    
    }  
    
    public static readonly StyledProperty<TextWrapping> WordWrapProperty =
        AvaloniaProperty.Register<TextBlockInfo, TextWrapping>(nameof(WordWrap));

    public TextWrapping WordWrap
    {
        get => GetValue(WordWrapProperty);
        set => SetValue(WordWrapProperty, value);
    }

    public TextBlockInfo()
    {
        InitializeComponent();
    }
}
