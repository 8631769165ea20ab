namespace TradeApp.Core.Product;

/// <summary>
/// Describes runtime-affecting values for one product build.
/// </summary>
internal sealed class ProductProfile
{
    /// <summary>
    /// Values are positional. Both profiles in ProductCatalog rely on this order, so reordering
    /// parameters silently swaps names, ports and icons.
    /// </summary>
    internal ProductProfile(
        ProductMode mode,
        string productId,
        string displayName,
        string backendAppName,
        string dataDirectoryName,
        string mutexName,
        int externalApiPort,
        string windowsAppUserModelId,
        string iconAssetUri)
    {
        Mode = mode;
        ProductId = productId;
        DisplayName = displayName;
        BackendAppName = backendAppName;
        DataDirectoryName = dataDirectoryName;
        MutexName = mutexName;
        ExternalApiPort = externalApiPort;
        WindowsAppUserModelId = windowsAppUserModelId;
        IconAssetUri = iconAssetUri;
    }

    /// <summary>
    /// Gets the selected product mode.
    /// </summary>
    internal ProductMode Mode { get; }

    /// <summary>
    /// Indicates whether the product is running in Prop mode.
    /// </summary>
    internal bool IsProp => Mode == ProductMode.Prop;

    /// <summary>
    /// Indicates whether the product is running in crypto mode.
    /// </summary>
    internal bool IsCrypto => Mode == ProductMode.Crypto;

    /// <summary>
    /// Gets the stable external product identifier.
    /// </summary>
    internal string ProductId { get; }

    /// <summary>
    /// Gets the visible product name.
    /// </summary>
    internal string DisplayName { get; }

    /// <summary>
    /// Gets the backend application name.
    /// </summary>
    internal string BackendAppName { get; }

    /// <summary>
    /// Gets the user data directory name.
    /// </summary>
    internal string DataDirectoryName { get; }

    /// <summary>
    /// Gets the single-instance mutex name.
    /// </summary>
    internal string MutexName { get; }

    /// <summary>
    /// Gets the local generic API port.
    /// </summary>
    internal int ExternalApiPort { get; }

    /// <summary>
    /// Gets the unique Windows application user model identifier.
    /// </summary>
    internal string WindowsAppUserModelId { get; }

    /// <summary>
    /// Gets the Avalonia icon asset URI.
    /// </summary>
    internal string IconAssetUri { get; }
}
