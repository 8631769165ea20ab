using System;

namespace TradeApp.Core.Interfaces
{

    /// <summary>
    /// Routes messages from senders to listeners, either to one listener instance or to every
    /// subscribed listener of a given type. Ticks and tickers have their own send methods, separate
    /// from general messages, so high-frequency market data can be handled apart from other
    /// traffic. The optional condition hash and GUID travel with each send.
    /// </summary>
    interface IEventBus
    {
        /// <summary>
        /// Register a listener for specific events or messages.
        /// </summary>
        /// <param name="listener">Listener to be registered.</param>
        /// <returns>Boolean indicating success.</returns>
        bool Subscribe(IBusListener listener);

        /// <summary>
        /// Unregister a listener from the event bus.
        /// </summary>
        /// <param name="listener">Listener to be unregistered.</param>
        /// <returns>Boolean indicating success.</returns>
        bool UnSubscribe(IBusListener listener);

        /// <summary>
        /// Send a message to a specific listener.
        /// </summary>
        /// <param name="sender">Sender of the message.</param>
        /// <param name="listener">Target listener.</param>
        /// <param name="message">The message to be sent.</param>
        /// <param name="id">Optional GUID identifier.</param>
        void SendMessage(IBusSender sender, IBusListener listener, object message, System.Guid? id = null);

        /// <summary>
        /// Send a message to all listeners of the specified type.
        /// </summary>
        /// <param name="sender">Sender of the message.</param>
        /// <param name="listenerType">The type of listener.</param>
        /// <param name="message">The message to be sent.</param>
        /// <param name="conditionHash">Optional hash code determining the message condition.</param>
        /// <param name="id">Optional GUID identifier.</param>
        void SendMessage(IBusSender sender, Type listenerType, object message, long? conditionHash = null,
            System.Guid? id = null);

        /// <summary>
        /// Send a ticker to all listeners of the specified type.
        /// </summary>
        /// <param name="sender">Sender of the ticker.</param>
        /// <param name="listenerType">The type of listener.</param>
        /// <param name="ticker">The ticker data to be sent.</param>
        /// <param name="conditionHash">Optional hash code determining the message condition.</param>
        /// <param name="id">Optional GUID identifier.</param>
        void SendTicker(IBusSender sender, Type listenerType, object ticker, long? conditionHash = null,
            System.Guid? id = null);

        /// <summary>
        /// Send a tick to all listeners of the specified type.
        /// </summary>
        /// <param name="sender">Sender of the tick.</param>
        /// <param name="listenerType">The type of listener.</param>
        /// <param name="tick">The tick data to be sent.</param>
        /// <param name="conditionHash">Optional hash code determining the message condition.</param>
        /// <param name="id">Optional GUID identifier.</param>
        void SendTick(IBusSender sender, Type listenerType, object tick, long? conditionHash = null,
            System.Guid? id = null);

        /// <summary>
        /// Send a message generically and invoke the correct `ProcessEventSafe` method.
        /// </summary>
        /// <param name="sender">Sender of the message.</param>
        /// <param name="message">The message to be sent.</param>
        /// <param name="conditionHash">Optional hash code determining the message condition.</param>
        /// <param name="id">Optional GUID identifier.</param>
        void SendMessage(IBusSender sender, object message, long? conditionHash = null, System.Guid? id = null);
    }
}
