/*
 * Reports players entering and leaving this trigger through two UnityEvents, which subclasses can
 * intercept by overriding the virtual handlers.
 */
using UnityEngine;
using UnityEngine.Events;

[System.Serializable]
public class PlayerTriggerEventUnityEvent : UnityEvent<PlayerCharacter> { }

[DisallowMultipleComponent]
public class PlayerTriggerEvent : MonoBehaviour
{
    public PlayerTriggerEventUnityEvent onPlayerEntered;
    public PlayerTriggerEventUnityEvent onPlayerExited;

    protected virtual void OnPlayerEntered(PlayerCharacter playerCharacter)
    {
        onPlayerEntered?.Invoke(playerCharacter);
    }

    protected virtual void OnPlayerExited(PlayerCharacter playerCharacter)
    {
        onPlayerExited?.Invoke(playerCharacter);
    }

    private void OnValidate()
    {
        // Forces the collider to be a trigger whenever the component is validated in the editor.
        Collider collider = GetComponent<Collider>();
        if (collider) collider.isTrigger = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        // Only a PlayerBody on the collider itself counts, not one on its parents, and entries are
        // not counted, so one player can raise the event once per body collider.
        PlayerBody playerBody = other.GetComponent<PlayerBody>();
        if (playerBody)
        {
            PlayerCharacter playerCharacter = playerBody.GetPlayerCharacter();
            if(playerCharacter) OnPlayerEntered(playerCharacter);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        PlayerBody playerBody = other.GetComponent<PlayerBody>();
        if(playerBody)
        {
            PlayerCharacter playerCharacter = playerBody.GetPlayerCharacter();
            if (playerCharacter) OnPlayerExited(playerCharacter);
        }
    }
}
