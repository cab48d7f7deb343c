/*
 * A chicken that, on the server, swaps itself for another prefab after eating money. The swap
 * spawns the replacement and copies its primary colour, scene and navigation area. It then tells
 * clients to hide the old chicken, signals the player who last held the money and destroys the old
 * network object. Clients react through two RPCs, and the hide RPC is buffered so peers that join
 * later hide the old chicken too.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class Chicken : Animal
{
    [SerializeField, EventRef]
    private string peck = "event:/Objects/Farm/Objects_ChickenPeck";
    [SerializeField]
    private GameObject moneyEatChickenPrefab;
    [SerializeField]
    private RewardPetData fancyChickenReward;

    private byte RPC_CLIENT_CHANGE_CHICKEN;
    private byte RPC_CLIENT_CHICKEN_EATEN_MONEY;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_CHANGE_CHICKEN = networkObject.RegisterRPC(ClientChangeChicken);
        RPC_CLIENT_CHICKEN_EATEN_MONEY = networkObject.RegisterRPC(ClientChickenEatenMoney);
    }

    public void PlayPeckSound()
    {
        RuntimeManager.PlayOneShot(peck, transform.position);
    }

    public void OnMoneyEaten(MoneyFood moneyFood)
    {
        // Only an active chicken on the server handles eaten money.
        if (!gameObject.activeInHierarchy || !moneyFood) return;   
        if (networkObject == null || !networkObject.IsServer()) return;

        if (moneyEatChickenPrefab == null)
        {
            return;
        }

        // All of the hand-over runs in the spawn callback, and nothing happens if it returns no
        // behaviour.
        NetworkPrefab.SpawnNetworkPrefab(moneyEatChickenPrefab, (networkBehaviour) =>
        {
            if (networkBehaviour)
            {
                var dynamicObject = moneyFood.GetComponent<DynamicObject>();
                if (dynamicObject)
                {
                    var lastGrabber = dynamicObject.GetLastGrabber();
                    if (lastGrabber)
                    {
                        // Every peer receives the grabber's network id, but only the peer where
                        // that player is local grants the reward.
                        networkObject.SendRPC(RPC_CLIENT_CHICKEN_EATEN_MONEY, RPCRecievers.All, lastGrabber.networkObject.GetNetworkID());
                    }
                }

                gameObject.SetActive(false);   
                // Buffered so that peers joining later still hide this chicken once the
                // replacement exists.
                networkObject.SendRPC(RPC_CLIENT_CHANGE_CHICKEN, RPCRecievers.AllBuffered, networkBehaviour.networkObject.GetNetworkID());

                // Same colour
                var colourSelection = GetComponent<PropColourSelection>();
                var newColourSelection = networkBehaviour.GetComponent<PropColourSelection>();
                if (colourSelection && newColourSelection)
                {
                    newColourSelection.SetPrimaryColour(colourSelection.GetPrimaryColor(), true);
                }

                // Same area
                var oldAnimalAi = GetComponent<AnimalAi>();
                var newAnimalAi = networkBehaviour.GetComponent<AnimalAi>();
                if (oldAnimalAi && newAnimalAi)
                {
                    // The replacement is moved into the old chicken's scene and then given the
                    // same area GUID, which the server also replays to clients.
                    UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(newAnimalAi.gameObject, oldAnimalAi.gameObject.scene);
                    newAnimalAi.SetNavigationAreaGUID(oldAnimalAi.GetNavigationAreaGUID());
                }

                networkObject.Destroy(1);
            }
        }, transform.position, transform.rotation,
        bUseChunkSystem: true, bSendTransform: true, bCheckChunk: false,
        bMarkAsReplaced: true);
    }

    private void ClientChangeChicken(HawkNetReader reader, HawkRPCInfo info)
    {
        var newID = reader.ReadUInt32();
        // Waits until the replacement exists locally before hiding, so there is no moment with no
        // chicken shown.
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(newID, (x) =>
        {
            gameObject.SetActive(false);
        }));
    }

    private void ClientChickenEatenMoney(HawkNetReader reader, HawkRPCInfo info)
    {
        var playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController && playerController.IsLocal())
        {
            if (fancyChickenReward != null)
            {
                fancyChickenReward.RewardLocal(playerController);
            }
        }
    }
}
