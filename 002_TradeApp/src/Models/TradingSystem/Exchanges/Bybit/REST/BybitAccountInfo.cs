/*
 * Holds one account's unified margin status, read from the JSON key "accountStatus", and gives it
 * value semantics. Equality, hashing, text output and cloning all work from that one property, so
 * any data member added later has to be added to each of them.
 */
using SpanJson;
using System.Runtime.Serialization;
using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

[DataContract]
sealed class BybitAccountInfo : IEquatable<BybitAccountInfo>
{
    /// <summary>
    /// Type tag that is mixed into the hash and compared in Equals; because the class is sealed,
    /// both sides always carry the same tag.
    /// </summary>
    private Type EqualityContract => typeof(BybitAccountInfo);

    [DataMember(Name = "accountStatus")]
    public BybitUnifiedMarginStatus AccountStatus { get; set; }

    /// <summary>
    /// Output has the form "BybitAccountInfo { AccountStatus = X }"; BuildStringMembers always
    /// returns true, so the space before the closing brace is always written.
    /// </summary>
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("BybitAccountInfo");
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
        builder.Append("AccountStatus = ");
        builder.Append(AccountStatus.ToString());
        return true;
    }

    public static bool operator !=(BybitAccountInfo? left, BybitAccountInfo? right)
    {
        return !(left == right);
    }

    /// <summary>
    /// Two null references, or the same instance on both sides, count as equal; a null left operand
    /// against a non-null right gives false; otherwise Equals decides.
    /// </summary>
    public static bool operator ==(BybitAccountInfo? left, BybitAccountInfo? right)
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

    /// <summary>
    /// Starts from the type tag's hash, multiplies it by -1521134295 and adds the status hash, so
    /// equal statuses give equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        int num = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
        BybitUnifiedMarginStatus accountStatus = AccountStatus;
        return (num * -1521134295) + EqualityComparer<BybitUnifiedMarginStatus>.Default.GetHashCode(accountStatus);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BybitAccountInfo);
    }

    public bool Equals(BybitAccountInfo? other)
    {
        if ((object?)this == other)
        {
            return true;
        }
        if ((object?)other != null && EqualityContract == other.EqualityContract)
        {
            return EqualityComparer<BybitUnifiedMarginStatus>.Default.Equals(AccountStatus, other.AccountStatus);
        }
        return false;
    }

    /// <summary>
    /// The private copy constructor below copies the status into a new, independent instance.
    /// </summary>
    public BybitAccountInfo Clone()
    {
        return new BybitAccountInfo(this);
    }

    private BybitAccountInfo(BybitAccountInfo original)
    {
        AccountStatus = original.AccountStatus;
    }

    public BybitAccountInfo()
    {
    }
}
