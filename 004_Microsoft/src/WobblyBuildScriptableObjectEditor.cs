/*
 * Keeps a list of active build define names in an asset that is loaded from Resources on first use
 * and cached in a static field. Every static helper goes through GetInstance, which logs an error
 * and returns null when the asset is missing. In that case the helper does nothing, or the query
 * reports false. Defines can be replaced, appended, removed, cleared, printed and queried.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "WobblyBuildScriptableObjectEditor", menuName = "ScriptableObjects/Editor/WobblyBuildScriptableObjectEditor", order = 1)]
public class WobblyBuildScriptableObjectEditor : ScriptableObject {

    [SerializeField]
    private List<string> activeDefines = new List<string>();

    /// <summary>
    /// A Resources.Load path, relative to a Resources folder and without a file extension.
    /// </summary>
    private static string PATH = "ScriptableObject/Editor/WobblyBuildDefines";
    private static WobblyBuildScriptableObjectEditor instance = null;
    static public void LoadPlayMode() {
    }

    public static void PrintDefines() {
        var editor = GetInstance();
        if (editor) {
            if (null != editor.activeDefines) {
                for (int i = 0; i < editor.activeDefines.Count; i++) {
                    Debug.Log(editor.activeDefines[i]);
                }
            }
        }
    }

    public static void SetDefines(params string[] defines) {
        var editor = GetInstance();
        if (editor) {
            editor.activeDefines.Clear();
            editor.activeDefines.AddRange(defines);
        }
    }

    /// <summary>
    /// AddRange keeps duplicates, and List.Remove takes out only the first occurrence, so a define
    /// added twice is still active after one RemoveDefines call.
    /// </summary>
    public static void AddDefines(params string[] defines) {
        var editor = GetInstance();
        if (editor) {
            editor.activeDefines.AddRange(defines);
        }
    }

    public static void RemoveDefines(params string[] defines) {
        var editor = GetInstance();
        if (editor) {
            foreach (string define in defines) {
                editor.activeDefines.Remove(define);
            }
        }
    }

    public static void ClearDefines() {
        var editor = GetInstance();
        if (editor) {
            editor.activeDefines.Clear();
        }
    }

    /// <summary>
    /// True only when every given define is in the list, so an empty array returns true once the
    /// asset loads, while a null array returns false. Matching here is case-sensitive.
    /// </summary>
    public static bool IsDefinesActive(string[] defines) {
        var editor = GetInstance();
        if (editor && null != editor.activeDefines && null != defines) {
            for (int i = 0; i < defines.Length; i++) {
                if (!editor.activeDefines.Contains(defines[i])) {
                    return false;
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uppercases the argument before matching, so only entries stored in upper case can match;
    /// "debug" is looked up as "DEBUG".
    /// </summary>
    public static bool IsDefineActive(string define) {
        var editor = GetInstance();
        if (editor && null != editor.activeDefines) {
            define = define.ToUpper();
            return editor.activeDefines.Contains(define);
        }
        return false;
    }
    public static void Load() {
        GetInstance();
    }

    /// <summary>
    /// The Unity bool check also treats a destroyed or unloaded asset as missing, so the next call
    /// loads it again.
    /// </summary>
    private static WobblyBuildScriptableObjectEditor GetInstance() {
        if (!instance) {
            instance = Resources.Load<WobblyBuildScriptableObjectEditor>(PATH);
        }

        if (instance) {
            return instance;
        }

        Debug.LogError(typeof(WobblyBuildScriptableObjectEditor) + " cannot be found at path: " + PATH);
        return null;
    }
}
