/*
 * Runs a networked keypad in which the server collects pressed keys, shows each one as a mesh in a
 * row of display slots, and checks the full entry against a fixed sequence. EnterKey adds a key
 * and broadcasts the list, and once every slot is filled the CheckCode coroutine compares it with
 * the sequence. A wrong entry shows the wrong screen for two seconds before input reopens. A
 * correct entry runs a server-side cutscene that moves nearby players' cameras, shows the
 * completed screen and sets tagged objects through IWobblySetBool. Clients only mirror the state
 * and screens through the registered RPCs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;
using FMODUnity;

public class LabPC : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC ids are assigned in RegisterRPCs and used by the server to call the matching client
    /// handlers below.
    /// </summary>
    private byte RPC_CLIENT_CODE_ENTERED_CHANGED;
    private byte RPC_CLIENT_SET_SCREEN_TO_COMPLETED;
    private byte RPC_CLIENT_SET_SCREEN_TO_WRONG;
    private byte RPC_CLIENT_SET_SCREEN_TO_DEFAULT;

    [SerializeField]
    private int[] code = new int[] { 2, 9, 7, 4 };

    [SerializeField]
    private Mesh[] numDecals;

    [SerializeField]
    private GameObject defaultGameObject;

    [SerializeField]
    private GameObject wrongGameObject;

    [SerializeField]
    private GameObject completedGameObject;

    [SerializeField, EventRef]
    private string completeSound;

    [SerializeField, EventRef]
    private string wrongSound;

    [SerializeField]
    private string wobblySetOnGUID;

    [SerializeField]
    private CameraFocusLookAt toButtonCamera;

    [SerializeField]
    private CameraFocusLookAt toScreenCamera;

    /// <summary>
    /// One slot per entered key; its length is both the most keys accepted and the count that
    /// starts the check.
    /// </summary>
    [SerializeField]
    private MeshFilter[] enteredFilters;

    /// <summary>
    /// Players within this distance of the PC take part in the success cutscene; OnDrawGizmos draws
    /// it as a wire sphere.
    /// </summary>
    [SerializeField]
    private float playerCutsceneRadius = 5f;

    /// <summary>
    /// On the server this is the real list of entered keys; clients overwrite their copy from each
    /// ClientCodeEnteredChanged payload.
    /// </summary>
    private LabPCData data = new LabPCData();

    /// <summary>
    /// True while CheckCode runs, so keys are ignored during the check. Only the wrong-code path
    /// clears it, so after a correct code the keypad stays locked.
    /// </summary>
    private bool bProcessing;

    protected override void Start()
    {
        base.Start();

        // The list is empty at start, so this clears every display slot.
        OnCodeEnteredChanged(data.enteredCodes);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_CODE_ENTERED_CHANGED = networkObject.RegisterRPC(ClientCodeEnteredChanged);
        RPC_CLIENT_SET_SCREEN_TO_COMPLETED = networkObject.RegisterRPC(ClientSetScreenToCompleted);
        RPC_CLIENT_SET_SCREEN_TO_WRONG = networkObject.RegisterRPC(ClientSetScreenToWrong);
        RPC_CLIENT_SET_SCREEN_TO_DEFAULT = networkObject.RegisterRPC(ClientSetScreenToDefault);
    }

    /// <summary>
    /// Server-only, and a no-op once every slot is full. The list is broadcast first and then the
    /// server's own display is updated, because the server does not rely on its own RPC to refresh.
    /// </summary>
    public void EnterKey(int key)
    {
        if (data.enteredCodes.Count >= enteredFilters.Length ||
            networkObject == null ||
            !networkObject.IsServer())
        {
            return;
        }
        
        if (bProcessing)
        {
            return;
        }

        data.enteredCodes.Add(key);

        networkObject.SendRPC(RPC_CLIENT_CODE_ENTERED_CHANGED, true, RPCRecievers.All, data.SerializeNonAlloc());

        OnCodeEnteredChanged(data.enteredCodes);

        // With 4 slots, the fourth key brings the count to 4 and starts the check. Further keys
        // are rejected by the first guard until ResetDisplay empties the list.
        if (data.enteredCodes.Count >= enteredFilters.Length)
        {
            StartCoroutine(CheckCode());
        }
    }

    private void ResetDisplay()
    {
        if (networkObject == null ||
            !networkObject.IsServer())
        {
            return;
        }

        data.enteredCodes.Clear();

        networkObject.SendRPC(RPC_CLIENT_CODE_ENTERED_CHANGED, true, RPCRecievers.All, data.SerializeNonAlloc());

        OnCodeEnteredChanged(data.enteredCodes);
    }

    private IEnumerator CheckCode()
    {
        bProcessing = true;

        // This one-second pause keeps the completed entry visible before ResetDisplay clears it.
        yield return new WaitForSeconds(1f);

        bool bCorrectCode = true;
        // A length mismatch fails at once. Otherwise the first differing position fails, so an
        // entry of 2,9,4,7 against 2,9,7,4 fails at index 2.
        if (code.Length != data.enteredCodes.Count)
        {
            bCorrectCode = false;
        }

        if (bCorrectCode)
        {
            for (int i = 0; i < code.Length; i++)
            {
                if (code[i] != data.enteredCodes[i])
                {
                    bCorrectCode = false;
                    break;
                }
            }
        }

        // The digits are cleared on both paths before any result screen appears, so the next
        // attempt starts empty.
        ResetDisplay();

        if (bCorrectCode)
        {
            yield return OnCodeCorrect();
        }
        else
        {
            networkObject.SendRPC(RPC_CLIENT_SET_SCREEN_TO_WRONG, RPCRecievers.All);

            yield return new WaitForSeconds(2f);

            // bProcessing is cleared just before the default screen returns, which reopens input
            // after the two-second wrong screen.
            bProcessing = false;

            networkObject.SendRPC(RPC_CLIENT_SET_SCREEN_TO_DEFAULT, RPCRecievers.All);
        }
    }

    /// <summary>
    /// Runs a server-side timeline: the screen camera plus one second, then the completed screen
    /// and two seconds, then the button camera plus one second, then setting the tagged targets,
    /// and two more seconds before the cameras are released.
    /// </summary>
    private IEnumerator OnCodeCorrect()
    {
        List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
        Vector3 myPos = transform.position;

        List<PlayerController> controllersNear = new List<PlayerController>();
        // Nearby players are chosen once, here, so anyone who walks into range later is not part
        // of the cutscene.
        for (int i = 0; i < playerControllers.Count; i++)
        {
            PlayerController controller = playerControllers[i];
            if (!controller)
            {
                continue;
            }

            Transform playerTransform = controller.GetPlayerTransform();
            if (!playerTransform)
            {
                continue;
            }

            if (Vector3.Distance(myPos, playerTransform.position) <= playerCutsceneRadius)
            {
                controllersNear.Add(controller);
            }
        }

        if (toScreenCamera)
        {
            for (int i = 0; i < controllersNear.Count; i++)
            {
                if (!controllersNear[i])
                {
                    continue;
                }

                controllersNear[i].SetOwnerCameraFocus(toScreenCamera);
            }
        }

        // Waits for the camera move to finish, or zero seconds when no screen camera is assigned.
        yield return new WaitForSeconds(toScreenCamera ? toScreenCamera.GetDuration() : 0f);

        yield return new WaitForSeconds(1f);

        networkObject.SendRPC(RPC_CLIENT_SET_SCREEN_TO_COMPLETED, true, RPCRecievers.All);

        yield return new WaitForSeconds(2f);

        if (toButtonCamera)
        {
            for (int i = 0; i < controllersNear.Count; i++)
            {
                if (!controllersNear[i])
                {
                    continue;
                }

                controllersNear[i].SetOwnerCameraFocus(toButtonCamera);
            }
        }

        yield return new WaitForSeconds(toButtonCamera ? toButtonCamera.GetDuration() : 0f);

        yield return new WaitForSeconds(1f);

        // If the string does not parse as a GUID, no targets are set, but the cameras are still
        // returned at the end.
        if (System.Guid.TryParse(wobblySetOnGUID, out System.Guid guid))
        {
            List<GUIDComponent> guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(guid);

            if (guidComponents != null)
            {
                for (int i = 0; i < guidComponents.Count; i++)
                {
                    IWobblySetBool s = guidComponents[i].GetComponent<IWobblySetBool>();
                    if (s != null)
                    {
                        // Each object under that GUID that has an IWobblySetBool gets Set(true);
                        // on a LabRobotArm this raises the arm.
                        s.Set(true);
                    }
                }
            }
        }

        yield return new WaitForSeconds(2f);

        // Cameras go back to the players even if neither focus camera was assigned.
        for (int i = 0; i < controllersNear.Count; i++)
        {
            if (!controllersNear[i])
            {
                continue;
            }

            controllersNear[i].SetOwnerCameraFocusPlayer();
        }
    }

    private void OnCodeEnteredChanged(List<int> enteredCodes)
    {
        int i;
        // Clamps the count to the slot count. With keys [3,1] and 4 slots, slots 0 and 1 show
        // numDecals[3] and numDecals[1], and the loop below clears slots 2 and 3.
        int end = enteredCodes.Count > enteredFilters.Length ? enteredFilters.Length : enteredCodes.Count;
        for (i = 0; i < end; i++)
        {
            enteredFilters[i].sharedMesh = numDecals[enteredCodes[i]];
        }

        for(;i<enteredFilters.Length; i++)
        {
            enteredFilters[i].sharedMesh = null;
        }
    }

    private void ClientCodeEnteredChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        // Clients replace their whole list with the server's serialized copy and then redraw every
        // slot.
        data.Deserialize(reader.ReadBytesAndSize());

        OnCodeEnteredChanged(data.enteredCodes);
    }

    /// <summary>
    /// Each of the three screen handlers activates exactly one of the default, wrong and completed
    /// objects and skips any that is unassigned.
    /// </summary>
    private void ClientSetScreenToDefault(HawkNetReader reader, HawkRPCInfo info)
    {
        if (defaultGameObject)
        {
            defaultGameObject.gameObject.SetActive(true);
        }

        if (wrongGameObject)
        {
            wrongGameObject.gameObject.SetActive(false);
        }

        if (completedGameObject)
        {
            completedGameObject.gameObject.SetActive(false);
        }
    }

    private void ClientSetScreenToWrong(HawkNetReader reader, HawkRPCInfo info)
    {
        if (defaultGameObject)
        {
            defaultGameObject.gameObject.SetActive(false);
        }

        if (wrongGameObject)
        {
            wrongGameObject.gameObject.SetActive(true);
        }

        if (completedGameObject)
        {
            completedGameObject.gameObject.SetActive(false);
        }

        // The wrong sound plays at the PC's position on every client that receives the RPC.
        if (!string.IsNullOrEmpty(wrongSound))
        {
            RuntimeManager.PlayOneShot(wrongSound, transform.position);
        }
    }

    private void ClientSetScreenToCompleted(HawkNetReader reader, HawkRPCInfo info)
    {
        if (defaultGameObject)
        {
            defaultGameObject.gameObject.SetActive(false);
        }

        if (wrongGameObject)
        {
            wrongGameObject.gameObject.SetActive(false);
        }

        if (completedGameObject)
        {
            completedGameObject.gameObject.SetActive(true);
        }

        if (!string.IsNullOrEmpty(completeSound))
        {
            RuntimeManager.PlayOneShot(completeSound, transform.position);
        }
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(transform.position, playerCutsceneRadius);
    }
}
