/*
 * Scrolls the tank track texture in proportion to vehicle speed while the engine is on. On engine
 * start it gives the track renderer its own copy of the chosen material and starts a per-frame
 * coroutine that ends when the engine goes off.
 */
using UnityEngine;
using System.Collections;

[DisallowMultipleComponent]
public class PlayerTank : MonoBehaviour
{
    [SerializeField]
    private MeshRenderer trackRenderer;
    [SerializeField]
    private int trackMaterialIndex = 0;
    [SerializeField]
    private float visualSpeedScaler = 1;

    private PlayerVehicleRoad vehicle;
    private PlayerVehicleRoadMovement roadMovement;
    private Coroutine tankUpdateCoroutine;
    private Material trackMaterial;

    private void Start()
    {
        vehicle = GetComponent<PlayerVehicleRoad>();
        vehicle.onEngineStateChanged.AddCallback(OnEngineStateChanged);
        OnEngineStateChanged(vehicle.IsEngineOn());

        roadMovement = GetComponent<PlayerVehicleRoadMovement>();
    }

    private void OnEngineStateChanged(bool bEngine)
    {
        if (bEngine)
        {
            if(!trackMaterial && trackRenderer)
            {
                Material[] mats = trackRenderer.sharedMaterials;
                // The copy is made once, so scrolling never moves other renderers that share the
                // material.
                trackMaterial = mats[trackMaterialIndex] = new Material(mats[trackMaterialIndex]);
                trackRenderer.sharedMaterials = mats;
            }

            if (tankUpdateCoroutine == null)
            {
                tankUpdateCoroutine = StartCoroutine(TankUpdate());
            }
        }
    }

    private IEnumerator TankUpdate()
    {
        do
        {
            // Yielding before the first read lets Start assign roadMovement, even when the engine
            // is already on at startup.
            yield return null;



            float speed = roadMovement.GetCurrentSpeed();
            // For example, at speed 10, scaler 1 and a 0.02 s frame, the y offset drops by 0.2.
            trackMaterial.mainTextureOffset += (-Vector2.up * speed * visualSpeedScaler) * Time.deltaTime;

        } while (vehicle.IsEngineOn());

        // Clearing the handle lets the next engine start launch a new coroutine.
        tankUpdateCoroutine = null;
    }
}
