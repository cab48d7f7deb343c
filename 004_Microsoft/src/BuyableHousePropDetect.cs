/*
 * Trigger volume under a house that tracks which props and player characters are inside it. It
 * counts overlapping colliders per object, so an object with several colliders enters once and
 * leaves only when its last collider exits. Props that enter are linked to the house and take the
 * current lock state, and props that leave are unlinked. Lock and Unlock pass through to each lock
 * prop inside, and locking can also make player controllers inside respawn. The first sign to
 * touch the trigger is handed to the house.
 */
using System.Collections.Generic;

using UnityEngine;

public class BuyableHousePropDetect : ColliderTriggerEvent
{
    /// <summary>
    /// Starts false, so props that enter before the first Lock are set unlocked.
    /// </summary>
    private bool bLocked = false;

    private List<BuyableHouseProp> props = new List<BuyableHouseProp>();

    private List<PlayerCharacter> playerCharacters = new List<PlayerCharacter>();

    private BuyableHouse house;

    private BuyHouseSign houseSign;

    /// <summary>
    /// Collider counts per object; an object enters at count 1 and leaves when its count reaches 0.
    /// </summary>
    private Dictionary<PlayerCharacter, int> playerCharacters_CollidersCount = new Dictionary<PlayerCharacter, int>();

    private Dictionary<BuyableHouseProp, int> props_CollidersCount = new Dictionary<BuyableHouseProp, int>();

    private void Awake()
    {
        house = GetComponentInParent<BuyableHouse>();
    }

    public void Lock()
    {
        if (bLocked)
        {
            return;
        }
        bLocked = true;

        // Unity's overloaded null check treats destroyed props as null, so they are pruned before
        // the loop.
        props.RemoveAll(x => x == null);
        foreach (var prop in props)
        {
            var lockProp = prop as BuyableHouseLock;
            if (lockProp)
            {
                lockProp.Lock();
            }
        }

        playerCharacters.RemoveAll(x => x == null);
        foreach (var playerCharacter in playerCharacters)
        {
            if (playerCharacter)
            {
                var playerController = playerCharacter.GetPlayerController();
                // A player respawns only when a sign is assigned and the player is not its driver;
                // with no sign, nobody is sent away.
                if (playerController && (houseSign && houseSign.GetDriverController() != playerController))
                {
                    playerController.ClientRequestRespawn();
                }
            }
        }
    }
    
    public void Unlock()
    {
        if (!bLocked)
        {
            return;
        }
        bLocked = false;

        props.RemoveAll(x => x == null);
        foreach (var prop in props)
        {
            var lockProp = prop as BuyableHouseLock;
            if (lockProp)
            {
                lockProp.Unlock();
            }
        }
    }

    /// <summary>
    /// The first collider registers the prop and syncs a lock prop to bLocked at once; any further
    /// collider only raises the count. For example, a prop with two colliders goes to count 1 and
    /// then 2.
    /// </summary>
    private void OnHousePropEntered(BuyableHouseProp prop)
    {
        if (props_CollidersCount.TryGetValue(prop, out var count))
        {
            props_CollidersCount[prop] = count + 1;
            return;
        }
        props_CollidersCount.Add(prop, 1);
        prop.OnHouseAssigned(house);
        props.Add(prop);
        var lockProp = prop as BuyableHouseLock;
        if (lockProp)
        {
            if (bLocked)
            {
                lockProp.Lock();
            }
            else
            {
                lockProp.Unlock();
            }
        }
    }
    
    /// <summary>
    /// Counts above 1 are decremented, so the two-collider prop goes from 2 to 1 and is removed on
    /// the next exit. A prop with no entry is still unlinked.
    /// </summary>
    private void OnHousePropExited(BuyableHouseProp prop)
    {
        if (props_CollidersCount.TryGetValue(prop, out var count) && count > 1)
        {
            props_CollidersCount[prop] = count - 1;
            return;
        }
        props_CollidersCount.Remove(prop);
        prop.OnHouseAssigned(null);
        props.Remove(prop);
    }

    private void OnPlayerCharacterEntered(PlayerCharacter playerCharacter)
    {
        if (!playerCharacter)
        {
            return;
        }
        playerCharacters.Add(playerCharacter);
    }

    private void OnPlayerCharacterExited(PlayerCharacter playerCharacter)
    {
        if (!playerCharacter)
        {
            return;
        }
        playerCharacters.Remove(playerCharacter);
    }

    protected override void OnTriggerEnter(Collider other)
    {
        base.OnTriggerEnter(other);

        var houseProp = other.GetComponentInParent<BuyableHouseProp>();
        if (houseProp)
        {
            OnHousePropEntered(houseProp);
        }

        var houseSign = other.GetComponentInParent<BuyHouseSign>();
        if (houseSign)
        {
            // A sign is accepted only when the house exists and either no sign is held yet or this
            // is the same sign. The first sign seen therefore stays, and the inner check skips
            // reassigning it.
            if ((house && !this.houseSign) || (houseSign == this.houseSign && house))
            {
                if (this.houseSign != houseSign)
                {
                    this.houseSign = houseSign;
                    house.AssignSign(this.houseSign);
                }
            }
        }

        var playerCharacter = other.GetComponentInParent<PlayerCharacter>();
        if (playerCharacter)
        {
            // Same counting as for props, so players with several colliders are added once.
            if (playerCharacters_CollidersCount.TryGetValue(playerCharacter, out var playerCharacterContainsIndex))
            {
                playerCharacters_CollidersCount[playerCharacter]++;
            }
            else
            {
                playerCharacters_CollidersCount.Add(playerCharacter, 1);
                OnPlayerCharacterEntered(playerCharacter);
            }
        }
    }

    protected override void OnTriggerExit(Collider other)
    {
        base.OnTriggerExit(other);

        var houseProp = other.GetComponentInParent<BuyableHouseProp>();
        if (houseProp)
        {
            OnHousePropExited(houseProp);
        }

        var playerCharacter = other.GetComponentInParent<PlayerCharacter>();
        if (playerCharacter && playerCharacters_CollidersCount.TryGetValue(playerCharacter, out int collidersCount))
        {
            // Decrements the stored count in place; at zero the player is dropped from both
            // collections.
            collidersCount = --playerCharacters_CollidersCount[playerCharacter];
            if (collidersCount <= 0)
            {
                playerCharacters_CollidersCount.Remove(playerCharacter);
                OnPlayerCharacterExited(playerCharacter);
            }
        }
    }

    public List<BuyableHouseProp> GetProps()
    {
        return props;
    }
}
