// Stand-in for the FMOD Studio C# API (namespace FMOD.Studio): plain, no sound. Instances, buses, VCAs and banks
// hold what they are given (parameters, playback state, volume, paused) so the game's logic that reads them runs.
using GenericDictionary = global::System.Collections.Generic.Dictionary<System.IntPtr, FMOD.Studio.StandInHandleState>;

namespace FMOD.Studio
{
    public enum STOP_MODE
    {
        ALLOWFADEOUT,
        IMMEDIATE,
    }

    public enum PLAYBACK_STATE
    {
        PLAYING,
        SUSTAINING,
        STOPPED,
        STARTING,
        STOPPING,
    }

    public enum EVENT_PROPERTY
    {
        CHANNELPRIORITY,
        SCHEDULE_DELAY,
        SCHEDULE_LOOKAHEAD,
        MINIMUM_DISTANCE,
        MAXIMUM_DISTANCE,
        COOLDOWN,
        MAX,
    }

    [global::System.Flags]
    public enum EVENT_CALLBACK_TYPE : uint
    {
        CREATED = 0x00000001,
        DESTROYED = 0x00000002,
        STARTING = 0x00000004,
        STARTED = 0x00000008,
        RESTARTED = 0x00000010,
        STOPPED = 0x00000020,
        START_FAILED = 0x00000040,
        CREATE_PROGRAMMER_SOUND = 0x00000080,
        DESTROY_PROGRAMMER_SOUND = 0x00000100,
        PLUGIN_CREATED = 0x00000200,
        PLUGIN_DESTROYED = 0x00000400,
        TIMELINE_MARKER = 0x00000800,
        TIMELINE_BEAT = 0x00001000,
        SOUND_PLAYED = 0x00002000,
        SOUND_STOPPED = 0x00004000,
        REAL_TO_VIRTUAL = 0x00008000,
        VIRTUAL_TO_REAL = 0x00010000,
        START_EVENT_COMMAND = 0x00020000,
        NESTED_TIMELINE_BEAT = 0x00040000,
        ALL = 0xFFFFFFFF,
    }

    [global::System.Flags]
    public enum LOAD_BANK_FLAGS : uint
    {
        NORMAL = 0x00000000,
        NONBLOCKING = 0x00000001,
        DECOMPRESS_SAMPLES = 0x00000002,
        UNENCRYPTED = 0x00000004,
    }

    public delegate RESULT EVENT_CALLBACK(EVENT_CALLBACK_TYPE type, global::System.IntPtr _event, global::System.IntPtr parameters);

    public partial struct TIMELINE_MARKER_PROPERTIES
    {
        public StringWrapper name;
        public int position;
    }

    public partial struct PARAMETER_ID
    {
        public uint data1;
        public uint data2;
    }

    public partial struct PARAMETER_DESCRIPTION
    {
        public StringWrapper name;
        public PARAMETER_ID id;
        public float minimum;
        public float maximum;
        public float defaultvalue;
    }

    /// <summary>
    /// What a native handle points at in the stand-in: an event instance, description, bus, VCA or bank.
    /// </summary>
    internal class StandInHandleState
    {
        internal string path;
        internal GUID id;
        internal PLAYBACK_STATE playbackState = PLAYBACK_STATE.STOPPED;
        internal bool paused;
        internal bool released;
        internal float volume = 1f;
        internal float pitch = 1f;
        internal int timelinePosition;
        internal uint listenerMask = 0xFFFFFFFF;
        internal ATTRIBUTES_3D attributes;
        internal EVENT_CALLBACK callback;
        internal EVENT_CALLBACK_TYPE callbackMask;
        internal global::System.Collections.Generic.Dictionary<string, float> parameters = new global::System.Collections.Generic.Dictionary<string, float>();
        internal global::System.Collections.Generic.Dictionary<EVENT_PROPERTY, float> properties = new global::System.Collections.Generic.Dictionary<EVENT_PROPERTY, float>();
    }

    /// <summary>
    /// The stand-in's table of live handles and of parameter names by id.
    /// </summary>
    internal static class StandInHandles
    {
        private static long nextHandle = 1;
        private static readonly GenericDictionary states = new GenericDictionary();
        private static readonly global::System.Collections.Generic.Dictionary<string, uint> parameterIds = new global::System.Collections.Generic.Dictionary<string, uint>();
        private static readonly global::System.Collections.Generic.List<string> parameterNames = new global::System.Collections.Generic.List<string>();

