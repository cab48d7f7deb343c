/*
 * Wraps a MeshCombiner: at start it destroys any previously combined objects, and WaitAndBake
 * rebuilds them. bCombiningReady gates baking; it starts true, is cleared when a combine begins,
 * and stays false until OnCombiningReady sets it again.
 */
using System.Collections;
using MeshCombineStudio;
using UnityEngine;

public class FenceBatcher : MonoBehaviour
{
    private const bool UseBatcher = false;
    
    [SerializeField]
    private MeshCombiner meshCombiner;

    private bool bCombiningReady = true;

    private Coroutine coroutine;

    private WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();

    private void Start()
    {
        meshCombiner.DestroyCombinedObjects();
    }

    private void OnCombiningReady()
    {
        bCombiningReady = true;
    }

    public void Recombine()
    {
    }

    private IEnumerator WaitAndBake()
    {
        // Checks the flag once per end of frame, so at least one frame passes even when baking is
        // already allowed.
        do
        {
            yield return endOfFrame;
        }
        while (!bCombiningReady);

        meshCombiner.jobSettings.combineJobMode = MeshCombineJobManager.CombineJobMode.Sequential;
        meshCombiner.jobSettings.useMultiThreading = true;
        meshCombiner.jobSettings.useMainThread = true;
        bCombiningReady = false;
        meshCombiner.CombineAll();
        coroutine = null;
    }

    public MeshCombiner GetMeshCombiner()
    {
        return meshCombiner;
    }
}
