/*
 * Runs a painting puzzle on the server for a model made of several colorable parts.
 * ServerApplyColor tests a color against every ArtStudioModelData, stores any new hit counts in a
 * shared message, and lists unmatched colors as wrong. It completes the model once every part is
 * correct and no wrong colors remain, and an optional ArtStudioModelBlock must be finished first.
 * State reaches other clients through a coroutine delayed by one frame that sends both messages
 * together. Clients copy the hits onto the parts and show the latest wrong colors on the
 * ArtStudioModelWrong renderers. Water particle hits forwarded by ArtStudioModelCollision wash all
 * progress off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.ParticleSystemJobs;

#region NetworkStructs

public class ArtStudioModelDatasMessage : IHawkMessage
{
    public sbyte[] hitCorrectIndexes;
    
    /// <summary>
    /// There is no length prefix: it reads exactly as many values as the array already holds, so
    /// the sender and receiver must size hitCorrectIndexes alike before use.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
	{
        for (byte i = 0; i < hitCorrectIndexes.Length; i++)
        {
            hitCorrectIndexes[i] = reader.ReadSByte();
        }
	}

	public void Serialize(HawkNetWriter writer)
	{
        for (byte i = 0; i < hitCorrectIndexes.Length; i++)
        {
            writer.Write(hitCorrectIndexes[i]);
        }
	}
}

public class ArtStudioModelWrongDatasMessage : IHawkMessage
{
    public List<Color> wrongColors = new();

    /// <summary>
    /// The wire format is a one-byte count followed by that many colors. The list is cleared first
    /// so the same instance can be reused on every receive.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        byte wrongColorCount = reader.ReadByte();
        wrongColors.Clear();

        for (byte i = 0; i < wrongColorCount; i++)
        {
            wrongColors.Add(reader.ReadColor());
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        // The count is cast to a byte to match the one-byte prefix that Deserialize reads.
        byte wrongColorCount = (byte)wrongColors.Count;
        writer.Write(wrongColorCount);

        for (byte i = 0; i < wrongColorCount; i++)
        {
            writer.Write(wrongColors[i]);
        }
    }
}

#endregion

public class ArtStudioModel : HawkNetworkBehaviour
{
    /// <summary>
    /// Holds one hit count per entry of datas, at the same index, and is the state sent to clients.
    /// </summary>
    private ArtStudioModelDatasMessage message = new();
    private ArtStudioModelWrongDatasMessage wrongMessage = new();
    /// <summary>
    /// Server-side list of the distinct color assets rejected by every part. wrongMessage carries
    /// their Color values.
    /// </summary>
    private List<ColorScriptableObject> wrongColors = new();
    private bool bAllowedToModify = true;

    [SerializeField] private ArtStudioModelData[] datas;
    [SerializeField] private ArtStudioModelWrong[] modelWrongs;
    [SerializeField] private ArtStudioModelBlock modelBlock;
    
    [SerializeField] private BaseParticle splashParticlePrefab;
    
    /// <summary>
    /// The RPC ids are assigned in RegisterRPCs and used by the send calls on the server.
    /// </summary>
    private byte RPC_CLIENT_SEND_MODEL_DATA;
    private byte RPC_CLIENT_PLAY_SPLASH;
    private byte RPC_CLIENT_ON_WRONG_COLOR;
    private byte RPC_CLIENT_ON_COLOR_SET_COMPLETED;
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SEND_MODEL_DATA = networkObject.RegisterRPC(ClientSendModelData, RPCValidateMask.None);
        RPC_CLIENT_PLAY_SPLASH = networkObject.RegisterRPC(ClientPlaySplash, RPCValidateMask.None);
        RPC_CLIENT_ON_WRONG_COLOR = networkObject.RegisterRPC(ClientOnWrongColor, RPCValidateMask.None);
        RPC_CLIENT_ON_COLOR_SET_COMPLETED = networkObject.RegisterRPC(ClientOnColorSetCompleted, RPCValidateMask.None);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Sized to datas so that serializing and deserializing read the same number of values on
        // every peer.
        message.hitCorrectIndexes = new sbyte[datas.Length];
        for (int i = 0; i < modelWrongs.Length; i++)
        {
            modelWrongs[i].Hide();
        }

        if (modelBlock)
            modelBlock.onServerBlockCompleted += OnServerBlockCompleted;
    }

    private Coroutine serverSendModelDataCoroutine;
    /// <summary>
    /// Once set by OnServerCompleted, this blocks further painting and washing. Nothing shown here
    /// clears it.
    /// </summary>
    private bool bCompleted = false;

    public System.Action<ArtStudioModelDatasMessage> onMessageUpdated;
    public System.Action<ArtStudioModelWrongDatasMessage> onWrongMessageUpdated;
    public System.Action<ArtStudioModel> onServerCompleted;
    public System.Action<ArtStudioModel> onServerBlockCompleted;
    public System.Action<ArtStudioModel> onColorSetCompleted;
    public System.Action<ArtStudioModel> onWrongColorAdded;

    private void OnServerBlockCompleted()
    {
        onServerBlockCompleted?.Invoke(this);
    }

    /// <summary>
    /// Returns true when the color changed any state. Example: a part needing 3 hits that holds 2
    /// accepts its target color, records 3, counts as correct, and sends the color-set-completed
    /// RPC.
    /// </summary>
    public bool ServerApplyColor(ColorScriptableObject colorScriptableObject, Vector3 hitPoint)
    {
        if (networkObject == null || !bAllowedToModify)
            return false;

        // Painting is refused until every block of the optional ArtStudioModelBlock is destroyed.
        if (modelBlock && !modelBlock.IsCompleted())
            return false;

        if (!colorScriptableObject)
            return false;

        if (bCompleted)
            return false;

        bool changed = false;
        bool isCompleted = true;

        for (byte i = 0; i < datas.Length; i++)
        {
            if (datas[i].CheckColor(colorScriptableObject, out sbyte hitIndex))
            {
                changed = true;
                message.hitCorrectIndexes[i] = hitIndex;

                if (datas[i].IsCorrect())
                {
                    OnServerColorSetCompleted(colorScriptableObject);
                }
            }

            // Checked for every part, not just changed ones, so isCompleted reflects the whole
            // model after this hit.
            if (!datas[i].IsCorrect())
            {
                isCompleted = false;
            }
        }

        // No part accepted the color. It counts as a change only the first time that color is
        // seen, so repeating the same wrong color returns false and plays no splash.
        if (!changed)
        {
            if (!wrongColors.Contains(colorScriptableObject))
            {
                wrongColors.Add(colorScriptableObject);
                changed = true;
                OnServerWrongColor(colorScriptableObject);
            }
        }
        else
        {
            // Completion is checked only after a part accepts a hit, and any recorded wrong color
            // blocks it until a wash-off clears the list.
            if (isCompleted && wrongColors.Count == 0)
            {
                OnServerCompleted();
            }
        }

        // Called whether or not anything changed, so every attempt schedules a resync.
        ServerSendModelData();

        if (changed)
        {
            // Sent to all receivers, the server included, carrying the hit point and the applied
            // color for ClientPlaySplash.
            networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_SPLASH, RPCRecievers.All, hitPoint, colorScriptableObject.GetColor());
        }

        return changed;
    }

    private void OnServerColorSetCompleted(ColorScriptableObject colorScriptableObject)
    {
        if (networkObject != null)
        {
            networkObject.SendRPC(RPC_CLIENT_ON_COLOR_SET_COMPLETED, RPCRecievers.All);
        }
    }

    private void OnServerWrongColor(ColorScriptableObject colorScriptableObject)
    {
        if (networkObject != null)
        {
            networkObject.SendRPC(RPC_CLIENT_ON_WRONG_COLOR, RPCRecievers.All);
        }
    }

    private void OnServerCompleted()
    {
        
        bCompleted = true;

        onServerCompleted?.Invoke(this);
    }

    /// <summary>
    /// Restarting the coroutine folds several changes within one frame into a single send of the
    /// latest state.
    /// </summary>
    private void ServerSendModelData()
    {
        if (serverSendModelDataCoroutine != null)
        {
            StopCoroutine(serverSendModelDataCoroutine);
        }
        serverSendModelDataCoroutine = StartCoroutine(DelayedSendModelData());
    }

    private void OnWrongColorsChanged()
    {
        // Show the most recent wrong colors, one per wrong model
        int count = Mathf.Min(wrongMessage.wrongColors.Count, modelWrongs.Length);
        // Example: with 5 wrong colors and 3 renderers, count is 3 and startIndex is 2, so
        // renderer 2 gets color 2, renderer 0 gets color 3 and renderer 1 gets color 4. With 2
        // colors and 3 renderers, renderers 0 and 1 get colors 0 and 1, and renderer 2 is cleared
        // below.
        int startIndex = Mathf.Clamp(wrongMessage.wrongColors.Count - modelWrongs.Length, 0, wrongMessage.wrongColors.Count - 1);

        for (int i = 0; i < count; i++)
        {
            int index = startIndex % count;
            modelWrongs[index].SetColor(this, wrongMessage.wrongColors[startIndex]);
            startIndex++;
        }

        // clear the rest
        for (int i = count; i < modelWrongs.Length; i++)
        {
            modelWrongs[i].SetColor(this, null);
        }
    }

    public void OnParticleCollisionRedirect(GameObject other)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Any object carrying IWaterDamage on itself or a parent washes the model.
        IWaterDamage waterDamage = other.GetComponentElseParent<IWaterDamage>();
        if (waterDamage != null)
        {
            ServerWashOff();
        }
    }

    /// <summary>
    /// Resets every part's hit count to 0 and forgets the wrong colors. A sync is scheduled only if
    /// something was actually cleared.
    /// </summary>
    private void ServerWashOff()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // already completed -> cannot change
        if (bCompleted || !bAllowedToModify)
            return;

        bool changed = false;

        // clear color wrongs
        if (wrongColors.Count > 0)
        {
            wrongColors.Clear();
            changed = true;
        }

        // clear color all correct
        for (int i = 0; i < message.hitCorrectIndexes.Length; i++)
        {
            if (message.hitCorrectIndexes[i] != 0)
            {
                message.hitCorrectIndexes[i] = 0;
                // Sets the part's hits to 0 through SetCurrentHits, which repaints its renderer.
                datas[i].SetCurrentHits(message.hitCorrectIndexes[i]);
                changed = true;
            }
        }

        if (changed)
        {
            ServerSendModelData();
        }
    }


    private void ClientOnWrongColor(HawkNetReader reader, HawkRPCInfo info)
    {
        onWrongColorAdded?.Invoke(this);
    }

    private void ClientOnColorSetCompleted(HawkNetReader reader, HawkRPCInfo info)
    {
        onColorSetCompleted?.Invoke(this);
    }

    private void ClientPlaySplash(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the values in the same order ServerApplyColor sends them: the position first, then
        // the color.
        Vector3 hitPoint = reader.ReadVector3();
        Color color = reader.ReadColor();
        if (splashParticlePrefab)
        {
            BaseParticle splashParticle = UnitySingleton<ParticleManager>.Instance.Pop(splashParticlePrefab, SoundRoom.None);
            splashParticle.transform.SetPositionAndRotation(hitPoint, Quaternion.identity);
            foreach (var particle in splashParticle.GetParticleSystems())
            {
                var main = particle.main;
                main.startColor = color;
            }
            splashParticle.Play();
            UnitySingleton<ParticleManager>.Instance.Push(splashParticlePrefab, splashParticle);
        }
    }

    private void ClientSendModelData(HawkNetReader reader, HawkRPCInfo info)
    {
        // Both blobs are read in the order DelayedSendModelData writes them. message must already
        // be sized by NetworkStart.
        message.Deserialize(reader.ReadBytesAndSize());
        wrongMessage.Deserialize(reader.ReadBytesAndSize());

        for (byte i = 0; i < datas.Length; i++)
        {
            datas[i].SetCurrentHits(message.hitCorrectIndexes[i]);
        }
        
        onMessageUpdated?.Invoke(message);
        onWrongMessageUpdated?.Invoke(wrongMessage);
        // Clients rebuild the wrong-color renderers from the received values, just as the server
        // does before sending.
        OnWrongColorsChanged();
    }

    private IEnumerator DelayedSendModelData()
    {
        // Waits one frame so the latest state is sent once, even if ServerSendModelData was called
        // several times.
        yield return null;

        // re-sync wrong color from list
        wrongMessage.wrongColors.Clear();
        foreach (var color in wrongColors)
        {
            wrongMessage.wrongColors.Add(color.GetColor());
        }

        // The RPC below goes only to others, so the server refreshes its own visuals and raises
        // the events itself here.
        OnWrongColorsChanged();

        onMessageUpdated?.Invoke(message);
        onWrongMessageUpdated?.Invoke(wrongMessage);
        networkObject.SendRPC(RPC_CLIENT_SEND_MODEL_DATA, true, RPCRecievers.Others, message.SerializeNonAlloc(), wrongMessage.SerializeNonAlloc());
    }

    #region Getter

    public ArtStudioModelData[] GetDatas()
    {
        return datas;
    }

    public ArtStudioModelDatasMessage GetMessage()
    {
        return message;
    }

    public ArtStudioModelWrongDatasMessage GetWrongMessage()
    {
        return wrongMessage;
    }

    /// <summary>
    /// When false, ServerApplyColor and ServerWashOff leave the model unchanged.
    /// </summary>
    public void SetAllowedToModify(bool bAllowedToModify)
    {
        this.bAllowedToModify = bAllowedToModify;
    }
    #endregion
}
