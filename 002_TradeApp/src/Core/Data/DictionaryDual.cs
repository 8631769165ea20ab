/*
 * Stores values under a pair of keys as a dictionary of inner dictionaries, creating an inner
 * dictionary the first time its first key is added.
 */
using System.Collections.Generic;

namespace TradeApp.Core.Data;

public class DictionaryDual<TFirstKeyType, TSecondKeyType, TValueType>
{
    private readonly Dictionary<TFirstKeyType, Dictionary<TSecondKeyType, TValueType>> m_typesParticleTypesAccuracyLevels = new();

    public void Add(TFirstKeyType firstKey, TSecondKeyType secondKey, TValueType value)
    {
        if (!m_typesParticleTypesAccuracyLevels.TryGetValue(firstKey, out var byType))
        {
            byType = new Dictionary<TSecondKeyType, TValueType>();
            m_typesParticleTypesAccuracyLevels[firstKey] = byType;
        }
        // Adding an existing key pair overwrites the old value instead of throwing.
        byType[secondKey] = value;
    }

    public bool TryGetValue(TFirstKeyType firstKey, TSecondKeyType secondKey, out TValueType value)
    {
        // The value stays default whenever either key is missing.
        value = default!;
        return m_typesParticleTypesAccuracyLevels.TryGetValue(firstKey, out var byType) && 
            byType != null && 
            byType.TryGetValue(secondKey, out value);
    }
}
