/*
 * Keeps exactly one culling entry per Unity layer. OnValidate forces the array to 32 slots,
 * creates entries for empty slots and sets each entry's layer to its own index. After an editor
 * validation, slot i therefore always describes layer i.
 */
using System;
using UnityEngine;
[Serializable]
public class CameraCullingLayer {
    public SingleUnityLayer layer;
    public float distance;
    public bool bUseRenderDistance = true;
}

[CreateAssetMenu(fileName = "GameplayCameraLayerCullingData", menuName = "ScriptableObjects/Data/GameplayCameraLayerCullingData", order = 1)]
public class GameplayCameraLayerCullingData : ScriptableObject
{
    [SerializeField]
    private CameraCullingLayer[] cullingLayers = new CameraCullingLayer[32];

    private void OnValidate() {
        
        // Unity has 32 layers; resizing drops entries past index 31 and pads a shorter array with
        // nulls, which the loop below then fills.
        Array.Resize(ref cullingLayers, 32);

        for (int i = 0; i < cullingLayers.Length; i++) {
            var layer = cullingLayers[i];
            if (null == layer) {
                layer = new CameraCullingLayer();
                cullingLayers[i] = layer;
            }

            if (null != layer) {
                layer.layer.Set(i);
            }
        }
        
    }

    public CameraCullingLayer[] GetCameraCullingLayers() {
        return cullingLayers;
    }
}
