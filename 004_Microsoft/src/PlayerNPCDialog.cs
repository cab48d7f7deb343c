/*
 * Gives an NPC one dialog instance per Rewired player, all parented to its head, and drives them
 * together so each player gets their own copy of the same lines. Initalize builds the instances
 * lazily on first use and forwards the events of only the first instance. As a result, onNextLine,
 * onDialogFinished and the bubble sound fire once rather than once per player. The state queries
 * also read that first instance.
 */
using System.Collections.Generic;
using FMODUnity;
using Rewired;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerNPCDialog : MonoBehaviour
{
    public NPCDialog.NPCDialogNextLine onNextLine;
    public System.Action onDialogFinished;

    [SerializeField]
    private NPCDialog dialogPrefab;
    [SerializeField]
    private Transform headTransform;
    [SerializeField]
    [EventRef]
    private string speechBubbleOpenSound = "event:/UI/UI_SpeechBubble";
    [SerializeField]
    [EventRef]
    private string speechBubbleOpenSound_Angry = "event:/UI/UI_SpeechBubble_Angry";

    /// <summary>
    /// Holds one entry per Rewired player, indexed by local player id; an entry stays null when
    /// instantiation returns nothing.
    /// </summary>
    private NPCDialog[] playerNPCDialog;
    /// <summary>
    /// Holds the object passed to the latest PlayDialog call that went through, including null.
    /// </summary>
    private Object caller;

    private bool bInitalized;

    /// <summary>
    /// A missing headTransform logs an error and leaves bInitalized false, so every later call
    /// retries and logs again. Until then, the loops elsewhere skip the null entries.
    /// </summary>
    private void Initalize()
    {
        if (bInitalized)
        {
            return;
        }

        // Kept across retries, so a failed attempt does not reallocate the array.
        if (playerNPCDialog == null)
        {
            playerNPCDialog = new NPCDialog[ReInput.players.playerCount];
        }


        if (headTransform)
        {
            // Create dialog for each player
            for (int i = 0; i < playerNPCDialog.Length; i++)
            {
                NPCDialog iNPCDialog = Instantiate(dialogPrefab, headTransform.position, headTransform.rotation, headTransform);
                if (iNPCDialog)
                {
                    iNPCDialog.AssignPlayerID(i);
                    playerNPCDialog[i] = iNPCDialog;
                }
            }
            // Only instance 0 is hooked, so each event arrives once.
            NPCDialog originalNPCDialog = playerNPCDialog[0];
            if (originalNPCDialog)
            {
                originalNPCDialog.onNextLine += OnNextLine;
                originalNPCDialog.onDialogFinished += OnDialogFinished;
                originalNPCDialog.onShowBubble += (NPCDialogLineData lineData, NPCDialogType dialogType) =>
                {
                    OnShowBubble(lineData, dialogType);
                };
            }
        }
        else
        {
            Debug.LogError("Head Transform is null! " + gameObject.name, gameObject);
            return;
        }

        bInitalized = true;
    }

    void OnShowBubble(NPCDialogLineData line, NPCDialogType dialogType)
    {
        // Angry lines get their own bubble sound; both sounds play at the head position.
        if (line.lineType == NPCDialogLineType.Angry)
        {
            RuntimeManager.PlayOneShot(speechBubbleOpenSound_Angry, headTransform.position);
        }
        else
        {
            RuntimeManager.PlayOneShot(speechBubbleOpenSound, headTransform.position);
        }
    }

    public void PlayDialog(NPCDialogScriptableObject dialog, NPCDialogType dialogType, bool bClearPrevious = false, Object caller = null)
    {
        if (dialog)
        {
            PlayDialog(dialog.GetDialogLines(), dialogType, bClearPrevious, caller);
        }
    }

    public void PlayDialog(IList<NPCDialogLineData> dialog, NPCDialogType dialogType, bool bClearPrevious = false, Object caller = null)
    {
        // An inactive NPC drops the request before initializing and without updating the stored
        // caller.
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        Initalize();
        this.caller = caller;

        // Play the dialog on all players
        for (int i = 0; i < playerNPCDialog.Length; i++)
        {
            NPCDialog iNPCDialog = playerNPCDialog[i];
            if (iNPCDialog)
            {
                iNPCDialog.PlayDialog(dialog, dialogType, bClearPrevious);
            }
        }
    }

    public void PauseDialog()
    {
        Initalize();

        for (int i = 0; i < playerNPCDialog.Length; i++)
        {
            NPCDialog iNPCDialog = playerNPCDialog[i];
            if (iNPCDialog)
            {
                iNPCDialog.PauseDialog();
            }
        }
    }

    public void ResumeDialog()
    {
        Initalize();

        for (int i = 0; i < playerNPCDialog.Length; i++)
        {
            NPCDialog iNPCDialog = playerNPCDialog[i];
            if (iNPCDialog)
            {
                iNPCDialog.ResumeDialog();
            }
        }
    }

    public void StopDialog()
    {
        Initalize();

        for (int i = 0; i < playerNPCDialog.Length; i++)
        {
            NPCDialog iNPCDialog = playerNPCDialog[i];
            if (iNPCDialog)
            {
                iNPCDialog.StopDialog();
            }
        }
    }

    private void OnDialogFinished()
    {
        if (onDialogFinished != null)
        {
            onDialogFinished();
        }
    }

    private void OnNextLine(NPCDialogLineData nextDialogLine)
    {
        if (onNextLine != null)
        {
            onNextLine(nextDialogLine);
        }
    }

    /// <summary>
    /// Reports instance 0's type as the NPC's type. It returns None before initialization and logs
    /// only when initialized but the first entry is missing.
    /// </summary>
    public NPCDialogType GetCurrentPlayingDialogType()
    {
        if (bInitalized)
        {
            if (playerNPCDialog != null && playerNPCDialog.Length > 0)
            {
                if (playerNPCDialog[0])
                {
                    return playerNPCDialog[0].GetCurrentDialogType();
                }
                else
                {
                    Debug.LogError("This first dialog is null " + gameObject.name, gameObject);
                }
            }
            else 
            {
                Debug.LogError("There is no dialog for NPC: " + gameObject.name, gameObject);
            }
        }

        return NPCDialogType.None;
    }

    public bool HasInterruptDialog()
    {
        // Short-circuits so the array is not touched before initialization.
        return bInitalized && playerNPCDialog[0].HasInterruptDialog();
    }

    public bool HasNormalDialog()
    {
        return bInitalized && playerNPCDialog[0].HasNormalDialog();
    }

    public bool IsPlayingDialog()
    {
        return bInitalized && GetCurrentPlayingDialogType() != NPCDialogType.None;
    }

    /// <summary>
    /// Initializes if needed and returns null when the local player id is beyond the created
    /// instances.
    /// </summary>
    public NPCDialog GetDialogForPlayer(PlayerController playerController)
    {
        int playerID = playerController.GetLocalPlayerid();
        
        Initalize();

        if (playerNPCDialog.Length > 0 && playerID < playerNPCDialog.Length)
        {
            return playerNPCDialog[playerID];
        }

        return null;
    }

    public Object GetLastCaller()
    {
        return caller;
    }
}
