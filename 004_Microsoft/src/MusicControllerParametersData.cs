/*
 * Holds the music event path and two lists of parameter entries, music tracks and world locations,
 * each with a title, index and guid string. BakeParams builds guid-keyed dictionaries for both
 * lists. It runs on every OnValidate, and lazily on the first lookup while a dictionary is null.
 * Entries with an unparseable or repeated guid are left out of the dictionaries but still appear
 * in the lists the GetAll methods return.
 */
using FMODUnity;
using System;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

[Serializable]
public class MusicControllerParamData {
    public string title;
    public int index;

    [HawkReadOnly]
    public string guid;
}

[CreateAssetMenu(fileName = "MusicControllerParametersData", menuName = "ScriptableObjects/Data/MusicControllerParametersData", order = 1)]
public class MusicControllerParametersData : ScriptableObject {
    
    [SerializeField]
    [EventRef]
    private string musicEvent;

    [SerializeField, Header("Music")]
    private List<MusicControllerParamData> paramDatas;

    [SerializeField, Header("World Music Locations")]
    private List<MusicControllerParamData> worldLocationDatas;

    private Dictionary<Guid, MusicControllerParamData> paramDatasDic;
    private Dictionary<Guid, MusicControllerParamData> worldLocationDatasDic;


    private void OnValidate() {
        BakeParams();
    }

    /// <summary>
    /// Rebuilds both dictionaries from scratch; among entries with the same guid, the first in its
    /// list wins.
    /// </summary>
    private void BakeParams() {
        paramDatasDic = new Dictionary<Guid, MusicControllerParamData>(paramDatas.Count);
        for (int i = 0; i < paramDatas.Count; i++) {
            if (Guid.TryParse(paramDatas[i].guid, out var guid) && !paramDatasDic.ContainsKey(guid)) {
                paramDatasDic.Add(guid, paramDatas[i]);
            }
        }

        worldLocationDatasDic = new Dictionary<Guid, MusicControllerParamData>(worldLocationDatas.Count);
        for (int i = 0; i < worldLocationDatas.Count; i++) {
            if (Guid.TryParse(worldLocationDatas[i].guid, out var guid) && !worldLocationDatasDic.ContainsKey(guid)) {
                worldLocationDatasDic.Add(guid, worldLocationDatas[i]);
            }
        }

    }

    public List<MusicControllerParamData> GetAllWorldLocationParams() {
        return worldLocationDatas; 
    }

    /// <summary>
    /// Guid.Parse throws on a null or malformed string, whereas an unknown but valid guid returns
    /// null.
    /// </summary>
    public MusicControllerParamData GetWorldLocationParamData(string guid) {
        return GetWorldLocationParamData(Guid.Parse(guid));
    }

    public MusicControllerParamData GetWorldLocationParamData(Guid guid) {
        // Rebuilding here also rebuilds the music dictionary, since BakeParams always builds both.
        if (null == worldLocationDatasDic) {
            BakeParams();
        }
        if (worldLocationDatasDic.TryGetValue(guid, out var data)) {
            return data;
        }
        return null;
    }

    public List<MusicControllerParamData> GetAllMusicParams() {
        return paramDatas;
    }

    /// <summary>
    /// Guid.Parse throws on a null or malformed string, whereas an unknown but valid guid returns
    /// null.
    /// </summary>
    public MusicControllerParamData GetMusicParamData(string guid) {
        return GetMusicParamData(Guid.Parse(guid));
    }

    public MusicControllerParamData GetMusicParamData(Guid guid) {
        if (null == paramDatasDic) {
            BakeParams();
        }
        if (paramDatasDic.TryGetValue(guid, out var data)) {
            return data;
        }
        return null;
    }

    public string GetMusicEvent() {
        return musicEvent;
    }
}
