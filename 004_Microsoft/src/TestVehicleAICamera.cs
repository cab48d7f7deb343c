/*
 * Debug camera for the first PlayerVehicleRoadAI found in the scene, searched for each frame until
 * one exists. Once found, the camera can follow it from above, feed it the target node, and step
 * its simulation in FixedUpdate. A left click moves the target node to wherever the camera's ray
 * hits.
 */
using Rewired;
using UnityEngine;

[DisallowMultipleComponent]
public class TestVehicleAICamera : MonoBehaviour {

	[SerializeField]
	private float heightDistance = 30f;

	[SerializeField]
	private bool bTargetVehicle = false;

	[SerializeField]
	private bool bUseMouseRayForTarget = true;

	[SerializeField]
	private RoadNodeBase targetNode;

	[SerializeField]
	private bool bSimulateAI = false;

	private PlayerVehicleRoadAI ai;

	private void Update() {
		if (ai) {
			if (bTargetVehicle) {
				// Scrolling up lowers the camera and scrolling down raises it.
				heightDistance += ( -Input.mouseScrollDelta.y * Time.deltaTime * 50f );

				transform.position = ai.transform.position + (Vector3.up * heightDistance);
				transform.LookAt(ai.transform);			
			}

			if (bUseMouseRayForTarget) {
				ai.SetTargetNode(targetNode);
			}
		} else {
			ai = FindObjectOfType<PlayerVehicleRoadAI>();
		}

		if (Input.GetMouseButtonDown(0)) {
			if (targetNode) {
				Camera camera = GetComponent<Camera>();
				if (camera) {
					if (Physics.Raycast(camera.ScreenPointToRay(Input.mousePosition), out RaycastHit hit)) {
						targetNode.transform.position = hit.point;
					}
				}
			}
		}
	}

	private void FixedUpdate() {
		if (ai && bSimulateAI) {
			ai.SimulateVehicle();
		}
	}

}
