// Stand-in for Unity's Material, MaterialPropertyBlock and Shader (no engine here): named colours, floats, vectors and textures kept in dictionaries.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
namespace UnityEngine
{
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    // A property table; a value held in a field, and every write replaces the dictionary, so a memberwise copy never shares changes.
    internal struct PropertyTable
    {
        internal Dictionary<string, object> m_p;
        internal T Get<T>(string n, T def) => m_p != null && m_p.TryGetValue(n, out var v) && v is T t ? t : def;
        internal void Put(string n, object v) => m_p = new Dictionary<string, object>(m_p ?? new Dictionary<string, object>()) { [n] = v };
        internal bool Has(string n) => m_p != null && m_p.ContainsKey(n);
        internal object Raw(string n) => m_p != null && m_p.TryGetValue(n, out var v) ? v : null;
        internal IEnumerable<KeyValuePair<string, object>> All => m_p ?? new Dictionary<string, object>();
    }

    public class Material : Object
    {
        internal PropertyTable m_t;
        internal Renderer m_owner;
        HashSet<string> m_keywords = new HashSet<string>();
        Shader m_shader;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { name = source.name; m_t = source.m_t; m_keywords = source.m_keywords; m_shader = source.m_shader; renderQueue = source.renderQueue; globalIlluminationFlags = source.globalIlluminationFlags; }
        public Shader shader { get => m_shader; set { m_shader = value; foreach (var kv in m_t.All) value?.Declare(kv.Key, kv.Value); } }
        /// <summary>
        /// When not set, this returns -1; Unity's getter returns the shader's queue in that case.
        /// </summary>
        public int renderQueue { get; set; } = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public string[] shaderKeywords { get => m_keywords.ToArray(); set => m_keywords = new HashSet<string>(value ?? new string[0]); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Offset and scale are kept under their own names, so GetVector("_MainTex_ST") never sees
        /// them; in Unity they are the zw and xy of that vector.
        /// </summary>
        public Vector2 mainTextureOffset { get => m_t.Get("_MainTex_ST.offset", Vector2.zero); set => m_t.Put("_MainTex_ST.offset", value); }
        public Vector2 mainTextureScale { get => m_t.Get("_MainTex_ST.scale", Vector2.one); set => m_t.Put("_MainTex_ST.scale", value); }
        /// <summary>
        /// Every set name is declared on the Shader object, which Find shares by name, so it
        /// becomes a property of that shader for all its materials and HasProperty turns true;
        /// Unity's shader properties come only from the shader's source.
        /// </summary>
        void Put(string n, object v) { m_t.Put(n, v); m_shader?.Declare(n, v); }
        public bool HasProperty(string name) => m_t.Has(name) || (m_shader != null && m_shader.Has(name));
        public bool HasProperty(int nameID) => HasProperty(Shader.IdName(nameID));
        public void SetColor(string name, Color value) => Put(name, value);
        public void SetColor(int nameID, Color value) => Put(Shader.IdName(nameID), value);
        public Color GetColor(string name) => m_t.Raw(name) switch { Color c => c, Vector4 v => v, _ => Color.clear };
        public Color GetColor(int nameID) => GetColor(Shader.IdName(nameID));
        public void SetFloat(string name, float value) => Put(name, value);
        public void SetFloat(int nameID, float value) => Put(Shader.IdName(nameID), value);
        public float GetFloat(string name) => m_t.Raw(name) switch { float f => f, int i => i, _ => 0f };
        public float GetFloat(int nameID) => GetFloat(Shader.IdName(nameID));
        public void SetInt(string name, int value) => Put(name, (float)value);
        public void SetInt(int nameID, int value) => Put(Shader.IdName(nameID), (float)value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetInteger(string name, int value) => Put(name, value);
        public void SetInteger(int nameID, int value) => Put(Shader.IdName(nameID), value);
        public int GetInteger(string name) => (int)GetFloat(name);
        public int GetInteger(int nameID) => GetInteger(Shader.IdName(nameID));
        public Vector4 GetVector(string name) => m_t.Raw(name) switch { Vector4 v => v, Color c => c, _ => Vector4.zero };
        public Vector4 GetVector(int nameID) => GetVector(Shader.IdName(nameID));
        public void SetTexture(string name, Texture value) { m_t.Put(name, value); m_shader?.Declare(name, ShaderPropertyType.Texture); }
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdName(nameID), value);
        public Texture GetTexture(string name) => m_t.Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.IdName(nameID));
        public void EnableKeyword(string keyword) => m_keywords = new HashSet<string>(m_keywords) { keyword };
        public void DisableKeyword(string keyword) { var k = new HashSet<string>(m_keywords); k.Remove(keyword); m_keywords = k; }
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyTable m_t;
        public void Clear() => m_t = default;
        public void SetColor(string name, Color value) => m_t.Put(name, value);
        public void SetColor(int nameID, Color value) => m_t.Put(Shader.IdName(nameID), value);
        public Color GetColor(string name) => m_t.Get(name, Color.clear);
        public Color GetColor(int nameID) => GetColor(Shader.IdName(nameID));
        public void SetFloat(string name, float value) => m_t.Put(name, value);
        public void SetFloat(int nameID, float value) => m_t.Put(Shader.IdName(nameID), value);
        public float GetFloat(string name) => m_t.Get(name, 0f);
        public float GetFloat(int nameID) => GetFloat(Shader.IdName(nameID));
        public Vector4 GetVector(string name) => m_t.Raw(name) switch { Vector4 v => v, Color c => c, _ => Vector4.zero };
        public void SetTexture(string name, Texture value) => m_t.Put(name, value);
        public void SetTexture(int nameID, Texture value) => m_t.Put(Shader.IdName(nameID), value);
        public Texture GetTexture(string name) => m_t.Get<Texture>(name, null);
        public bool HasProperty(string name) => m_t.Has(name);
        internal void CopyFrom(MaterialPropertyBlock o) => m_t = o.m_t;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        static readonly List<string> s_ids = new List<string>();
        static PropertyTable s_global;
        internal readonly List<KeyValuePair<string, ShaderPropertyType>> m_props = new List<KeyValuePair<string, ShaderPropertyType>>();
        Shader(string n) { name = n; }
        /// <summary>
        /// Any non-empty name gives a shader, made on first request and reused after; Unity returns
        /// null for a name it has no shader for.
        /// </summary>
        public static Shader Find(string name) { if (string.IsNullOrEmpty(name)) return null; if (!s_byName.TryGetValue(name, out var s)) s_byName[name] = s = new Shader(name); return s; }
        public static int PropertyToID(string name) { int i = s_ids.IndexOf(name); if (i < 0) { s_ids.Add(name); i = s_ids.Count - 1; } return i + 1; }
        internal static string IdName(int id) => id > 0 && id <= s_ids.Count ? s_ids[id - 1] : "#" + id;
        /// <summary>
        /// Fixed values, as is renderQueue below; Unity reports whether the GPU can run the shader
        /// and the queue the shader declares.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue => 2000;
        internal bool Has(string n) => m_props.Any(p => p.Key == n);
        internal void Declare(string n, object v) { if (Has(n)) return; m_props.Add(new KeyValuePair<string, ShaderPropertyType>(n, v is ShaderPropertyType t ? t : v is Color ? ShaderPropertyType.Color : v is Vector4 ? ShaderPropertyType.Vector : v is int ? ShaderPropertyType.Int : v is Texture || v == null ? ShaderPropertyType.Texture : ShaderPropertyType.Float)); }
        public int GetPropertyCount() => m_props.Count;
        public string GetPropertyName(int propertyIndex) => m_props[propertyIndex].Key;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_props[propertyIndex].Value;
        public static void SetGlobalColor(string name, Color value) => s_global.Put(name, value);
        public static Color GetGlobalColor(string name) => s_global.Get(name, Color.clear);
        public static void SetGlobalFloat(string name, float value) => s_global.Put(name, value);
        public static float GetGlobalFloat(string name) => s_global.Get(name, 0f);
        public static void SetGlobalVector(string name, Vector4 value) => s_global.Put(name, value);
        public static Vector4 GetGlobalVector(string name) => s_global.Get(name, Vector4.zero);
        public static void SetGlobalColor(int nameID, Color value) => SetGlobalColor(IdName(nameID), value);
        public static Color GetGlobalColor(int nameID) => GetGlobalColor(IdName(nameID));
        public static void SetGlobalFloat(int nameID, float value) => SetGlobalFloat(IdName(nameID), value);
        public static float GetGlobalFloat(int nameID) => GetGlobalFloat(IdName(nameID));
        public static void SetGlobalVector(int nameID, Vector4 value) => SetGlobalVector(IdName(nameID), value);
        public static Vector4 GetGlobalVector(int nameID) => GetGlobalVector(IdName(nameID));
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}
