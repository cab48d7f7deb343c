/*
 * Makes an AI-driven ice cream truck sound its horn on its first simulation step and then once
 * every 20 seconds. It holds the truck stopped with the handbrake while the shop interaction has a
 * driver. The input hook is added only when an AI road component exists and is removed when that
 * AI is destroyed. Without the AI component, this component removes itself.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerVehicleRoadAIIceCreamTruck : MonoBehaviour
{
    [SerializeField]
    private ActionEnterExitInteract propShopActionInteract;

    private float time;
    private bool bInital;

    private void Start()
    {
        PlayerVehicleRoadAI playerVehicleRoadAI = GetComponent<PlayerVehicleRoadAI>();
        if (playerVehicleRoadAI)
        {
            playerVehicleRoadAI.onDestroy += OnAIRoadDestroy;

            PlayerVehicleRoadMovement playerVehicleRoadMovement = GetComponent<PlayerVehicleRoadMovement>();
            if (playerVehicleRoadMovement)
                playerVehicleRoadMovement.onPreSimulate += OnPreSimulate;
        }
        else
        {
            Destroy(this);
        }
    }

    private void OnPreSimulate(ref VehicleRoadInput input)
    {
        // bInital forces a honk on the first call whatever the time. After that, bHorn is true
        // only on the single step where 20 s have passed and false on every other step.
        if (Time.time - time >= 20 || !bInital)
        {
            time = Time.time;
            input.bHorn = true;
            bInital = true;
        }
        else
        {
            input.bHorn = false;
        }

        // The handbrake and zero acceleration are applied after the horn logic, so the truck can
        // still honk while it is held in place.
        if (propShopActionInteract.GetDriverController())
        {
            input.bHandbrake = true;
            input.acceleration = 0;
        }
    }

    private void OnAIRoadDestroy()
    {
        PlayerVehicleRoadMovement playerVehicleRoadMovement = GetComponent<PlayerVehicleRoadMovement>();
        if (playerVehicleRoadMovement)
            playerVehicleRoadMovement.onPreSimulate -= OnPreSimulate;
    }
}
