// ReSharper disable UnusedAutoPropertyAccessor.Global
// ReSharper disable MemberCanBePrivate.Global

using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

#nullable enable

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;

/// <summary>
/// Spot orders result
/// </summary>
[DataContract]
internal sealed partial class BitgetSpotOrdersResult
{
    /// <summary>
    /// Order list
    /// </summary>
    [DataMember(Name = "orderList")]
    public BitgetSpotOrder[]? Orders { get; set; }

    /// <summary>
    /// Cursor
    /// </summary>
    [DataMember(Name = "idLessThan")]
    public string IdLessThan { get; set; } = string.Empty;

    /// <summary>
    /// Append current state to string builder
    /// </summary>
    /// <param name="stringBuilder">String builder where to append current state</param>
    /// <returns>True if state has been appended to the string builder, otherwise false</returns>
    [CompilerGenerated]
    private bool PrintMembers(StringBuilder stringBuilder)
    {
        // Guards against deep recursion if the nested printing is ever expanded; it throws instead
        // of overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        stringBuilder.Append("Orders = ");
        // An array does not override ToString, so this prints the type name rather than the
        // individual orders; a null array prints nothing.
        stringBuilder.Append((object?) this.Orders);
        stringBuilder.Append(", IdLessThan = ");
        // IdLessThan is the paging cursor returned with the page and defaults to empty when it is
        // absent.
        stringBuilder.Append((object) this.IdLessThan);
        
        return true;
    }
}