        internal static global::System.IntPtr Create(StandInHandleState state)
        {
            lock (states)
            {
                global::System.IntPtr handle = new global::System.IntPtr(nextHandle++);
                states[handle] = state;
                return handle;
            }
        }

        internal static StandInHandleState Get(global::System.IntPtr handle)
        {
            lock (states)
            {
                StandInHandleState state;
                return handle != global::System.IntPtr.Zero && states.TryGetValue(handle, out state) ? state : null;
            }
        }

        internal static void Remove(global::System.IntPtr handle)
        {
            lock (states)
            {
                states.Remove(handle);
            }
        }

        internal static PARAMETER_ID GetParameterId(string name)
        {
            lock (parameterIds)
            {
                uint id;
                if (!parameterIds.TryGetValue(name, out id))
                {
                    parameterNames.Add(name);
                    id = (uint)parameterNames.Count;
                    parameterIds[name] = id;
                }
                return new PARAMETER_ID { data1 = id, data2 = 0 };
            }
        }

        internal static string GetParameterName(PARAMETER_ID id)
        {
            lock (parameterIds)
            {
                if (id.data1 == 0 || id.data1 > parameterNames.Count)
                {
                    return null;
                }
                return parameterNames[(int)id.data1 - 1];
            }
        }
    }

    public partial struct EventInstance
    {
        public global::System.IntPtr handle;

        public EventInstance(global::System.IntPtr ptr)
        {
            handle = ptr;
        }

        private StandInHandleState State
        {
            get { return StandInHandles.Get(handle); }
        }

        public bool isValid()
        {
            return State != null;
        }

        public void clearHandle()
        {
            handle = global::System.IntPtr.Zero;
        }

        /// <summary>
        /// Playback goes straight to PLAYING and no STARTING or STARTED callback fires. In FMOD the
        /// instance passes through STARTING and begins on a later update.
        /// </summary>
        public RESULT start()
        {
            StandInHandleState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.playbackState = PLAYBACK_STATE.PLAYING;
            return RESULT.OK;
        }

        /// <summary>
        /// The stop mode is ignored, so both modes stop at once with no STOPPING state. Any STOPPED
        /// callback runs inside this call; FMOD raises it from its own update.
        /// </summary>
        public RESULT stop(STOP_MODE mode)
        {
            StandInHandleState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            Stopped(state);
            return RESULT.OK;
        }

        /// <summary>
        /// With no timeline to play out, a cue ends the event at once.
        /// </summary>
        public RESULT triggerCue()
        {
            return keyOff();
        }

        /// <summary>
        /// Here this stops the event. In FMOD, keyOff only lets the timeline move past a sustain
        /// point, and the event keeps playing.
        /// </summary>
        public RESULT keyOff()
        {
            StandInHandleState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (state.playbackState != PLAYBACK_STATE.STOPPED)
            {
                Stopped(state);
            }
            return RESULT.OK;
        }

        private void Stopped(StandInHandleState state)
        {
            bool bWasPlaying = state.playbackState != PLAYBACK_STATE.STOPPED;
            state.playbackState = PLAYBACK_STATE.STOPPED;
            global::System.IntPtr stoppedHandle = handle;
            if (state.released)
            {
                StandInHandles.Remove(stoppedHandle);
            }
            if (bWasPlaying && state.callback != null && (state.callbackMask & EVENT_CALLBACK_TYPE.STOPPED) != 0)
            {
                state.callback(EVENT_CALLBACK_TYPE.STOPPED, stoppedHandle, global::System.IntPtr.Zero);
            }
        }

        /// <summary>
        /// A released instance is freed once it has stopped.
        /// </summary>
        public RESULT release()
        {
            StandInHandleState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.released = true;
            if (state.playbackState == PLAYBACK_STATE.STOPPED)
            {
                StandInHandles.Remove(handle);
            }
            return RESULT.OK;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE state)
        {
            StandInHandleState s = State;
            state = s != null ? s.playbackState : PLAYBACK_STATE.STOPPED;
            return s != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setPaused(bool paused)
        {
            StandInHandleState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.paused = paused;
            return RESULT.OK;
        }

        /// <summary>
        /// Any non-empty name is accepted and stored, and the seek-speed flag is ignored. FMOD
        /// returns an error for a name the event does not have.
        /// </summary>
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            StandInHandleState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (string.IsNullOrEmpty(name))
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            state.parameters[name] = value;
            return RESULT.OK;
        }

