/*
 * Tells listeners, passing its GameObject, when this component is destroyed.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class UIOnDestroyCallback : MonoBehaviour
{
    public Action<GameObject> onDestroyed;

    private void OnDestroy()
    {
        onDestroyed?.Invoke(gameObject);
    }
}
