// Stand-in for the Unity editor (UnityEditor.Events.UnityEventTools): wires an event to a method of an object as a
// persistent call, as the inspector does for a button in a scene or prefab.
using UnityEngine.Events;

namespace UnityEditor.Events
{
    public static class UnityEventTools
    {
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call)
        {
            unityEvent.AddPersistentCall((UnityEngine.Object)call.Target, call.Method.Name);
        }
    }
}
