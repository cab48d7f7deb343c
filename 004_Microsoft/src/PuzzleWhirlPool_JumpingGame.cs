/*
 * On the server, moves each group's kinematic bodies along a straight line from startPoint to
 * endPoint at speed units per second, spaced evenly and wrapping from the end back to the start.
 * One shared lerp per group advances each fixed step.
 */
using System;
using System.Collections;
using UnityEngine;

[Serializable]
public class PuzzleCaveWhirlPoolJumpingGameData
{
	public Rigidbody[] kinematicBodies;

	public Transform startPoint;

	public Transform endPoint;

	public float speed = 1f;
}
public class PuzzleCaveWhirlPoolJumpingGame : MonoBehaviour
{
	[SerializeField]
	private PuzzleCaveWhirlPoolJumpingGameData[] datas;

	private void Start()
	{
		if (HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer())
		{
			StartCoroutine(ServerGameUpdate());
		}
	}

	private IEnumerator ServerGameUpdate()
	{
		float[] lerps = new float[datas.Length];
		WaitForFixedUpdate fixedUpdateWaiter = new WaitForFixedUpdate();
		while (true)
		{
			yield return fixedUpdateWaiter;
			float fixedDeltaTime = Time.fixedDeltaTime;
			for (int i = 0; i < datas.Length; i++)
			{
				PuzzleCaveWhirlPoolJumpingGameData data = datas[i];
				float spacing = 1f / data.kinematicBodies.Length;
				float lerp = lerps[i];
				Vector3 startPosition = data.startPoint.position;
				Vector3 endPosition = data.endPoint.position;
				float inverseDistance = 1f / (startPosition - endPosition).magnitude;
				for (int j = 0; j < data.kinematicBodies.Length; j++)
				{
					Rigidbody body = data.kinematicBodies[j];
					// Body j sits (j+1)/count ahead of the shared lerp, wrapped below 1: with 4
					// bodies and lerp 0.9, body 0 is at 0.15 and body 3 at 0.9.
					float bodyLerp = lerp + spacing * (j + 1);
					while (bodyLerp >= 1f)
					{
						bodyLerp %= 1f;
					}
					body.MovePosition(Vector3.Lerp(startPosition, endPosition, bodyLerp));
				}
				// Dividing by the path length turns speed into units per second along the line.
				lerp += fixedDeltaTime * data.speed * inverseDistance;
				while (lerp >= 1f)
				{
					lerp %= 1f;
				}
				lerps[i] = lerp;
			}
		}
	}
}
