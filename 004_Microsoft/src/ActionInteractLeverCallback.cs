/*
 * Serializable UnityEvent carrying a bool, so it shows in the Inspector.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class ActionInteractLeverCallback : UnityEvent<bool>
{
}