        public RESULT setParameterByID(PARAMETER_ID id, float value, bool ignoreseekspeed = false)
        {
            string name = StandInHandles.GetParameterName(id);
            if (name == null)
            {
                return isValid() ? RESULT.ERR_INVALID_PARAM : RESULT.ERR_INVALID_HANDLE;
            }
            return setParameterByName(name, value, ignoreseekspeed);
        }

        public RESULT getParameterByName(string name, out float value)
        {
            float finalvalue;
            return getParameterByName(name, out value, out finalvalue);
        }

        /// <summary>
        /// A name that was never set gives 0 with OK, and finalvalue always equals value. In FMOD,
        /// finalvalue includes automation and modulation, and an unknown name is an error.
        /// </summary>
        public RESULT getParameterByName(string name, out float value, out float finalvalue)
        {
            value = 0f;
            StandInHandleState state = State;
            if (state == null)
            {
                finalvalue = 0f;
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (name != null)
            {
                state.parameters.TryGetValue(name, out value);
            }
            finalvalue = value;
            return RESULT.OK;
        }

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes)
        {
            StandInHandleState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.attributes = attributes;
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            StandInHandleState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.volume = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume)
        {
            float finalvolume;
            return getVolume(out volume, out finalvolume);
        }

        /// <summary>
        /// finalvolume is just the set volume here; in FMOD it is the final combined volume.
        /// </summary>
        public RESULT getVolume(out float volume, out float finalvolume)
        {
            StandInHandleState state = State;
            volume = state != null ? state.volume : 0f;
            finalvolume = volume;
            return state != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setPitch(float pitch)
        {
            StandInHandleState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.pitch = pitch;
            return RESULT.OK;
        }

        public RESULT getPitch(out float pitch)
        {
            float finalpitch;
            return getPitch(out pitch, out finalpitch);
        }

        /// <summary>
        /// As with volume, finalpitch is only the set pitch.
        /// </summary>
        public RESULT getPitch(out float pitch, out float finalpitch)
        {
            StandInHandleState state = State;
            pitch = state != null ? state.pitch : 0f;
            finalpitch = pitch;
            return state != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setTimelinePosition(int position)
        {
            StandInHandleState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.timelinePosition = position;
            return RESULT.OK;
        }

        public RESULT getTimelinePosition(out int position)
        {
            StandInHandleState state = State;
            position = state != null ? state.timelinePosition : 0;
            return state != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setProperty(EVENT_PROPERTY index, float value)
        {
            StandInHandleState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.properties[index] = value;
            return RESULT.OK;
        }

        public RESULT setListenerMask(uint mask)
        {
            StandInHandleState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.listenerMask = mask;
            return RESULT.OK;
        }

        /// <summary>
        /// Of all the callback types, only STOPPED is ever raised here, through Stopped. Timeline
        /// markers, beats and the others never fire, whatever the mask says.
        /// </summary>
        public RESULT setCallback(EVENT_CALLBACK callback, EVENT_CALLBACK_TYPE callbackmask = EVENT_CALLBACK_TYPE.ALL)
        {
            StandInHandleState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.callback = callback;
            state.callbackMask = callbackmask;
            return RESULT.OK;
        }

    }

    public partial struct EventDescription
    {
        public global::System.IntPtr handle;

        private static readonly global::System.Collections.Generic.Dictionary<GUID, global::System.IntPtr> descriptions = new global::System.Collections.Generic.Dictionary<GUID, global::System.IntPtr>();

        public EventDescription(global::System.IntPtr ptr)
        {
            handle = ptr;
        }

        internal static EventDescription ForPath(string path, GUID id)
        {
            lock (descriptions)
            {
                global::System.IntPtr ptr;
                if (!descriptions.TryGetValue(id, out ptr))
                {
                    ptr = StandInHandles.Create(new StandInHandleState { path = path, id = id });
                    descriptions[id] = ptr;
                }
                return new EventDescription(ptr);
            }
        }

        public bool isValid()
        {
            return StandInHandles.Get(handle) != null;
        }

        public void clearHandle()
        {
            handle = global::System.IntPtr.Zero;
        }

        public RESULT createInstance(out EventInstance instance)
        {
            StandInHandleState state = StandInHandles.Get(handle);
            if (state == null)
            {
                instance = new EventInstance();
                return RESULT.ERR_INVALID_HANDLE;
            }
            instance = new EventInstance(StandInHandles.Create(new StandInHandleState { path = state.path, id = state.id }));
            return RESULT.OK;
        }

        /// <summary>
        /// The stand-in has no bank data: every event has no length.
        /// </summary>
        public RESULT getLength(out int length)
        {
            length = 0;
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        /// <summary>
        /// The stand-in has no bank data: the distances are FMOD's defaults for a 3D event.
        /// </summary>
        public RESULT getMinMaxDistance(out float min, out float max)
        {
            min = 1f;
            max = 20f;
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        /// <summary>
        /// Every name is taken as a parameter of the event; its id is the same for the same name everywhere.
        /// </summary>
        public RESULT getParameterDescriptionByName(string name, out PARAMETER_DESCRIPTION parameter)
        {
            parameter = new PARAMETER_DESCRIPTION();
            if (!isValid())
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (string.IsNullOrEmpty(name))
            {
                return RESULT.ERR_EVENT_NOTFOUND;
            }
            // Apart from the id, only maximum is filled. Minimum and defaultvalue stay 0 and name
            // stays empty, while FMOD fills them from the event's real parameter.
            parameter.id = StandInHandles.GetParameterId(name);
            parameter.maximum = 1f;
            return RESULT.OK;
        }
    }

    /// <summary>
    /// A mixer bus: holds its volume and paused/mute flags.
    /// </summary>
    public partial struct Bus
    {
        public global::System.IntPtr handle;

        public Bus(global::System.IntPtr ptr)
        {
            handle = ptr;
        }

        public bool isValid()
        {
            return StandInHandles.Get(handle) != null;
        }

        public RESULT setVolume(float volume)
        {
            StandInHandleState state = StandInHandles.Get(handle);
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.volume = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume, out float finalvolume)
        {
            StandInHandleState state = StandInHandles.Get(handle);
            volume = state != null ? state.volume : 0f;
            finalvolume = volume;
            return state != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }

    /// <summary>
    /// A VCA: holds its volume.
    /// </summary>
    public partial struct VCA
    {
        public global::System.IntPtr handle;

        public VCA(global::System.IntPtr ptr)
        {
            handle = ptr;
        }

        public bool isValid()
        {
            return StandInHandles.Get(handle) != null;
        }

        public RESULT setVolume(float volume)
        {
            StandInHandleState state = StandInHandles.Get(handle);
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.volume = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume, out float finalvolume)
        {
            StandInHandleState state = StandInHandles.Get(handle);
            volume = state != null ? state.volume : 0f;
            finalvolume = volume;
            return state != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }

    /// <summary>
    /// A loaded bank: only its id; it holds no events.
    /// </summary>
    public partial struct Bank
    {
        public global::System.IntPtr handle;

        public Bank(global::System.IntPtr ptr)
        {
            handle = ptr;
        }

        public bool isValid()
        {
            return StandInHandles.Get(handle) != null;
        }

        public RESULT getID(out GUID id)
        {
            StandInHandleState state = StandInHandles.Get(handle);
            id = state != null ? state.id : new GUID();
            return state != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        /// <summary>
        /// Does nothing beyond the handle check, since there is no sample data to load.
        /// </summary>
        public RESULT loadSampleData()
        {
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT unload()
        {
            StandInHandleState state = StandInHandles.Get(handle);
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            // Dropping the id from the system's table lets the same bytes be loaded again.
            System.UnloadBank(state.id);
            StandInHandles.Remove(handle);
            return RESULT.OK;
        }
    }

    /// <summary>
    /// The Studio system: global parameters, buses and VCAs by path, banks by id.
    /// </summary>
    public partial struct System
    {
        public global::System.IntPtr handle;

        private static readonly global::System.Collections.Generic.Dictionary<string, float> globalParameters = new global::System.Collections.Generic.Dictionary<string, float>();
        private static readonly global::System.Collections.Generic.Dictionary<string, global::System.IntPtr> busesAndVCAs = new global::System.Collections.Generic.Dictionary<string, global::System.IntPtr>();
        private static readonly global::System.Collections.Generic.Dictionary<GUID, global::System.IntPtr> banks = new global::System.Collections.Generic.Dictionary<GUID, global::System.IntPtr>();
        private static int numListeners = 1;

        public System(global::System.IntPtr ptr)
        {
            handle = ptr;
        }

        /// <summary>
        /// Only checks for a non-zero handle; no system is created or looked up.
        /// </summary>
        public bool isValid()
        {
            return handle != global::System.IntPtr.Zero;
        }

        /// <summary>
        /// Does nothing here. In FMOD, queued commands and event callbacks are processed on update.
        /// </summary>
        public RESULT update()
        {
            return RESULT.OK;
        }

        /// <summary>
        /// Stores any count with no range check, while FMOD accepts only 1 to 8 and rejects other
        /// counts with ERR_INVALID_PARAM.
        /// </summary>
        public RESULT setNumListeners(int numlisteners)
        {
            numListeners = numlisteners;
            return RESULT.OK;
        }

        /// <summary>
        /// Any non-empty name is stored, while FMOD rejects a global parameter name that no loaded
        /// bank defines.
        /// </summary>
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            if (string.IsNullOrEmpty(name))
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            lock (globalParameters)
            {
                globalParameters[name] = value;
            }
            return RESULT.OK;
        }

        public RESULT getBus(string path, out Bus bus)
        {
            global::System.IntPtr ptr;
            RESULT result = GetMixerHandle(path, "bus:/", out ptr);
            bus = new Bus(ptr);
            return result;
        }

        public RESULT getVCA(string path, out VCA vca)
        {
            global::System.IntPtr ptr;
            RESULT result = GetMixerHandle(path, "vca:/", out ptr);
            vca = new VCA(ptr);
            return result;
        }

        /// <summary>
        /// Any path with the right prefix yields a handle, made on the first request and shared
        /// after. FMOD returns ERR_EVENT_NOTFOUND for a bus or VCA that is absent from the loaded
        /// banks.
        /// </summary>
        private static RESULT GetMixerHandle(string path, string prefix, out global::System.IntPtr ptr)
        {
            ptr = global::System.IntPtr.Zero;
            if (string.IsNullOrEmpty(path) || !path.StartsWith(prefix, global::System.StringComparison.Ordinal))
            {
                return RESULT.ERR_EVENT_NOTFOUND;
            }
            lock (busesAndVCAs)
            {
                if (!busesAndVCAs.TryGetValue(path, out ptr))
                {
                    ptr = StandInHandles.Create(new StandInHandleState { path = path });
                    busesAndVCAs[path] = ptr;
                }
            }
            return RESULT.OK;
        }

        /// <summary>
        /// The bank's id is taken from its bytes; loading the same bytes twice reports it already loaded.
        /// </summary>
        public RESULT loadBankMemory(byte[] buffer, LOAD_BANK_FLAGS flags, out Bank bank)
        {
            bank = new Bank();
            if (buffer == null || buffer.Length == 0)
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            // The id is the MD5 hash of the bytes, not the GUID FMOD reads from the bank. The
            // flags are ignored, so a NONBLOCKING load still completes at once.
            GUID id;
            using (global::System.Security.Cryptography.MD5 md5 = global::System.Security.Cryptography.MD5.Create())
            {
                id = new GUID(new global::System.Guid(md5.ComputeHash(buffer)));
            }
            lock (banks)
            {
                if (banks.ContainsKey(id))
                {
                    return RESULT.ERR_EVENT_ALREADY_LOADED;
                }
                global::System.IntPtr ptr = StandInHandles.Create(new StandInHandleState { id = id });
                banks[id] = ptr;
                bank = new Bank(ptr);
            }
            return RESULT.OK;
        }

        internal static void UnloadBank(GUID id)
        {
            lock (banks)
            {
                banks.Remove(id);
            }
        }
    }
}
