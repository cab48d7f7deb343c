// Stand-in for the FMOD for Unity integration (namespace FMODUnity): plain, no sound. RuntimeManager hands out
// stand-in instances that hold their parameters and playback state; every non-empty event path names an event (there
// are no banks to look it up in). An empty path or id names nothing: the instance or description is invalid.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FMODUnity
{
    public enum BankLoadType
    {
        All,
        Specified,
        None,
    }

    public partial class Settings
    {
        private static Settings instance;

        public static Settings Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Settings();
                }
                return instance;
            }
        }

        public BankLoadType BankLoadType;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class EventRefAttribute : PropertyAttribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class BankRefAttribute : PropertyAttribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class ParamRefAttribute : PropertyAttribute
    {
    }

    [Serializable]
    public partial struct EventReference
    {
        public FMOD.GUID Guid;
        public string Path;

        /// <summary>
        /// No event is set: neither an id nor (in the stand-in, which has no banks to look ids up) a path.
        /// </summary>
        public bool IsNull
        {
            get { return Guid.IsNull && string.IsNullOrEmpty(Path); }
        }

        public static EventReference Find(string path)
        {
            return new EventReference { Path = path, Guid = RuntimeManager.PathToGUID(path) };
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", Guid, Path);
        }
    }

    public partial class BusNotFoundException : Exception
    {
        public string Path;

        public BusNotFoundException(string path) : base("[FMOD] Bus not found '" + path + "'")
        {
            Path = path;
        }
    }

    public partial class VCANotFoundException : Exception
    {
        public string Path;

        public VCANotFoundException(string path) : base("[FMOD] VCA not found '" + path + "'")
        {
            Path = path;
        }
    }

    public partial class BankLoadException : Exception
    {
        public string Path;
        public FMOD.RESULT Result;

        public BankLoadException(string path, FMOD.RESULT result) : base(string.Format("[FMOD] Could not load bank '{0}' : {1}", path, result))
        {
            Path = path;
            Result = result;
        }
    }

    public static partial class RuntimeUtils
    {
        public static FMOD.VECTOR ToFMODVector(this Vector3 vec)
        {
            FMOD.VECTOR temp;
            temp.x = vec.x;
            temp.y = vec.y;
            temp.z = vec.z;
            return temp;
        }

        public static FMOD.ATTRIBUTES_3D To3DAttributes(this Vector3 pos)
        {
            FMOD.ATTRIBUTES_3D attributes = new FMOD.ATTRIBUTES_3D();
            attributes.forward = Vector3.forward.ToFMODVector();
            attributes.up = Vector3.up.ToFMODVector();
            attributes.position = pos.ToFMODVector();
            return attributes;
        }

        public static FMOD.ATTRIBUTES_3D To3DAttributes(this Transform transform)
        {
            FMOD.ATTRIBUTES_3D attributes = new FMOD.ATTRIBUTES_3D();
            attributes.forward = transform.forward.ToFMODVector();
            attributes.up = transform.up.ToFMODVector();
            attributes.position = transform.position.ToFMODVector();
            return attributes;
        }

        /// <summary>
        /// The body (a Rigidbody or Rigidbody2D in the library) would give the velocity; the stand-in has none to give.
        /// </summary>
        public static FMOD.ATTRIBUTES_3D To3DAttributes(this GameObject go, Component rigidBody = null)
        {
            return go.transform.To3DAttributes();
        }
    }

    /// <summary>
    /// The runtime manager: finds events by path (any non-empty path is an event in the stand-in), creates
    /// instances, loads banks by name and hands out buses and VCAs that hold their volume.
    /// </summary>
    public partial class RuntimeManager : MonoBehaviour
    {
        private static RuntimeManager instance;
        private static readonly Dictionary<string, FMOD.GUID> pathToGuid = new Dictionary<string, FMOD.GUID>();
        private static readonly Dictionary<FMOD.GUID, string> guidToPath = new Dictionary<FMOD.GUID, string>();
        private static readonly Dictionary<string, int> loadedBanks = new Dictionary<string, int>();

        public bool isOverlayEnabled;

        public static RuntimeManager Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject gameObject = new GameObject("FMOD.UnityIntegration.RuntimeManager");
                    instance = gameObject.AddComponent<RuntimeManager>();
                    DontDestroyOnLoad(gameObject);
                }
                return instance;
            }
        }

        public static FMOD.Studio.System StudioSystem
        {
            get { return new FMOD.Studio.System(new IntPtr(1)); }
        }

        /// <summary>
        /// Any non-empty path names an event; its id is made from the path so the same path always gives the same id.
        /// A path written as an id ("{...}") is parsed. An empty path gives the null id.
        /// </summary>
        public static FMOD.GUID PathToGUID(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return new FMOD.GUID();
            }
            lock (pathToGuid)
            {
                FMOD.GUID guid;
                if (pathToGuid.TryGetValue(path, out guid))
                {
                    return guid;
                }
                if (path.StartsWith("{", StringComparison.Ordinal))
                {
                    guid = FMOD.GUID.Parse(path);
                }
                else
                {
                    using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                    {
                        guid = new FMOD.GUID(new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(path))));
                    }
                }
                pathToGuid[path] = guid;
                if (!guidToPath.ContainsKey(guid))
                {
                    guidToPath[guid] = path;
                }
                return guid;
            }
        }

        private static string GUIDToPath(FMOD.GUID guid)
        {
            lock (pathToGuid)
            {
                string path;
                return guidToPath.TryGetValue(guid, out path) ? path : guid.ToString();
            }
        }

        private static FMOD.GUID ReferenceToGUID(EventReference eventReference)
        {
            if (!eventReference.Guid.IsNull)
            {
                return eventReference.Guid;
            }
            return PathToGUID(eventReference.Path);
        }

        public static FMOD.Studio.EventDescription GetEventDescription(string path)
        {
            return GetEventDescription(PathToGUID(path));
        }

        public static FMOD.Studio.EventDescription GetEventDescription(EventReference eventReference)
        {
            return GetEventDescription(ReferenceToGUID(eventReference));
        }

        /// <summary>
        /// The null id names no event: the description is invalid.
        /// </summary>
        public static FMOD.Studio.EventDescription GetEventDescription(FMOD.GUID guid)
        {
            if (guid.IsNull)
            {
                return new FMOD.Studio.EventDescription();
            }
            return FMOD.Studio.EventDescription.ForPath(GUIDToPath(guid), guid);
        }

        public static FMOD.Studio.EventInstance CreateInstance(string path)
        {
            return CreateInstance(PathToGUID(path));
        }

        public static FMOD.Studio.EventInstance CreateInstance(EventReference eventReference)
        {
            return CreateInstance(ReferenceToGUID(eventReference));
        }

        /// <summary>
        /// An instance of the event; for the null id an invalid instance, on which every call reports an invalid handle.
        /// </summary>
        public static FMOD.Studio.EventInstance CreateInstance(FMOD.GUID guid)
        {
            FMOD.Studio.EventInstance newInstance;
            GetEventDescription(guid).createInstance(out newInstance);
            return newInstance;
        }

        public static void PlayOneShot(string path, Vector3 position = new Vector3())
        {
            PlayOneShot(PathToGUID(path), position);
        }

        public static void PlayOneShot(EventReference eventReference, Vector3 position = new Vector3())
        {
            PlayOneShot(ReferenceToGUID(eventReference), position);
        }

        /// <summary>
        /// Nobody holds a one-shot's handle, so nothing is kept of it.
        /// </summary>
        public static void PlayOneShot(FMOD.GUID guid, Vector3 position = new Vector3())
        {
        }

        public static void PlayOneShotAttached(string path, GameObject gameObject)
        {
            PlayOneShotAttached(PathToGUID(path), gameObject);
        }

        public static void PlayOneShotAttached(EventReference eventReference, GameObject gameObject)
        {
            PlayOneShotAttached(ReferenceToGUID(eventReference), gameObject);
        }

        public static void PlayOneShotAttached(FMOD.GUID guid, GameObject gameObject)
        {
        }

        /// <summary>
        /// Sets the instance's 3D position once; the stand-in has no sound to keep following the object.
        /// The body is a Rigidbody or Rigidbody2D in the library.
        /// </summary>
        public static void AttachInstanceToGameObject(FMOD.Studio.EventInstance instance, Transform transform, Component rigidBody = null)
        {
            if (instance.isValid() && transform != null)
            {
                instance.set3DAttributes(transform.To3DAttributes());
            }
        }

        public static FMOD.Studio.Bus GetBus(string path)
        {
            FMOD.Studio.Bus bus;
            if (StudioSystem.getBus(path, out bus) != FMOD.RESULT.OK)
            {
                throw new BusNotFoundException(path);
            }
            return bus;
        }

        public static FMOD.Studio.VCA GetVCA(string path)
        {
            FMOD.Studio.VCA vca;
            if (StudioSystem.getVCA(path, out vca) != FMOD.RESULT.OK)
            {
                throw new VCANotFoundException(path);
            }
            return vca;
        }

        /// <summary>
        /// Banks are counted by name; the stand-in has no bank files, so a load always succeeds.
        /// </summary>
        public static void LoadBank(string bankName, bool loadSamples = false)
        {
            if (string.IsNullOrEmpty(bankName))
            {
                throw new BankLoadException(bankName, FMOD.RESULT.ERR_INVALID_PARAM);
            }
            lock (loadedBanks)
            {
                int count;
                loadedBanks.TryGetValue(bankName, out count);
                loadedBanks[bankName] = count + 1;
            }
        }

        public static void UnloadBank(string bankName)
        {
            if (bankName == null)
            {
                return;
            }
            lock (loadedBanks)
            {
                int count;
                if (loadedBanks.TryGetValue(bankName, out count))
                {
                    if (count <= 1)
                    {
                        loadedBanks.Remove(bankName);
                    }
                    else
                    {
                        loadedBanks[bankName] = count - 1;
                    }
                }
            }
        }

        public static bool HasBankLoaded(string loadedBank)
        {
            lock (loadedBanks)
            {
                return loadedBank != null && loadedBanks.ContainsKey(loadedBank);
            }
        }

        public static bool AnySampleDataLoading()
        {
            return false;
        }

        public static void WaitForAllSampleLoading()
        {
        }
    }

    /// <summary>
    /// A listener: numbered in the order listeners are enabled, as the integration numbers them.
    /// </summary>
    public partial class StudioListener : MonoBehaviour
    {
        private static readonly List<StudioListener> listeners = new List<StudioListener>();
        private int listenerNumber = -1;

        public GameObject attenuationObject;

        public int ListenerNumber
        {
            get { return listenerNumber; }
        }

        private void OnEnable()
        {
            int slot = listeners.IndexOf(null);
            if (slot < 0)
            {
                slot = listeners.Count;
                listeners.Add(this);
            }
            else
            {
                listeners[slot] = this;
            }
            listenerNumber = slot;
        }

        private void OnDisable()
        {
            if (listenerNumber >= 0 && listenerNumber < listeners.Count && listeners[listenerNumber] == this)
            {
                listeners[listenerNumber] = null;
            }
            listenerNumber = -1;
        }
    }

    /// <summary>
    /// An emitter: Play creates and starts an instance of its event, Stop stops and releases it.
    /// </summary>
    public partial class StudioEventEmitter : MonoBehaviour
    {
        public EventReference EventReference;
        public bool AllowFadeout = true;

        private FMOD.Studio.EventInstance instance;

        public FMOD.Studio.EventInstance EventInstance
        {
            get { return instance; }
        }

        public bool IsPlaying()
        {
            if (instance.isValid())
            {
                FMOD.Studio.PLAYBACK_STATE playbackState;
                instance.getPlaybackState(out playbackState);
                return playbackState != FMOD.Studio.PLAYBACK_STATE.STOPPED;
            }
            return false;
        }

        public void Play()
        {
            if (EventReference.IsNull)
            {
                return;
            }
            if (!instance.isValid())
            {
                instance = RuntimeManager.CreateInstance(EventReference);
            }
            RuntimeManager.AttachInstanceToGameObject(instance, transform, GetComponent<Rigidbody>());
            instance.start();
        }

        public void Stop()
        {
            if (instance.isValid())
            {
                instance.stop(AllowFadeout ? FMOD.Studio.STOP_MODE.ALLOWFADEOUT : FMOD.Studio.STOP_MODE.IMMEDIATE);
                instance.release();
                instance.clearHandle();
            }
        }

        private void OnDestroy()
        {
            Stop();
        }
    }
}
