/*
 * Lets a clothing piece react to its wearer's input and to a synced byte mask of custom bits.
 * Awake hooks the ClothingPiece events; when the clothes are ready it finds the wearer's
 * PlayerController, waiting for it if needed, then follows that controller's Rewired player and
 * starts a per-frame coroutine. The coroutine calls the subclass's ClothingUpdate only on the
 * owning, local copy. Subclasses write bits through SetCustomBit and apply them in
 * OnCustomMaskUpdated, which the ClothingPiece raises when the mask changes. On destroy the
 * coroutine stops and the controller hooks are undone.
 */
using Rewired;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public abstract class ClothingCustom : MonoBehaviour
{
    // Both of these ID's below have to match the actions names they are assigned to in the configuration file.
    public const string Rewired_InputHint_Hat = "Character_Special_01";
    public const string Rewired_InputHint_Top = "Character_Special_02";

    /// <summary>
    /// Cached Rewired action ids, shared by every instance; -1 means the id has not been looked up
    /// yet.
    /// </summary>
    private static int Rewired_InputHint_HatID = -1;
    private static int Rewired_InputHint_TopID = -1;

    protected ClothingPiece clothingPiece;

    protected Player player;
    protected PlayerController playerController;


    private bool bAllowedCustom = false;
    private Coroutine updateCoroutine;

    protected abstract void ClothingUpdate(Player player, bool bInputEnabled, bool bInEnteredAction);
    protected abstract void OnCustomMaskUpdated(byte customMask);

    protected virtual void Awake()
    {
        // Without a ClothingPiece nothing is subscribed, and every bit accessor below would
        // dereference null.
        clothingPiece = GetComponent<ClothingPiece>();
        if (clothingPiece)
        {
            clothingPiece.onClothesReady += new ClothingPiece.OnClothingState(ClothesReady);
            clothingPiece.onClothesDestroy += new ClothingPiece.OnClothingState(ClothesDestroy);
            clothingPiece.onCustomMaskUpdated += new ClothingPiece.OnClothingCustomMaskUpdated(OnCustomMaskUpdated);
            clothingPiece.onClothingAllowedCustomChanged += OnClothingAllowedCustomChanged;
            clothingPiece.onServerValidateClothingCustomMask.AddCallback(OnServerValidateClothingCustomMask);
        }
    }

    protected virtual void Start()
    {
    }

    protected virtual void Update()
    {
    }

    private IEnumerator UpdateEnumerator()
    {
        // Runs until stopped in ClothesDestroy; each continue skips to the next frame without
        // calling ClothingUpdate.
        while (true)
        {
            // Yields first, so the first check happens on the frame after the coroutine starts.
            yield return null;

            if (clothingPiece == null)
            {
                continue;
            }

            CharacterCustomize characterCustomize = clothingPiece.GetCharacterCustomize();
            if (characterCustomize == null)
            {
                continue;
            }

            HawkNetworking.HawkNetworkObject networkObject = characterCustomize.GetNetworkObject();
            if (networkObject == null)
            {
                continue;
            }

            // Only the network owner drives bits, so remote copies never write the mask.
            if (!networkObject.IsOwner())
            {
                continue;
            }

            if (this.player == null)
            {
                continue;
            }

            if (playerController == null)
            {
                continue;
            }


            if (!playerController.IsLocal())
            {
                continue;
            }

            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager == null)
            {
                continue;
            }

            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if (playerControllerInteractor == null)
            {
                continue;
            }

            // Input counts as enabled only when gameplay input is on and no action is entered, so
            // the second and third arguments are never both true.
            ClothingUpdate(player, inputManager.IsGameplayInputEnabled() && playerControllerInteractor.HasEnteredAction() == false, playerControllerInteractor.HasEnteredAction());
        }
    }

    protected virtual void OnDestroy()
    {
    }

    protected virtual void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
    }

    /// <summary>
    /// Handler for the ready event; runs the shared wiring before the subclass hook so subclasses
    /// see playerController already set when it was available.
    /// </summary>
    protected void ClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        PlayerCharacter playerCharacter = characterCustomize.GetComponent<PlayerCharacter>();
        if (playerCharacter != null)
        {
            PlayerController targetPlayerController = playerCharacter.GetPlayerController();
            // Controller not assigned yet: wait for the event; OnPlayerControllerAssigned removes
            // the handler again once it fires.
            if (targetPlayerController == null)
            {
                playerCharacter.onPlayerControllerAssigned += OnPlayerControllerAssigned;
            }
            else
            {
                OnPlayerControllerAssigned(targetPlayerController);
            }
        }

        // The null check keeps a repeated ready event from starting a second update loop.
        if (updateCoroutine == null)
        {
            updateCoroutine = StartCoroutine(UpdateEnumerator());
        }

        OnClothesReady(clothingPiece, characterCustomize);
    }

    protected virtual void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
    }

    /// <summary>
    /// The subclass hook runs first, while playerController is still set, so subclasses can still
    /// remove their input hints here.
    /// </summary>
    protected void ClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        OnClothesDestroy(clothingPiece, characterCustomize);
        if (updateCoroutine != null)
        {
            StopCoroutine(updateCoroutine);
            updateCoroutine = null;
        }

        if (playerController)
        {
            OnPlayerControllerUnassigned(playerController);
            playerController = null;
        }
    }

    /// <summary>
    /// Server-side veto on a mask change; the default accepts every new mask.
    /// </summary>
    protected virtual bool OnServerValidateClothingCustomMask(byte currentMask, byte newMask)
    {
        return true;
    }

    /// <summary>
    /// Stores the controller and starts following its input manager's Rewired player.
    /// </summary>
    private void OnPlayerControllerAssigned(PlayerController playerController)
    {
        this.playerController = playerController;

        PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
        if (playerCharacter != null)
        {
            playerCharacter.onPlayerControllerAssigned -= OnPlayerControllerAssigned;
        }

        PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
        if (inputManager != null)
        {
            inputManager.onRewiredPlayerAssigned += OnInputManagerRewiredPlayerAssigned;
            // Called once right away with the current Rewired player, since the assigned event
            // only reports later changes.
            OnInputManagerRewiredPlayerAssigned(inputManager.GetRewiredPlayer());
        }
    }

    /// <summary>
    /// Reverses OnPlayerControllerAssigned and clears the stored Rewired player, which stops
    /// ClothingUpdate calls.
    /// </summary>
    private void OnPlayerControllerUnassigned(PlayerController playerController)
    {
        PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
        if (playerCharacter != null)
        {
            playerCharacter.onPlayerControllerAssigned -= OnPlayerControllerAssigned;
        }

        PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
        if (inputManager != null)
        {
            inputManager.onRewiredPlayerAssigned -= OnInputManagerRewiredPlayerAssigned;
            OnInputManagerRewiredPlayerUnassigned(inputManager.GetRewiredPlayer());
        }
    }

    protected virtual void OnClothingAllowedCustomChanged(bool bAllowedCustom)
    {
        this.bAllowedCustom = bAllowedCustom;
    }

    private void OnInputManagerRewiredPlayerAssigned(Rewired.Player player)
    {
        this.player = player;
    }

    private void OnInputManagerRewiredPlayerUnassigned(Rewired.Player player)
    {
        this.player = null;
    }

    /// <summary>
    /// The bit accessors forward to the ClothingPiece, which holds the mask.
    /// </summary>
    public bool GetCustomBit(byte customMask, int bit)
    {
        return clothingPiece.GetCustomBit(customMask, bit);
    }

    public bool GetCustomBit(int bit)
    {
        return clothingPiece.GetCustomBit(bit);
    }

    public byte GetCustomMask()
    {
        return clothingPiece.GetCustomMask();
    }

    public void SetCustomBit(int bit, bool bOn)
    {
        clothingPiece.SetCustomBit(bit, bOn);
    }

    public void SetAllowedCustom(bool bAllowedCustom)
    {
        this.bAllowedCustom = bAllowedCustom;
    }

    public bool IsAllowedCustom()
    {
        return bAllowedCustom;
    }

    /// <summary>
    /// True only when the customize object exists, has a network object and owns it.
    /// </summary>
    public bool IsOwner()
    {
        return clothingPiece.GetCharacterCustomize() && clothingPiece.GetCharacterCustomize().networkObject != null && clothingPiece.GetCharacterCustomize().networkObject.IsOwner();
    }

    /// <summary>
    /// Hats map to the first special action and tops to the second; any other type logs an error
    /// and returns null.
    /// </summary>
    public string GetInputHintActionIDStr()
    {
        switch (clothingPiece.GetClothingSelectionType())
        {
            case ClothingSelectionType.Hat:
                return Rewired_InputHint_Hat;
            case ClothingSelectionType.Top:
                return Rewired_InputHint_Top;
        }

        Debug.LogError("Unsupported clothing");
        return null;
    }

    /// <summary>
    /// Looks each id up once and reuses the cached value; other clothing types log an error and
    /// return -1.
    /// </summary>
    public int GetInputHintActionID()
    {
        switch (clothingPiece.GetClothingSelectionType())
        {
            case ClothingSelectionType.Hat:
                if (Rewired_InputHint_HatID == -1)
                {
                    Rewired_InputHint_HatID = ReInput.mapping.GetActionId(Rewired_InputHint_Hat);
                }
                return Rewired_InputHint_HatID;
            case ClothingSelectionType.Top:
                if (Rewired_InputHint_TopID == -1)
                {
                    Rewired_InputHint_TopID = ReInput.mapping.GetActionId(Rewired_InputHint_Top);
                }
                return Rewired_InputHint_TopID;
        }

        Debug.LogError("Unsupported clothing");
        return -1;
    }

    public bool IsServer()
    {
        return HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer();
    }
}
