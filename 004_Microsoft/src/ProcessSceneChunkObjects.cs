/*
 * Activates the listed GameObjects one per Update, at most once every 0.01 seconds of game time,
 * then disables itself. While still enabled, it blocks network behaviour registration through the
 * callback added to networkProcess. Registration is allowed only once every object is activated
 * and the persistent content manager reports loaded.
 */
using UnityEngine;
using HawkNetworking;

public class ProcessSceneChunkObjects : MonoBehaviour
{
    [SerializeField] private GameObject[] processGameObjects = default;
    [SerializeField] private HawkProcessSceneNetworkBehaviours networkProcess = default;

    private int processIndex = 0;
    private float processTime = 0;

    private void Start()
    {
        if (networkProcess)
        {
            networkProcess.isAllowedToRegisterNetworkBehaviours.AddCallback(IsAllowedToRegisterNetworkBehaviours);
        }

        processTime = Time.time;
        processIndex = 0;
    }

    private void Update()
    {
        // An empty or null list disables the component at once, which lifts the registration
        // block.
        if(processGameObjects == null || processGameObjects.Length == 0)
        {
            enabled = false;
            return;
        }

        float currentTime = Time.time;
        if(currentTime - processTime >= 0.01f)
        {
            processTime = currentTime;
            GameObject desiredObject = processGameObjects[processIndex];
            if (desiredObject)
            {
                desiredObject.SetActive(true);
            }

            ++processIndex;
            if(processIndex >= processGameObjects.Length)
            {
                enabled = false;
            }
        }
    }

    private bool IsAllowedToRegisterNetworkBehaviours()
    {
        return !enabled && UnitySingleton<PersistentContentManager>.Instance.IsLoaded();
    }
}
