/*
 * Marks an object as a museum artifact identified by its GUID component. It keeps the artifact's
 * particle effect in step with whether the active museum mission has found it: playing while not
 * found, stopped once found. On network start it subscribes to museum missions starting and to
 * found-changed events for its own GUID. SetFound lets other code report it to the mission. With
 * no active museum mission the particle is stopped.
 */
using HawkNetworking;
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
public class MuseumArtifact : HawkNetworkSubBehaviour
{
    [SerializeField]
    private BaseParticle artifactParticle;

    private GUIDComponent guidComponent;

    private WorldMissionManager missionManager;
    private WorldMissionMuseum museumMission;

    /// <summary>
    /// Reset runs in the editor when the component is added or reset; it adds a DynamicObject and a
    /// MoneyBag set to the artifact money type when they are absent.
    /// </summary>
    private void Reset()
    {
        if (!GetComponent<DynamicObject>())
        {
            gameObject.AddComponent<DynamicObject>();
        }

        if (!GetComponent<MoneyBag>())
        {
            MoneyBag moneyBag = gameObject.AddComponent<MoneyBag>();
            if (moneyBag)
            {
                moneyBag.SetMoneyType(MoneyType.Artifact);
            }
        }
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        DynamicObject dynamicObject = networkObject.GetNetworkBehaviour() as DynamicObject;
        if (dynamicObject)
        {
            // Continuous collision detection makes a fast-moving artifact less likely to pass
            // through colliders between physics steps.
            dynamicObject.GetRigidbody().collisionDetectionMode = CollisionDetectionMode.Continuous;
        }

        missionManager = UnitySingleton<WorldMissionManager>.Instance;
        if (missionManager)
        {
            missionManager.AddStartCallback<WorldMissionMuseum>(OnMissionStarted);

            System.Guid guid = GetGuid();

            WorldMissionMuseum museum = missionManager.GetFirstActiveMissionByType<WorldMissionMuseum>();
            if (museum)
            {
                OnMissionStarted(museum);
            }
            else
            {
                // Without a museum mission the artifact is treated as found, which stops its
                // particle.
                OnFoundChangedCallback(guid, true, true);
            }
        }
    }

    private void OnMissionStarted(WorldMission mission)
    {
        MuseumMissionClearUp();

        museumMission = mission as WorldMissionMuseum;
        if (museumMission)
        {
            System.Guid guid = GetGuid();

            museumMission.AddFoundChangedCallback(guid, OnFoundChangedCallback);

            // The state is pushed once right after subscribing, so the particle matches the
            // mission without waiting for a change event.
            if (museumMission.HasFound(guid))
            {
                OnFoundChangedCallback(guid, true, true);
            }
            else
            {
                OnFoundChangedCallback(guid, false, false);
            }
        }
    }

    private void MuseumMissionClearUp()
    {
        if (museumMission)
        {
            System.Guid guid = GetGuid();

            museumMission.RemoveFoundChangedCallback(guid, OnFoundChangedCallback);
        }

        museumMission = null;
    }

    protected virtual void OnDestroy()
    {
        if (missionManager)
        {
            missionManager.RemoveStartCallback<WorldMissionMuseum>(OnMissionStarted);
        }

        MuseumMissionClearUp();
    }

    private void OnFoundChangedCallback(System.Guid guid, bool bFound, bool bPreviouslyCompleted)
    {
        if (artifactParticle)
        {
            if (bFound)
            {
                artifactParticle.Stop();
            }
            else
            {
                artifactParticle.Play();
            }
        }
    }

    /// <summary>
    /// Caches the GUIDComponent on first use; RequireComponent keeps one on the object.
    /// </summary>
    public System.Guid GetGuid()
    {
        if (!guidComponent)
        {
            guidComponent = GetComponent<GUIDComponent>();
        }

        return guidComponent.GetGUID();
    }

    /// <summary>
    /// Returns false when no museum mission is linked; otherwise it returns the mission's own
    /// result, passing this transform along with the GUID.
    /// </summary>
    public bool SetFound(bool bFound)
    {
        return museumMission && museumMission.SetFound(transform, bFound, GetGuid());
    }
}
