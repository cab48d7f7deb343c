/*
 * EmoteData describes one emote: its key, localized text, sound event, emote type and optional
 * animator override. It plays itself by passing the type, override and move permission to the
 * animation controller. The asset rebuilds a key-to-data dictionary each time Unity deserializes
 * it, so GetEmoteData is a plain lookup that returns null for unknown keys.
 */
using FMODUnity;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public class EmoteData {
    public string key;
    public bool bAllowedToMove = true;
    public LocalizedString emoteTextLocalized;
    public bool emoteAngry;
    [EventRef]
    public string emoteSound;
    public EmoteType emote;
    public RuntimeAnimatorController overrideController;

    public void PlayEmote(PlayerCharacterAnimController controller) {
        controller.PlayEmote(emote, overrideController, bAllowedToMove);
    }
}

[CreateAssetMenu(fileName = "EmoteDataScriptableObject", menuName = "ScriptableObjects/Data/EmoteDataScriptableObject", order = 1)]
public class EmoteDataScriptableObject : ScriptableObject, ISerializationCallbackReceiver {
    [SerializeField]
    private EmoteData[] emoteDatas;

    private Dictionary<string, EmoteData> emoteDataDic = new Dictionary<string, EmoteData>();
    public EmoteData GetEmoteData(string key) {
        if (emoteDataDic.TryGetValue(key, out var val)) {
            return val;
        }
        return null;
    }

    /// <summary>
    /// Dictionary.Add throws on a duplicate or null key. The exception is logged and that entry
    /// skipped, so among duplicates the first in the array wins.
    /// </summary>
    public void OnAfterDeserialize() {
        emoteDataDic.Clear();
        foreach (var data in emoteDatas) {
            try {
                emoteDataDic.Add(data.key, data);
            } catch(Exception e) {
                Debug.LogError(e.ToString());
            }
        }
    }

    public void OnBeforeSerialize() {
        
    }
}
