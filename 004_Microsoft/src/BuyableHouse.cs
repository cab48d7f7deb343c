/*
 * Models a house that players can buy, keeping its owners as a list of player controllers that
 * stays in sync over the network. Buy and Sell act only for a local player: they move money and
 * toggle the house's unlock, which is keyed by the active scene and this house's GUID. HouseOwned
 * and HouseSold update the owner list and fire the events, and on the server they send an RPC that
 * makes every receiver repeat the same update. The first owner unlocks the child prop detector and
 * the last sale locks it again. The minimap shows a bought icon to local owners and the buy-sign
 * icon to everyone else.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.SceneManagement;

using Steamworks;

using Rewired;

using HawkNetworking;

[RequireComponent(typeof(GUIDComponent))]
[DisallowMultipleComponent, ExecuteInEditMode]
public class BuyableHouse : HawkNetworkBehaviour, IProcessSceneChunkObjects
{
    private const float BufferRadius = 2f;

    /// <summary>
    /// Ids returned by RegisterRPC in RegisterRPCs; HouseOwned and HouseSold pass them to SendRPC
    /// to reach the matching client handlers.
    /// </summary>
    private byte RPC_CLIENT_PLAYER_HOUSE_OWNED;
    private byte RPC_CLIENT_PLAYER_HOUSE_SOLD;

    /// <summary>
    /// Price that Buy deducts; selling refunds half of it through GetHouseSellPrice.
    /// </summary>
    [Header("Retail")]
    [SerializeField]
    private int houseCost = 1000;
    // Retail

    public Action<BuyableHouse, PlayerController> onHouseOwned;
    public Action<BuyableHouse, PlayerController> onHouseSold;
    /// <summary>
    /// Fires only when the owner count goes from 0 to 1, before onHouseOwned fires for the same
    /// player.
    /// </summary>
    public Action<BuyableHouse, PlayerController> onHouseOwnedFirst;
    /// <summary>
    /// Fires only when the owner count drops to 0, before onHouseSold fires for the same player.
    /// </summary>
    public Action<BuyableHouse, PlayerController> onHouseSoldLast;

    // MINIMAP

    [SerializeField]
    private Sprite minimapBroughtIcon = default;

    /// <summary>
    /// Paired with minimapBroughtIcon and applied to the house's own MinimapIcon when a local
    /// player becomes an owner.
    /// </summary>
    [SerializeField]
    private MinimapIconMapInfoData broughtMinimapInfo = default;

    /// <summary>
    /// Bit mask of the players who see the buy-sign icon. It starts as All; Show ORs a player's bit
    /// in and Hide clears it, and AssignSign reapplies the mask to a sign that arrives later.
    /// </summary>
    private PlayerVisibility signVisibility = PlayerVisibility.All;

    // MINIMAP

    [SerializeField]
    private PlayerCharacterSpawnPoint[] spawnPoints = default;

    /// <summary>
    /// Supplies the GUID that keys this house's unlock; RequireComponent keeps it present.
    /// </summary>
    private GUIDComponent guidComponent;

    /// <summary>
    /// Child trigger that collects props and player characters; Lock and Unlock forward to it when
    /// it exists.
    /// </summary>
    private BuyableHousePropDetect propDetect;

    /// <summary>
    /// Set through AssignSign, which the prop detector calls when a sign's collider enters its
    /// trigger.
    /// </summary>
    private BuyHouseSign houseSign;

    /// <summary>
    /// HouseOwned's Contains check keeps duplicates out, so Count is the number of distinct owners.
    /// </summary>
    private List<PlayerController> owners = new List<PlayerController>();

    protected override void Awake()
    {
        base.Awake();
        guidComponent = GetComponent<GUIDComponent>();
        // GetComponentInChildren also checks this object itself; the result may be null, and Lock
        // and Unlock check for that.
        propDetect = GetComponentInChildren<BuyableHousePropDetect>();
    }

    protected override void Start()
    {
        base.Start();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        // Registering both handlers here gives HouseOwned and HouseSold the ids they pass to
        // SendRPC.
        RPC_CLIENT_PLAYER_HOUSE_OWNED = networkObject.RegisterRPC(ClientPlayerHouseOwned);
        RPC_CLIENT_PLAYER_HOUSE_SOLD = networkObject.RegisterRPC(ClientPlayerHouseSold);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Only the server sets the initial lock state, and an empty owner list starts the props
        // locked.
        if (networkObject.IsServer())
        {
            if (owners.Count == 0)
            {
                Lock();
            }
            else
            {
                Unlock();
            }
        }
    }

    private void OnEnable()
    {
        // ExecuteInEditMode makes OnEnable and OnDisable run in the editor too, so the isPlaying
        // guard keeps editor objects out of the manager.
        if (Application.isPlaying && UnitySingleton<BuyableHouseManager>.Instance)
        {
            UnitySingleton<BuyableHouseManager>.Instance.Assign(this);
        }
    }

    private void OnDisable()
    {
        if (Application.isPlaying && UnitySingleton<BuyableHouseManager>.InstanceExists)
        {
            UnitySingleton<BuyableHouseManager>.Instance.Unassign(this);
        }
    }

    /// <summary>
    /// Stores the sign, lets it link back to this house, and pushes the current signVisibility to
    /// its icon so that earlier Show and Hide calls take effect; a null sign only clears the
    /// reference.
    /// </summary>
    public void AssignSign(BuyHouseSign houseSign)
    {
        this.houseSign = houseSign;
        if (houseSign)
        {
            houseSign.InitializeHouse(this);
            var minimap = houseSign.GetMinimapIcon();
            if (minimap)
            {
                minimap.SetVisibility(signVisibility);
            }
        }
    }

    /// <summary>
    /// Subclass hook; the default locks the detector, which locks each lock prop inside and can
    /// send players inside back to respawn.
    /// </summary>
    protected virtual void Lock()
    {
        if (propDetect)
        {
            propDetect.Lock();
        }
    }

    protected virtual void Unlock()
    {
        if (propDetect)
        {
            propDetect.Unlock();
        }
    }

    /// <summary>
    /// Applies only to local players. It ORs the player's mask into signVisibility, so the other
    /// players' bits stay as they were.
    /// </summary>
    public void ShowMinimapBuySign(PlayerController playerController)
    {
        if ((playerController == null) || !playerController.IsLocal())
        {
            return;
        }

        PlayerVisibility playerVisibility = PlayerVisibilityRenderer.GetPlayerMask(playerController);
        signVisibility |= playerVisibility;
        if (houseSign)
        {
            var minimapIcon = houseSign.GetMinimapIcon();
            if (minimapIcon)
            {
                minimapIcon.SetVisibility(signVisibility);
            }
        }
    }

    public void HideMinimapBuySign(PlayerController playerController)
    {
        if ((playerController == null) || !playerController.IsLocal())
        {
            return;
        }

        // AND with the inverted mask clears only this player's bit. For example, a mask of 0b0100
        // removes bit 2 and keeps every other bit.
        PlayerVisibility playerVisibility = PlayerVisibilityRenderer.GetPlayerMask(playerController);
        signVisibility &= ~playerVisibility;
        if (houseSign)
        {
            var minimapIcon = houseSign.GetMinimapIcon();
            if (minimapIcon)
            {
                minimapIcon.SetVisibility(signVisibility);
            }
        }
    }

    /// <summary>
    /// Succeeds only for a local player whose network object, employment and unlocker all exist,
    /// and only when the house is not yet unlocked for the active scene. Money is checked, the cost
    /// is deducted, and the result of UnlockHouse is returned.
    /// </summary>
    public bool Buy(PlayerController playerController)
    {
        if (!playerController || networkObject == null)
        {
            return false;
        }
        if (!playerController.IsLocal())
        {
            return false;
        }
        var playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
        var playerControllerEmployment = playerController.GetPlayerControllerEmployment();
        if (playerControllerEmployment && playerControllerUnlocker)
        {
            var houseGUID = GetHouseGUID();
            var scene = SceneManager.GetActiveScene();
            if (!playerControllerUnlocker.IsHouseUnlocked(scene, houseGUID))
            {
                var money = playerControllerEmployment.GetLocalMoney();
                if (IsEnoughMoney(money))
                {
                    // With houseCost 1000 and 1500 in local money, UpdateMoney(-1000) runs before
                    // UnlockHouse.
                    playerControllerEmployment.UpdateMoney(-houseCost);
                    return playerControllerUnlocker.UnlockHouse(scene, houseGUID);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Works in the reverse order to Buy: it locks the house first and pays the refund only if
    /// LockHouse returned true.
    /// </summary>
    public bool Sell(PlayerController playerController)
    {
        if (!playerController || networkObject == null)
        {
            return false;
        }
        if (!playerController.IsLocal())
        {
            return false;
        }
        var playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
        var playerControllerEmployment = playerController.GetPlayerControllerEmployment();
        if (playerControllerUnlocker && playerControllerEmployment)
        {
            var houseGUID = GetHouseGUID();
            var scene = SceneManager.GetActiveScene();
            if (playerControllerUnlocker.IsHouseUnlocked(scene, houseGUID))
            {
                if (playerControllerUnlocker.LockHouse(scene, houseGUID))
                {
                    playerControllerEmployment.UpdateMoney(GetHouseSellPrice());
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Runs before OnHouseOwned, so listeners see the first owner before the props are unlocked.
    /// </summary>
    protected virtual void OnHouseOwnedFirst(PlayerController playerController)
    {
        onHouseOwnedFirst?.Invoke(this, playerController);
        Unlock();
    }

    protected virtual void OnHouseSoldLast(PlayerController playerController)
    {
        onHouseSoldLast?.Invoke(this, playerController);
        Lock();
    }
    
    /// <summary>
    /// onHouseOwned fires for every owner, but the minimap and achievement changes apply only to a
    /// local player.
    /// </summary>
    protected virtual void OnHouseOwned(PlayerController playerController)
    {
        onHouseOwned?.Invoke(this, playerController);

        if (playerController.IsLocal())
        {
            // minimap
            var minimapIcon = gameObject.GetComponent<MinimapIcon>();
            // A new icon hides itself from everyone first, so only the players passed to Show see
            // it; clamping keeps it on the minimap edge.
            if (!minimapIcon)
            {
                minimapIcon = gameObject.AddComponent<MinimapIcon>();
                minimapIcon.HideAll();
                minimapIcon.SetClampToMinimap(true);
            }
            if (minimapIcon)
            {
                minimapIcon.SetIcon(minimapBroughtIcon, MinimapCategory.Player);
                minimapIcon.SetInfoData(broughtMinimapInfo);
                minimapIcon.Show(playerController);
                // The bought icon replaces the buy sign for this player.
                HideMinimapBuySign(playerController);
            }

            AchievementManager.Instance.UnlockAchievement(WobblyAchievement.BUY_FIRST_HOUSE, playerController);
        }
    }

    /// <summary>
    /// Hides the bought icon from this player and destroys the component once no player can see it
    /// (visibility 0). It then restores the buy sign, which ShowMinimapBuySign does only for a
    /// local player.
    /// </summary>
    protected virtual void OnHouseSold(PlayerController playerController)
    {
        onHouseSold?.Invoke(this, playerController);

        // minimap

        var minimapIcon = gameObject.GetComponent<MinimapIcon>();
        if (minimapIcon)
        {
            minimapIcon.Hide(playerController);
            if (minimapIcon.GetPlayerVisibility() == 0)
            {
                Destroy(minimapIcon);
            }
        }

        ShowMinimapBuySign(playerController);
    }

    /// <summary>
    /// Repeat calls for the same player do nothing. The first-owner hook runs before the per-owner
    /// hook, and the server then sends the player's network ID to All. Clients then call this
    /// method again through ClientPlayerHouseOwned, and the Contains check turns any second call on
    /// the same machine into a no-op.
    /// </summary>
    public void HouseOwned(PlayerController playerController)
    {
        if (!owners.Contains(playerController))
        {
            owners.Add(playerController);
            if (owners.Count == 1)
            {
                OnHouseOwnedFirst(playerController);
            }
            OnHouseOwned(playerController);
            if (networkObject != null && networkObject.IsServer())
            {
                // The network ID is sent as a uint and read back with ReadUInt32 in the handler.
                networkObject.SendRPC(RPC_CLIENT_PLAYER_HOUSE_OWNED, RPCRecievers.All, playerController.networkObject.GetNetworkID());
            }
        }
    }

    /// <summary>
    /// List.Remove returns false for a non-owner, so a repeat sale is a no-op. The last-owner hook
    /// runs before the per-owner hook.
    /// </summary>
    public void HouseSold(PlayerController playerController)
    {
        if (owners.Remove(playerController))
        {
            if (owners.Count == 0)
            {
                OnHouseSoldLast(playerController);
            }
            OnHouseSold(playerController);
            if (networkObject.IsServer())
            {
                networkObject.SendRPC(RPC_CLIENT_PLAYER_HOUSE_SOLD, RPCRecievers.All, playerController.networkObject.GetNetworkID());
            }
        }
    }

    /// <summary>
    /// Maps the received network ID back to a controller; an ID with no matching controller is
    /// ignored.
    /// </summary>
    private void ClientPlayerHouseSold(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerControllerNetworkID = reader.ReadUInt32();
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkID);
        if (playerController)
        {
            HouseSold(playerController);
        }
    }
    
    private void ClientPlayerHouseOwned(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerControllerNetworkID = reader.ReadUInt32();
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkID);
        if (playerController)
        {
            HouseOwned(playerController);
        }
    }

    public bool IsProcessSceneChunkObjectAllowed()
    {
        return false;
    }

    public bool HasOwners()
    {
        return owners.Count > 0;
    }

    public int GetHousePrice()
    {
        return houseCost;
    }

    /// <summary>
    /// Integer division rounds down, so a cost of 1000 sells for 500 and a cost of 1001 also sells
    /// for 500.
    /// </summary>
    public int GetHouseSellPrice()
    {
        return houseCost / 2;
    }

    /// <summary>
    /// Returns the detector's own list rather than a copy, so later enters and exits show up in it.
    /// </summary>
    public List<BuyableHouseProp> GetHouseProps()
    {
        return propDetect.GetProps();
    }

    public bool IsHouseOwner(PlayerController playerController)
    {
        return owners.Contains(playerController);
    }

    public PlayerCharacterSpawnPoint GetRndSpawnPoint()
    {
        if (spawnPoints != null && spawnPoints.Length > 0)
        {
            // The int overload of Random.Range excludes its max, so the index stays between 0 and
            // Length - 1.
            return spawnPoints[UnityEngine.Random.Range(0, spawnPoints.Length)];
        }
        return null;
    }

    public bool IsEnoughMoney(int money)
    {
        // A cost of 0 passes even with negative money. The long cast keeps the subtraction from
        // overflowing: with 999 money and a cost of 1000 the result is -1, so the check fails.
        return houseCost == 0 || ((long)money - houseCost) >= 0;
    }

    public Guid GetHouseGUID()
    {
        if (guidComponent)
        {
            return guidComponent.GetGUID();
        }
        // Guid.Empty is returned only when no GUIDComponent was found.
        return Guid.Empty;
    }

    private void OnDrawGizmos()
    {
        if (spawnPoints != null)
        {
            Gizmos.color = Color.black;
            foreach (PlayerCharacterSpawnPoint spawnPoint in spawnPoints)
            {
                if (spawnPoint && spawnPoint.GetSpawnTransform())
                {
                    // Draws a one-unit wire cube raised by half its height, so it sits on top of
                    // each spawn point.
                    Gizmos.DrawWireCube(spawnPoint.GetSpawnTransform().position + Vector3.up * 0.5f, Vector3.one);
                }
            }
        }
    }

}
