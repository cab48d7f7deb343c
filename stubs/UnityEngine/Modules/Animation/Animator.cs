// Stand-in for the Unity engine (AnimationModule: UnityEngine.Animator): real parameters and current states held per layer; its controller's
// states entered on their transitions' bool parameters, with their behaviours' OnStateEnter/OnStateExit, in the animation pass; no poses are evaluated.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2
    }

    public partial struct AnimatorStateInfo
    {
        // Stand-in only: the state the Animator is in, built by the Animator.
        internal AnimatorStateInfo(int fullPathHash, int shortNameHash, float normalizedTime, float length, float speed)
        {
            this.fullPathHash = fullPathHash;
            this.shortNameHash = shortNameHash;
            this.normalizedTime = normalizedTime;
            this.length = length;
            this.speed = speed;
        }

        public int fullPathHash { get; }
        public int shortNameHash { get; }
        public float normalizedTime { get; }
        public float length { get; }
        public float speed { get; }
        public bool loop => false;

        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == fullPathHash || hash == shortNameHash;
        }
    }

    public partial struct AnimatorClipInfo
    {
        public AnimationClip clip => null;
        public float weight => 0f;
    }

    public partial class Animator : Behaviour
    {
        // A state without a clip to measure lasts this long, so that waits on normalizedTime end.
        private const float DefaultStateLength = 1f;

        [System.Serializable]
        private sealed class LayerState
        {
            public int hash;
            public float enterTime;
        }

        private readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> m_Integers = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        private readonly Dictionary<int, LayerState> m_Layers = new Dictionary<int, LayerState>();

        // The controller's state the animator is in; a copy starts from the default state, as a new instance does.
        [System.NonSerialized]
        private RuntimeAnimatorController.State m_State;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }

        // Unity's hash of a state or parameter name: CRC-32 of its UTF-8 bytes.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }
            return (int)~crc;
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);

        public void SetFloat(int id, float value) => m_Floats[id] = value;

        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(StringToHash(name), value);

        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);

        public float GetFloat(string name) => GetFloat(StringToHash(name));

        public float GetFloat(int id) => m_Floats.TryGetValue(id, out float value) ? value : 0f;

        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);

        public void SetInteger(int id, int value) => m_Integers[id] = value;

        public int GetInteger(string name) => GetInteger(StringToHash(name));

        public int GetInteger(int id) => m_Integers.TryGetValue(id, out int value) ? value : 0;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);

        public void SetBool(int id, bool value) => m_Bools[id] = value;

        public bool GetBool(string name) => GetBool(StringToHash(name));

        public bool GetBool(int id) => m_Bools.TryGetValue(id, out bool value) && value;

        // Triggers are bools that stay set until ResetTrigger consumes them (the stand-in's transitions take bools alone).
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));

        public void SetTrigger(int id) => m_Bools[id] = true;

        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));

        public void ResetTrigger(int id) => m_Bools[id] = false;

        private LayerState GetLayer(int layer)
        {
            if (!m_Layers.TryGetValue(layer, out LayerState state))
            {
                state = new LayerState { hash = 0, enterTime = Time.time };
                m_Layers[layer] = state;
            }
            return state;
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            LayerState state = GetLayer(layer < 0 ? 0 : layer);
            state.hash = stateNameHash;
            float startTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
            state.enterTime = Time.time - startTime * DefaultStateLength;
        }

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => Play(stateName, layer, normalizedTimeOffset);

        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => Play(stateHashName, layer, normalizedTimeOffset);

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f) => Play(stateName, layer, fixedTimeOffset / DefaultStateLength);

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f) => Play(stateHashName, layer, fixedTimeOffset / DefaultStateLength);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            LayerState state = GetLayer(layerIndex);
            float normalizedTime = (Time.time - state.enterTime) * speed / DefaultStateLength;
            return new AnimatorStateInfo(state.hash, state.hash, normalizedTime, DefaultStateLength, speed);
        }

        // No clips are evaluated: no clip plays on any layer, and no transition is under way.
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        public int GetNextAnimatorClipInfoCount(int layerIndex) => 0;

        // The controller's default state is entered on the first update; then, when a transition's bool parameter
        // holds its value, the state is left and the next entered, calling their behaviours as the engine does.
        public void Update(float deltaTime)
        {
            List<RuntimeAnimatorController.State> states = runtimeAnimatorController?.states;
            if (states == null || states.Count == 0) return;
            if (m_State == null)
            {
                Enter(states[0]);
                return;
            }
            foreach ((string parameter, bool value, RuntimeAnimatorController.State to) in m_State.transitions)
            {
                if (GetBool(parameter) != value) continue;
                foreach (StateMachineBehaviour behaviour in m_State.behaviours) behaviour.OnStateExit(this, GetCurrentAnimatorStateInfo(0), 0);
                Enter(to);
                return;
            }
        }

        private void Enter(RuntimeAnimatorController.State state)
        {
            m_State = state;
            Play(state.name, 0, 0f);
            foreach (StateMachineBehaviour behaviour in state.behaviours) behaviour.OnStateEnter(this, GetCurrentAnimatorStateInfo(0), 0);
        }

        // The engine's animation pass, after Update and its coroutines: every enabled animator updates.
        internal static void UpdateAll()
        {
            foreach (Animator animator in FindObjectsOfType<Animator>())
            {
                if (animator.enabled) EngineLoop.Logged(() => animator.Update(Time.deltaTime));
            }
        }
    }
}
