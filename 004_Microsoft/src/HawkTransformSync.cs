/*
 * Keeps a networked object's own transform and a list of extra transforms in step between server
 * and clients. Setup builds one sync entry per transform that has position, rotation or scale
 * enabled, and mirrors it as a TransformMessage at the same index in four message objects, so
 * entry i and message i describe one transform everywhere. On the server the component is handed
 * to a shared master sync, and HasChangedSinceLastUpdate copies local transform values into the
 * new message when they move past small tolerances. On clients OnSnapshot shifts received values
 * into a previous and current snapshot, snaps on the first one and later interpolates between them
 * over one fixed timestep.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Per-transform choice of which local components to send; IsValid is true when at least one flag
/// is set, and Setup skips any transform for which it is false.
/// </summary>
[Serializable]
public struct TransformSettings
{
    public bool bSyncPosition;
    public bool bSyncRotation;
    public bool bSyncScale;

    public bool IsValid()
    {
        return bSyncPosition || bSyncRotation || bSyncScale;
    }

    /// <summary>
    /// Copies the three flags one to one from the mod-side settings.
    /// </summary>
    public void SetupViaMod(ModWobblyLife.Network.ModTransformSettings modTransformSettings)
    {
        this.bSyncPosition = modTransformSettings.bSyncPosition;
        this.bSyncRotation = modTransformSettings.bSyncRotation;
        this.bSyncScale = modTransformSettings.bSyncScale;
    }
}

/// <summary>
/// Pairs a transform with its sync flags; the non-serialized fields are filled at runtime by Setup
/// and HasChangedSincePreviousUpdate.
/// </summary>
[Serializable]
public class ExtTransformSyncSetting
{
    public Transform transform;
    public TransformSyncSetting syncSettings = new TransformSyncSetting();

    [NonSerialized] public Rigidbody rigidbody;
    [NonSerialized] public bool bHasRigidbody;
    /// <summary>
    /// Starts true, so a rigidbody that is already asleep at its first check does not count as a
    /// sleep-state change, while an awake one does.
    /// </summary>
    [NonSerialized] public bool bSleepingLastFrame = true;

    public void SetupViaMod(ModWobblyLife.Network.ModExtTransformSyncSetting modExtTransformSyncSetting)
    {
        this.transform = modExtTransformSyncSetting.transform;
        this.syncSettings.SetupViaMod(modExtTransformSyncSetting.syncSettings);
    }
}

[Serializable]
public class TransformSyncSetting
{
    public TransformSettings settings;

    public void SetupViaMod(ModWobblyLife.Network.ModTransformSyncSetting modTransformSyncSetting)
    {
        this.settings.SetupViaMod(modTransformSyncSetting.settings);
    }
}

/// <summary>
/// Plain C# handle passed to the master sync on the server; the component's OnDestroy, OnEnable and
/// OnDisable keep its two flags current, and bDontSync starts from whether the object is active in
/// the hierarchy.
/// </summary>
public class HawkTransformSyncNonUnity
{
    public bool bDestroyed;
    public bool bDontSync;
    public HawkTransformSync transformSync;

    public HawkTransformSyncNonUnity(HawkTransformSync transformSync)
    {
        this.transformSync = transformSync;
    }
}

/// <summary>
/// Unity allows only one of these per GameObject and adds a HawkNetworkBehaviour if it is missing.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(HawkNetworkBehaviour))]
public class HawkTransformSync : HawkNetworkSubBehaviour
{
    /// <summary>
    /// rotationCompression and bUseChildTransformPositionCompression are read only in Setup, so
    /// changing them after Setup has run does not rebuild the messages.
    /// </summary>
    [Header("Settings")] [SerializeField] NetworkCrusherCompression rotationCompression = NetworkCrusherCompression.HighCompression;
    [SerializeField] bool bUseChildTransformPositionCompression = true;
    [SerializeField] NetworkPriory networkPriory = NetworkPriory.Low;
    
    [Header("Sync")] [SerializeField] TransformSyncSetting mainTransformSyncSetting = new TransformSyncSetting();
    /// <summary>
    /// More than 15 entries only logs an error in Setup; entries without a transform or with no
    /// flag set are skipped there.
    /// </summary>
    [SerializeField] ExtTransformSyncSetting[] externalTransformsToSync = new ExtTransformSyncSetting[0];
    
    /// <summary>
    /// Change thresholds for HasChangedSincePreviousUpdate: position and scale are compared as
    /// squared distances against the Sqr values, rotation as an angle in degrees from
    /// Quaternion.Angle against the rotation tolerance directly.
    /// </summary>
    public const float NetMovementPositionTolerance = 0.0005f;
    public const float NetMovementRotationTolerance = 0.0005f;
    public const float NetMovementScaleTolerance = 0.0005f;
    public const float NetMovementPositionToleranceSqr = NetMovementPositionTolerance * NetMovementPositionTolerance;
    public const float NetMovementScaleToleranceSqr = NetMovementScaleTolerance * NetMovementScaleTolerance;
    /// <summary>
    /// Invoked in OnSnapshot when it applies an initial snap; HardSnapNextUpdate re-arms it for the
    /// next snapshot.
    /// </summary>
    public Action onRecievedInitial;
    
    /// <summary>
    /// Built by Setup; index i matches transformsMessages[i] in every message and snapshot, which
    /// ClientLerp, OnSnapshot and HasChangedSinceLastUpdate rely on.
    /// </summary>
    private List<ExtTransformSyncSetting> transformSyncSettings;
    private bool bSyncEnabled = true;
    
    /// <summary>
    /// newSyncMessage receives the sampled values from HasChangedSinceLastUpdate; the other three
    /// get the same initial entries and network ID but are otherwise only exposed through getters
    /// here.
    /// </summary>
    private TransformsSyncMessage newSyncMessage = new TransformsSyncMessage();
    private TransformsSyncMessage currentSyncMessage = new TransformsSyncMessage();
    private TransformsSyncMessage previousSyncMessage = new TransformsSyncMessage();
    private TransformsSyncMessage optimizedPhysicsSyncMessage = new TransformsSyncMessage();
    
    /// <summary>
    /// Client-side interpolation endpoints: ClientLerp blends from previousSnapshot to
    /// currentSnapshot, and OnSnapshot moves current into previous before writing the new values.
    /// </summary>
    private TransformsSyncMessage currentSnapshot;
    private TransformsSyncMessage previousSnapshot;

    /// <summary>
    /// Static, so one WaitForSeconds and one scratch list are shared by every instance;
    /// RigidbodiesCache is cleared before each use in Setup.
    /// </summary>
    private static WaitForSeconds ReturnToZeroSeconds = new WaitForSeconds(3f);
    private static List<Rigidbody> RigidbodiesCache = new List<Rigidbody>();

    //Lerp thing
    private float lerpDelta = 1f;
    
    /// <summary>
    /// Looked up by the first NetworkStart that finds the static flag unset, then shared by all
    /// instances.
    /// </summary>
    private static HawkMasterTransformSync masterTransformSync;
    private static bool bMasterTransformSyncInit;
    
    //When a client recieves the first snapshot it wont apply a lerp but instantly do it then after the first snapshot it will. 
    private bool bHasRecievedInitial;
    /// <summary>
    /// Time.time of the first snapshot, used by HasRecievedInitialWithDelay.
    /// </summary>
    private float timeSinceInitial;
    
    /// <summary>
    /// Tick time passed in with the latest snapshot; the ClientLerp coroutine measures
    /// interpolation progress from it.
    /// </summary>
    private float lastFixedDeltaTimeTick;
    
    private bool bHasChangedSinceStartup;

    /// <summary>
    /// Chunk of the world position at the moment NetworkPost assigned this object to the master
    /// sync.
    /// </summary>
    private Vector2Int currentChunkAssigned;
    /// <summary>
    /// True when the previous HasChangedSinceLastUpdate found a change or MarkDirty was called;
    /// with bUseLastFrame it forces a full resend.
    /// </summary>
    private bool bLastFrame;
    private bool bSetup;
    private Coroutine clientUpdateCoroutine;
    private Coroutine clientReturnToZeroCoroutine;
    private HawkTransformSyncNonUnity nonUnity;
    private bool bAssigned;

    /// <summary>
    /// Editor validation: objects that also carry a PlayerVehicle or PlayerCharacter are forced to
    /// High priority, overriding the inspector value.
    /// </summary>
    protected override void OnValidate()
    {
        base.OnValidate();
        PlayerVehicle playerVehicle = GetComponent<PlayerVehicle>();
        if (playerVehicle)
        {
            SetNetworkPriory(NetworkPriory.High);
        }
        else
        {
            PlayerCharacter playerCharacter = GetComponent<PlayerCharacter>();
            if (playerCharacter)
            {
                SetNetworkPriory(NetworkPriory.High);
            }
        }
    }

    /// <summary>
    /// Runs once, guarded by bSetup, and is also called lazily from OnSnapshot,
    /// HasChangedSinceLastUpdate and TempDefaultSetup, so settings must be final before the first
    /// of these calls.
    /// </summary>
    public void Setup()
    {
        if (bSetup) return;
        bSetup = true;

        var worldDynamicObject = GetComponent<WorldDynamicObject>();
        if (worldDynamicObject is not null)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }

        // Capacity allows for the main transform plus every external entry.
        transformSyncSettings = new List<ExtTransformSyncSetting>(externalTransformsToSync.Length + 1);
        currentSyncMessage.transformsMessages.Clear();
        currentSyncMessage.transformsMessages.Capacity = externalTransformsToSync.Length + 1;
        
        currentSyncMessage.rotationCompression = rotationCompression;
        optimizedPhysicsSyncMessage.rotationCompression = rotationCompression;
        
        if (mainTransformSyncSetting.settings.IsValid()) //Add main transform if it has it enabled
        {
            var extSyncSettings = new ExtTransformSyncSetting();
            extSyncSettings.syncSettings.settings = mainTransformSyncSetting.settings;
            extSyncSettings.transform = transform;
            transformSyncSettings.Add(extSyncSettings);
        }

        // Only logs; all valid entries are still added below.
        if (externalTransformsToSync.Length > 15)
        {
            Debug.LogError("There is too many external transforms in " + gameObject.name + " max is 15");
        }
        
        foreach (ExtTransformSyncSetting extTransformSyncSetting in externalTransformsToSync)
        {
            if (extTransformSyncSetting.syncSettings.settings.IsValid() && extTransformSyncSetting.transform) //If it has atleast one sync transform enabled
            {
                transformSyncSettings.Add(extTransformSyncSetting);
            }
        }

        foreach (ExtTransformSyncSetting transformSetting in transformSyncSettings)
        {
            // bIsParent is set for the main transform, or for every entry when child position
            // compression is off.
            TransformMessage transformMessage = new TransformMessage
            {
                bSyncPosition = transformSetting.syncSettings.settings.bSyncPosition,
                bSyncRotation = transformSetting.syncSettings.settings.bSyncRotation,
                bSyncScale = transformSetting.syncSettings.settings.bSyncScale,
                position = transformSetting.transform.localPosition,
                rotation = transformSetting.transform.localRotation,
                scale = transformSetting.transform.localScale,
                parent = currentSyncMessage,
                bIsParent = transformSetting.transform == transform || !bUseChildTransformPositionCompression,
            };
            
            // The rigidbody is cached once here; HasChangedSincePreviousUpdate uses it to judge
            // changes by sleep state instead of tolerances.
            transformSetting.rigidbody = transformSetting.transform.GetComponent<Rigidbody>();
            transformSetting.bHasRigidbody = transformSetting.rigidbody;
            
            // The same initial message goes into all four lists so they stay index-aligned with
            // transformSyncSettings.
            currentSyncMessage.transformsMessages.Add(transformMessage);
            newSyncMessage.transformsMessages.Add(transformMessage);
            previousSyncMessage.transformsMessages.Add(transformMessage);
            
            optimizedPhysicsSyncMessage.transformsMessages.Add(transformMessage);
        }

        // Skipped when OnReplacement already handed over snapshots and set bHasRecievedInitial;
        // otherwise both snapshots start as copies of the current local values so ClientLerp has
        // valid endpoints.
        if (!bHasRecievedInitial)
        {
            currentSnapshot = (TransformsSyncMessage)currentSyncMessage.Clone();
            previousSnapshot = (TransformsSyncMessage)currentSyncMessage.Clone();
        }

        // On clients each active rigidbody on this object and its children gets interpolation
        // None; ClientLerp moves these transforms itself.
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            RigidbodiesCache.Clear();
            GetComponentsInChildren(RigidbodiesCache);
            for (int i = 0; i < RigidbodiesCache.Count; i++)
            {
                RigidbodiesCache[i].interpolation = RigidbodyInterpolation.None;
            }
        }
    }
    
    /// <summary>
    /// Unity calls this when the component is added or reset in the editor; the default syncs
    /// position and rotation without scale.
    /// </summary>
    void Reset()
    {
        mainTransformSyncSetting.settings.bSyncPosition = true;
        mainTransformSyncSetting.settings.bSyncRotation = true;
        mainTransformSyncSetting.settings.bSyncScale = false;
    }

    //Temp function to default setup it so player doesnt see the glitchy looking thing as it constructs a default Transform sync instead of a custom received one
    public void TempDefaultSetup()
    {
        mainTransformSyncSetting.settings.bSyncPosition = true;
        mainTransformSyncSetting.settings.bSyncRotation = true;
        mainTransformSyncSetting.settings.bSyncScale = false;
        // If Setup already ran, the flags above change but the entries and messages built from the
        // old flags stay as they were.
        if (!bSetup)
            Setup();
    }
    
    /// <summary>
    /// Copies mod-supplied settings into the serialized fields and rebuilds the external entries as
    /// new objects; it only shapes the sync if Setup has not run yet.
    /// </summary>
    public void SetupViaMod(ModWobblyLife.Network.ModTransformSync modTransformSync)
    {
        
        rotationCompression = modTransformSync.GetRotationCompression();
        bUseChildTransformPositionCompression = modTransformSync.IsUseChildTransformPositionCompression();
        networkPriory = modTransformSync.GetNetworkPriory();
        mainTransformSyncSetting.SetupViaMod(modTransformSync.GetMainTransformSyncSetting());

        ModWobblyLife.Network.ModExtTransformSyncSetting[] modExtTransformSyncSettings = modTransformSync.GetExternalTransformsToSync();
        this.externalTransformsToSync = new ExtTransformSyncSetting[modExtTransformSyncSettings.Length];
        for (int i = 0; i < modExtTransformSyncSettings.Length; i++)
        {
            this.externalTransformsToSync[i] = new ExtTransformSyncSetting();
            this.externalTransformsToSync[i].SetupViaMod(modExtTransformSyncSettings[i]);
        }
    }

    /// <summary>
    /// Marks the handle destroyed for the master sync and stops the return-to-zero coroutine, which
    /// was started on the NetworkCoroutine instance and not on this component.
    /// </summary>
    private void OnDestroy()
    {
        if (nonUnity is not null)
        {
            nonUnity.bDestroyed = true;
        }
        if (clientReturnToZeroCoroutine is not null && NetworkCoroutine.InstanceExists)
        {
            NetworkCoroutine.GetRawInstance().StopCoroutine(clientReturnToZeroCoroutine);
            clientReturnToZeroCoroutine = null;
        }
    }

    void OnEnable()
    {
        if (nonUnity is not null)
        {
            nonUnity.bDontSync = false;
        }
    }

    void OnDisable()
    {
        if (nonUnity is not null)
        {
            nonUnity.bDontSync = true;
        }
        // Clearing the initial flag makes the next snapshot snap instead of interpolate, and
        // dropping the coroutine handle lets OnSnapshot start a fresh ClientLerp through ??=
        // later.
        HardSnapNextUpdate();
        clientUpdateCoroutine = null;
    }

    /// <summary>
    /// Stamps the network ID into all four messages.
    /// </summary>
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        var id = networkObject.GetNetworkID();
        newSyncMessage.networkObjectid = id;
        previousSyncMessage.networkObjectid = id;
        currentSyncMessage.networkObjectid = id;
        optimizedPhysicsSyncMessage.networkObjectid = id;
        
        // The static flag means only the first NetworkStart to reach this point fetches the master
        // sync.
        if (!bMasterTransformSyncInit)
        {
            bMasterTransformSyncInit = true;
            masterTransformSync = WobblyNetworkManager.Instance.GetHawkMasterTransformSync();
        }   
    }

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        // Server: registers once with the master sync; a second NetworkPost on the same component
        // only logs an error.
        if (networkObject.IsServer())
        {
            if (!bAssigned)
            {
                bAssigned = true;
                nonUnity = new HawkTransformSyncNonUnity(this);
                nonUnity.bDontSync = !gameObject.activeInHierarchy;
                // The chunk is taken from the world position at this moment and also stored in
                // currentChunkAssigned.
                masterTransformSync.Assign(nonUnity, currentChunkAssigned = WorldManager.WorldToChunkSpace(transform.position));
            }
            else
            {
                Debug.LogError("Something has gone wrong: " + gameObject.name, gameObject);
            }
        }
        else
        {
            
            // Client, for non-scene objects that send their transform: before the first snapshot
            // the object is parked at local height 10000, and ClientReturnToZero puts it back at
            // the local origin after 3 seconds unless OnSnapshot stops it first.
            if (!networkObject.IsSceneNetworkObject() && networkObject.GetNetworkBehaviour().GetSendTransform())
            {
                if (!bHasRecievedInitial && mainTransformSyncSetting.settings.bSyncPosition)
                {
                    gameObject.transform.localPosition = new Vector3(0, 10000, 0);
                    clientReturnToZeroCoroutine = NetworkCoroutine.Instance.StartCoroutine(ClientReturnToZero());   
                }
            }
        }
    }
    
    IEnumerator ClientReturnToZero()
    {
        yield return  ReturnToZeroSeconds;
        // Unity's bool check fails for a destroyed component or GameObject, so a destroyed object
        // is left alone.
        if (this && gameObject)
        {
            gameObject.transform.localPosition = new Vector3(0, 0, 0);   
        }
        clientReturnToZeroCoroutine = null;
    }

    /// <summary>
    /// Runs once per frame until lerpDelta exceeds 1; progress is the time since the snapshot tick
    /// divided by one fixedDeltaTime. Example: fixedDeltaTime 0.02 and tick at 10.00 give 0.5 at
    /// 10.01; at 10.025 the value 1.25 is clamped to 1 for the final pose and the loop ends.
    /// </summary>
    IEnumerator ClientLerp()
    {
        while (lerpDelta <= 1.0f)
        {
            yield return null;
            lerpDelta = (Time.time - lastFixedDeltaTimeTick) / (Time.fixedDeltaTime * 1);
            ClientLerp(lerpDelta);
        }
        clientUpdateCoroutine = null;
    }

    /// <summary>
    /// Writes an interpolated pose for every synced transform, touching only enabled components;
    /// because lerpDelta is clamped to 0..1 first, the unclamped Lerp and Slerp stay between the
    /// two snapshots, and 1 lands exactly on currentSnapshot.
    /// </summary>
    void ClientLerp(float lerpDelta)
    {
        if (currentSnapshot is null) return;
        
        //We dont wanna lerp all the way if its the first snapshot
        lerpDelta = Mathf.Clamp01(lerpDelta);
        
        // Counts by the message list and indexes transformSyncSettings with the same i, relying on
        // the two being built together in Setup.
        var count = newSyncMessage.transformsMessages.Count;
        for (int i = 0; i < count; i++)
        {
            ExtTransformSyncSetting transformSetting = transformSyncSettings[i];
            if (transformSetting is null) continue;
            TransformSyncSetting syncSettings = transformSetting.syncSettings;
            if (syncSettings is null || !syncSettings.settings.IsValid()) continue;
            if (syncSettings.settings.bSyncPosition)
                transformSetting.transform.localPosition = Vector3.LerpUnclamped(previousSnapshot.transformsMessages[i].position, currentSnapshot.transformsMessages[i].position, lerpDelta);

            if (syncSettings.settings.bSyncRotation) 
                transformSetting.transform.localRotation = Quaternion.SlerpUnclamped(previousSnapshot.transformsMessages[i].rotation, currentSnapshot.transformsMessages[i].rotation, lerpDelta);

            if (syncSettings.settings.bSyncScale) 
                transformSetting.transform.localScale = Vector3.LerpUnclamped(previousSnapshot.transformsMessages[i].scale, currentSnapshot.transformsMessages[i].scale, lerpDelta);
        }
    }

    /// <summary>
    /// Receives the next client snapshot with its tick time; Setup runs lazily here so the message
    /// lists exist before the count comparison.
    /// </summary>
    public void OnSnapshot(TransformsSyncMessage snapshot, float lastFixedDeltaTimeTick, bool bSkipping)
    {
        this.lastFixedDeltaTimeTick = lastFixedDeltaTimeTick;
        if(!bSetup) Setup();
        // Snapshots shift only when the received count matches the local entry count; otherwise
        // they keep their old values but the rest of the method still runs.
        if (currentSnapshot is not null && snapshot.transformsMessages.Count == newSyncMessage.transformsMessages.Count)
        {
            for (int i = 0; i < newSyncMessage.transformsMessages.Count; i++)
            {
                TransformMessage snapshotTransformMessage = snapshot.transformsMessages[i];
                TransformMessage previousSnapshotMessage = previousSnapshot.transformsMessages[i];
                TransformMessage currentSnapshotMessage = currentSnapshot.transformsMessages[i];

                // Only position, rotation and scale are copied; the sync flags of the snapshot
                // messages stay as Setup made them, and each updated element is stored back into
                // its list.
                previousSnapshotMessage.position = currentSnapshotMessage.position;
                previousSnapshotMessage.rotation = currentSnapshotMessage.rotation;
                previousSnapshotMessage.scale = currentSnapshotMessage.scale;
                
                currentSnapshotMessage.position = snapshotTransformMessage.position;
                currentSnapshotMessage.rotation = snapshotTransformMessage.rotation;
                currentSnapshotMessage.scale = snapshotTransformMessage.scale;
                
                previousSnapshot.transformsMessages[i] = previousSnapshotMessage;
                currentSnapshot.transformsMessages[i] = currentSnapshotMessage;
            }
        }

        // Any snapshot cancels the pending return to the local origin.
        if (clientReturnToZeroCoroutine is not null)
        {
            NetworkCoroutine.Instance.StopCoroutine(clientReturnToZeroCoroutine);
            clientReturnToZeroCoroutine = null;
        }
        
        // First snapshot, or first after HardSnapNextUpdate: applies currentSnapshot at once with
        // delta 1, stops a running interpolation and fires onRecievedInitial.
        if (!bHasRecievedInitial)
        {
            lerpDelta = 1.0f;
            ClientLerp(lerpDelta);
            bHasRecievedInitial = true;
            timeSinceInitial = Time.time;
            if (clientUpdateCoroutine is not null)
            {
                StopCoroutine(clientUpdateCoroutine);
                clientUpdateCoroutine = null;
            }
            onRecievedInitial?.Invoke();
        }
        else
        {
            // Later snapshots restart interpolation from 0; ??= keeps a running coroutine, which
            // reads the new endpoints on its next frame. An inactive object cannot start
            // coroutines, so it snaps instead.
            if (gameObject.activeInHierarchy)
            {
                lerpDelta = 0.0f;
                clientUpdateCoroutine ??= StartCoroutine(ClientLerp());
            }
            else
            {
                lerpDelta = 1.0f;
                ClientLerp(lerpDelta);
            }
        }
    }

    /// <summary>
    /// Hands this object's snapshots to the HawkTransformSync on the replacement as clones carrying
    /// the replacement's network ID, and marks it as having received its initial snapshot so its
    /// next OnSnapshot interpolates instead of snapping.
    /// </summary>
    void OnReplacement(HawkNetworkObject replacementObject)
    {
        if (replacementObject is null && bSetup) return;
        var r = replacementObject.GetNetworkBehaviour();
        if (r && currentSnapshot is not null && previousSnapshot is not null)
        {
            var hawkSync = r.GetComponent<HawkTransformSync>();
            if (hawkSync)
            {
                hawkSync.currentSnapshot = (TransformsSyncMessage) currentSnapshot.Clone();
                hawkSync.previousSnapshot = (TransformsSyncMessage) previousSnapshot.Clone();
                hawkSync.currentSnapshot.networkObjectid = replacementObject.GetNetworkID();
                hawkSync.previousSnapshot.networkObjectid = replacementObject.GetNetworkID();
                hawkSync.bHasRecievedInitial = true;
            }
        }
    }
    
    
    //Optimize me if you need to :]
    public bool HasChangedSinceLastUpdate(bool bUseLastFrame = false)
    {
        if (!bSyncEnabled) return false;
        if (!bSetup) Setup();

        // With bUseLastFrame and bLastFrame both true, every entry takes the first branch and is
        // copied wholesale; with bUseLastFrame true and bLastFrame false no entry is tested and
        // the result is false.
        bool bChanged = bUseLastFrame && bLastFrame;
        var count = transformSyncSettings.Count;
        for (int i = 0; i < count; i++)
        {
            ExtTransformSyncSetting transformSetting = transformSyncSettings[i];
            TransformMessage message = newSyncMessage.transformsMessages[i];
            if (bChanged)
            {
                bChanged = bHasChangedSinceStartup = true;
                bLastFrame = true;
                ApplyChange(transformSetting, ref message);
                newSyncMessage.transformsMessages[i] = message;
                continue;
            }

            // Entries are tested until one changes; every entry after it takes the branch above
            // and is copied without a tolerance test. Example with three entries: entry 0 within
            // tolerance keeps its old message, entry 1 moved and is stored, entry 2 is copied as
            // is, and the call returns true.
            if (!bUseLastFrame && HasChangedSincePreviousUpdate(transformSetting, ref message))
            {
                bChanged = bHasChangedSinceStartup = true;
                bLastFrame = true;
                newSyncMessage.transformsMessages[i] = message;
            }
            else
            {
                // Reached only while no change has been found, so when entries exist bLastFrame
                // ends false exactly when none changed.
                bLastFrame = false;
            }
        }
        return bChanged;
    }

    /// <summary>
    /// Samples only the flagged components and writes them into message only on change, so slow
    /// drift builds up against the last stored value. Example: moving 0.0004 per call gives a
    /// squared distance of 1.6e-7, under the 2.5e-7 threshold, so the second call at 0.0008
    /// (6.4e-7) reports the change.
    /// </summary>
    bool HasChangedSincePreviousUpdate(ExtTransformSyncSetting transformSyncSetting, ref TransformMessage message)
    {
        bool bChanged = false;
        Vector3 position = default;
        Quaternion rotation = default;
        Vector3 scale = default;
        if (message.bSyncPosition) position = transformSyncSetting.transform.localPosition;
        if (message.bSyncRotation) rotation = transformSyncSetting.transform.localRotation;
        if (message.bSyncScale) scale = transformSyncSetting.transform.localScale;

        // Non-kinematic rigidbodies skip the tolerances: they count as changed on every call while
        // awake and once more on the call where they fall asleep.
        if (transformSyncSetting.bHasRigidbody && !transformSyncSetting.rigidbody.isKinematic)
        {
            var isSleeping = transformSyncSetting.rigidbody.IsSleeping();
            bChanged = !isSleeping || isSleeping != transformSyncSetting.bSleepingLastFrame;
            transformSyncSetting.bSleepingLastFrame = isSleeping;
        }
        else
        {
            // Checks stop at the first component past its tolerance; all flagged components are
            // still written below.
            if (!bChanged && transformSyncSetting.syncSettings.settings.bSyncPosition)
                bChanged |= (position - message.position).sqrMagnitude >= NetMovementPositionToleranceSqr;
            
            if (!bChanged && transformSyncSetting.syncSettings.settings.bSyncRotation)
            {
                // The value is an angle in degrees, compared directly against the rotation
                // tolerance.
                var sqrMagnitude = Quaternion.Angle(rotation, message.rotation);
                bChanged |= sqrMagnitude >= NetMovementRotationTolerance;
            }

            if (!bChanged && transformSyncSetting.syncSettings.settings.bSyncScale)
                bChanged |= (scale - message.scale).sqrMagnitude >= NetMovementPositionToleranceSqr;
        }

        if (bChanged)
        {
            if (message.bSyncPosition)
            {
                message.position = position;
            }
            if (message.bSyncRotation)
            {
                message.rotation = rotation;
            }
            if (message.bSyncScale)
            {
                message.scale = scale;
            }
        }

        return bChanged;
    }

    /// <summary>
    /// Copies the flagged components with no tolerance test, for entries after the first detected
    /// change or for a forced resend.
    /// </summary>
    void ApplyChange(ExtTransformSyncSetting transformSetting, ref TransformMessage messsage)
    {
        if (messsage.bSyncPosition) messsage.position = transformSetting.transform.localPosition;
        if (messsage.bSyncRotation) messsage.rotation = transformSetting.transform.localRotation;
        if (messsage.bSyncScale) messsage.scale = transformSetting.transform.localScale;
    }

    /// <summary>
    /// Makes the next HasChangedSinceLastUpdate(true) call report a change and copy every entry.
    /// </summary>
    public void MarkDirty()
    {
        bLastFrame = true;
    }

    /// <summary>
    /// Makes the next OnSnapshot snap and re-fire onRecievedInitial, and HasRecievedInitial returns
    /// false on clients until then.
    /// </summary>
    public void HardSnapNextUpdate()
    {
        bHasRecievedInitial = false;
    }

    public NetworkPriory GetNetworkPriory()
    {
        return networkPriory;
    }
    
    public TransformsSyncMessage GetNewMessage()
    {
        return newSyncMessage;
    }
    
    public TransformsSyncMessage GetPreviousMessage()
    {
        return previousSyncMessage;
    }
    
    public TransformsSyncMessage GetOptimizedPhysicsMessage()
    {
        return optimizedPhysicsSyncMessage;
    }

    public TransformsSyncMessage GetCurrentMessage()
    {
        return currentSyncMessage;
    }

    public HawkNetworkObject GetNetworkObject()
    {
        return networkObject;
    }

    /// <summary>
    /// True on the server regardless of snapshots; &amp;&amp; binds before ||.
    /// </summary>
    public bool HasRecievedInitial()
    {
        return bHasRecievedInitial || networkObject is not null && networkObject.IsServer();
    }

    public bool HasRecievedInitialWithDelay()
    {
        // On clients this also requires 0.1 seconds since the first snapshot, measured from
        // timeSinceInitial.
        return (bHasRecievedInitial && Time.time - timeSinceInitial >= 0.1f) || networkObject is not null && networkObject.IsServer();
    }

    public bool HasChangedSinceStartup()
    {
        return bHasChangedSinceStartup;
    }

    public void SetNetworkPriory(NetworkPriory networkPriory)
    {
        this.networkPriory = networkPriory;
    }

    /// <summary>
    /// When false, HasChangedSinceLastUpdate returns false at once and leaves every message
    /// untouched.
    /// </summary>
    public void SetSyncEnabled(bool bSyncEnabled)
    {
        this.bSyncEnabled = bSyncEnabled;
    }
}
