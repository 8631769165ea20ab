namespace TradeApp.Core.Bus.GeneralMessages;

/// <summary>
/// Asks a DOM to restore its price scale after its splitter moved.
/// </summary>
internal sealed record RestoreScaleMessage;
