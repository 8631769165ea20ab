/*
 * Wraps the JSON array under the key "accounts" as an array of account-type entries and gives the
 * wrapper record-style equality, hashing, text output and cloning. All of these methods work on
 * the array reference, not on its elements, so two wrappers are equal only when they hold the very
 * same array instance.
 */
using SpanJson;
using System.Runtime.Serialization;
using System.Text;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

[DataContract]
sealed class BybitAccountsTypeInfo : IEquatable<BybitAccountsTypeInfo>
{
    private Type EqualityContract => typeof(BybitAccountsTypeInfo);

    /// <summary>
    /// A new instance starts with an empty array, so this is non-null until something assigns null
    /// to it.
    /// </summary>
    [DataMember(Name = "accounts")]
    public BybitAccountTypeInfo[] Accounts { get; set; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("BybitAccountsTypeInfo");
        stringBuilder.Append(" { ");
        if (BuildStringMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool BuildStringMembers(StringBuilder builder)
    {
        builder.Append("Accounts = ");
        builder.Append(Accounts);
        return true;
    }

    public static bool operator !=(BybitAccountsTypeInfo? left, BybitAccountsTypeInfo? right)
    {
        return !(left == right);
    }

    public static bool operator ==(BybitAccountsTypeInfo? left, BybitAccountsTypeInfo? right)
    {
        if ((object?)left != right)
        {
            if ((object?)left != null)
            {
                return left.Equals(right);
            }
            return false;
        }
        return true;
    }

    public override int GetHashCode()
    {
        int num = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
        BybitAccountTypeInfo[]? accounts = Accounts;
        // The default comparer for an array type hashes the array reference, not its contents; two
        // separately built arrays with equal elements usually hash differently.
        return (num * -1521134295) + EqualityComparer<BybitAccountTypeInfo[]>.Default.GetHashCode(accounts);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BybitAccountsTypeInfo);
    }

    public bool Equals(BybitAccountsTypeInfo? other)
    {
        if ((object?)this == other)
        {
            return true;
        }
        if ((object?)other != null && EqualityContract == other.EqualityContract)
        {
            // This is a reference comparison, so the arrays [a] and [a] built separately are
            // unequal even though their elements match.
            return EqualityComparer<BybitAccountTypeInfo[]>.Default.Equals(Accounts, other.Accounts);
        }
        return false;
    }

    public BybitAccountsTypeInfo Clone()
    {
        return new BybitAccountsTypeInfo(this);
    }

    /// <summary>
    /// The copy gets the same array instance, not a new one; a change to an element made through
    /// the clone is also seen by the original.
    /// </summary>
    private BybitAccountsTypeInfo(BybitAccountsTypeInfo original)
    {
        Accounts = original.Accounts;
    }

    public BybitAccountsTypeInfo()
    {
        // Starts with the shared empty array rather than null, so callers can enumerate Accounts
        // without a null check.
        Accounts = Array.Empty<BybitAccountTypeInfo>();
    }
}
