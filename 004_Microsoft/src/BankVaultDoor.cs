/*
 * Opens a vault door once every linked key card reader is unlocked. It subscribes to each reader's
 * unlock event. On each unlock it checks all the readers again, and if none is still locked, the
 * server opens the animated door and turns off every linked laser.
 */
using HawkNetworking;
using System;
using UnityEngine;

public class BankVaultDoor : HawkNetworkBehaviour {

    [SerializeField]
    private AutomaticAnimatedDoor animatedDoor;

    [SerializeField]
    private BankKeyCardReader[] keyCardReaders;
    [SerializeField]
    private BankLazer[] lazers;

    protected override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);

        // With no reader array nothing subscribes, so the door never opens from here.
        if(this.keyCardReaders != null) {
            foreach(var keyCardReader in this.keyCardReaders) {
                keyCardReader.onUnlocked += new Action<BankKeyCardReader> (this.OnCardReaderUnlocked);
            }
        }
    }

    private void OnCardReaderUnlocked(BankKeyCardReader cardReader) {
        // Starts true and is cleared by the first locked reader. For example, with three readers
        // unlocked in turn, only the third callback opens the door.
        bool allUnlocked = true;

        if(this.keyCardReaders != null) {
            foreach(var keyCardReader in this.keyCardReaders) {
                if(!keyCardReader.IsUnlocked()) {
                    allUnlocked = false;
                    break;
                }
            }
        }

        // Only the server changes the door and the lasers. Other peers still run the check but
        // take no action.
        if(allUnlocked && this.networkObject != null && this.networkObject.IsServer()) {
            if(this.animatedDoor) {
                this.animatedDoor.SetOpen(true);
            }

            if(this.lazers != null) {
                foreach(var lazer in this.lazers) {
                    if(lazer) {
                        lazer.ServerSetOn(false);
                    }
                }
            }
        }
    }
}
