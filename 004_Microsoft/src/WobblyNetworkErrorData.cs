/*
 * Gathers in one asset the localized strings and prompt entries for network errors and for other
 * prompts, such as tutorial and save deletion questions, so code can reach each message by field
 * name. Fields are grouped under inspector headers: general messages first, then sets for PS4,
 * Xbox One and Steam. The class has no behaviour of its own, and what each prompt holds is defined
 * by WobblyNetworkErrorDataPrompt.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Serialization;
using VisualDesignCafe.Rendering.Nature;

[CreateAssetMenu(fileName = "WobblyNetworkErrorData", menuName = "ScriptableObjects/Data/WobblyNetworkErrorData", order = 1)]
public class WobblyNetworkErrorData : ScriptableObject
{
    /// <summary>
    /// Shared localized words, kept apart from the prompt entries below.
    /// </summary>
    [Header("General")]
    public LocalizedString ui_ok;
    public LocalizedString ui_yes;
    public LocalizedString ui_no;
    public WobblyNetworkErrorDataPrompt generalErrorWithCode;
    public WobblyNetworkErrorDataPrompt kickedError;
    public WobblyNetworkErrorDataPrompt incompatibleVersionsError;
    public WobblyNetworkErrorDataPrompt failedToConnectError;
    public WobblyNetworkErrorDataPrompt serverIsFullError;
    public WobblyNetworkErrorDataPrompt optionsSetToDefault;
    public WobblyNetworkErrorDataPrompt doYouWantTutorial;
    public WobblyNetworkErrorDataPrompt testingMod;
    public WobblyNetworkErrorDataPrompt tutorialComplete;
    /// <summary>
    /// deleteSave and deleteSaveDoubleCheck are separate entries, so the two steps can carry
    /// different text.
    /// </summary>
    public WobblyNetworkErrorDataPrompt deleteSave;
    public WobblyNetworkErrorDataPrompt deleteSaveDoubleCheck;
    public WobblyNetworkErrorDataPrompt ui_downloadModFromServerPrompt;
    public WobblyNetworkErrorDataPrompt ui_downloadModSafetyTipPrompt;

    /// <summary>
    /// Each platform group holds one entry per platform-specific condition, named after that
    /// condition.
    /// </summary>
    [Header("PS4")]
    public WobblyNetworkErrorDataPrompt ps4_InsufficientFreeSpace;
    public WobblyNetworkErrorDataPrompt ps4_CannotConnectToPSN;
    public WobblyNetworkErrorDataPrompt ps4_ConnectionClosed;
    public WobblyNetworkErrorDataPrompt ps4_InitConfigurationNotReady;
    public WobblyNetworkErrorDataPrompt ps4_LostConnectionToPSN;
    public WobblyNetworkErrorDataPrompt ps4_NetworkDisconnectionOccurred;
    public WobblyNetworkErrorDataPrompt ps4_PlayStationPlusRequired;
    public WobblyNetworkErrorDataPrompt ps4_UpdateRequiredToPlayOnline;
    public WobblyNetworkErrorDataPrompt ps4_SignalingTimedout;

    [Header("Xbox One")]
    public WobblyNetworkErrorDataPrompt xboxOne_CalledLeaveNetwork;
    public WobblyNetworkErrorDataPrompt xboxOne_LostInternetConnection;
    public WobblyNetworkErrorDataPrompt xboxOne_XboxLiveServiceTemporarilyUnavailable;
    public WobblyNetworkErrorDataPrompt xboxOne_NoDirectConnections;
    public WobblyNetworkErrorDataPrompt xboxOne_VersionMismatch;
    public WobblyNetworkErrorDataPrompt xboxOne_KickedByPlayer;
    public WobblyNetworkErrorDataPrompt xboxOne_EncounteredUnrecoverableError;
    public WobblyNetworkErrorDataPrompt xboxOne_NoLocalUsers;
    public WobblyNetworkErrorDataPrompt xboxOne_NetworkFull;
    public WobblyNetworkErrorDataPrompt xboxOne_NetworkNoLongerExists;
    public WobblyNetworkErrorDataPrompt xboxOne_NetworkNotJoinable;
    public WobblyNetworkErrorDataPrompt xboxOne_UserMultiplayerRestricted;
    public WobblyNetworkErrorDataPrompt xboxOne_InvalidNetworkManifest;
    public WobblyNetworkErrorDataPrompt xboxOne_ApplicationSuspending;
    public WobblyNetworkErrorDataPrompt xboxOne_SendQueueOverflow;
    public WobblyNetworkErrorDataPrompt xboxOne_InvalidReservation;
    public WobblyNetworkErrorDataPrompt xboxOne_InvalidPasscode;
    public WobblyNetworkErrorDataPrompt xboxOne_InvalidNetworkConfiguration;
    public WobblyNetworkErrorDataPrompt xboxOne_XboxLiveConsentDenied;
    public WobblyNetworkErrorDataPrompt xboxOne_CantAccessFeatureNoMembershipOrPermission;
    public WobblyNetworkErrorDataPrompt xboxOne_ServerNoLongerAvailable;
    public WobblyNetworkErrorDataPrompt xboxOne_CannotConnectToXboxServices;

    [Header("Steam")]
    public WobblyNetworkErrorDataPrompt steam_Offline;
    public WobblyNetworkErrorDataPrompt steam_P2PTimedout;
    /// <summary>
    /// A separate entry from steam_P2PTimedout, so the two timeout cases can be worded differently.
    /// </summary>
    public WobblyNetworkErrorDataPrompt steam_P2PTimedout_WithPlayer;
    public WobblyNetworkErrorDataPrompt steam_P2PFailed;
}
