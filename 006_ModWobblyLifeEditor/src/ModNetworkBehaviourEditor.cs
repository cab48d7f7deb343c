/*
 * Keeps each ModNetworkBehaviour's stored asset id equal to the GUID of the prefab asset it
 * belongs to, for any subclass and across multi-selection, while the editor is not playing.
 * OnInspectorGUI draws the default inspector and then calls SetupID. SetupID finds the asset path,
 * either from the prefab asset itself or from the open prefab stage. AssignID turns that path into
 * a GUID and stores it. When the id changes, the object and its scene are marked dirty so the new
 * id gets saved.
 */
using ModWobblyLife.Network;
using UnityEditor;
using UnityEditor.Experimental.SceneManagement;
using UnityEditor.SceneManagement;
using UnityEngine;

namespace ModWobblyLifeEditor
{
    [CustomEditor(typeof(ModNetworkBehaviour), true)]
    [CanEditMultipleObjects]
    public class ModNetworkBehaviourEditor : Editor
    {
        public override void OnInspectorGUI()
        {
            base.OnInspectorGUI();
            
            if (target is ModNetworkBehaviour networkBehaviour && networkBehaviour)
            {
                if (!Application.isPlaying)
                {
                    // The id is read before SetupID so that only a real change marks anything
                    // dirty, not every inspector redraw.
                    string oldID = networkBehaviour.GetAssetIdRaw();
                    
                    SetupID(false, networkBehaviour);
                    
                    if (oldID != networkBehaviour.GetAssetIdRaw())
                    {
                        EditorUtility.SetDirty(networkBehaviour.gameObject);

                        if (networkBehaviour.gameObject.scene.IsValid())
                        {
                            EditorSceneManager.MarkSceneDirty(networkBehaviour.gameObject.scene);
                        }
                    }
                }
            }
        }

        private void SetupID(bool bOverridePrefab, ModNetworkBehaviour networkBehaviour)
        {
            if (Application.isPlaying) return;
            
            // Plain prefab instances keep the id from their source asset and are left alone, while
            // instances of variant prefabs go on.
            if (PrefabUtility.IsPartOfPrefabInstance(networkBehaviour.gameObject) && !PrefabUtility.IsPartOfVariantPrefab(networkBehaviour.gameObject)) return;
            
            if (PrefabUtility.IsPartOfPrefabAsset(networkBehaviour.gameObject) | bOverridePrefab)
            {
                string assetid = AssetDatabase.GetAssetPath(networkBehaviour.gameObject);
                
                AssignID(assetid, networkBehaviour);
            }
            else
            {
                // An object being edited in prefab mode is not itself a prefab asset, so its path
                // comes from the stage that holds it.
                if (PrefabStageUtility.GetCurrentPrefabStage() != null)
                {
                    if (PrefabStageUtility.GetPrefabStage(networkBehaviour.gameObject) != null)
                    {
                        string assetid = PrefabStageUtility.GetPrefabStage(networkBehaviour.gameObject).assetPath;
                        
                        AssignID(assetid, networkBehaviour);
                    }
                }
            }
        }

        void AssignID(string assetid, ModNetworkBehaviour networkBehaviour)
        {
            // An empty path, such as for an object that only lives in a scene, leaves the stored
            // id as it is.
            if (!string.IsNullOrEmpty(assetid))
            {
                string guid = AssetDatabase.AssetPathToGUID(assetid);

                networkBehaviour.SetAssetId_Internal(guid);
            }
        }
    }
}
