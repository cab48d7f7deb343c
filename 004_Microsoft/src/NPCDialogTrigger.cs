/*
 * Trigger components that play dialog assets on a PlayerNPCDialog found on this object or a parent
 * when a collider on a masked layer enters a ColliderTriggerEvent. The machine that sees the enter
 * throttles it to once per second and sends an RPC to all receivers. Each receiver then checks the
 * predicate and whether the NPC is free or may be replaced before calling PlayDialog. The plain
 * trigger plays one asset and offers an override hook. The Random and Sequential variants send an
 * array index so every receiver plays the same entry, and the TimeOfDay variant adds a day-night
 * window to the predicate.
 */
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Behaour for playing dialog on PlayerNPCDialog
/// </summary>
public class PlayerNPCDialogTrigger : HawkNetworkSubBehaviour
{
    /// <summary>
    /// RPC id returned by RegisterRPC; SendRPC uses it to reach ClientTriggerDialog.
    /// </summary>
    private byte RPC_CLIENT_TRIGGER_DIALOG;

    [SerializeField] private NPCDialogScriptableObject dialogData = null;
    [SerializeField] private NPCDialogType dialogType = NPCDialogType.Normal;

    [SerializeField] private ColliderTriggerEvent triggerEvent = null;

    [SerializeField] private LayerMask collisionMask;

    [SerializeField] private bool bReplacePreviousDialog;

    [SerializeField] private PredicateComponent predicate;

    private PlayerNPCDialog playerNPCDialog;

    /// <summary>
    /// Time.time of the last trigger sent from this machine, used for the one-second throttle.
    /// </summary>
    private float previousTriggerTime;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_TRIGGER_DIALOG = networkObject.RegisterRPC(ClientTriggerDialog);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Looked up once here; receivers ignore the RPC if none was found.
        playerNPCDialog = gameObject.GetComponentElseParent<PlayerNPCDialog>();
        if (triggerEvent)
        {
            triggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        }
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Tests the collider's layer bit against collisionMask; layer 8, for example, is bit 256.
        if (((1 << collider.gameObject.layer) & collisionMask) != 0)
        {
            if (this.networkObject == null) return;

            if (Time.time - previousTriggerTime >= 1f)
            {
                previousTriggerTime = Time.time;
                this.networkObject.SendRPC(RPC_CLIENT_TRIGGER_DIALOG, RPCRecievers.All);
            }
        }
    }

    private void ClientTriggerDialog(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!playerNPCDialog)
            return;

        if (IsAllowedToPlay())
        {
            // Plays when the NPC is idle or, with replacing enabled, when the current dialog came
            // from another caller; a trigger never restarts its own dialog.
            if (!playerNPCDialog.IsPlayingDialog() || (bReplacePreviousDialog && playerNPCDialog.GetLastCaller() != this))
            {
                // An override takes effect only when it returns a dialog asset; otherwise its type
                // and replace flag are ignored.
                GetOverrideDialog(out NPCDialogScriptableObject dialog, out NPCDialogType dialogType, out bool bReplacePreviousDialog);
                if (dialog)
                {
                    playerNPCDialog.PlayDialog(dialog, dialogType, bReplacePreviousDialog, this);
                    return;
                }

                playerNPCDialog.PlayDialog(dialogData, this.dialogType, this.bReplacePreviousDialog, this);
            }
        }
    }

    public virtual bool IsAllowedToPlay()
    {
        return !predicate || predicate.IsTrue();
    }
    
    /// <summary>
    /// The default hook returns no dialog, so the serialized settings are used; subclasses can
    /// supply another asset.
    /// </summary>
    public virtual void GetOverrideDialog(out NPCDialogScriptableObject dialog, out NPCDialogType dialogType, out bool bReplacePreviousDialog)
    {
        dialog = null;
        dialogType = NPCDialogType.None;
        bReplacePreviousDialog = false;
    }
}

