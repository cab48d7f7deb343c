/*
 * Makes a Dictionary serializable by mirroring its pairs into two hidden parallel lists. Before
 * serializing, the lists are refilled in enumeration order; after deserializing, the dictionary is
 * rebuilt from them by index.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class SerializeableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, ISerializationCallbackReceiver
{
    [SerializeField][HideInInspector] private List<TKey> keyData = new();
    [SerializeField][HideInInspector] private List<TValue> valueData = new();

    void ISerializationCallbackReceiver.OnAfterDeserialize()
    {
        Clear();
        // Stops at the shorter list; a repeated key keeps its last value, and a null key makes the
        // indexer throw.
        for (int i = 0; i < keyData.Count && i < valueData.Count; i++)
        {
            this[keyData[i]] = valueData[i];
        }
    }

    void ISerializationCallbackReceiver.OnBeforeSerialize()
    {
        keyData.Clear();
        valueData.Clear();
        foreach (KeyValuePair<TKey, TValue> item in this)
        {
            keyData.Add(item.Key);
            valueData.Add(item.Value);
        }
    }
}
