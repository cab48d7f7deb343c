/*
 * Runs the art studio job. The server shuffles the model spawns, then at job start spawns the next
 * model and the tools. Each model's network ID goes out by RPC, and every receiver waits for that
 * object, hooks its color and completion events and points the large easel at it. The shared
 * jobInformation holds the canvas mode, which the server steps from Marble to Paint to None as the
 * block and then the whole model complete, resending it each time so clients apply it to the
 * easel. On model completion the money is split evenly among the players on the job.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

public class ArtStudioJobMission : JobMission
{
    /// <summary>
    /// Identifies the large easel through GUIDComponentManager; if it does not parse as a Guid,
    /// OnEnable and OnDisable skip all easel handling.
    /// </summary>
    [SerializeField] private string largeEaselGuidStr = "70eb04bb-f643-4d89-8d3b-cb719951ca17";

    [SerializeField, FMODUnity.EventRef] private string colorComplete2DSound = "event:/Objects/ArtJob/Objects_2D_ArtJob_ColorComplete";
    [SerializeField, FMODUnity.EventRef] private string colorIncorrect2DSound = "event:/Objects/ArtJob/Objects_2D_ArtJob_ColorIncorrect";
    [SerializeField, FMODUnity.EventRef] private string sculptureComplete2DSound = "event:/Objects/ArtJob/Objects_2D_ArtJob_SculptureComplete";

    /// <summary>
    /// Candidate models, shuffled in NetworkStart and then used in order, wrapping around.
    /// </summary>
    [SerializeField]
    private ArtStudioJobMissionModelSpawn[] modelSpawns;

    [SerializeField]
    private ArtStudioToolSpawn[] tools;

    /// <summary>
    /// Where player characters standing on a model's spawn spot are moved when a new model appears.
    /// </summary>
    [SerializeField]
    private PlayerCharacterSpawnPoint[] spawnPoints;

    /// <summary>
    /// Total reward for a completed model, divided among the players on the job.
    /// </summary>
    [SerializeField]
    private int money = 30;

    /// <summary>
    /// RPC ids returned by RegisterRPC; they are valid only after RegisterRPCs has run.
    /// </summary>
    private byte RPC_CLIENT_SET_STUDIO_MODEL;
    private byte RPC_CLIENT_ON_SCULPTURE_COMPLETE;
    private byte RPC_CLIENT_BLOCK_COMPLETE;

    /// <summary>
    /// Single instance returned by GetJobInformationMessage; the server changes canvasMode in place
    /// before each ServerSendJobInformation.
    /// </summary>
    private ArtStudioJobInformation jobInformation = new ArtStudioJobInformation();
    /// <summary>
    /// Tools spawned by this mission, destroyed in OnDestroy.
    /// </summary>
    private List<HawkNetworkBehaviour> spawnedTools = new List<HawkNetworkBehaviour>();
    /// <summary>
    /// Model being worked on. On the server it is set from the spawn callback; on receivers of
    /// RPC_CLIENT_SET_STUDIO_MODEL it is set from the network lookup.
    /// </summary>
    private ArtStudioModel currentModel;
    /// <summary>
    /// Counts the spawns made; taken modulo modelSpawns.Length to pick the next entry.
    /// </summary>
    private int currentModelIndex;
    private ArtStudioLargeEaselCanvas easelCanvas;
    /// <summary>
    /// Number of players on the job when the model completed; the divisor for the reward split.
    /// </summary>
    private int completedPlayerCount;

    /// <summary>
    /// Pending wait for the model's network object, kept so that a newer RPC can cancel it.
    /// </summary>
    private Coroutine getModelCoroutine;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        this.RPC_CLIENT_SET_STUDIO_MODEL = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetStudioModel), RPCValidateMask.Server);
        this.RPC_CLIENT_ON_SCULPTURE_COMPLETE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientOnSculptureComplete), RPCValidateMask.Server);
        this.RPC_CLIENT_BLOCK_COMPLETE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientBlockComplete), RPCValidateMask.Server);

    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Randomises the model order; ServerSpawnNextModel then walks the shuffled array.
        this.ShuffleModelSpawns();
    }



    protected override void OnEnable()
    {
        base.OnEnable();

        // try to parse GUID
        if(Guid.TryParse(largeEaselGuidStr, out Guid easelGUID))
        {
            // try to get the first easel component
            GUIDComponent component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(easelGUID);
            // Handles an easel that already exists; the callback registered next catches one
            // spawned later.
            if(component)
            {
                OnEaselCanvasSpawned(component);
            }
            // try to add the assigned callback to get the first easel spawned
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(easelGUID, OnEaselCanvasSpawned);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // try to parse GUID
        if(UnitySingleton<GUIDComponentManager>.InstanceExists && Guid.TryParse(largeEaselGuidStr, out Guid easelGUID))
        {
            // Runs only while the manager still exists.
            UnitySingleton<GUIDComponentManager>.GetRawInstance().RemoveAssignedCallback(easelGUID, OnEaselCanvasSpawned);

            // reset easel canvas on disable
            if (easelCanvas)
            {
                // Clears the model and mode so the easel does not keep showing this job's state
                // after the mission is disabled.
                easelCanvas.SetStudioModel(null);
                easelCanvas.SetMode(ArtStudioLargeEaselCanvas.LargeEaselCanvasMode.None);
            }

        }

    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        // Applies the canvas mode from the received job information to the local easel, if it has
        // been found.
        if (easelCanvas)
            easelCanvas.SetMode(this.jobInformation.canvasMode);
    }

    private void ServerSpawnAllTools()
    {
        // Tools are spawned only on the server; clients return here.
        if (this.networkObject == null || !this.networkObject.IsServer())
        {
            return;
        }

        if (this.tools != null)
        {
            foreach (ArtStudioToolSpawn toolSpawn in this.tools)
            {
                toolSpawn.Spawn(delegate (HawkNetworkBehaviour x)
                {
                    if (x)
                    {
                        // Spawning finishes asynchronously. If the mission was destroyed in the
                        // meantime, nothing is left to track or clean up the tool, so it is
                        // removed at once.
                        if (this)
                        {
                            this.spawnedTools.Add(x);
                        }
                        else
                        {
                            VanishComponent.VanishAndDestroy(x.gameObject);
                        }
                    }
                });
            }
        }
    }

    private void OnEaselCanvasSpawned(GUIDComponent component)
    {
        // Includes inactive children. The easel gets the current model and mode, so it catches up
        // if it appears after them.
        easelCanvas = component.GetComponentInChildren<ArtStudioLargeEaselCanvas>(true);

        if (easelCanvas)
        {
            easelCanvas.SetStudioModel(currentModel);
            easelCanvas.SetMode(this.jobInformation.canvasMode);
        }
    }

    /// <summary>
    /// Swaps each slot, in place, with a randomly chosen slot anywhere in the array.
    /// </summary>
    private void ShuffleModelSpawns()
    {
        for (int i = 0; i < this.modelSpawns.Length; i++)
        {
            int index = UnityEngine.Random.Range(0, this.modelSpawns.Length);
            ArtStudioJobMissionModelSpawn tmp = this.modelSpawns[index];
            this.modelSpawns[index] = this.modelSpawns[i];
            this.modelSpawns[i] = tmp;
        }
    }

    private void ServerSpawnNextModel()
    {
        // With no model spawns set up, the job never gets a model.
        if (this.modelSpawns.Length == 0)
        {
            return;
        }

        // Removes the previous model before spawning the next one.
        if (this.currentModel)
        {
            VanishComponent.VanishAndDestroy(this.currentModel.gameObject);
            this.currentModel = null;
        }

        // Wraps around: with 3 spawns, the fourth call uses index 3 % 3 = 0, reusing the first
        // shuffled entry.
        int index = this.currentModelIndex % this.modelSpawns.Length;
        this.currentModelIndex++;

        this.modelSpawns[index].Spawn(delegate (HawkNetworkBehaviour x)
        {
            // Another spawn may have set currentModel while this one was loading; that model is
            // replaced.
            if (this.currentModel != null)
            {
                VanishComponent.VanishAndDestroy(this.currentModel.gameObject);
            }

            // Spawn passes null for a bad prefab or transform, which leaves currentModel null and
            // sends nothing.
            this.currentModel = x as ArtStudioModel;

            if (this.currentModel)
            {
                this.jobInformation.canvasMode = ArtStudioLargeEaselCanvas.LargeEaselCanvasMode.Marble;

                // Sends the new model's network ID so receivers can look it up in
                // ClientSetStudioModel.
                this.networkObject.SendRPC(this.RPC_CLIENT_SET_STUDIO_MODEL, true, RPCRecievers.AllBuffered, new object[] { this.currentModel.networkObject.GetNetworkID() });
                this.ServerSendJobInformation();
            }
        }, this.spawnPoints);
    }

    /// <summary>
    /// Server handler for the model's block stage: switches the easel to Paint and plays the block
    /// sound on all clients.
    /// </summary>
    private void OnServerCompletedBlock(ArtStudioModel model)
    {
        this.jobInformation.canvasMode = ArtStudioLargeEaselCanvas.LargeEaselCanvasMode.Paint;

        this.networkObject.SendRPC(this.RPC_CLIENT_BLOCK_COMPLETE, RPCRecievers.All);
        this.ServerSendJobInformation();
    }

    /// <summary>
    /// Server handler for a finished model. Each player on the job gets the completion sound on its
    /// owner's connection, the easel is cleared, and the job completes with the player count kept
    /// for the reward split.
    /// </summary>
    private void OnServerCompletedModel(ArtStudioModel model)
    {
        this.IterateControllersOnJob(delegate (PlayerController x)
        {
            this.networkObject.SendRPC(this.RPC_CLIENT_ON_SCULPTURE_COMPLETE, x.networkObject.GetOwner());
        });

        this.jobInformation.canvasMode = ArtStudioLargeEaselCanvas.LargeEaselCanvasMode.None;
        this.ServerSendJobInformation();
        // Set before ServerJobCompleted, so that ServerJobCompleted(PlayerController) divides by
        // the players present at completion.
        this.completedPlayerCount = GetControllersOnJob().Count;
        this.ServerJobCompleted();
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);

        // Spawns the model first, then the tools; both finish asynchronously through their
        // callbacks.
        this.ServerSpawnNextModel();
        this.ServerSpawnAllTools();
    }

    /// <summary>
    /// Subscribes the mission to the model's sound and completion events; OnStudioModelUnassigned
    /// must remove the same four handlers.
    /// </summary>
    private void OnStudioModelAssigned(ArtStudioModel model)
    {
        if (model)
        {
            model.onColorSetCompleted += this.OnColorSetCompleted;
            model.onWrongColorAdded += this.OnWrongColorAdded;
            model.onServerCompleted += this.OnServerCompletedModel;
            model.onServerBlockCompleted += this.OnServerCompletedBlock;
        }
    }

    private void OnStudioModelUnassigned(ArtStudioModel model)
    {
        if (model)
        {
            model.onColorSetCompleted -= this.OnColorSetCompleted;
            model.onWrongColorAdded -= this.OnWrongColorAdded;
            model.onServerCompleted -= this.OnServerCompletedModel;
            model.onServerBlockCompleted -= this.OnServerCompletedBlock;
        }
    }

    private void OnColorSetCompleted(ArtStudioModel model)
    {
        // Plays the 2D sound only on machines with a local player on the job.
        if (GetLocalControllersOnJob().Count > 0)
        {
            if (!string.IsNullOrEmpty(this.colorComplete2DSound))
            {
                RuntimeManager.PlayOneShot(this.colorComplete2DSound);
            }
        }
    }

    private void OnWrongColorAdded(ArtStudioModel model)
    {
        if (GetLocalControllersOnJob().Count > 0)
        {
            if (!string.IsNullOrEmpty(this.colorIncorrect2DSound))
            {
                RuntimeManager.PlayOneShot(this.colorIncorrect2DSound);
            }
        }
    }

    public override void ServerJobCompleted(PlayerController playerController)
    {
        base.ServerJobCompleted(playerController);

        // Avoids dividing by zero when no players were counted.
        if (this.completedPlayerCount > 0)
        {
            // Float division, then truncated: money 30 with 4 players gives 7.5, so each player
            // gets 7.
            int splitReward = (int)((float)this.money / (float)this.completedPlayerCount);

            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, splitReward);
        }
    }




    protected override void OnDestroy()
    {
        base.OnDestroy();

        // If the chunk holding the model has a valid scene, the model is moved into it and stays
        // in the world; otherwise it is vanished.
        if(this.currentModel)
        {
            if (UnitySingleton<WorldManager>.InstanceExists)
            {
                WorldManager worldManager = UnitySingleton<WorldManager>.GetRawInstance();
                Scene scene = worldManager.GetSceneByChunk(WorldManager.WorldToChunkSpace(this.currentModel.transform.position));
                if (scene.IsValid())
                {
                    SceneManager.MoveGameObjectToScene(this.currentModel.gameObject, scene);

                }
                else
                {
                    VanishComponent.VanishAndDestroy(this.currentModel.gameObject);
                }
            }
            else
            {
                VanishComponent.VanishAndDestroy(this.currentModel.gameObject);
            }


            // Locks the model and unhooks its events so it no longer calls back into this
            // destroyed mission.
            this.currentModel.SetAllowedToModify(false);
            this.OnStudioModelUnassigned(this.currentModel);
        }

        if (easelCanvas)
        {
            easelCanvas.SetMode(ArtStudioLargeEaselCanvas.LargeEaselCanvasMode.None);
        }
        // Tools spawned for this mission are removed along with it.
        foreach (HawkNetworkBehaviour tool in spawnedTools)
        {
            if (tool)
            {
                VanishComponent.VanishAndDestroy(tool.gameObject);
            }
        }
        spawnedTools.Clear();
    }
    
    protected override void DestoryJob()
    {
        base.DestoryJob();

        if (this.currentModel)
        {
            // Stops further edits to the model when the job is torn down.
            this.currentModel.SetAllowedToModify(false);
        }
    }

    private void ClientBlockComplete(HawkNetReader reader, HawkRPCInfo info)
    {
        // Block sound, heard only on machines with a local player on the job.
        if (GetLocalControllersOnJob().Count > 0)
        {
            if (!string.IsNullOrEmpty(this.colorComplete2DSound))
            {
                RuntimeManager.PlayOneShot(this.colorComplete2DSound);
            }
        }
    }

    private void ClientOnSculptureComplete(HawkNetReader reader, HawkRPCInfo info)
    {
        // Sent only to the owners of players on the job, so no local-player check is done here.
        if (!string.IsNullOrEmpty(this.sculptureComplete2DSound))
        {
            RuntimeManager.PlayOneShot(this.sculptureComplete2DSound);
        }
    }

    private void ClientSetStudioModel(HawkNetReader reader, HawkRPCInfo info)
    {
        // Cancels an earlier wait so that a stale model ID cannot overwrite a newer one.
        if(this.getModelCoroutine != null)
        {
            StopCoroutine(this.getModelCoroutine);
        }

        // Reads the model's network ID and waits until that object exists locally before switching
        // to it.
        getModelCoroutine = StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(reader.ReadUInt32(), delegate (ArtStudioModel x)
        {
            // Unhooks events from the old model before the reference is replaced, so no handlers
            // are left on it.
            if (this.currentModel)
            {
                this.OnStudioModelUnassigned(this.currentModel);
            }

            this.currentModel = x;

            if (this.currentModel)
            {
                this.OnStudioModelAssigned(this.currentModel);

                if (this.easelCanvas)
                {
                    easelCanvas.SetStudioModel(this.currentModel);
                }
            }
        }));
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        // Returns the shared instance, so whatever canvasMode it holds right now is what gets
        // sent.
        return this.jobInformation;
    }
}
