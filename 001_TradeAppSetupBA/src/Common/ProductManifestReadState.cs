/*
 * Outcomes of reading a product manifest: missing, invalid or valid.
 */
namespace TradeApp.Setup.BA.Common
{
    internal enum ProductManifestReadState
    {
        Missing,
        Invalid,
        Valid
    }
}
