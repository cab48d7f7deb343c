/*
 * Runs a networked four-in-a-row board. FourInARowBoardData holds the grid as a flat array and
 * serializes it as one byte per cell. On the server, PlaceToken drops the current token into the
 * lowest empty cell of a column and switches tokens. The server then sends the whole board to all
 * peers and rebuilds its own visuals through OnBoardUpdated. Clients decode the board and run the
 * same rebuild, which spawns a falling object for each newly filled cell and removes objects for
 * cells that became empty. NetworkStart must run first because it allocates the board and the
 * lookup tables.
 */
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using JetBrains.Annotations;
using UnityEngine;

/// <summary>
/// The cells are indexed as x + y * gridWidth, with y = 0 as the bottom row, because placement
/// fills upward from row 0.
/// </summary>
public class FourInARowBoardData : IHawkMessage
{
    //row first, then in that row
    private FourInRowToken[] boardData;
    private int gridWidth;
    private int gridHeight;

    public FourInARowBoardData(int gridWidth, int gridHeight)
    {
        this.gridWidth = gridWidth;
        this.gridHeight = gridHeight;
        // For example, a 7 x 6 grid allocates 42 cells, all None by default.
        boardData = new FourInRowToken[gridWidth * gridHeight];
    }

    /// <summary>
    /// No bounds check of its own; an index outside 0 to length-1 throws from the array.
    /// </summary>
    public FourInRowToken Get(int index)
    {
        return boardData[index];
    }

    /// <summary>
    /// Out-of-range coordinates read as None instead of throwing.
    /// </summary>
    public FourInRowToken Get(int x, int y)
    {
        if (x < 0 || y < 0 || x >= gridWidth || y >= gridHeight)
        {
            return FourInRowToken.None;
        }
        // For example, (3, 2) on a width of 7 maps to 3 + 14 = 17.
        return boardData[(x) + (y * gridWidth)];
    }

    /// <summary>
    /// Out-of-range writes are silently ignored.
    /// </summary>
    public void Set(int x, int y, FourInRowToken token)
    {
        if (x < 0 || y < 0 || x >= gridWidth || y >= gridHeight)
        {
            return;
        }
        boardData[(x) + (y * gridWidth)] = token;
    }

    public void Reset()
    {
        for (int i = 0; i < boardData.Length; i++)
        {
            boardData[i] = FourInRowToken.None;
        }
    }

    /// <summary>
    /// Reads exactly as many bytes as this board has cells, in Serialize's order, so both sides
    /// must use the same dimensions.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        int tokenCount = boardData.Length;
        for (int i = 0; i < tokenCount; i++)
        {
            boardData[i] = (FourInRowToken)reader.ReadByte();
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        // Writes one byte per cell, so a 7 x 6 board sends 42 bytes.
        int tokenCount = boardData.Length;
        for (int i = 0; i < tokenCount; i++)
        {
            writer.Write((byte)boardData[i]);
        }
    }
}

