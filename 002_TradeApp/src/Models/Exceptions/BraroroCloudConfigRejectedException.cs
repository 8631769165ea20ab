using System;

namespace TradeApp.Models.Exceptions
{
    /// <summary>
    /// Thrown when an outbound cloud config payload is rejected.
    /// <see cref="IsLimitExceeded"/> is set for the <c>cloud_config.error</c> event.
    /// </summary>
    internal sealed class BraroroCloudConfigRejectedException : Exception
    {
        private readonly bool _isLimitExceeded;

        /// <summary>
        /// The event type becomes the exception message, so handlers can read it back.
        /// </summary>
        internal BraroroCloudConfigRejectedException(string eventType)
            : base(eventType)
        {
            // Ordinal and case-sensitive: only the exact string "cloud_config.error" sets the
            // limit flag, any other event type leaves it false.
            _isLimitExceeded = string.Equals(eventType, "cloud_config.error", StringComparison.Ordinal);
        }

        internal bool IsLimitExceeded => _isLimitExceeded;
    }
}
