/*
 * Keeps, for each player controller, the checkpoint with the highest progress along the run's
 * position line, so respawns return to the furthest point reached. Checkpoints report through
 * CheckPointReached, and GetCheckpoint reads the stored checkpoint back, or null when there is
 * none. The entry is dropped when the mod instance raises onUnassignedPlayerController. The
 * handler is subscribed in OnEnable and removed in OnDisable.
 */
using System.Collections.Generic;
using ModWobblyLife;
using UnityEngine;

[System.Serializable]
public class WobbleRunCheckpointData
{
    public float progress;
    public WobbleRunCheckpoint checkpoint;
}

[UnitySingleton(UnitySingletonAttribute.Type.Scene, true)]
public class WobbleRunCheckpointSystem : UnitySingleton<WobbleRunCheckpointSystem>
{
    private Dictionary<ModPlayerController, WobbleRunCheckpointData> checkpoints = new Dictionary<ModPlayerController, WobbleRunCheckpointData>();

    private void OnEnable()
    {
        if (ModInstance.Instance)
        {
            ModInstance.Instance.onUnassignedPlayerController += OnUnassignedPlayerController;
        }
    }

    private void OnDisable()
    {
        if (ModInstance.InstanceExists)
        {

            ModInstance.Instance.onUnassignedPlayerController -= OnUnassignedPlayerController;
        }
    }

    private void OnUnassignedPlayerController(ModPlayerController modPlayerController)
    {
        checkpoints.Remove(modPlayerController);
    }

    public void CheckPointReached(ModPlayerController modPlayerController, WobbleRunCheckpoint checkpoint)
    {
        if(!checkpoints.TryGetValue(modPlayerController, out WobbleRunCheckpointData data))
        {
            // A player's first report creates the entry with progress 0 and no checkpoint.
            data = new WobbleRunCheckpointData();
            checkpoints.Add(modPlayerController, data);
        }
        float progress = UnitySingleton<WobbleRunPositionLineSystem>.Instance.GetPercentageThroughLine(checkpoint.transform.position);
        // Only a strictly further checkpoint replaces the stored one. Reaching 0.6 after 0.4
        // updates it, but going back to the 0.4 checkpoint keeps 0.6. The null test accepts the
        // first checkpoint whatever its progress.
        if (data.checkpoint == null || progress > data.progress)
        {
            data.checkpoint = checkpoint;
            data.progress = progress;
        }
    }

    public WobbleRunCheckpoint GetCheckpoint(ModPlayerController controller)
    {
        if(checkpoints.TryGetValue(controller, out WobbleRunCheckpointData data))
        {
            return data.checkpoint;
        }
        return null;
    }
}
