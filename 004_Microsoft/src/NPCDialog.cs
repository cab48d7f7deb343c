/*
 * Shows queued NPC speech lines one at a time in a speech bubble that scales in, stays for a
 * reading time, then scales out. PlayDialog fills one of two queues. Update then drives a cycle:
 * AnimateBubble, a hold of TextReadTime after each grow animation, then HideBubble or
 * NextDialogLine. Interrupt lines always leave their queue before normal ones, and a normal line
 * cut off by an interrupt goes back to the front of the normal queue. The canvas is drawn only for
 * a camera on the layer set by AssignPlayerID, only while dialog is playing, and only while that
 * camera is within CameraDistance.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class NPCDialog : MonoBehaviour
{
    private const float Animate_Show_Speed = 10;
    private const float Animate_Hide_Speed = 10;

    /// <summary>
    /// Seconds a bubble stays fully shown after its grow animation settles, before Update starts
    /// shrinking it.
    /// </summary>
    private const float TextReadTime = 3f;
    /// <summary>
    /// Maximum distance in world units between the camera and this object for the canvas to be
    /// enabled.
    /// </summary>
    private const float CameraDistance = 30;

    public delegate void NPCDialogNextLine(NPCDialogLineData nextDialogLine);
    /// <summary>
    /// Called with each line as it leaves a queue, just before its bubble is shown.
    /// </summary>
    public NPCDialogNextLine onNextLine = null;
    /// <summary>
    /// Raised when NextDialogLine finds both queues empty, and also by StopDialog.
    /// </summary>
    public System.Action onDialogFinished = null;
    /// <summary>
    /// Raised at the end of ShowBubble with the line and the queue it came from.
    /// </summary>
    public System.Action<NPCDialogLineData, NPCDialogType> onShowBubble = null;

    [SerializeField] private TextMeshProUGUI bubbleText = null;
    [SerializeField] private Transform speechBubbleTransform = null;
    [SerializeField] private Image speechBubbleImage = null;
    [SerializeField] private Sprite normalSpeechBubble = null;
    [SerializeField] private Sprite angrySpeechBubble = null;

    /// <summary>
    /// True when no dialog run is in progress; NextDialogLine does nothing while it is set, so
    /// PlayDialog clears it to start a run.
    /// </summary>
    private bool bFinDialog = true;

    private List<NPCDialogLineData> normalDialog = new List<NPCDialogLineData>();
    private List<NPCDialogLineData> interruptDialog = new List<NPCDialogLineData>();

    private Canvas canvas = null;

    private int localPlayerid;
    
    private bool bShow;
    private bool bMoving;
    private bool bPaused;

    private NPCDialogType currentPlayingDialogType;
    /// <summary>
    /// Cleared by HideBubble, so PlayDialog can only requeue a normal line that is still being
    /// shown.
    /// </summary>
    private NPCDialogLineData? currentDialogData = null;
    /// <summary>
    /// Time.time when the last grow or shrink animation settled; starts at zero.
    /// </summary>
    private float finishedAnimationTime;

    private bool bInitalized;

    private void Awake()
    {
        Initalize();
    }

    /// <summary>
    /// Runs its body once, whether reached from Awake or from AssignPlayerID, so a player ID can be
    /// assigned before Awake. It starts hidden: HideBubble flags a shrink, and the zero scale lets
    /// AnimateBubble settle on its first frame.
    /// </summary>
    private void Initalize()
    {
        if (bInitalized)
            return;

        bInitalized = true;

        // Expects a Canvas on this object or a child; it stays disabled until OnCameraPreCull
        // enables it.
        canvas = GetComponentInChildren<Canvas>();
        canvas.enabled = false;

        HideBubble();
        if (speechBubbleTransform)
            speechBubbleTransform.localScale = Vector3.zero;
    }

    private void OnEnable()
    {
        if (UnitySingleton<GameplayCameraManager>.Instance)
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraPreCull.AddCallback(OnCameraPreCull);
    }

    private void OnDisable()
    {
        if (UnitySingleton<GameplayCameraManager>.InstanceExists)
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraPreCull.RemoveCallback(OnCameraPreCull);
    }

    public void AssignPlayerID(int localPlayerid)
    {
        Initalize();

        this.localPlayerid = localPlayerid;
        // Puts the canvas on a per-player layer; ID 0 gives layer Player1, which OnCameraPreCull
        // compares with each camera's layer.
        if (canvas)
            canvas.gameObject.layer = LayerMask.NameToLayer("Player" + (localPlayerid + 1).ToString());
    }

    private void Update()
    {
        AnimateBubble();

        // Holds the bubble while it is shown, or while it animates within TextReadTime of the last
        // settle. A hidden, settled bubble skips this wait, so the next line starts at once.
        if (Time.time - finishedAnimationTime < TextReadTime && (bShow || bMoving))
        {
            return;
        }
        
        // A pause only stops the hide and advance steps; a running animation still finishes.
        if (!bMoving)
        {
            if (bPaused)
                return;

            if (bShow)
            {
                HideBubble();
            }
            else
            {
                NextDialogLine();
            }
        }
    }

    private void AnimateBubble()
    {
        if (!speechBubbleTransform || !bMoving)
            return;

        Vector3 scale = speechBubbleTransform.localScale;
        if (bShow)
        {
            // Lerp with deltaTime times 10 closes about a sixth of the gap per frame at 60 fps, so
            // growing from zero to within 0.01 of full scale takes roughly 29 frames, about half a
            // second. The scale is left at that near value and not snapped to the target.
            scale = Vector3.Lerp(scale, Vector3.one, Time.deltaTime * Animate_Show_Speed);
            bMoving = Vector3.Distance(scale, Vector3.one) >= 0.01f;
        }
        else
        {
            scale = Vector3.Lerp(scale, Vector3.zero, Time.deltaTime * Animate_Hide_Speed);
            bMoving = Vector3.Distance(scale, Vector3.zero) >= 0.01f;
        }

        if (!bMoving)
        {
            // The image is turned off only once the shrink settles, so the bubble stays visible
            // while it shrinks.
            if (!bShow && speechBubbleImage)
                speechBubbleImage.enabled = false;

            OnBubbleAnimationFinished();
        }

        speechBubbleTransform.localScale = scale;
    }

    private void OnBubbleAnimationFinished()
    {
        finishedAnimationTime = Time.time;
    }

    private void NextDialogLine()
    {
        if (normalDialog == null || this.bFinDialog)
            return;

        // Ends the run only when both queues are empty; this local shadows the field until it is
        // written back.
        bool bFinDialog = true;
        bFinDialog &= interruptDialog.Count == 0;
        bFinDialog &= normalDialog.Count == 0;
        this.bFinDialog = bFinDialog;

        if (this.bFinDialog)
        {
            OnDialogFinished();
        }
        else
        {
            NPCDialogLineData line = new NPCDialogLineData();
            NPCDialogType dialogType = NPCDialogType.None;
            // Interrupt lines always take priority over normal lines.
            if (interruptDialog.Count > 0)
            {
                line = interruptDialog[0];
                dialogType = NPCDialogType.Interrupt;
                interruptDialog.RemoveAt(0);
            }
            else
            {
                line = normalDialog[0];
                dialogType = NPCDialogType.Normal;
                normalDialog.RemoveAt(0);
            }

            onNextLine?.Invoke(line);
            ShowBubble(line, dialogType);
        }
    }

    private void OnDialogFinished()
    {
        interruptDialog.Clear();
        normalDialog.Clear();
        currentDialogData = null;
        currentPlayingDialogType = NPCDialogType.None;
        bFinDialog = true;
        onDialogFinished?.Invoke();
    }

    public void PlayDialog(NPCDialogType dialogType = NPCDialogType.Normal, bool bClearPrevious = true, params NPCDialogLineData[] dialog)
    {
        PlayDialog(dialog, dialogType, bClearPrevious);
    }

    public void PlayDialog(IList<NPCDialogLineData> dialog, NPCDialogType dialogType = NPCDialogType.Normal, bool bClearPrevious = true)
    {
        // Only Normal and Interrupt have a queue; any other type queues nothing but still runs the
        // hide or start logic below.
        List<NPCDialogLineData> versusList = null;
        switch (dialogType)
        {
            case NPCDialogType.Normal:
                versusList = normalDialog;
                break;
            case NPCDialogType.Interrupt:
                versusList = interruptDialog;
                break;
        }

        if (versusList != null)
        {
            if (bClearPrevious)
            {
                versusList.Clear();

                // Clearing the interrupt queue also lifts a pause.
                if (dialogType == NPCDialogType.Interrupt)
                    ResumeDialog();
            }

            versusList.AddRange(dialog);
        }

        // A normal line cut off by an interrupt is pushed back to the front of the normal queue,
        // so it replays after the interrupt lines.
        if (currentPlayingDialogType == NPCDialogType.Normal && dialogType == NPCDialogType.Interrupt)
        {
            if (currentDialogData.HasValue)
            {
                normalDialog.Insert(0, currentDialogData.Value);
            }
        }
        
        // During a run, the current bubble shrinks and Update picks the next line once it settles;
        // otherwise the run starts at once.
        if (!bFinDialog)
        {
            HideBubble();
        }
        else
        {
            bFinDialog = false;
            NextDialogLine();
        }
    }

    public void StopDialog()
    {
       // Empties both queues and fires onDialogFinished right away, then starts the shrink.
       OnDialogFinished();
        HideBubble();
    }

    public void PauseDialog()
    {
        bPaused = true;
    }

    public void ResumeDialog()
    {
        bPaused = false;
    }

    private void ShowBubble(NPCDialogLineData line, NPCDialogType dialogType)
    {
        currentDialogData = line;
        currentPlayingDialogType = dialogType;
        bShow = true;
        bMoving = true;
        if (bubbleText)
            bubbleText.text = line.GetText();

        if (speechBubbleImage)
        {
            if (line.lineType == NPCDialogLineType.Angry)
            {
                speechBubbleImage.sprite = angrySpeechBubble;
            }
            else
            {
                speechBubbleImage.sprite = normalSpeechBubble;
            }
        }

        if (speechBubbleImage)
            speechBubbleImage.enabled = true;

        onShowBubble?.Invoke(line, dialogType);
    }

    private void HideBubble()
    {
        currentDialogData = null;
        bShow = false;
        bMoving = true;
    }

    public bool IsDialogPlaying()
    {
        // Also true while the last line is still shown, because bFinDialog is set only when a
        // later NextDialogLine finds both queues empty.
        if (bMoving)
            return true;
        return !bFinDialog;
    }

    public bool IsCanvasEnabled()
    {
        return canvas.enabled;
    }

    public NPCDialogType GetCurrentDialogType() { return currentPlayingDialogType; }
    public bool HasInterruptDialog() { return interruptDialog.Count != 0; }
    public bool HasNormalDialog() { return normalDialog.Count != 0; }

    /// <summary>
    /// Called before each gameplay camera culls; only a camera sharing the canvas layer changes the
    /// canvas. LookAt turns this whole object to face that camera.
    /// </summary>
    private void OnCameraPreCull(GameplayCamera gameplayCamera)
    {
        if (canvas.gameObject.layer == gameplayCamera.gameObject.layer)
        {
            if (IsDialogPlaying())
            {
                if (Vector3.Distance(gameplayCamera.transform.position, transform.position) < CameraDistance)
                {
                    canvas.enabled = true;
                    transform.LookAt(gameplayCamera.transform);
                }
                else
                {
                    canvas.enabled = false;
                }
            }
            else
            {
                canvas.enabled = false;
            }
        }
    }
}
