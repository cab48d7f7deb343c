/*
 * Turns objects that enter a deposit trigger into bank actions, and runs this logic only on the
 * server. When a money bag enters, its value goes to the owning player's employment record, the
 * bag is cashed in and removed, and the owner's client is told to play a deposit sound. When a
 * player's body enters, that player's client is told to show its money UI. The trigger listener is
 * attached in NetworkStart, which runs after the RPC ids it relies on have been registered in
 * RegisterRPCs.
 */
using HawkNetworking;
using System;
using UnityEngine;
using UnityEngine.Events;
using static UnityEngine.UI.Image;
using FMODUnity;

[DisallowMultipleComponent]
public class Bank : StaticObject {

    /// <summary>
    /// RPC ids returned by RegisterRPC. SendRPC uses them to route a call to the matching Client*
    /// handler.
    /// </summary>
    private byte RPC_CLIENT_ENTER_BANK;
    private byte RPC_CLIENT_MONEY_DEPOSITED;

    [SerializeField]
    private ColliderTriggerEvent moneyDepositEvent;

    /// <summary>
    /// A set of flags. A bag is accepted when its type shares at least one flag with this mask.
    /// </summary>
    [SerializeField, EnumFlag]
    private MoneyType acceptedMoneyTypes;

    [SerializeField, FMODUnity.EventRef]
    private string moneySound = "event:/UI/UI_Add_Money_1";

    /// <summary>
    /// Raised on the server for each accepted deposit, after the bag is cashed in and before it is
    /// destroyed.
    /// </summary>
    public Action<MoneyBag> onMoneyBagDeposited;

    protected override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);

        this.RPC_CLIENT_ENTER_BANK = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientEnterBank));
        this.RPC_CLIENT_MONEY_DEPOSITED = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientMoneyDeposited));
    }

    protected override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);

        // Without a trigger the bank never hears about deposits or visitors, so it does nothing.
        if(this.moneyDepositEvent) {
            this.moneyDepositEvent.onTriggerEnter.AddListener(new UnityAction<ColliderTriggerEvent, Collider>(this.OnObjectDespositEnter));
        }
    }

    private void OnObjectDespositEnter(ColliderTriggerEvent triggerEvent, Collider collider) {
        // Trigger events fire on every peer. Only the server acts, so money is counted once.
        if(this.networkObject == null || !this.networkObject.IsServer()) return;

        MoneyBag moneyBag = collider.GetComponentElseParent<MoneyBag>();

        // Money bags are checked first and the method returns, so a collider that has both a bag
        // and a player body counts only as a deposit.
        if(moneyBag) {
            this.OnMoneyBagDeposit(moneyBag);
            return;
        }

        PlayerBody playerBody = collider.GetComponentElseParent<PlayerBody>();

        if(playerBody) {
            PlayerCharacter playerCharacter = playerBody.GetPlayerCharacter();

            if(playerCharacter) {
                PlayerController playerController = playerCharacter.GetPlayerController();

                if(playerController != null && this.networkObject != null && this.networkObject.IsServer()) {
                    // Goes only to the owner of the player's controller. The network ID in the
                    // payload is read back in ClientEnterBank.
                    this.networkObject.SendRPC(this.RPC_CLIENT_ENTER_BANK, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
                }
            }
        }
    }

    private void OnMoneyBagDeposit(MoneyBag moneyBag) {
        if(!this.networkObject.IsServer()) return;
        if(!moneyBag) return;

        MoneyType moneyType = moneyBag.GetMoneyType();

        // A bag whose type has no flag in common with the mask is left untouched and stays in the
        // world.
        if((acceptedMoneyTypes & moneyType) == 0) return;

        // A bag with no owning controller or no network object is also left in place, because
        // there is no one to credit.
        PlayerController playerController = moneyBag.GetMoneyOwnerPlayerController();

        if(playerController) {
            HawkNetworkObject moneyNetworkObject = moneyBag.GetNetworkObject();

            if(moneyNetworkObject != null) {
                PlayerControllerEmployment controllerEmployment = playerController.GetPlayerControllerEmployment();

                if(controllerEmployment) {
                    // Credits the bag's value before OnCashedIn and the event, so listeners see
                    // the updated balance.
                    controllerEmployment.UpdateMoney(moneyBag.GetMoney());
                }

                moneyBag.OnCashedIn(playerController);
                this.onMoneyBagDeposited?.Invoke(moneyBag);

                // The bag's network object is destroyed and the object is also deactivated here,
                // so it stops triggering at once.
                moneyNetworkObject.Destroy();
                moneyBag.gameObject.SetActive(false);

                this.networkObject.SendRPC(this.RPC_CLIENT_MONEY_DEPOSITED, playerController.networkObject.GetOwner());

                this.OnMoneyBagSuccessfullyDeposited(moneyBag);
            }
        }
    }

    /// <summary>
    /// Hook for subclasses that runs last, after the deposit sound RPC has been sent.
    /// </summary>
    protected virtual void OnMoneyBagSuccessfullyDeposited(MoneyBag moneyBag) {
    }

    private void ClientMoneyDeposited(HawkNetReader reader, HawkRPCInfo info) {
        if(!string.IsNullOrEmpty(this.moneySound)) {
            RuntimeManager.PlayOneShot(this.moneySound);
        }
    }

    private void ClientEnterBank(HawkNetReader reader, HawkRPCInfo info) {
        // The ID is the one the server wrote in OnObjectDespositEnter. Only the local player's UI
        // chain is opened, and each link is null-checked.
        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        if(playerController && playerController.IsLocal()) {
            PlayerBasedUI basedUI = playerController.GetPlayerBasedUI();

            if(basedUI) {
                UIPlayerBasedGameplayCanvas canvas = basedUI.GetUIGameplayCanvas();

                if(canvas) {
                    UIPlayerBasedGameplayGenericCanvas genericCanvas = canvas.GetGenericCanvas();

                    if(genericCanvas) {
                        genericCanvas.ShowMoney(null);
                    }
                }
            }
        }
    }

    public ColliderTriggerEvent GetMoneyDepositTrigger() {
        return this.moneyDepositEvent;
    }
}
