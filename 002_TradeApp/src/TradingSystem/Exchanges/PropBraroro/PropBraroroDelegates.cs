/*
 * Async delegates where one handles a received byte frame and the other builds the login payload.
 */
namespace TradeApp.TradingSystem.Exchanges.PropBraroro;

internal delegate Task PropBraroroFrameHandler(byte[] payload, CancellationToken token);

internal delegate Task<byte[]> PropBraroroLoginPayloadFactory(CancellationToken token);
