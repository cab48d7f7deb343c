/*
 * Gives an object a persistent GUID and registers it with GUIDComponentManager once every
 * HawkNetworkBehaviour under it has a network object. PerFrame, scheduled from Start, collects the
 * child behaviours that still lack one and subscribes to their networkPost. Each callback removes
 * its behaviour, and an empty list triggers Ready, which assigns at most once. SetGUID re-keys a
 * registered component by unassigning it before the change and assigning it after, and OnDestroy
 * unassigns it. The string is what gets serialized; the parsed Guid is filled by the setters or on
 * first read.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class GUIDComponent : MonoBehaviour
{
    public Action<GUIDComponent> onPreGUIDChanged;
    public Action<GUIDComponent> onPostGUIDChanged;

    [SerializeField]
    [HawkReadOnly]
    private string guidString;

    /// <summary>
    /// Parsed form of guidString, filled by the setters or by the first GetGUID call.
    /// </summary>
    private Guid guid;

    private List<HawkNetworkBehaviour> waitingBehaviours;
    private bool bReady = false;
    private bool bTryParsed = false;

    private void Start()
    {
        PerFrameManager.Run(PerFrame);
    }

    private void PerFrame()
    {
        // Skips the work when the component or object was destroyed before the scheduled call ran.
        if (!this || !gameObject)
        {
            return;
        }

        if (waitingBehaviours == null)
        {
            waitingBehaviours = new List<HawkNetworkBehaviour>();
            GetComponentsInChildren(waitingBehaviours);
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = waitingBehaviours.Count - 1; i >= 0; i--)
            {
                if (waitingBehaviours[i].networkObject == null)
                {
                    waitingBehaviours[i].networkPost.AddCallback(NetworkPost);
                }
                else
                {
                    waitingBehaviours.RemoveAt(i);
                }
            }
        }

        // With no children waiting, for example when all of them are already networked,
        // registration happens at once.
        if (waitingBehaviours.Count == 0)
        {
            Ready();
        }
    }

    private void NetworkPost(HawkNetworkObject networkObject)
    {
        WaitBehaviourComplete(networkObject);
    }

    private void WaitBehaviourComplete(HawkNetworkObject networkObject)
    {
        waitingBehaviours.Remove(networkObject.GetNetworkBehaviour());
        if (waitingBehaviours.Count == 0)
        {
            Ready();
        }
    }

    private void Ready()
    {
        if (bReady)
        {
            return;
        }

        bReady = true;

        if (GUIDComponentManager.Instance)
        {
            GUIDComponentManager.GetRawInstance().Assign(this);
        }
    }

    private void OnDestroy()
    {
        if (GUIDComponentManager.InstanceExists)
        {
            GUIDComponentManager.GetRawInstance().Unassign(this);
        }
    }

    private void Reset()
    {
        GenerateNewGUID();
    }

    public void GenerateNewGUID()
    {
        guidString = Guid.NewGuid().ToString();
        Guid.TryParse(guidString, out guid);
    }

    public void SetGUID(Guid guid)
    {
        SetGUID(guid.ToString());
    }

    public void SetGUID(string guidString)
    {
        // Listeners are told even if the string then fails to parse and nothing changes.
        onPreGUIDChanged?.Invoke(this);

        Guid parsedGuid;
        if (!Guid.TryParse(guidString, out parsedGuid))
        {
            Debug.LogError("GUID isn't valid", gameObject);
        }
        else
        {
            bool bWasAssigned = bReady && GUIDComponentManager.Instance;
            if (bWasAssigned)
            {
                GUIDComponentManager.GetRawInstance().Unassign(this);
            }

            this.guid = parsedGuid;
            this.bTryParsed = true;
            this.guidString = guidString;

            if (bWasAssigned)
            {
                GUIDComponentManager.GetRawInstance().Assign(this);
            }
        }

        onPostGUIDChanged?.Invoke(this);
    }

    public Guid GetGUID()
    {
        if (!bTryParsed)
        {
            bTryParsed = true;
            Guid.TryParse(guidString, out guid);
        }
        return guid;
    }

    public string GetGUIDString()
    {
        return guidString;
    }
}
