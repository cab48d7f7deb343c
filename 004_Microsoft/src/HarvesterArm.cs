/*
 * Drives a harvester arm on a hinge joint and a crop progress bar, and keeps both in step over the
 * network. Raising or lowering sets the hinge spring target, and a coroutine then watches the
 * angle from the rest pose until the move ends. The server reports raised and moving state to
 * other peers, and clients forward raise requests to the server. Each harvest adds a quarter to
 * the progress, animated over half a second. Reaching full returns the spawn point and animates
 * the bar back to zero. The arm sound starts when movement begins and is cued to finish when it
 * ends.
 */
using HawkNetworking;
using FMODUnity;
using UnityEngine;
using System.Collections;
using FMOD.Studio;

[DisallowMultipleComponent, RequireComponent(typeof(HingeJoint))]
public class HarvesterArm : MonoBehaviour
{
    private const int MIN_HARVEST = 4;
    const float HARVEST_PROGRESS_INCREMENTS = 0.25f;

    /// <summary>
    /// The shader property id is cached, so the progress float is set without a string lookup each
    /// time.
    /// </summary>
    private static int Shader_Progressid = Shader.PropertyToID("_Progress");

    [SerializeField, EventRef]
    string sound = "event:/Vehicles/Farming_HarvesterArm";
    [SerializeField, EventRef]
    string cropPoppingOutSound = "event:/Vehicles/Farming_CropPoppingOut";
    [SerializeField]
    private Transform spawnPoint;
    [SerializeField]
    private Transform progressBar;

    private HingeJoint hingeJoint;
    private bool bRaised;
    /// <summary>
    /// Handle of the running WaitTillMovingIsComplete, kept so a new raise or lower can stop the
    /// previous watcher.
    /// </summary>
    private Coroutine raisingCoroutine;
    private bool bMoving = false;
    /// <summary>
    /// Rest pose captured in Awake. WaitTillMovingIsComplete measures the arm angle against it.
    /// </summary>
    private Quaternion closedRotation;

    private HawkNetworkObject networkObject;
    private EventInstance eventInstance;

    private Coroutine smoothSetProgressBarCoroutine;
    /// <summary>
    /// Stored progress in 0..1. On a reset it becomes 0 at once, even while the bar is still
    /// animating toward full.
    /// </summary>
    private float progress;
    private Material progressMaterial;

    byte RPC_CLIENT_UPDATE_RAISING;
    byte RPC_SERVER_SET_RAISE_ARM;
    byte RPC_CLIENT_SET_HARVEST_PROGRESS;
    byte RPC_CLIENT_ON_HARVESTED;

    /// <summary>
    /// Raised after every state change, on the server and on clients, with the same two flags.
    /// </summary>
    public HavesterArmRaised onHavesterArmUpdated;
    public delegate void HavesterArmRaised(bool bRaised, bool bMoving);

    private void Awake()
    {
        hingeJoint = GetComponent<HingeJoint>();
        closedRotation = transform.localRotation;
        // networkObject is still null here, so only the local spring and watcher are set up and
        // nothing is sent.
        SetArmRaised(false);

        HawkNetworkBehaviour networkBehaviour = GetComponentInParent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
            networkBehaviour.networkStart.AddCallback(NetworkStart);
        }

