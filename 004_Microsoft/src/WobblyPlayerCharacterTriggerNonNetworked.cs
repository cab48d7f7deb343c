/*
 * Two trigger variants: one that keeps membership tracking on the server but stops sending the
 * membership RPC, and one that forwards each enter and exit hook to an inspector-assignable
 * UnityEvent after the base delegates fire.
 */
using UnityEngine;
using UnityEngine.Events;

public class WobblyPlayerCharacterTriggerNonNetworked : WobblyPlayerCharacterTriggerBase
{
    protected override void Awake()
    {
        // Force handling locally as we do not want network events
        base.Awake();
        // Set after base Awake, so ServerSendAllPendingOnEnterEventsCoroutine and
        // OnServerPlayerConnected never send; since overlaps are detected on the server only,
        // clients get no events from this trigger.
        bIsNetworked = false;
    }
}

/// <summary>
/// Concrete serializable subclass so Unity can show and save a PlayerCharacter event in the
/// inspector.
/// </summary>
[System.Serializable]
public class WobblyPlayerCharacterTriggerUnityEventCallback : UnityEvent<PlayerCharacter>
{

}
public class WobblyPlayerCharacterTriggerUnityEvent : WobblyPlayerCharacterTrigger
{
    /// <summary>
    /// Each field pairs with the hook of matching name below; the null-conditional call skips a
    /// field left null.
    /// </summary>
    public WobblyPlayerCharacterTriggerUnityEventCallback onFirstLocalPlayerEnterUnity;
    public WobblyPlayerCharacterTriggerUnityEventCallback onLastLocalPlayerExitUnity;
    public WobblyPlayerCharacterTriggerUnityEventCallback onLocalPlayerEnterUnity;
    public WobblyPlayerCharacterTriggerUnityEventCallback onLocalPlayerExitUnity;
    public WobblyPlayerCharacterTriggerUnityEventCallback onPlayerEnterUnity;
    public WobblyPlayerCharacterTriggerUnityEventCallback onPlayerExitUnity;
    public WobblyPlayerCharacterTriggerUnityEventCallback onPlayerFirstEnteredUnity;
    public WobblyPlayerCharacterTriggerUnityEventCallback onPlayerLastExitedUnity;
    public WobblyPlayerCharacterTriggerUnityEventCallback onServerFirstPlayerEnterUnity;
    public WobblyPlayerCharacterTriggerUnityEventCallback onServerLastPlayerExitUnity;
    public WobblyPlayerCharacterTriggerUnityEventCallback onServerPlayerEnterUnity;
    public WobblyPlayerCharacterTriggerUnityEventCallback onServerPlayerExitUnity;

    protected override void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        // Base call runs first, so the code delegates fire before the inspector event.
        base.OnFirstLocalPlayerEnter(playerCharacter);
        onFirstLocalPlayerEnterUnity?.Invoke(playerCharacter);
    }

    protected override void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnLastLocalPlayerExit(playerCharacter);
        onLastLocalPlayerExitUnity?.Invoke(playerCharacter);
    }

    protected override void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnLocalPlayerEnter(playerCharacter);
        onLocalPlayerEnterUnity?.Invoke(playerCharacter);
    }

    protected override void OnLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnLocalPlayerExit(playerCharacter);
        onLocalPlayerExitUnity?.Invoke(playerCharacter);
    }

    protected override void OnPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnPlayerEnter(playerCharacter);
        onPlayerEnterUnity?.Invoke(playerCharacter);
    }

    protected override void OnPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnPlayerExit(playerCharacter);
        onPlayerExitUnity?.Invoke(playerCharacter);
    }

    /// <summary>
    /// The base fires this hook after onFirstPlayerEnter, only when the trigger goes from empty to
    /// one player.
    /// </summary>
    protected override void OnPlayerFirstEntered(PlayerCharacter playerCharacter)
    {
        base.OnPlayerFirstEntered(playerCharacter);
        onPlayerFirstEnteredUnity?.Invoke(playerCharacter);
    }

    /// <summary>
    /// Fired by the base after onLastPlayerExit, only when the last player leaves.
    /// </summary>
    protected override void OnPlayerLastExited(PlayerCharacter playerCharacter)
    {
        base.OnPlayerLastExited(playerCharacter);
        onPlayerLastExitedUnity?.Invoke(playerCharacter);
    }

    protected override void OnServerFirstPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnServerFirstPlayerEnter(playerCharacter);
        onServerFirstPlayerEnterUnity?.Invoke(playerCharacter);
    }

    protected override void OnServerLastPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnServerLastPlayerExit(playerCharacter);
        onServerLastPlayerExitUnity?.Invoke(playerCharacter);
    }

    /// <summary>
    /// The base call must stay: it subscribes the character's destroy event, which is how destroyed
    /// characters leave.
    /// </summary>
    protected override void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnServerPlayerEnter(playerCharacter);
        onServerPlayerEnterUnity?.Invoke(playerCharacter);
    }

    /// <summary>
    /// The base call unsubscribes the destroy event; skipping it would leave the trigger subscribed
    /// to a departed character.
    /// </summary>
    protected override void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnServerPlayerExit(playerCharacter);
        onServerPlayerExitUnity?.Invoke(playerCharacter);
    }
}
