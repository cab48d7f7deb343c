/*
 * Decides on the server whether an NPC can see any player and turns that into a spook level
 * between 0 and 1. The level becomes an icon mode, and every client shows a matching icon and
 * sound. ServerAISimulate runs the sight tests and passes the level to ServerSetSpookOMeter, which
 * chooses the mode. ServerShowIcon sends that mode by RPC, and ClientSetIconMode hands it to
 * ShowIcon_Internal, the only place iconMode is written. NetworkStart must run first: it squares
 * the auto-detect range, hooks OverrideNavMovement into a parent PlayerNPCNavigation so the NPC
 * turns toward where it last saw a player, and registers with NPCDetectionManager.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class PlayerNPCDetection : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Sent over the network as a single byte and cast back by ClientSetIconMode, so the values
    /// must stay within byte range.
    /// </summary>
    public enum PlayerNPCDetectionIconMode : byte
    {
        None,
        Suspicious,
        Spotted,
        Detected,
    }
    /// <summary>
    /// The reason is the PlayerController that was seen when ServerAISimulate is the caller, null
    /// when nobody was seen, or whatever another caller passes, such as a Vector3.
    /// </summary>
    public delegate void NPCDetectionModeCallback(PlayerNPCDetection npc, PlayerNPCDetectionIconMode mode, object reason);
    public delegate void NPCDetectionModeClientCallback(PlayerNPCDetection npc, PlayerNPCDetectionIconMode mode);

    /// <summary>
    /// Rate of change per second: the level rises at 0.8 while a player is detected and falls at
    /// 0.15 otherwise. With a 0.02 s fixed step, going from 0 to 1 takes about 63 steps (1.25 s),
    /// and falling from 1 to below 0.1 takes 300 steps (6 s).
    /// </summary>
    private const float SpookedSpeed = 0.8f;
    private const float NonSpookedSpeed = 0.15f;

    /// <summary>
    /// Shared by all instances and built once in Awake; a value of zero means they have not been
    /// built yet.
    /// </summary>
    private static int DetectMask;
    private static int DetectMask_NoWindows;

    public NPCDetectionModeClientCallback onDetectionModeChanged;
    public NPCDetectionModeCallback onServerDetectionModeChanged;

    byte RPC_CLIENT_SET_ICON_MODE;

    [SerializeField]
    private float fov = 60f;
    [SerializeField]
    private float distance = 20f;
    [SerializeField]
    private float autoDetectDistance = 5f;
    [SerializeField]
    private Transform checkTransform;
    [SerializeField]
    private Transform detectionIconBillboard;
    [SerializeField]
    private Transform detectionIconSpotted;
    [SerializeField]
    private Transform detectionIconSuspicious;
    [SerializeField]
    private Transform detectionIconDetected;
    [SerializeField]
    private PlayerVisibilityRenderer visibilityRenderer;
    [SerializeField]
    [EventRef]
    private string spottedSound = "event:/Objects/BankUnRobbery/Objects_BankUnRobbery_Guards_Spotted";
    [SerializeField]
    [EventRef]
    private string suspiciousSound;
    [SerializeField]
    [EventRef]
    private string caughtSound = "event:/Objects/BankUnRobbery/Objects_BankUnRobbery_Guards_Caught";

    /// <summary>
    /// Holds the last mode applied by ShowIcon_Internal; ServerShowIcon compares against it so that
    /// only changes are sent.
    /// </summary>
    private PlayerNPCDetectionIconMode iconMode;
    private float spookOMeter;
    /// <summary>
    /// Holds the Time.time of the last detection, not an elapsed time.
    /// </summary>
    private float timeSinceSpooked;
    /// <summary>
    /// Target that OverrideNavMovement turns the NPC toward. It is set from the detected player's
    /// position or from a Vector3 reason.
    /// </summary>
    private Vector3 lastKnownPosition;
    /// <summary>
    /// Squared so it can be compared with sqrMagnitude without taking a square root.
    /// </summary>
    private float autoDetectDistanceSqrt;
    private void Awake()
    {
        // Both masks invert a set of layers, so colliders on the listed layers are ignored by the
        // linecasts. The second mask leaves Default out of its list, so Default-layer colliders
        // block only the close-range test.
        if (DetectMask == 0)
        {
            DetectMask = ~LayerMask.GetMask("Audio", "DynamicObject", "Tunnel", "Ragdoll", "Default");
            DetectMask_NoWindows = ~LayerMask.GetMask("Audio", "DynamicObject", "Tunnel", "Ragdoll");
        }
        // Hides the billboard from the start and also fires onDetectionModeChanged with None.
        ShowIcon_Internal(PlayerNPCDetectionIconMode.None);
    }

    #region Networking
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        // The returned id is what ServerShowIcon passes to SendRPC.
        RPC_CLIENT_SET_ICON_MODE = networkObject.RegisterRPC(ClientSetIconMode);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        autoDetectDistanceSqrt = autoDetectDistance * autoDetectDistance;

        PlayerNPCNavigation nav = GetComponentInParent<PlayerNPCNavigation>();
        if (nav)
        {
            // Lets this component take over the navigation step while it wants the NPC to face a
            // player.
            nav.overrideMovement.AddCallback(OverrideNavMovement);
        }
        UnitySingleton<NPCDetectionManager>.Instance.Assign(this);
    }
    #endregion

    private void OnDestroy()
    {
        // Unregisters only when a network object was set, and only if a manager instance still
        // exists.
        if (networkObject != null)
        {
            if (UnitySingleton<NPCDetectionManager>.InstanceExists)
            {
                UnitySingleton<NPCDetectionManager>.GetRawInstance().Unassign(this);
            }
        }
    }

    #region Server
    /// <summary>
    /// Runs one detection step and returns whether any player was detected. Players are tested in
    /// list order, and the loop stops at the first hit, so reason and lastKnownPosition belong to
    /// that player. The level change is scaled by Time.fixedDeltaTime, so each call counts as one
    /// fixed step. An inactive object or a disabled component returns false without changing the
    /// level.
    /// </summary>
    public bool ServerAISimulate()
    {
        if (!gameObject.activeInHierarchy)
        {
            return false;
        }

        if (!enabled)
        {
            return false;
        }

        bool bDetected = false;
        List<PlayerController> players = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
        object reason = null;
        if (players.Count > 0)
        {
            float distanceMinSqrt = distance * distance;

            foreach (PlayerController playerController in players)
            {
                Transform playerTransform = playerController.GetPlayerTransform();
                PlayerCharacter character = playerController.GetPlayerCharacter();
                if (character)
                {
                    PlayerBody body = character.GetPlayerBody();
                    if (body)
                    {
                        // Aims the tests at the head when the character has a body, and otherwise
                        // at the player transform.
                        playerTransform = body.GetHead().transform;
                    }
                }
                if (playerTransform)
                {
                    Vector3 dir = playerTransform.position - checkTransform.position;
                    float sqrMagntitude = dir.sqrMagnitude;
                    dir.Normalize();
                    // Cone test: the player must be within distance, within half the field of view
                    // of checkTransform.forward, and reachable by a clear linecast. With fov 60, a
                    // player up to 30° off forward passes.
                    if (sqrMagntitude < distanceMinSqrt)
                    {
                        if (Vector3.Angle(checkTransform.forward, dir) <= fov * 0.5f)
                        {
                            if (!Physics.Linecast(checkTransform.position, playerTransform.position, DetectMask, QueryTriggerInteraction.Collide))
                            {
                                bDetected = true;
                                reason = playerController;
                            }
                        }

                        // The close-range test ignores the cone, so players behind the NPC count
                        // too. It pins the level at 1, so the addition below pushes it past 1 and
                        // ServerSetSpookOMeter chooses Detected at once.
                        if (sqrMagntitude <= autoDetectDistanceSqrt)
                        {
                            if (!Physics.Linecast(checkTransform.position, playerTransform.position, DetectMask_NoWindows, QueryTriggerInteraction.Collide))
                            {
                                bDetected = true;
                                spookOMeter = 1f;
                                reason = playerController;
                            }
                        }
                    }

                    // Only a detected player updates the timestamp and the position, and any later
                    // players are skipped.
                    if (bDetected)
                    {
                        timeSinceSpooked = Time.time;
                        lastKnownPosition = playerTransform.position;
                        break;
                    }
                }
            }
        }

        if (bDetected)
        {
            spookOMeter += SpookedSpeed * Time.fixedDeltaTime;
        }
        else
        {
            spookOMeter -= NonSpookedSpeed * Time.fixedDeltaTime;
        }

        // The level is passed on even when nobody was detected, so the icon can fall back to
        // Suspicious and then None as the level decays.
        ServerSetSpookOMeter(spookOMeter, bDetected, reason);

        return bDetected;
    }

    /// <summary>
    /// The stored value is clamped to 0..1. At 1 or above, the mode is Detected. From 0.1 up, it is
    /// Spotted while a player is currently seen and Suspicious otherwise. Below 0.1, it is None.
    /// Example: a stored 1 with no detection is passed in as 0.997, so the icon drops from Detected
    /// to Suspicious.
    /// </summary>
    public void ServerSetSpookOMeter(float spookOMeter, bool bDetected, object reason)
    {
        this.spookOMeter = Mathf.Clamp01(spookOMeter);

        if (spookOMeter >= 1f)
        {
            ServerShowIcon(PlayerNPCDetectionIconMode.Detected, reason);
        }
        else if (spookOMeter >= 0.1f)
        {
            if (bDetected)
            {
                ServerShowIcon(PlayerNPCDetectionIconMode.Spotted, reason);
            }
            else
            {
                ServerShowIcon(PlayerNPCDetectionIconMode.Suspicious, reason);
            }
        }
        else
        {
            ServerShowIcon(PlayerNPCDetectionIconMode.None, reason);
        }
    }

    public void ServerShowIcon(PlayerNPCDetectionIconMode mode, object reason)
    {
        // Only the server sends modes; clients receive them through ClientSetIconMode.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (iconMode == mode)
        {
            return;
        }

        // A Vector3 reason replaces the position the NPC turns toward.
        if (reason is Vector3 v)
        {
            lastKnownPosition = v;
        }

        // Goes to all receivers as one byte; the server callback fires after the send and gets the
        // original reason.
        networkObject.SendRPC(RPC_CLIENT_SET_ICON_MODE, RPCRecievers.All, (byte)mode);
        if (onServerDetectionModeChanged != null)
        {
            onServerDetectionModeChanged(this, mode, reason);
        }
    }
    #endregion

    /// <summary>
    /// Applies a mode locally and sets iconMode. For any mode other than None, it shows the
    /// billboard with exactly one of the three icons. It plays that mode's sound unless the
    /// visibility renderer is missing or reports None, or the event path is empty. Then it raises
    /// onDetectionModeChanged. Each icon reference is optional and is skipped when unassigned.
    /// </summary>
    private void ShowIcon_Internal(PlayerNPCDetectionIconMode mode)
    {
        iconMode = mode;
        switch (mode)
        {
            case PlayerNPCDetectionIconMode.None:
                if (detectionIconBillboard)
                {
                    detectionIconBillboard.gameObject.SetActive(false);
                }
                break;
            case PlayerNPCDetectionIconMode.Spotted:
                if (detectionIconBillboard)
                {
                    detectionIconBillboard.gameObject.SetActive(true);
                }
                if (detectionIconSuspicious)
                {
                    detectionIconSuspicious.gameObject.SetActive(false);
                }
                if (detectionIconDetected)
                {
                    detectionIconDetected.gameObject.SetActive(false);
                }
                if (detectionIconSpotted)
                {
                    detectionIconSpotted.gameObject.SetActive(true);
                }
                if (visibilityRenderer && visibilityRenderer.GetVisibility() != PlayerVisibility.None && !string.IsNullOrEmpty(spottedSound))
                {
                    RuntimeManager.PlayOneShot(spottedSound, transform.position);
                }
                break;
            case PlayerNPCDetectionIconMode.Suspicious:
                if (detectionIconBillboard)
                {
                    detectionIconBillboard.gameObject.SetActive(true);
                }
                if (detectionIconSuspicious)
                {
                    detectionIconSuspicious.gameObject.SetActive(true);
                }
                if (detectionIconDetected)
                {
                    detectionIconDetected.gameObject.SetActive(false);
                }
                if (detectionIconSpotted)
                {
                    detectionIconSpotted.gameObject.SetActive(false);
                }
                if (visibilityRenderer && visibilityRenderer.GetVisibility() != PlayerVisibility.None && !string.IsNullOrEmpty(suspiciousSound))
                {
                    RuntimeManager.PlayOneShot(suspiciousSound, transform.position);
                }
                break;
            case PlayerNPCDetectionIconMode.Detected:
                if (detectionIconBillboard)
                {
                    detectionIconBillboard.gameObject.SetActive(true);
                }
                if (detectionIconSuspicious)
                {
                    detectionIconSuspicious.gameObject.SetActive(false);
                }
                if (detectionIconDetected)
                {
                    detectionIconDetected.gameObject.SetActive(true);
                }
                if (detectionIconSpotted)
                {
                    detectionIconSpotted.gameObject.SetActive(false);
                }
                if (visibilityRenderer && visibilityRenderer.GetVisibility() != PlayerVisibility.None && !string.IsNullOrEmpty(caughtSound))
                {
                    RuntimeManager.PlayOneShot(caughtSound, transform.position);
                }
                break;
        }

        if (onDetectionModeChanged != null)
        {
            onDetectionModeChanged(this, mode);
        }
    }

    /// <summary>
    /// Returning true claims this fixed step's movement, which pauses walking in
    /// PlayerNPCNavigation. An inactive object returns true, so a hidden NPC stays still.
    /// </summary>
    bool OverrideNavMovement(PlayerNPCNavigation navigation, Rigidbody rigidbody)
    {
        if (!gameObject.activeInHierarchy)
        {
            return true;
        }

        // For 3 s after the last detection, and for as long as the mode is Detected, the NPC turns
        // toward lastKnownPosition. The height is flattened so the NPC only yaws.
        if (IsWaitingSinceSpooked() || iconMode == PlayerNPCDetectionIconMode.Detected)
        {
            Vector3 fromPos = transform.position;
            Vector3 toPos = lastKnownPosition;
            toPos.y = fromPos.y;
            Quaternion targetRot = Quaternion.LookRotation(toPos - fromPos, Vector3.up);
            // In Detected the NPC snaps straight to the target. Otherwise it closes the gap by
            // Time.fixedDeltaTime * 4 per step, for example 8% per 0.02 s step.
            if (iconMode != PlayerNPCDetectionIconMode.Detected)
            {
                targetRot = Quaternion.Slerp(rigidbody.rotation, targetRot, Time.fixedDeltaTime * 4f);
            }
            rigidbody.MoveRotation(targetRot);
            return true;
        }
        return false;
    }

    void ClientSetIconMode(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the single byte written by ServerShowIcon.
        PlayerNPCDetectionIconMode mode = (PlayerNPCDetectionIconMode)reader.ReadByte();
        ShowIcon_Internal(mode);
    }

    /// <summary>
    /// Draws the sight range in the editor: two edges at half the field of view either side of
    /// forward (rotated around world up), an arc of 11 points between them at distance, and a wire
    /// sphere for the auto-detect range.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (!checkTransform)
        {
            return;
        }

        Gizmos.color = Color.red;

        Vector3 dir = checkTransform.forward;
        float cone = fov * 0.5f;

        Vector3 lineRight = checkTransform.position + Quaternion.AngleAxis(cone, Vector3.up) * dir * distance;
        Gizmos.DrawLine(checkTransform.position, lineRight);

        Vector3 lineLeft = checkTransform.position + Quaternion.AngleAxis(-cone, Vector3.up) * dir * distance;
        Gizmos.DrawLine(checkTransform.position, lineLeft);

        Vector3 iLastPoint = lineLeft;
        const int ArcIterations = 10;
        for (int i = 0; i <= ArcIterations; i++)
        {
            float percent = i / (float)ArcIterations;
            float angleInPercent = Mathf.Lerp(-1f, 1f, percent);
            
            Vector3 iPoint = checkTransform.position + Quaternion.AngleAxis(cone * angleInPercent, Vector3.up) * dir * distance;
            Gizmos.DrawLine(iPoint, iLastPoint);
            iLastPoint = iPoint;
        }
        autoDetectDistanceSqrt = autoDetectDistance * autoDetectDistance;
        Gizmos.DrawWireSphere(checkTransform.position, autoDetectDistance);
    }

    private bool IsWaitingSinceSpooked()
    {
        // True within 3 s of the last detection timestamp. Because the timestamp starts at 0, it
        // is also true during the first 3 s of Time.time.
        return Time.time - timeSinceSpooked <= 3f;
    }

    public Transform GetIconBillboard()
    {
        return detectionIconBillboard;
    }

    public PlayerNPCDetectionIconMode GetDetectionIconMode()
    {
        return iconMode;
    }
}
