/*
 * A serializable entry that pairs a runtime platform with the TextMeshPro text shown for sign-in
 * on it.
 */
using System;
using TMPro;
using UnityEngine;

[Serializable]
public struct UISignInPromptData
{
    public RuntimePlatform platform;
    public TextMeshProUGUI text;
}
