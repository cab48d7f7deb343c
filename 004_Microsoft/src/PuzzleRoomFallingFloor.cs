/*
 * Coordinates a room of PuzzleFallingFloor children and brings floors back after they fall. In
 * AllFall mode the first fall drops every floor; after resetTime the whole room is destroyed and
 * recreated from its network prefab in the same scene. In SingleFall mode only the fallen floor is
 * respawned from its network asset, at the pose it had when it fell, and a respawn sound goes to
 * all receivers. Once a player enters the reveal trigger, every floor falls and later falls are
 * ignored.
 */
using HawkNetworking;
using ModWobblyLife;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using OneShotAsset = UnityEngine.AddressableAssets.AssetReference;
using FMODUnity;

public class PuzzleRoomFallingFloor : StaticObject
{
    public enum PuzzleRoomFallingFloorMode
    {
        AllFall,
        SingleFall
    }

    [SerializeField]
    private float resetTime = 6.0f;

    [SerializeField]
    private PuzzleRoomFallingFloorMode floorMode;

    [SerializeField]
    [EventRef]
    private string respawnFloorSound_SingleFall;

    [SerializeField]
    private SoundRoomData soundRoomData;

    /// <summary>
    /// Makes the AllFall collapse and its reset coroutine start only once until the room is
    /// recreated.
    /// </summary>
    bool bReset;
    /// <summary>
    /// Set by RevealPath; after that OnFall returns at once, so revealed floors are never
    /// respawned.
    /// </summary>
    bool bReveal;
    List<PuzzleFallingFloor> fallingFloors = new List<PuzzleFallingFloor>();
    byte RPC_CLIENT_PLAY_RESPAWN_FLOOR_SOUND;



    protected override void Awake()
    {
        base.Awake();

        // Subscriptions made here cover only the floors present at Awake; floors respawned by
        // ResetFloor subscribe in its callback.
        GetComponentsInChildren(fallingFloors);

        foreach(PuzzleFallingFloor fallingFloor in fallingFloors)
        {
            fallingFloor.onFall += OnFall;
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_RESPAWN_FLOOR_SOUND = networkObject.RegisterRPC(ClientPlayRespawnFloorSound);
    }

    void OnFall(PuzzleFallingFloor fallingFloor)
    {
        if(bReveal)
        {
            return;
        }

        switch(floorMode)
        {
            case PuzzleRoomFallingFloorMode.AllFall:
                {
                    if (bReset)
                    {
                        return;
                    }

                    bReset = true;

                    foreach (PuzzleFallingFloor puzzleFallingFloor in fallingFloors)
                    {
                        puzzleFallingFloor.Fall(true);
                    }

                    StartCoroutine(ResetRoom());
                }
                break;
            case PuzzleRoomFallingFloorMode.SingleFall:
                {
                    // Each fallen floor gets its own timer, so several respawns can be pending at
                    // once.
                    StartCoroutine(ResetFloor(fallingFloor));
                }
                break;
        }
    }

    void RevealPath()
    {
       bReveal = true;

        foreach (PuzzleFallingFloor fallingFloor in fallingFloors)
        {
            fallingFloor.Fall(false);
        }
    }

    IEnumerator ResetFloor(PuzzleFallingFloor fallingFloor)
    {
        // The scene, pose and asset id are captured before the wait because the fallen floor may
        // have moved or been destroyed by the time it ends.
        Scene sceneToKeepFloorIn = gameObject.scene;
        
        Vector3 position = fallingFloor.transform.position;
        Quaternion rotation = fallingFloor.transform.rotation;
        System.Guid fallingFloorAssetID = fallingFloor.GetAssetId();

        yield return new WaitForSeconds(resetTime);

        OneShotAsset floorAssetReference = HawkNetworkManager.DefaultInstance.GetNetworkAssetReference(fallingFloorAssetID);

        if(!string.IsNullOrEmpty(respawnFloorSound_SingleFall))
        {
            // Sent only when a sound is set; ClientPlayRespawnFloorSound checks the same field
            // before reading the position.
            networkObject.SendRPC(RPC_CLIENT_PLAY_RESPAWN_FLOOR_SOUND, RPCRecievers.All, position);
        }

        AddressablesManager.LoadAssetAsync_Fix(floorAssetReference, (Object x) =>
        {
            NetworkPrefab.DuplicateNetworkPrefab((x as GameObject).GetComponent<HawkNetworkBehaviour>(), (HawkNetworkBehaviour networkBehaviour) =>
            {
                // The loaded asset is released as soon as duplication reports back, whether or not
                // it produced an object.
                AddressablesManager.ReleaseAssetAsync_Fix(floorAssetReference);

                if(networkBehaviour)
                {
                    PuzzleFallingFloor puzzleFallingFloor = networkBehaviour.GetComponent<PuzzleFallingFloor>();

                    if(puzzleFallingFloor)
                    {
                        puzzleFallingFloor.onFall += OnFall;
                    }

                    // If this room was destroyed or its scene unloaded during the wait, the new
                    // floor is destroyed instead of being left behind.
                    if (gameObject && sceneToKeepFloorIn.isLoaded)
                    {
                        SceneManager.MoveGameObjectToScene(networkBehaviour.gameObject, sceneToKeepFloorIn);
                    }
                    else
                    {
                        networkBehaviour.networkObject.Destroy();
                    }
                }
            }, position, rotation, null, true, true, false, true);
        });
    }

    IEnumerator ResetRoom()
    {
        Scene previousScene = gameObject.scene;

        yield return new WaitForSeconds(resetTime);

        // The room removes its own network object, and a fresh copy of this prefab takes its place
        // at the same pose, which resets every floor.
        if(networkObject != null)
        {
            networkObject.Destroy();
        }

        NetworkPrefab.DuplicateNetworkPrefab(this, (HawkNetworkBehaviour networkObject) =>
        {
            if(networkObject)
            {
                // previousScene was captured before the wait, so the copy goes to the scene the
                // room was in when it fell.
                if(previousScene.isLoaded)
                {
                    SceneManager.MoveGameObjectToScene(networkObject.gameObject, previousScene);
                }
                else
                {
                    networkObject.networkObject.Destroy();
                }
            }
        }, transform.position, transform.rotation, null, true, true, false, true);
    }

    public void OnRevealTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Public so it can be wired to a trigger event; any collider under a PlayerCharacter
        // reveals the path.
        PlayerCharacter playerCharacter = collider.GetComponentInParent<PlayerCharacter>();

        if(playerCharacter)
        {
            RevealPath();
        }
    }

    void ClientPlayRespawnFloorSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if(!string.IsNullOrEmpty(respawnFloorSound_SingleFall))
        {
            Vector3 position = reader.ReadVector3();

            WobblySoundRoomManager.PlayOneShot(soundRoomData, respawnFloorSound_SingleFall, position);
        }
    }
}
