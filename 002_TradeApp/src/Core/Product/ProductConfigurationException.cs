using System;

namespace TradeApp.Core.Product;

/// <summary>
/// Reports invalid build-time product configuration.
/// </summary>
internal sealed class ProductConfigurationException : Exception
{
    /// <summary>
    /// Initializes a product configuration exception.
    /// </summary>
    public ProductConfigurationException()
    {
    }

    /// <summary>
    /// Initializes a product configuration exception.
    /// </summary>
    internal ProductConfigurationException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a product configuration exception with an inner exception.
    /// </summary>
    internal ProductConfigurationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