        if(progressBar)
        {
            MeshRenderer meshRenderer = progressBar.GetComponent<MeshRenderer>();
            if(meshRenderer)
            {
                // Reading .material gives this renderer its own material instance, so setting
                // _Progress does not change other renderers that share the asset.
                progressMaterial = meshRenderer.material;
            }
        }
        // bServerReplicate is false, so this call passes the null-networkObject guard in
        // SetHarvestProgress and draws an empty bar.
        SetHarvestProgress(0, false, false);
    }

    private void OnDestroy()
    {
        if (eventInstance.isValid())
        {
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            eventInstance.release();
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_UPDATE_RAISING = networkObject.RegisterRPC(ClientUpdateRaising);
        RPC_SERVER_SET_RAISE_ARM = networkObject.RegisterRPC(ServerSetRaiseArm);
        RPC_CLIENT_SET_HARVEST_PROGRESS = networkObject.RegisterRPC(ClientSetHarvestProgress);
        RPC_CLIENT_ON_HARVESTED = networkObject.RegisterRPC(ClientOnHarvested);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void OnHavesterArmUpdated(bool bRaised, bool bMoving)
    {
        this.bRaised = bRaised;
        this.bMoving = bMoving;

        // Only the server replicates. Clients reach this method from ClientUpdateRaising or from
        // their own WaitTillMovingIsComplete, and they must not resend.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_UPDATE_RAISING, true, RPCRecievers.Others, bRaised, bMoving);
        }

        if (bMoving)
        {
            // One instance is created per movement. A repeated call while moving finds it valid
            // and does nothing.
            if (!eventInstance.isValid())
            {
                // These Lift Start and Complete are baked into the sound.
                eventInstance = RuntimeManager.CreateInstance(sound);
                RuntimeManager.AttachInstanceToGameObject(eventInstance, transform, GetComponent<Rigidbody>());
                eventInstance.start();
            }
        }
        else
        {
            if (eventInstance.isValid())
            {
                // These Lift Start and Complete are baked into the sound.
                eventInstance.triggerCue();
                eventInstance.release();
                eventInstance.clearHandle();
            }
        }

        onHavesterArmUpdated?.Invoke(bRaised, bMoving);
    }

    private IEnumerator WaitTillMovingIsComplete()
    {
        // This local flag is separate from the field. The field changes only through
        // OnHavesterArmUpdated once the loop ends.
        bool bMoving = true;
        while (bMoving)
        {
            float diff = Quaternion.Angle(closedRotation, transform.localRotation);
            // A raise counts as finished at 80° of the 90° spring target, and a lower at 5° from
            // the closed pose.
            if (bRaised)
            {
                if (diff >= 80)
                {
                    bMoving = false;
                }
            }
            else
            {
                if (diff <= 5)
                {
                    bMoving = false;
                }
            }

            yield return null;
        }

        OnHavesterArmUpdated(bRaised, false);
    }

    private IEnumerator SmoothSetProgressBar(float previousProgress, float targetProgress, bool bResetAfter = false)
    {
        float time = Time.time;
        float lerp = 0;
        // lerp is elapsed time divided by 0.5 s. The loop runs one frame past lerp 1, where
        // Mathf.Lerp clamps, so the bar ends exactly on targetProgress. For example, going from
        // 0.5 to 0.75, at 0.25 s the bar draws 0.625.
        while (lerp <= 1)
        {
            float diff = (Time.time - time);
            lerp = diff / 0.5f;
            float lerpedProgress = Mathf.Lerp(previousProgress, targetProgress, lerp);
            SetHarvestProgress_Internal(lerpedProgress);

            yield return null;
        }

        yield return new WaitForSeconds(0.5f);

        // Only the server commits the settled value. The non-smooth call also replicates it to
        // clients.
        if (networkObject != null && networkObject.IsServer())
        {
            if (!bResetAfter)//Still have progress that needs to be saved
            {
                SetHarvestProgress(targetProgress);
            }
            else
            {
                // Restores the full value so the following smooth reset animates from 1 down to 0
                // instead of jumping.
                progress = targetProgress;
                SetHarvestProgress(0, true);
            }
        }
    }

    public bool ReadyToHarvest(out Transform spawnPoint)
    {
        spawnPoint = null;

        // Each call adds 0.25, so starting from empty the fourth harvest fills the bar. 0.75 +
        // 0.25 = 1 triggers the spawn, while 0.5 + 0.25 = 0.75 only animates.
        float nextProgress = progress + HARVEST_PROGRESS_INCREMENTS;
        if (nextProgress >= 1)//Need to reset and spawn the crops
        {
            spawnPoint = this.spawnPoint;

            // bResetAfter makes SetHarvestProgress store 0 at once, so a harvest arriving during
            // the animation counts from empty.
            SetHarvestProgress(nextProgress, true, true, true);
        }
        else
        {
            SetHarvestProgress(nextProgress, true);
        }

        // This tests the out parameter, which is set only on the full branch, not the serialized
        // field.
        if (spawnPoint)
        {
            // networkObject is dereferenced here, so NetworkStart must have run before this is
            // called.
            networkObject.SendRPC(RPC_CLIENT_ON_HARVESTED, RPCRecievers.All);
            return true;
        }

        return false;
    }

    public void SetArmRaised(bool bRaised)
    {
        if (hingeJoint)
        {
            JointSpring spring = hingeJoint.spring;
            spring.spring = 1500;
            spring.damper = 2500;
            // The targets are 90° raised and 0° lowered, matching the thresholds in
            // WaitTillMovingIsComplete.
            spring.targetPosition = bRaised ? 90 : 0;
            hingeJoint.spring = spring;

            this.bRaised = bRaised;

            if (raisingCoroutine != null)
            {
                StopCoroutine(raisingCoroutine);
            }

            raisingCoroutine = StartCoroutine(WaitTillMovingIsComplete());
        }

        // networkObject is null before NetworkStart, as in the call from Awake, so such calls stay
        // local.
        if (networkObject != null)
        {
            if (networkObject.IsServer())
            {
                OnHavesterArmUpdated(bRaised, true);
            }
            else
            {
                // A client moves its own joint at once and asks the server, which repeats this
                // method and broadcasts the state.
                networkObject.SendRPC(RPC_SERVER_SET_RAISE_ARM, RPCRecievers.Server, bRaised);
            }
        }
    }

    private void SetHarvestProgress(float progress, bool bSmooth = false, bool bServerReplicate = true, bool bResetAfter = false)
    {
        // Replicated calls are dropped until NetworkStart. Only calls with bServerReplicate false,
        // as in Awake, draw before then.
        if (networkObject == null && bServerReplicate)
        {
            return;
        }

        // A new replicated update cancels any running bar animation, including its pending server
        // commit.
        if (smoothSetProgressBarCoroutine != null && bServerReplicate)
        {
            StopCoroutine(smoothSetProgressBarCoroutine);
        }

        // The parameter shadows the field. From here, progress is the clamped new value and
        // this.progress is the stored one, which the animation uses as its start.
        progress = Mathf.Clamp01(progress);
        if (bSmooth)
        {
            smoothSetProgressBarCoroutine = StartCoroutine(SmoothSetProgressBar(this.progress, progress, bResetAfter));

            if(!bResetAfter)
            {
                this.progress = progress;
            }
            else
            {
                this.progress = 0;
            }
        }
        else
        {
            if (!bResetAfter)
            {
                this.progress = progress;
            }
            else
            {
                this.progress = 0f;
            }

            SetHarvestProgress_Internal(progress);
        }

        if(bServerReplicate && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_HARVEST_PROGRESS, true, RPCRecievers.Others, progress, bSmooth);
        }
    }

    private void SetHarvestProgress_Internal(float progress)
    {
        if (progressBar)
        {
            // Scales the bar along local z: 0 collapses it and 1 is full length.
            progressBar.transform.localScale = new Vector3(1, 1, progress);
        }

        if(progressMaterial)
        {
            progressMaterial.SetFloat(Shader_Progressid, progress);
        }
    }

    float GetHarvestProgress()
    {
        return progress;
    }

    public bool IsMoving()
    {
        return bMoving;
    }

    public bool IsRaising()
    {
        return bRaised;
    }

    /// <summary>
    /// Runs on every peer, server included, because ReadyToHarvest sends to all.
    /// </summary>
    private void ClientOnHarvested(HawkNetReader reader, HawkRPCInfo info)
    {
        if (spawnPoint)
        {
            RuntimeManager.PlayOneShotAttached(cropPoppingOutSound, spawnPoint.gameObject);
        }
    }

    private void ClientUpdateRaising(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied this state before sending it.
        if (networkObject.IsServer())
            return;

        bool bRaised = reader.ReadBoolean();
        bool bMoving = reader.ReadBoolean();
        OnHavesterArmUpdated(bRaised, bMoving);
    }

    private void ServerSetRaiseArm(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
            return;

        // The server then moves its own joint and broadcasts the state to the other peers.
        SetArmRaised(reader.ReadBoolean());
    }

    private void ClientSetHarvestProgress(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
            return;

        // Reads the values in the order the server wrote them: progress first, then the smooth
        // flag.
        SetHarvestProgress(reader.ReadSingle(), reader.ReadBoolean());
    }
}
