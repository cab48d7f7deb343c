/*
 * Maps string keys to cutscene prefabs and plays them through the UIMissionCanvas singleton. Both
 * overloads take the first entry whose key matches exactly. The coroutine form yields until the
 * cutscene ends, while the callback form starts it on this behaviour and invokes onComplete at
 * once when no key matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
public class WorldMissionUICutsceneData
{
	public string key;
	public AssetReference cutscenePrefab;
}


[DisallowMultipleComponent]
public class WorldMissionUICutscene : MonoBehaviour
{
    [SerializeField] private WorldMissionUICutsceneData[] cutsceneDatas;
    public IEnumerator PlayCutscene(string key)
    {
	    WorldMissionUICutsceneData cutsceneData = null;
	    for (int i = 0; i < cutsceneDatas.Length; i++)
	    {
		    // String == is an ordinal, case-sensitive match, and entries after the first match are
		    // never reached.
		    if (cutsceneDatas[i].key == key)
		    {
			    cutsceneData = cutsceneDatas[i];
			    break;
		    }
	    }

	    if (cutsceneData != null)
	    {
		    // Passes a null callback; the caller resumes when the yielded routine finishes.
		    yield return UnitySingleton<UIMissionCanvas>.Instance.PlayCutscene(cutsceneData.cutscenePrefab, null);
	    }
    }

    public void PlayCutscene(string key, Action onComplete)
    {
	    WorldMissionUICutsceneData cutsceneData = null;
	    for (int i = 0; i < cutsceneDatas.Length; i++)
	    {
		    if (cutsceneDatas[i].key == key)
		    {
			    cutsceneData = cutsceneDatas[i];
			    break;
		    }
	    }

	    if (cutsceneData != null)
	    {
		    // onComplete is handed to the canvas routine, which runs on this behaviour and stops
		    // if this object is destroyed or deactivated.
		    StartCoroutine(UnitySingleton<UIMissionCanvas>.Instance.PlayCutscene(cutsceneData.cutscenePrefab, onComplete));
	    }
	    else
	    {
		    onComplete?.Invoke();
	    }
    }
}
