/*
 * Spreads the cost of server-side NPC detection over FixedUpdate steps. Each step re-runs every
 * detection that is currently active and drops those whose ServerAISimulate returns false, then
 * tries one more from the full list in round-robin order. With 3 detections the index visits 0, 1,
 * 2, 0. Unassigning the last detection destroys the manager's GameObject.
 */
using System.Collections.Generic;
using UnityEngine;

[UnitySingleton(UnitySingletonAttribute.Type.Scene, true)]
public class NPCDetectionManager : UnitySingleton<NPCDetectionManager>
{
	private List<PlayerNPCDetection> detections = new List<PlayerNPCDetection>();
	private List<PlayerNPCDetection> currentDetections = new List<PlayerNPCDetection>();
	private int detectionIndex = 0;

	public void Assign(PlayerNPCDetection detection)
	{
		detections.Add(detection);
	}

	public void Unassign(PlayerNPCDetection detection)
	{
		detections.Remove(detection);
		currentDetections.Remove(detection);

		if (detections.Count == 0)
		{
			Destroy(gameObject);
		}
	}

	private void FixedUpdate()
	{
		if (!HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer())
		{
			return;
		}

		for (int i = currentDetections.Count - 1; i >= 0; --i)
		{
			if (!currentDetections[i].ServerAISimulate())
			{
				currentDetections.RemoveAt(i);
			}
		}

		if (detections.Count > 0)
		{
			// The modulo keeps the index valid after detections are removed from the list.
			detectionIndex = detectionIndex % detections.Count;
			PlayerNPCDetection detection = detections[detectionIndex++];
			if (!currentDetections.Contains(detection))
			{
				if (detection.ServerAISimulate())
				{
					currentDetections.Add(detection);
				}
			}
		}
	}
}
