/*
 * Prop variant of the order zone with no members of its own, so it keeps all of OrderButton's
 * behavior.
 */
using Avalonia.Input;
using Avalonia.Media;

using SkiaSharp;


using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Prop;

internal sealed class PropOrderButton(DomViewModel viewModel) : OrderButton(viewModel);
