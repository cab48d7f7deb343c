/*
 * Keeps one Unity CullingGroup for each gameplay camera. All the groups share one bounding-sphere
 * array, where slot i belongs to animatorCullings[i]. Cameras come and go through the
 * GameplayCameraManager assign and unassign callbacks, and animator components join through Assign
 * and leave through Unassign. Update refreshes one sphere position per frame in round-robin order.
 * Each group's state-change events go, by sphere index, to the matching component, together with
 * the camera that raised them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, true)]
public class AnimatorCullingManager : UnitySingleton<AnimatorCullingManager>
{
    private Dictionary<GameplayCamera, CullingGroup> cullingGroupDic;
    private List<CullingGroup> cullingGroups;

    /// <summary>
    /// One array reference is handed to every group. It starts at 1000 entries and grows 1000 at a
    /// time, and only the first animatorCullings.Count entries are live.
    /// </summary>
    private BoundingSphere[] boundingSpheres = new BoundingSphere[1000];

    private List<AnimatorCullingGroup> animatorCullings = new List<AnimatorCullingGroup>();

    /// <summary>
    /// Round-robin cursor. With 5 components, successive frames refresh slots 0, 1, 2, 3, 4, 0 and
    /// so on, so each sphere's position is refreshed once every Count frames.
    /// </summary>
    private int updateIndex;

    protected override void Awake()
    {
        base.Awake();

        cullingGroups = new List<CullingGroup>();
        cullingGroupDic = new Dictionary<GameplayCamera, CullingGroup>();
    }

    private void OnEnable()
    {
        if (UnitySingleton<GameplayCameraManager>.Instance)
        {
            UnitySingleton<GameplayCameraManager>.GetRawInstance().IterateGameplayCameras(OnCameraAssigned);
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraAssigned.AddCallback(OnCameraAssigned);
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraUnassigned.AddCallback(OnCameraUnassigned);
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<GameplayCameraManager>.InstanceExists)
        {
            UnitySingleton<GameplayCameraManager>.GetRawInstance().IterateGameplayCameras(OnCameraUnassigned);
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraAssigned.RemoveCallback(OnCameraAssigned);
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraUnassigned.RemoveCallback(OnCameraUnassigned);
        }
    }

    private void OnCameraAssigned(GameplayCamera gameplayCamera)
    {
        // OnEnable both iterates the existing cameras and subscribes to later assignments, so the
        // same camera can arrive twice. This guard keeps it to one group.
        if (cullingGroupDic.ContainsKey(gameplayCamera))
        {
            return;
        }

        CullingGroup cullingGroup = new CullingGroup();
        // The lambda captures the camera, so each event can be traced back to that camera's player
        // slot.
        cullingGroup.onStateChanged += (x) => { OnCameraStateChanged(gameplayCamera, x); };

        cullingGroup.targetCamera = gameplayCamera.GetCamera();
        cullingGroup.SetDistanceReferencePoint(gameplayCamera.GetCamera().transform);
        cullingGroup.SetBoundingSpheres(boundingSpheres);
        cullingGroup.SetBoundingDistances(AnimatorCullingGroup.DistanceBands);
        // A new group sees only the spheres registered so far. Assign and Unassign keep this count
        // current afterwards.
        cullingGroup.SetBoundingSphereCount(animatorCullings.Count);

        cullingGroups.Add(cullingGroup);
        cullingGroupDic[gameplayCamera] = cullingGroup;
    }

    private void OnCameraUnassigned(GameplayCamera gameplayCamera)
    {
        if (cullingGroupDic.TryGetValue(gameplayCamera, out var cullingGroup))
        {
            // After the group is disposed, every component clears this camera's player bit. Any
            // animator that no other player sees then switches off.
            cullingGroup?.Dispose();
            cullingGroups.Remove(cullingGroup);
            cullingGroupDic.Remove(gameplayCamera);

            foreach (var animatorCullingGroup in animatorCullings)
            {
                if (animatorCullingGroup)
                {
                    animatorCullingGroup.CameraUnassigned(gameplayCamera);
                }
            }
        }
    }

    private void Update()
    {
        if (animatorCullings.Count > 0)
        {
            // The modulo wraps the cursor after Unassign shrinks the list. For example, a cursor
            // of 7 with a count of 5 becomes 2.
            updateIndex %= animatorCullings.Count;

            boundingSpheres[updateIndex] = animatorCullings[updateIndex].GetBoundingSphere();

            updateIndex++;
        }
    }


    public void Assign(AnimatorCullingGroup animatorCulling)
    {
        animatorCullings.Add(animatorCulling);

        if (boundingSpheres.Length < animatorCullings.Count)
        {
            // Array.Resize allocates a new array, so every existing group must be given the new
            // reference. Otherwise they would keep reading the old one. The 1001st component
            // triggers a resize to 2000.
            Array.Resize(ref boundingSpheres, boundingSpheres.Length + 1000);

            for (int i = 0; i < cullingGroups.Count; i++)
            {
                cullingGroups[i].SetBoundingSpheres(boundingSpheres);
            }
        }

        // The newcomer takes the last slot, matching its position at the end of the list.
        boundingSpheres[animatorCullings.Count - 1] = animatorCulling.GetBoundingSphere();

        for (int i = 0; i < cullingGroups.Count; i++)
        {
            cullingGroups[i].SetBoundingSphereCount(animatorCullings.Count);
        }
    }

    public void Unassign(AnimatorCullingGroup animatorCulling)
    {
        int index = animatorCullings.IndexOf(animatorCulling);

        if (index >= 0)
        {
            // Swap-back removal keeps the list order in step with EraseSwapBack in the groups.
            // Removing index 2 out of 5 moves element 4 into slot 2 and leaves a count of 4.
            animatorCullings[index] = animatorCullings[animatorCullings.Count - 1];

            animatorCullings.RemoveAt(animatorCullings.Count - 1);

            for (int i = 0; i < cullingGroups.Count; i++)
            {
                cullingGroups[i].EraseSwapBack(index);
                cullingGroups[i].SetBoundingSphereCount(animatorCullings.Count);
            }
        }
    }

    private void OnCameraStateChanged(GameplayCamera gameplayCamera, CullingGroupEvent x)
    {
        // Events whose index is past the current list length are ignored.
        if (animatorCullings.Count > x.index)
        {
            animatorCullings[x.index].OnStateChanged(gameplayCamera, x);
        }
    }

    /// <summary>
    /// Disposes every group this manager created, then empties both collections.
    /// </summary>
    private void OnDestroy()
    {
        if (cullingGroups != null)
        {
            for (int i = 0; i < cullingGroups.Count; i++)
            {
                cullingGroups[i].Dispose();
            }

            cullingGroups.Clear();
        }

        if (cullingGroupDic != null)
        {
            cullingGroupDic.Clear();
        }
    }
}
