/*
 * Maps string keys to transforms so animation-state sound emitters can play from a named point.
 * The serialized pairs are baked into a dictionary on the first Get.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class SoundEmitterAnimation_SoundTransformOverrideReference : MonoBehaviour
{
     [SerializeField] private SoundTransformOverrideReferenceData[] referenceDatas; 
     
     private Dictionary<string, Transform> baked;

     private void BakeAll()
     {
         if (baked != null)
         {
             return;
         }

         baked = new Dictionary<string, Transform>(referenceDatas.Length);
         for (int i = 0; i < referenceDatas.Length; i++)
         {
             // A repeated key makes Add throw.
             baked.Add(referenceDatas[i].key, referenceDatas[i].transform);
         }
     }

     public Transform Get(string key)
     {
         BakeAll();
         if (baked.TryGetValue(key, out Transform value))
         {
             return value;
         }

         // An unknown key gives null, and SoundEmitterAnimationState then uses the animator's
         // transform.
         return null;
     }
}
