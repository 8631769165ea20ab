/*
 * Prop-styled settings button that keeps SettingsButton's behavior and only answers its style
 * hooks. It draws no background and supplies its own icon path and a fixed icon color. It also
 * keeps the view box, scales it by 1.125 and aligns the visible path to the left.
 */
using Avalonia.Media;

using SkiaSharp;


using TradeApp.Controls.Render.Commands;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Prop;

internal sealed class PropSettingsButton(DealsArea parent) : SettingsButton(parent)
{
    protected override bool ShouldDrawBackground() => false;

    /// <summary>
    /// Icon path data in SVG path syntax. Changing this string changes the icon the base draws.
    /// </summary>
    protected override string GetSettingsPath() => "M8.81023 13H6.93523C6.81023 13 6.70189 12.9583 6.61023 12.875C6.51856 12.7917 6.46439 12.6875 6.44773 12.5625L6.29773 11.4C6.18939 11.3583 6.08739 11.3083 5.99173 11.25C5.89573 11.1917 5.80189 11.1292 5.71023 11.0625L4.62273 11.5125C4.50606 11.5542 4.38939 11.5583 4.27273 11.525C4.15606 11.4917 4.06439 11.4208 3.99773 11.3125L3.07273 9.7C3.00606 9.59167 2.98523 9.475 3.01023 9.35C3.03523 9.225 3.09773 9.125 3.19773 9.05L4.13523 8.3375C4.12689 8.27917 4.12273 8.22283 4.12273 8.1685V7.831C4.12273 7.777 4.12689 7.72083 4.13523 7.6625L3.19773 6.95C3.09773 6.875 3.03523 6.775 3.01023 6.65C2.98523 6.525 3.00606 6.40833 3.07273 6.3L3.99773 4.6875C4.05606 4.57083 4.14556 4.49783 4.26623 4.4685C4.38723 4.4395 4.50606 4.44583 4.62273 4.4875L5.71023 4.9375C5.80189 4.87083 5.89773 4.80833 5.99773 4.75C6.09773 4.69167 6.19773 4.64167 6.29773 4.6L6.44773 3.4375C6.46439 3.3125 6.51856 3.20833 6.61023 3.125C6.70189 3.04167 6.81023 3 6.93523 3H8.81023C8.93523 3 9.04356 3.04167 9.13523 3.125C9.22689 3.20833 9.28106 3.3125 9.29773 3.4375L9.44773 4.6C9.55606 4.64167 9.65823 4.69167 9.75423 4.75C9.84989 4.80833 9.94356 4.87083 10.0352 4.9375L11.1227 4.4875C11.2394 4.44583 11.3561 4.44167 11.4727 4.475C11.5894 4.50833 11.6811 4.57917 11.7477 4.6875L12.6727 6.3C12.7394 6.40833 12.7602 6.525 12.7352 6.65C12.7102 6.775 12.6477 6.875 12.5477 6.95L11.6102 7.6625C11.6186 7.72083 11.6227 7.777 11.6227 7.831V8.1685C11.6227 8.22283 11.6144 8.27917 11.5977 8.3375L12.5352 9.05C12.6352 9.125 12.6977 9.225 12.7227 9.35C12.7477 9.475 12.7269 9.59167 12.6602 9.7L11.7352 11.3C11.6686 11.4083 11.5749 11.4813 11.4542 11.519C11.3332 11.5563 11.2144 11.5542 11.0977 11.5125L10.0352 11.0625C9.94356 11.1292 9.84773 11.1917 9.74773 11.25C9.64773 11.3083 9.54773 11.3583 9.44773 11.4L9.29773 12.5625C9.28106 12.6875 9.22689 12.7917 9.13523 12.875C9.04356 12.9583 8.93523 13 8.81023 13ZM7.89773 9.75C8.38106 9.75 8.79356 9.57917 9.13523 9.2375C9.47689 8.89583 9.64773 8.48333 9.64773 8C9.64773 7.51667 9.47689 7.10417 9.13523 6.7625C8.79356 6.42083 8.38106 6.25 7.89773 6.25C7.40606 6.25 6.99139 6.42083 6.65373 6.7625C6.31639 7.10417 6.14773 7.51667 6.14773 8C6.14773 8.48333 6.31639 8.89583 6.65373 9.2375C6.99139 9.57917 7.40606 9.75 7.89773 9.75Z";

    /// <summary>
    /// A constant opaque RGB color, not read from the view model's render settings.
    /// </summary>
    protected override Color GetSettingsColor() => Color.FromRgb(200, 204, 216);

    protected override bool ShouldPreserveSettingsViewBox() => true;

    /// <summary>
    /// Scale returned along with the preserved view box; 1.125 enlarges it by one eighth.
    /// </summary>
    protected override float GetSettingsViewBoxScale() => 1.125f;

    protected override bool ShouldAlignVisibleSettingsPathLeft() => true;
}
