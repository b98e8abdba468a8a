// Stand-in for Unity's Animator and its controller and clip assets (no engine here): parameters, speed and the playing state kept (a controller's first clip is its default state); state time runs with Time, no poses are applied.
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public class Motion : Object { }

    public class AnimationClip : Motion
    {
        /// <summary>
        /// Settable here and 1 second unless set; Unity's length is read-only and comes from the
        /// clip's curves.
        /// </summary>
        public float length { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
        public bool isLooping => wrapMode == WrapMode.Loop;
        public bool legacy { get; set; }
        /// <summary>
        /// Does nothing, so the GameObject is left unposed; Unity samples the clip at the given
        /// time onto the object.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] m_clips = new AnimationClip[0];
        public virtual AnimationClip[] animationClips => (AnimationClip[])m_clips.Clone();
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<string, AnimationClip> m_over = new Dictionary<string, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimationClip this[string name] { get => m_over.TryGetValue(name, out var c) ? c : runtimeAnimatorController?.animationClips.FirstOrDefault(x => x.name == name); set => m_over[name] = value; }
        public AnimationClip this[AnimationClip clip] { get => this[clip.name]; set => this[clip.name] = value; }
        public override AnimationClip[] animationClips => runtimeAnimatorController == null ? new AnimationClip[0] : runtimeAnimatorController.animationClips.Select(c => m_over.TryGetValue(c.name, out var o) && o != null ? o : c).ToArray();
    }

    public struct AnimatorStateInfo
    {
        internal float m_time;
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public int tagHash { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; internal set; }
        public bool loop { get; internal set; }
        public float normalizedTime => length > 0 ? m_time / length : 0f;
        public bool IsTag(string tag) => Animator.StringToHash(tag) == tagHash;
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public class Animator : Behaviour
    {
        // Parameter values by name; each write replaces the table, so a cloned animator never shares changes.
        Dictionary<string, object> m_p = new Dictionary<string, object>();
        readonly Dictionary<int, string> m_names = new Dictionary<int, string>();
        int m_state; AnimationClip m_clip; float m_start, m_played; float[] m_weights = { 1f };
        RuntimeAnimatorController m_controller;
        // A new controller starts the animator over, in its default state (the first clip it lists).
        public RuntimeAnimatorController runtimeAnimatorController { get => m_controller; set { m_controller = value; Rebind(); } }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isInitialized => runtimeAnimatorController != null && isActiveAndEnabled;
        /// <summary>
        /// Always 1, since m_weights is never resized; Unity reports the controller's number of
        /// layers.
        /// </summary>
        public int layerCount => m_weights.Length;
        public static int StringToHash(string name) { uint c = 0xFFFFFFFF; foreach (var ch in System.Text.Encoding.UTF8.GetBytes(name ?? "")) { c ^= ch; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; } return (int)(c ^ 0xFFFFFFFF); }
        string Key(int id) => m_names.TryGetValue(id, out var n) ? n : "#" + id;
        T Get<T>(string n) => m_p.TryGetValue(n, out var v) && v is T t ? t : default;
        void Put(string n, object v) { m_names[StringToHash(n)] = n; m_p = new Dictionary<string, object>(m_p) { [n] = v }; }
        public void SetFloat(string name, float value) => Put(name, value);
        public void SetFloat(int id, float value) => Put(Key(id), value);
        /// <summary>
        /// Sets the value at once, ignoring dampTime and deltaTime; Unity moves it toward the value
        /// over the damp time.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => Put(name, value);
        public float GetFloat(string name) => Get<float>(name);
        public float GetFloat(int id) => Get<float>(Key(id));
        public void SetBool(string name, bool value) => Put(name, value);
        public void SetBool(int id, bool value) => Put(Key(id), value);
        public bool GetBool(string name) => Get<bool>(name);
        public bool GetBool(int id) => Get<bool>(Key(id));
        public void SetInteger(string name, int value) => Put(name, value);
        public void SetInteger(int id, int value) => Put(Key(id), value);
        public int GetInteger(string name) => Get<int>(name);
        public int GetInteger(int id) => Get<int>(Key(id));
        /// <summary>
        /// A trigger is a true parameter that stays set until ResetTrigger; nothing here consumes
        /// it as Unity's transitions do.
        /// </summary>
        public void SetTrigger(string name) => Put(name, true);
        public void SetTrigger(int id) => SetTrigger(Key(id));
        public void ResetTrigger(string name) => Put(name, false);
        public void ResetTrigger(int id) => ResetTrigger(Key(id));
        public float GetLayerWeight(int layerIndex) => layerIndex < m_weights.Length ? m_weights[layerIndex] : 0f;
        float Now => updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledTime : Time.time;
        public void Play(string stateName) => Play(stateName, -1, 0f);
        public void Play(string stateName, int layer) => Play(stateName, layer, 0f);
        public void Play(string stateName, int layer, float normalizedTime) { m_names[StringToHash(stateName)] = stateName; Play(StringToHash(stateName), layer, normalizedTime); }
        public void Play(int stateNameHash) => Play(stateNameHash, -1, 0f);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, 0f);
        /// <summary>
        /// Ignores layer and replaces the one state; Unity plays the state on that layer, or on the
        /// first layer holding it when layer is -1.
        /// </summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            m_state = stateNameHash; m_clip = runtimeAnimatorController?.animationClips.FirstOrDefault(c => c != null && StringToHash(c.name) == stateNameHash);
            m_played = float.IsInfinity(normalizedTime) ? 0f : normalizedTime * (m_clip != null ? m_clip.length : 1f); m_start = Now;
        }
        public void Update(float deltaTime) => m_played += deltaTime * speed;
        public void Rebind() { m_p = new Dictionary<string, object>(); var d = m_controller?.animationClips.FirstOrDefault(c => c != null); if (d != null) Play(d.name, 0, 0f); else { m_state = 0; m_clip = null; m_played = 0f; m_start = Now; } }
        /// <summary>
        /// Always false; Unity returns true while a transition on the layer is running.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo
        {
            fullPathHash = m_state == 0 ? 0 : StringToHash("Base Layer." + Key(m_state)), shortNameHash = m_state, speed = speed,
            length = m_clip != null ? m_clip.length : 1f, loop = m_clip != null && m_clip.isLooping, m_time = m_played + (Now - m_start) * speed
        };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => m_clip == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = m_clip, weight = 1f } };
    }
}
