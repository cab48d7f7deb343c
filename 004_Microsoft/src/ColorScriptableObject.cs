/*
 * Wraps a single inspector-set color in an asset so several objects can share it through one
 * reference.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "Color", menuName = "ScriptableObjects/Data/Color", order = 1)]
public class ColorScriptableObject : ScriptableObject {
    [SerializeField]
    private Color color;
    public Color GetColor() {
        return color;
    }
}
