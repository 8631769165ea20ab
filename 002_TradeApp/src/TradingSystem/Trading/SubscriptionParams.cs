/*
 * Bundles a subscription type with optional order-book depth settings and an experimental-DOM
 * flag, so subscriptions can be compared and used as keys; equality and hashing look only at the
 * type and depth info, so two values that differ just in the flag count as equal.
 */
using TradeApp.TradingSystem.Exchanges;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Trading;

internal readonly struct SubscriptionParams(SubscriptionType type, DomDepthInfo depthInfo) {
    public static SubscriptionParams Empty;

    private readonly DomDepthInfo? depthInfo = depthInfo;
    private readonly bool? isExperimentalDom;

    public SubscriptionParams(SubscriptionType type)
        : this(type, null!) {
    }

    public SubscriptionParams(SubscriptionType type, SubscriptionParams param)
        : this(type, param.DepthInfo) {
    }

    /// <summary>
    /// Only this constructor sets the flag; every other constructor, and Empty, leave it null.
    /// </summary>
    public SubscriptionParams(SubscriptionType type, bool isExperimentalMarketData)
        : this(type, null!) {
        isExperimentalDom = isExperimentalMarketData;
    }

    public SubscriptionType Type { get; } = type;

    public DomDepthInfo? DepthInfo => depthInfo;

    public bool? IsExperimentalDom => isExperimentalDom;

    public override bool Equals(object? obj) {
        if (obj is SubscriptionParams sp) {
            return Type == sp.Type && DepthInfo == sp.DepthInfo;
        }

        return false;
    }

    public override int GetHashCode() {
        return HashCode.Combine(Type, DepthInfo?.DepthType);
    }
}