public class FourInARow : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_UPDATE_BOARD;

    [SerializeField]
    private int gridWidth = 7;
    [SerializeField]
    private int gridHeight = 6;
    [SerializeField]
    private float distanceX = 2;
    [SerializeField]
    private float distanceY = 2;
    
    [SerializeField]
    private GameObject token1Prefab;
    [SerializeField]
    private GameObject token2Prefab;
    
    [SerializeField]
    private Transform bottomLeftTokenPosition;
    
    [SerializeField, EventRef]
    private string fallingSound = "event:/Objects/Objects_FourInARow_Jungle_StoneSlide";
    [SerializeField, EventRef]
    private string finishedFallingSound = "event:/Objects/Objects_FourInARow_Jungle_StoneHit";


    //--------------------
    private FourInARowBoardData boardData;
    /// <summary>
    /// The next side to play; only changed by a successful placement on the server.
    /// </summary>
    private FourInRowToken nextToken = FourInRowToken.Token1;
    /// <summary>
    /// The spawned visual object for each cell, using the same index as boardData.
    /// </summary>
    private GameObject[] tokensBoard_Spawned;
    /// <summary>
    /// Each spawned token's fall coroutine, so it can be stopped if the token is removed mid-fall.
    /// </summary>
    private Dictionary<GameObject, Coroutine> movementCoroutines;
    /// <summary>
    /// Each falling sound is paired with its token so the sound can be stopped when that token is
    /// destroyed.
    /// </summary>
    private List<KeyValuePair<GameObject, EventInstance>> soundInstances = new List<KeyValuePair<GameObject, EventInstance>>();

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_UPDATE_BOARD = networkObject.RegisterRPC(ClientUpdateBoard);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Until this runs, boardData and the lookup tables are null, so ResetBoard or PlaceToken
        // called earlier would fail.
        boardData = new FourInARowBoardData(gridWidth, gridHeight);
        tokensBoard_Spawned = new GameObject[gridWidth * gridHeight];
        movementCoroutines = new Dictionary<GameObject, Coroutine>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Stops and releases any falling sounds still playing when the board goes away.
        DestroyAllSoundInstances();
    }

    private void DestroyAllSoundInstances()
    {
        if (soundInstances != null)
        {
            for (int i = 0; i < soundInstances.Count; ++i)
            {
                if (soundInstances[i].Value.isValid())
                {
                    soundInstances[i].Value.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                    soundInstances[i].Value.release();
                }
            }
            soundInstances.Clear();
        }
    }

    //Server only
    public void ResetBoard()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        // Clearing the data makes OnBoardUpdated destroy every spawned token on all peers.
        boardData.Reset();

        networkObject.SendRPC(RPC_CLIENT_UPDATE_BOARD, true, RPCRecievers.All, boardData.SerializeNonAlloc());
        OnBoardUpdated();
    }

    //Server only, will auto switch token after successful placement
    public void PlaceToken(int x)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        //Board must be updated before we send it off to others.
        PlaceToken_Internal(nextToken, x);


        //We update boardData before we send the rpc to update the Visual Board
        networkObject.SendRPC(RPC_CLIENT_UPDATE_BOARD, true, RPCRecievers.All, boardData.SerializeNonAlloc());
        // The server rebuilds its own visuals here because ClientUpdateBoard returns early on the
        // server.
        OnBoardUpdated();
    }

    private void PlaceToken_Internal(FourInRowToken token, int x)
    {
        // An invalid column changes nothing, and the turn does not pass.
        if (x < 0 || x >= gridWidth)
        {
            return;
        }
        bool bTokenPlacedSuccessfully = false;
        // Scans from the bottom up; for example, if rows 0 and 1 of a column are filled, the token
        // lands in row 2. A full column places nothing.
        for (int i = 0; i < gridHeight; ++i)
        {
            if (boardData.Get(x, i) == FourInRowToken.None)
            {
                bTokenPlacedSuccessfully = true;

                boardData.Set(x, i, token);
                break;
            }
        }

        if (bTokenPlacedSuccessfully)
        {
            //If token was successfully placed, we switch to next token to ensure we always alternate between Token1 and Token2 boardpieces
            if (nextToken == FourInRowToken.Token1)
            {
                nextToken = FourInRowToken.Token2;
            }
            else
            {
                nextToken = FourInRowToken.Token1;
            }
        }
    }

    private void OnBoardUpdated()
    {
        for (int x = 0; x < gridWidth; ++x)
        {
            for (int y = 0; y < gridHeight; ++y)
            {
                // Must match the data's index formula so each visual slot lines up with its cell.
                int index = x + (y * gridWidth);
                var token = boardData.Get(index);

                var tokenGameObject = tokensBoard_Spawned[index];

                if (token != FourInRowToken.None)
                {
                    // Only spawns when the slot is empty, so repeated updates with the same board
                    // never duplicate tokens.
                    if (!tokenGameObject)
                    {
                        var tokenPrefab = (token == FourInRowToken.Token1 ? token1Prefab : token2Prefab);

                        if (tokenPrefab && bottomLeftTokenPosition)
                        {
                            
                            // Parented to the board while keeping world position; the next line
                            // then sets the start point.
                            GameObject tokenGameObjectInstance = Instantiate(tokenPrefab, transform, true);
                            // Starts in column x, raised by distanceY * gridWidth above the
                            // bottom-left cell (2 * 7 = 14 units with the defaults), and falls
                            // from there.
                            tokenGameObjectInstance.transform.position = bottomLeftTokenPosition.position + (transform.up * (distanceY*gridWidth)) + (transform.right * (distanceX*x));
                            tokenGameObjectInstance.transform.localRotation = Quaternion.identity;
                            // Each instance is new, so the dictionary key is unique and Add does
                            // not throw.
                            movementCoroutines.Add(tokenGameObjectInstance, StartCoroutine(MoveTokenToPoint(tokenGameObjectInstance, x, y)));
                            
                            //Object Basically Instantianted
                            tokensBoard_Spawned[index] = tokenGameObjectInstance;
                        }
                    }
                }
                else //destroy token if there is one present
                {
                    if (tokenGameObject)
                    {
                        //undesirable case, this only happens if things are hella wonky wrt networking
                        if (movementCoroutines.TryGetValue(tokenGameObject, out var movementCoroutine))
                        {
                            // Stops the fall so it no longer moves a token that is about to be
                            // destroyed.
                            StopCoroutine(movementCoroutine);
                            movementCoroutines.Remove(tokenGameObject);
                        }

                        // Stops the removed token's falling sound at once instead of letting it
                        // run on.
                        for (int i = soundInstances.Count - 1; i >= 0; i--)
                        {
                            if (soundInstances[i].Key == tokenGameObject)
                            {
                                soundInstances[i].Value.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                                soundInstances[i].Value.release();
                                break;
                            }
                        }

                        Destroy(tokenGameObject);
                        // Clearing the slot lets a later update spawn a fresh token if the cell
                        // fills again.
                        tokensBoard_Spawned[index] = null;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Drops a token toward its cell with growing speed and plays a falling sound that follows it,
    /// then a landing sound.
    /// </summary>
    private IEnumerator MoveTokenToPoint(GameObject tokenGameObject, int gridX, int gridY)
    {
        bool bFell = false;
        // Speed grows by 9.81 units per second each second, because gravity is negated when added.
        float velocity = 0.0f;
        const float gravity = -9.81f;

        // A default instance is invalid, so every isValid check below skips the sound when
        // fallingSound is empty.
        FMOD.Studio.EventInstance eventInstance = new FMOD.Studio.EventInstance();
        //start falling sound (no fmod declarative trigger because this object is replicated 

        if (!string.IsNullOrEmpty(fallingSound))
        {
            eventInstance = RuntimeManager.CreateInstance(fallingSound);
            eventInstance.set3DAttributes(tokenGameObject.transform.position.To3DAttributes());
            eventInstance.start();
            soundInstances.Add(new KeyValuePair<GameObject, EventInstance>(tokenGameObject, eventInstance));
        }

        while (!bFell)
        {
            // Yields first, so the token is seen at its start position for one frame before
            // moving.
            yield return null;
            velocity += (-gravity) * Time.deltaTime;

            // The target is recomputed each frame, so the token follows the board if the board
            // moves.
            Vector3 targetPosition = bottomLeftTokenPosition.position + (transform.up * (distanceY * gridY)) + (transform.right * (distanceX * gridX));
            Vector3 position = tokenGameObject.transform.position;
            // MoveTowards never passes the target, however large velocity grows.
            position = Vector3.MoveTowards(position, targetPosition, velocity*Time.deltaTime);

            if (eventInstance.isValid())
            {
                eventInstance.set3DAttributes(position.To3DAttributes());
            }

            tokenGameObject.transform.position = position;

            // Landed when within 0.05 units; both sides are squared to avoid a square root.
            bFell = (position - targetPosition).sqrMagnitude <= 0.05f * 0.05f;
        }
        
        //stop falling sound
        if (eventInstance.isValid())
        {
            // Fades out instead of cutting, then removes the pairing since the sound is finished.
            eventInstance.stop(STOP_MODE.ALLOWFADEOUT);
            eventInstance.release();
            for (int i = soundInstances.Count - 1; i >= 0; i--)
            {
                if (soundInstances[i].Key == tokenGameObject)
                {
                    soundInstances.RemoveAt(i);
                    break;
                }
            }
        }

        //finished sound
        if (!string.IsNullOrEmpty(finishedFallingSound) && tokenGameObject)
        {
            // Played at the token's final resting position.
            RuntimeManager.PlayOneShot(finishedFallingSound, tokenGameObject.transform.position);
        }
    }

    private void ClientUpdateBoard(HawkNetReader reader, HawkRPCInfo info)
    {
        //we want to do it seperately as there are soft references to sfx on the server and local client
        if (networkObject.IsServer())
        {
            // The server has already rebuilt its board in PlaceToken or ResetBoard, so it does not
            // do it twice.
            return;
        }
        // Replaces the local data with the board decoded from the received bytes; the visual
        // update follows.
        boardData = boardData.Deserialize<FourInARowBoardData>(reader.ReadBytesAndSize());

        OnBoardUpdated();
    }
}