public class PlayerNPCDialogTriggerRandom : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_TRIGGER_DIALOG;

    [SerializeField] private NPCDialogScriptableObject[] dialogData = null;
    [SerializeField] private NPCDialogType dialogType = NPCDialogType.Normal;

    [SerializeField] private ColliderTriggerEvent triggerEvent = null;

    [SerializeField] private LayerMask collisionMask;
    [SerializeField] private bool bReplacePreviousDialog;

    [SerializeField] private PredicateComponent predicate;

    private PlayerNPCDialog playerNPCDialog;

    private float previousTriggerTime;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_TRIGGER_DIALOG = networkObject.RegisterRPC(ClientTriggerDialog, RPCValidateMask.None); // Allow the client to trigger it
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        playerNPCDialog = gameObject.GetComponentElseParent<PlayerNPCDialog>();
        if (triggerEvent)
        {
            triggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        }
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (((1 << collider.gameObject.layer) & collisionMask) != 0)
        {
            if (this.networkObject == null) return;

            // Unlike the plain trigger, the sender also stays quiet while the NPC is already
            // talking.
            if (playerNPCDialog.IsPlayingDialog())
                return;

            if (Time.time - previousTriggerTime >= 1f && dialogData.Length > 0)
            {
                previousTriggerTime = Time.time;
                // The sender picks the index so every receiver plays the same asset; an empty
                // array sends nothing.
                int index = Random.Range(0, dialogData.Length);
                this.networkObject.SendRPC(RPC_CLIENT_TRIGGER_DIALOG, RPCRecievers.All, index);
            }
        }
    }

    private void ClientTriggerDialog(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!playerNPCDialog)
            return;

        if (IsAllowedToPlay())
        {
            int index = reader.ReadInt32();
            // An index outside the array is ignored.
            if (dialogData == null || index < 0 || index >= dialogData.Length)
                return;

            if (!playerNPCDialog.IsPlayingDialog() || (bReplacePreviousDialog && playerNPCDialog.GetLastCaller() != this))
            {
                playerNPCDialog.PlayDialog(dialogData[index], dialogType, bReplacePreviousDialog, this);
            }
        }
    }

    public virtual bool IsAllowedToPlay()
    {
        return !predicate || predicate.IsTrue();
    }
}

public class PlayerNPCDialogTriggerSequential : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_TRIGGER_DIALOG;

    [SerializeField] private NPCDialogScriptableObject[] dialogData = null;
    [SerializeField] private NPCDialogType dialogType = NPCDialogType.Normal;

    [SerializeField] private ColliderTriggerEvent triggerEvent = null;

    [SerializeField] private LayerMask collisionMask;
    [SerializeField] private bool bReplacePreviousDialog;

    [SerializeField] private PredicateComponent predicate;

    private PlayerNPCDialog playerNPCDialog;

    /// <summary>
    /// Next array index to send; it advances only on the machine where the trigger fires.
    /// </summary>
    private int dialogDataIndex;
    private float previousTriggerTime;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_TRIGGER_DIALOG = networkObject.RegisterRPC(ClientTriggerDialog, RPCValidateMask.None); //Allow the client to trigger it
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        playerNPCDialog = gameObject.GetComponentElseParent<PlayerNPCDialog>();
        if (triggerEvent)
        {
            triggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        }
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (((1 << collider.gameObject.layer) & collisionMask) != 0) // In mask?
        {
            if (this.networkObject == null) return;

            if (playerNPCDialog.IsPlayingDialog())
                return;
            
            if(Time.time - previousTriggerTime >= 1f)
            {
                previousTriggerTime = Time.time;
                // Sends the current index, then advances it.
                this.networkObject.SendRPC(RPC_CLIENT_TRIGGER_DIALOG, RPCRecievers.All, dialogDataIndex++);
            }
        }

        // Wraps after the last entry, so with three assets the sent indices go 0, 1, 2, 0. This
        // check runs on every enter, whether or not the layer matched.
        if(dialogDataIndex >= dialogData.Length)
            dialogDataIndex = 0;
    }

    private void ClientTriggerDialog(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!playerNPCDialog)
            return;

        if (IsAllowedToPlay())
        {
            int index = reader.ReadInt32();
            if (dialogData == null || index < 0 || index >= dialogData.Length)
                return;

            if (!playerNPCDialog.IsPlayingDialog() || (bReplacePreviousDialog && playerNPCDialog.GetLastCaller() != this))
            {
                playerNPCDialog.PlayDialog(dialogData[index], dialogType, bReplacePreviousDialog, this);
            }
        }
    }

    public virtual bool IsAllowedToPlay()
    {
        return !predicate || predicate.IsTrue();
    }
}

public class PlayerNPCDialogTriggerTimeOfDay : PlayerNPCDialogTrigger
{
    [SerializeField, DayNightCycleTime]
    private float fromTime;
    [SerializeField, DayNightCycleTime]
    private float toTime;

    /// <summary>
    /// Adds the day-night window to the base predicate; with no DayNightCycle instance the trigger
    /// never plays.
    /// </summary>
    public override bool IsAllowedToPlay()
    {
        return base.IsAllowedToPlay() && DayNightCycle.Instance && DayNightCycle.Instance.IsBetweenTwoTime(fromTime, toTime);
    }
}
