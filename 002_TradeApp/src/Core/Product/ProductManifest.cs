using System.Text.Json.Serialization;

namespace TradeApp.Core.Product;

/// <summary>
/// Represents the build-time product selection file.
/// </summary>
internal sealed class ProductManifest
{
    /// <summary>
    /// Gets the product manifest file name.
    /// </summary>
    internal const string FileName = "product.manifest.json";

    /// <summary>
    /// Gets the currently supported product manifest schema version.
    /// </summary>
    internal const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Gets the manifest schema version.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    /// <summary>
    /// Gets the selected product identifier.
    /// </summary>
    [JsonPropertyName("productId")]
    public string ProductId { get; init; } = string.Empty;
}
