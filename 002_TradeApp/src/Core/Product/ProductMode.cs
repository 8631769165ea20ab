/*
 * Product modes; Crypto is 0 and so is the default.
 */
namespace TradeApp.Core.Product;

internal enum ProductMode
{
	Crypto,
	Prop
}
