/*
 * Stores a Color as four public floats that Unity can serialize, with implicit conversions both
 * ways so it can be used wherever a Color is expected.
 */
using System;
using UnityEngine;

[Serializable]
public struct SerializableColor
{
    public float r;
    public float g;
    public float b;
    public float a;

    public Color Color
    {
        get => new(r, g, b, a);
        set
        {
            r = value.r;
            g = value.g;
            b = value.b;
            a = value.a;
        }
    }

    public static implicit operator Color(SerializableColor instance) => instance.Color;

    public static implicit operator SerializableColor(Color color) => new SerializableColor
    {
        Color = color
    };
}
