/*
 * Briefly defers LOD display whenever the object is enabled. OnEnable moves the LODGroup reference
 * point 1e9 units away, so distance-based LOD selection treats it as far off. A coroutine then
 * restores the point saved in Awake one frame later.
 */
using System.Collections;
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
public class ProcessLodGroupFade : MonoBehaviour
{
    [SerializeField][HawkReadOnly] Vector3 lodRefPoint = default;
    [SerializeField][HawkReadOnly] LODGroup lodGroup = default;

    private void Awake()
    {
        lodRefPoint = lodGroup.localReferencePoint;
    }

    private void OnEnable()
    {
        lodGroup.localReferencePoint = new Vector3(1e9f, 1e9f, 1e9f);
        StartCoroutine(LodGroupFade());
    }

    private void OnDisable()
    {
        // Leaving the far point set on disable means the next enable also starts from the distant
        // state.
        lodGroup.localReferencePoint = new Vector3(1e9f, 1e9f, 1e9f);
    }

    private IEnumerator LodGroupFade()
    {
        yield return null;
        if (lodGroup)
        {
            lodGroup.localReferencePoint = lodRefPoint;
        }
    }
}
