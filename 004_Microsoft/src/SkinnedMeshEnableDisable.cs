/*
 * Forwards Unity's enable and disable messages to the onEnable and onDisable delegates.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class SkinnedMeshEnableDisable : MonoBehaviour
{
    public System.Action onEnable, onDisable;

    private void OnEnable()
    {
        onEnable?.Invoke();
    }

    private void OnDisable()
    {
        onDisable?.Invoke();
    }
}
