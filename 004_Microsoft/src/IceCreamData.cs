/*
 * Ice cream colours and topping flags. They travel over the network through Serialize and
 * Deserialize and are set in the inspector through colour assets. The runtime Color fields are
 * NonSerialized, so after Unity deserializes the struct, OnAfterDeserialize fills them from the
 * assigned assets. The network read and write orders must match: three colours, then three
 * booleans.
 */
using HawkNetworking;
using System;
using UnityEngine;

[Serializable]
public struct IceCreamData : IHawkMessage, ISerializationCallbackReceiver
{
    [SerializeField]
    private ColorScriptableObject iceCreamColorData;
    [NonSerialized]
    public Color iceCreamColor;

    [SerializeField]
    private ColorScriptableObject iceCreamSauceColorData;
    [NonSerialized]
    public Color iceCreamSauceColor;

    [SerializeField]
    private ColorScriptableObject customSprinklesColorData;
    [NonSerialized]
    public Color customSprinklesColor;

    public bool bHasRainbowSprinkles;
    public bool bHasSprinkles;
    public bool bHasSauce;

    public void Deserialize(HawkNetReader reader)
    {
        iceCreamColor = reader.ReadColor();
        iceCreamSauceColor = reader.ReadColor();
        customSprinklesColor = reader.ReadColor();
        bHasRainbowSprinkles = reader.ReadBoolean();
        bHasSprinkles = reader.ReadBoolean();
        bHasSauce = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(iceCreamColor);
        writer.Write(iceCreamSauceColor);
        writer.Write(customSprinklesColor);
        writer.Write(bHasRainbowSprinkles);
        writer.Write(bHasSprinkles);
        writer.Write(bHasSauce);
    }

    public void OnBeforeSerialize()
    {
    }

    public void OnAfterDeserialize()
    {
        // A colour with no asset assigned keeps whatever value it already holds, which after
        // Unity's load is the default colour.
        if (iceCreamColorData)
        {
            iceCreamColor = iceCreamColorData.GetColor();
        }

        if (iceCreamSauceColorData)
        {
            iceCreamSauceColor = iceCreamSauceColorData.GetColor();
        }

        if (customSprinklesColorData)
        {
            customSprinklesColor = customSprinklesColorData.GetColor();
        }
    }
}
