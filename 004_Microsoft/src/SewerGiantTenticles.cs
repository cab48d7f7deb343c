/*
 * Runs on the server. When a player enters the grab area, it hands them to the nearest free
 * tentacle and focuses that player's camera on a set target. When a toxic barrel reaches the waste
 * trigger, it explodes the barrel and hides a limited number of tentacles. Tentacles that are
 * hidden or already holding someone are skipped when a grabber is chosen.
 */
using HawkNetworking;
using UnityEngine;

public class SewerGiantTenticles : HawkNetworkBehaviour
{
    //Params
    [SerializeField] private int tenticleAffectedByToxicWaste = 2;
    //Vars
    [SerializeField] private SewerGiantTenticle[] giantTenticles;
    [SerializeField] private WobblyPlayerCharacterTriggerNonNetworked grabArea;
    [SerializeField] private ColliderTriggerEvent toxicWasteTrigger;
    [SerializeField] private CameraFocusLookAt onGrabbedCamera;
    
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        grabArea.onServerPlayerEnter += OnServerPlayerEnter;
        toxicWasteTrigger.onTriggerEnter.AddListener(OnToxicWasteTriggerEnter);
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        if (playerCharacter == false)
        {
            return;
        }

        if (playerCharacter.GetComponent<SewerTenticleCapturedObjectLock>())
        {
            //Don't grab a player thats already being grabbed by a tenticle
            return;
        }
        
        if (giantTenticles != null)
        {
            // Picks the nearest tentacle that is neither hidden nor holding; the strict less-than
            // keeps the earlier one on a tie, so distances 4, 2, 2 choose index 1. If all are
            // busy, nobody is grabbed and the camera is left alone.
            SewerGiantTenticle bestTenticle = null;
            float distance = float.MaxValue;
            for (int i = 0; i < giantTenticles.Length; i++)
            {
                if (giantTenticles[i].IsHidden())
                {
                    continue;
                }
                if (giantTenticles[i].IsHoldingCharacter())
                {
                    continue;
                }
                float tenticleDistance = giantTenticles[i].GetDistanceFromGrabPoint(playerCharacter.GetPlayerPosition());
                if (tenticleDistance < distance)
                {
                    distance = tenticleDistance;
                    bestTenticle = giantTenticles[i];
                }
            }
            if (bestTenticle)
            {
                bestTenticle.ServerGrabPlayer(playerCharacter);
                // The camera focus is set whenever a tentacle was chosen, even if ServerGrabPlayer
                // then returns early.
                if (playerCharacter.GetPlayerController() && onGrabbedCamera)
                {
                    playerCharacter.GetPlayerController().SetOwnerCameraFocus(onGrabbedCamera, true);
                }
            }
        }
    }

    private void OnToxicWasteTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        ToxicBarrel toxicBarrel = collider.GetComponentInParent<ToxicBarrel>();
        if (toxicBarrel)
        {
            //Skip 
            if (toxicBarrel.gameObject.activeInHierarchy == false)
            {
                return;
            }
            
            RespawnPropWhenDestroyed respawnPropComponent = toxicBarrel.GetComponent<RespawnPropWhenDestroyed>();
            // The RespawnPropWhenDestroyed component is removed before Explode is called on the
            // barrel.
            if (respawnPropComponent)
            {
                Destroy(respawnPropComponent);
            }
            toxicBarrel.Explode();
            
            //Only hide X amount of tenticle
            int hiddenTenticles = 0;
            // Hides visible tentacles in array order: with a limit of 2 and tentacles [hidden,
            // visible, visible, visible], indices 1 and 2 are hidden and index 3 is left.
            for (int i = 0; i < giantTenticles.Length; i++)
            {
                SewerGiantTenticle giantTenticle = giantTenticles[i];
                if (!giantTenticle || giantTenticle.IsHidden())
                {
                    continue;
                }
                
                giantTenticle.ServerHide();
                hiddenTenticles++;
                if (hiddenTenticles >= tenticleAffectedByToxicWaste)
                {
                    break;
                }
            }
        }
    }
}
