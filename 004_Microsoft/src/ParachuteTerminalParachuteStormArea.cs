/*
 * On the server, sends each player who enters this area to one of several teleporters in turn,
 * hidden behind a screen fade. ServerEnter picks the teleporter round-robin and starts a
 * coroutine. The coroutine fades the player's screen to black, waits, teleports, asks the exit's
 * enter/exit interaction to take the player, and then fades back. Fades travel as an RPC addressed
 * to the player's owner, carrying the player's network ID and a flag, and ClientFadeIntro applies
 * them only to that player's local UI.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

public class ParachuteTerminalParachuteStormArea : ParachuteTerminalArea
{
    [SerializeField]
    private TeleportEnter[] teleportEnters;
    private byte RPC_CLIENT_FADE;
    /// <summary>
    /// Next teleporter to use; it cycles so that successive players are spread over all entries.
    /// </summary>
    private int teleportIndex;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_FADE = networkObject.RegisterRPC(ClientFadeIntro, RPCValidateMask.Server);
    }

    public override void ServerEnter(PlayerController playerController)
    {
        if (teleportEnters == null || teleportEnters.Length == 0)
        {
            return;
        }
        if (networkObject == null || (networkObject != null && !networkObject.IsServer()))
        {
            return;
        }
        // Wraps before use and increments after. With three entries, players get 0, 1 and 2, and
        // the stored 3 then wraps back to 0.
        teleportIndex %= teleportEnters.Length;
        TeleportEnter teleportEnter = teleportEnters[teleportIndex++];
        if (teleportEnter)
        {
            StartCoroutine(ServerAnimationToStorm(playerController, teleportEnter));
        }
    }

    private IEnumerator ServerAnimationToStorm(PlayerController playerController, TeleportEnter teleportEnter)
    {
        // Fading to black takes 0.5 s in ClientFadeIntro, so the 0.6 s wait lets the screen go
        // fully dark before the teleport.
        networkObject.SendRPC(RPC_CLIENT_FADE, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), true);
        yield return new WaitForSeconds(0.6f);
        teleportEnter.Enter(playerController, (x) =>
        {
            // Records whether a branch has taken over sending the fade-out, so that exactly one
            // fade-out is sent on each path, including a failed teleport.
            bool bFadeHandled = false;
            if (x && teleportEnter)
            {
                TeleportExit teleportExit = teleportEnter.GetTeleportExit();
                if (teleportExit)
                {
                    ActionEnterExitInteract actionInteract = teleportExit.GetComponent<ActionEnterExitInteract>();
                    if (actionInteract)
                    {
                        actionInteract.SetShouldKnockoutbPlayerIfGoingFast(false);
                        // The exit's interaction has no network object yet. Entering is therefore
                        // deferred to the parent behaviour's networkPost callback, which also
                        // sends the fade-out.
                        if (actionInteract.networkObject == null)
                        {
                            HawkNetworkBehaviour networkBehaviour = actionInteract.GetComponentInParent<HawkNetworkBehaviour>();
                            if (networkBehaviour)
                            {
                                networkBehaviour.networkPost.AddCallback
                                (
                                    (postNetworkObject) =>
                                    {
                                        // The player or the interaction may be destroyed before
                                        // the deferred callback runs, hence these checks.
                                        if (actionInteract && playerController)
                                        {
                                            actionInteract.RequestEnter(playerController);
                                        }
                                        if (playerController)
                                        {
                                            networkObject.SendRPC(RPC_CLIENT_FADE, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), false);
                                        }
                                    }
                                );
                                bFadeHandled = true;
                            }
                        }
                        else
                        {
                            actionInteract.RequestEnter(playerController);
                            networkObject.SendRPC(RPC_CLIENT_FADE, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), false);
                            bFadeHandled = true;
                        }
                    }
                }
            }
            // Fallback when the teleport failed or no exit interaction took over, so the player's
            // screen still fades back.
            if (!bFadeHandled && playerController)
            {
                networkObject.SendRPC(RPC_CLIENT_FADE, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), false);
            }
        }, true);
    }

    private void ClientFadeIntro(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the ID before the flag, matching the argument order of every SendRPC in this
        // class.
        uint playerNetworkID = reader.ReadUInt32();
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerNetworkID);
        // Only the machine where this player is local changes its UI.
        if (!playerController || (playerController && !playerController.IsLocal()))
        {
            return;
        }
        bool bState = reader.ReadBoolean();
        PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
        if (!playerControllerUI)
        {
            return;
        }
        PlayerBasedUI playerBasedUI = playerControllerUI.GetPlayerBasedUI();
        if (!playerBasedUI)
        {
            return;
        }
        UIPlayerBasedEffectsCanvas playerBasedEffects = playerBasedUI.GetUIEffectsCanvas();
        if (!playerBasedEffects)
        {
            return;
        }
        UIPlayerBasedEffectsFade playerBasedFade = playerBasedEffects.GetFadeCircleEffect();
        if (!playerBasedFade)
        {
            return;
        }
        // True fades to black over 0.5 s, and false fades back out over 0.5 s.
        if (bState)
        {
            playerBasedFade.Fade_In(0.5f, Color.black);
        }
        else
        {
            playerBasedFade.Fade_Out(0.5f);
        }
    }
}
