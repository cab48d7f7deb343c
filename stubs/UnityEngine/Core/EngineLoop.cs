// Stand-in for the Unity engine's player loop: the frame loop that tests and the start drive (Step, Run, Reset),
// and the script lifecycle (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, the cameras' OnPreCull, OnPreRender and OnPostRender,
// OnDisable, OnDestroy) found by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private struct InvokeEntry
        {
            public MonoBehaviour target;
            public string method;
            public float time;
            public float repeat;
        }

        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        private static readonly List<Action> s_NextFrame = new List<Action>();
        private static readonly List<KeyValuePair<Object, float>> s_DestroyQueue = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string, Type), MethodInfo> s_Methods = new Dictionary<(Type, string, Type), MethodInfo>();
        private static long s_Sequence;
        private static bool s_SortNeeded;
        private static float s_FixedAccumulator;

        /// <summary>The default frame length the start and tests step with.</summary>
        public const float DefaultDeltaTime = 1f / 60f;

        /// <summary>Runs up to <paramref name="frames"/> frames, stopping early once the game has asked to quit. Returns the frames run.</summary>
        public static int Run(int frames, float deltaTime = DefaultDeltaTime)
        {
            int i = 0;
            for (; i < frames && !Application.s_QuitRequested; i++) Step(deltaTime);
            return i;
        }

        /// <summary>Runs frames until the condition holds or the frame budget is spent; true when the condition held.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames = 10000, float deltaTime = DefaultDeltaTime)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                if (Application.s_QuitRequested) return false;
                Step(deltaTime);
            }
            return condition();
        }

        /// <summary>One frame: scene loads, fixed steps, Start, Update, Invoke, coroutines, the animators, LateUpdate, the camera canvases' layout, the layout groups', the cameras' render callbacks, end of frame, destroys.</summary>
        public static void Step(float deltaTime = DefaultDeltaTime)
        {
            Time.BeginFrame(deltaTime);
            SceneManager.ProcessPending();
            RunNextFrameWork();
            RunStarts();

            s_FixedAccumulator += Time.deltaTime;
            while (s_FixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                Time.BeginFixedStep();
                ForEachRunning("FixedUpdate");
                Coroutines.Resume(Coroutines.Phase.FixedUpdate);
                Time.EndFixedStep();
            }

            ForEachRunning("Update");
            RunInvokes();
            Coroutines.Resume(Coroutines.Phase.Update);
            Animator.UpdateAll();
            ForEachRunning("LateUpdate");
            Canvas.LayOutCameraCanvases();
            UI.LayoutGroup.LayOutAll();
            // Each enabled camera renders, by depth: the camera callbacks and its running behaviours hear it cull and render.
            foreach (Camera camera in Camera.allCameras) camera.Render();
            SceneManager.ProcessPending();
            Coroutines.Resume(Coroutines.Phase.EndOfFrame);
            RunDestroys();
            if (Application.s_QuitRequested && !Application.s_QuitSent) Application.SendQuit();
        }

        /// <summary>Drops every object, scene, registry entry and timer, as a fresh start of the player would.</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_GameObjects) MarkDestroyed(go);
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_Invokes.Clear();
            s_NextFrame.Clear();
            s_DestroyQueue.Clear();
            s_FixedAccumulator = 0f;
            foreach (ScriptableObject so in ScriptableObject.s_Live) so.m_Destroyed = true;
            ScriptableObject.s_Live.Clear();
            Coroutines.Clear();
            Time.Reset();
            SceneManager.Reset();
            Resources.Reset();
            AddressableAssets.Addressables.ResetRegistry();
            PlayerPrefs.DeleteAll();
            Application.Reset();
        }

        /// <summary>A prefab built in code: an asset, outside every scene, whose scripts get no lifecycle until it is instantiated.</summary>
        public static GameObject NewPrefab(string name, params Type[] components)
        {
            var go = new GameObject(name, true);
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        private static void MarkDestroyed(GameObject go)
        {
            go.m_Destroyed = true;
            foreach (Component c in go.m_Components) c.m_Destroyed = true;
        }

        internal static void Track(GameObject go) => s_GameObjects.Add(go);

        internal static IEnumerable<GameObject> SceneObjects()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && !go.IsAssetHierarchy && go.scene.isLoaded) yield return go;
        }

        internal static IEnumerable<MonoBehaviour> Behaviours()
        {
            if (s_SortNeeded)
            {
                s_Behaviours.Sort((a, b) => a.m_Order != b.m_Order ? a.m_Order.CompareTo(b.m_Order) : a.m_Sequence.CompareTo(b.m_Sequence));
                s_SortNeeded = false;
            }
            return s_Behaviours.ToArray();
        }

        // ---- components and activation ----

        internal static Component AddComponent(GameObject go, Type type, bool lifecycle)
        {
            // A destroyed GameObject throws NullReferenceException here, where Unity throws
            // MissingReferenceException.
            if (go == null) throw new NullReferenceException("AddComponent on a destroyed GameObject");
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(go, type);
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
            {
                Debug.LogError($"AddComponent: '{type.Name}' cannot be added: it is abstract or not a component.");
                return null;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && !t.IsAbstract && go.GetComponent(t) == null) AddComponent(go, t, lifecycle);
            }
            if (type.GetCustomAttributes(typeof(DisallowMultipleComponent), true).Length > 0 && go.GetComponent(type) != null)
            {
                Debug.LogError($"Can't add component '{type.Name}' to {go.name} because such a component is already added to the game object!");
                return null;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            ObjectCloner.FillSerializedDefaults(c);
            Attach(go, c);
            if (lifecycle && c is MonoBehaviour mb && go.activeInHierarchy) Activate(mb);
            return c;
        }

        internal static void Attach(GameObject go, Component c)
        {
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb)
            {
                var order = (DefaultExecutionOrder)mb.GetType().GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault();
                mb.m_Order = order?.order ?? 0;
                mb.m_Sequence = ++s_Sequence;
                s_Behaviours.Add(mb);
                s_SortNeeded = true;
            }
        }

        private static Component ReplaceTransform(GameObject go, Type type)
        {
            Transform old = go.m_Transform;
            if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = go;
            t.localPosition = old.localPosition;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            t.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = t;
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = t;
                t.m_Children.Add(child);
            }
            go.m_Components[go.m_Components.IndexOf(old)] = t;
            go.m_Transform = t;
            old.m_Destroyed = true;
            return t;
        }

        /// <summary>Awake (once) then OnEnable, as the engine does when a script's object becomes active.</summary>
        internal static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Call(mb, "Awake");
            }
            if (mb.m_Enabled && !mb.m_OnEnableCalled && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
            {
                mb.m_OnEnableCalled = true;
                Call(mb, "OnEnable");
            }
        }

        private static void Deactivate(MonoBehaviour mb)
        {
            if (mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                Call(mb, "OnDisable");
            }
        }

        internal static void OnActiveChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            foreach (GameObject g in Hierarchy(go))
            {
                if (now && !g.activeInHierarchy) continue;
                if (!now && g != go && !g.m_ActiveSelf) continue;
                foreach (MonoBehaviour mb in g.m_Components.OfType<MonoBehaviour>().ToArray())
                {
                    if (mb.m_Destroyed) continue;
                    if (now) Activate(mb);
                    else
                    {
                        Deactivate(mb);
                        Coroutines.StopAll(mb);
                    }
                }
            }
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || mb.m_Destroyed || mb.gameObject == null) return;
            if (mb.m_Enabled)
            {
                if (mb.m_Awoken && mb.gameObject.activeInHierarchy) Activate(mb);
            }
            else Deactivate(mb);
        }

        internal static List<GameObject> Hierarchy(GameObject root)
        {
            var list = new List<GameObject>();
            void Walk(Transform t)
            {
                list.Add(t.gameObject);
                foreach (Transform c in t.m_Children.ToArray()) Walk(c);
            }
            Walk(root.m_Transform);
            return list;
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            obj.m_DestroyQueued = true;
            s_DestroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        private static void RunDestroys()
        {
            for (int i = 0; i < s_DestroyQueue.Count; i++)
            {
                var e = s_DestroyQueue[i];
                if (e.Value > Time.time + 1e-6f) continue;
                s_DestroyQueue.RemoveAt(i--);
                if (!Object.IsNull(e.Key)) e.Key.DestroyNow();
            }
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            List<GameObject> all = Hierarchy(go);
            foreach (GameObject g in all)
                foreach (MonoBehaviour mb in g.m_Components.OfType<MonoBehaviour>().ToArray())
                {
                    Deactivate(mb);
                    Coroutines.StopAll(mb);
                }
            foreach (GameObject g in all)
                foreach (Component c in g.m_Components.ToArray())
                    ReleaseComponent(c);
            Transform t = go.m_Transform;
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            else SceneManager.RemoveRoot(go);
            foreach (GameObject g in all)
            {
                g.m_Destroyed = true;
                s_GameObjects.Remove(g);
            }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is Transform)
            {
                Debug.LogError("Can't destroy Transform component. Destroy the GameObject instead.");
                return;
            }
            if (c is MonoBehaviour mb)
            {
                Deactivate(mb);
                Coroutines.StopAll(mb);
            }
            ReleaseComponent(c);
            c.m_GameObject?.m_Components.Remove(c);
        }

        private static void ReleaseComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.m_Awoken) Call(mb, "OnDestroy");
                s_Behaviours.Remove(mb);
                s_Invokes.RemoveAll(e => e.target == mb);
            }
            c.m_Destroyed = true;
        }

        // ---- per-frame calls ----

        /// <summary>Work done at the start of the next frame, as the engine completes asynchronous loads.</summary>
        internal static void NextFrame(Action work) => s_NextFrame.Add(work);

        private static void RunNextFrameWork()
        {
            Action[] work = s_NextFrame.ToArray();
            s_NextFrame.Clear();
            foreach (Action a in work) Logged(a);
        }

        /// <summary>Runs engine work that calls into scripts (load completions, scene callbacks); an exception is logged and the frame goes on.</summary>
        internal static void Logged(Action work)
        {
            try
            {
                work();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.m_Started || !mb.m_Awoken || !mb.isActiveAndEnabled) continue;
                mb.m_Started = true;
                Call(mb, "Start");
            }
        }

        // A pass calls the behaviours running when it begins: one enabled during the pass waits for the next frame,
        // one disabled or destroyed during it is skipped.
        private static void ForEachRunning(string method)
        {
            foreach (MonoBehaviour mb in Behaviours().Where(mb => mb.m_Started && mb.isActiveAndEnabled).ToArray())
            {
                if (mb.isActiveAndEnabled) Call(mb, method);
            }
        }

        internal static void Invoke(MonoBehaviour target, string method, float time, float repeat)
        {
            s_Invokes.Add(new InvokeEntry { target = target, method = method, time = Time.time + time, repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method) => s_Invokes.RemoveAll(e => e.target == target && (method == null || e.method == method));

        internal static bool IsInvoking(MonoBehaviour target, string method) => s_Invokes.Any(e => e.target == target && (method == null || e.method == method));

        private static void RunInvokes()
        {
            foreach (InvokeEntry e in s_Invokes.ToArray())
            {
                if (e.time > Time.time + 1e-6f) continue;
                int i = s_Invokes.IndexOf(e);
                if (i < 0) continue;
                if (e.repeat > 0f) s_Invokes[i] = new InvokeEntry { target = e.target, method = e.method, time = e.time + e.repeat, repeat = e.repeat };
                else s_Invokes.RemoveAt(i);
                if (e.target) Call(e.target, e.method);
            }
        }

        // ---- name lookup ----

        internal static MethodInfo FindMessage(Type type, string name, object arg)
        {
            var key = (type, name, arg?.GetType());
            if (s_Methods.TryGetValue(key, out MethodInfo found)) return found;
            MethodInfo none = null;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(Declared))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 1 && arg != null && ps[0].ParameterType.IsInstanceOfType(arg))
                    {
                        found = m;
                        break;
                    }
                    if (ps.Length == 0 && none == null) none = m;
                }
                if (found != null || none != null) break;
            }
            found ??= none;
            s_Methods[key] = found;
            return found;
        }

        /// <summary>Calls a lifecycle method by name; an exception is logged, as the engine does, and the frame goes on.</summary>
        internal static void Call(MonoBehaviour mb, string method)
        {
            MethodInfo m = FindMessage(mb.GetType(), method, null);
            if (m == null) return;
            object result = InvokeLogged(mb, m, null);
            // Any lifecycle method that returns IEnumerator is started as a coroutine here, so an
            // Update or LateUpdate written that way starts a new coroutine every frame; Unity runs
            // Start that way but reports an error for an Update declared as a coroutine.
            if (result is IEnumerator routine && !mb.m_Destroyed) mb.StartCoroutine(routine);
        }

        internal static void CallIfPresent(object target, string method)
        {
            MethodInfo m = FindMessage(target.GetType(), method, null);
            if (m != null) InvokeLogged(target, m, null);
        }

        internal static bool SendMessage(GameObject go, string method, object value)
        {
            if (go == null || !go.activeInHierarchy) return false;
            bool received = false;
            foreach (MonoBehaviour mb in go.m_Components.OfType<MonoBehaviour>().ToArray())
            {
                if (mb.m_Destroyed) continue;
                MethodInfo m = FindMessage(mb.GetType(), method, value);
                if (m == null) continue;
                received = true;
                object result = InvokeLogged(mb, m, m.GetParameters().Length == 1 ? new[] { value } : null);
                if (result is IEnumerator routine) mb.StartCoroutine(routine);
            }
            return received;
        }

        private static object InvokeLogged(object target, MethodInfo m, object[] args)
        {
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }
}
