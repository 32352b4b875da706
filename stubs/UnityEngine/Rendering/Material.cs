// Stand-in for the Unity engine: Material and MaterialPropertyBlock (property stores; no shader runs).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Typed property values keyed by Shader.PropertyToID.
    internal sealed class PropertyBag
    {
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public void Set(int id, object v) { lock (_values) _values[id] = v; }
        public bool Has(int id) { lock (_values) return _values.ContainsKey(id); }
        public void Clear() { lock (_values) _values.Clear(); }
        public bool TryGet(int id, out object v) { lock (_values) return _values.TryGetValue(id, out v); }

        public void CopyFrom(PropertyBag other)
        {
            lock (other._values) lock (_values)
                foreach (var kv in other._values) _values[kv.Key] = kv.Value;
        }

        public float GetFloat(int id, float def)
        {
            if (!TryGet(id, out var v)) return def;
            switch (v)
            {
                case float f: return f;
                case Color c: return c.r;
                case Vector4 q: return q.x;
                default: return def;
            }
        }

        public Color GetColor(int id, Color def)
        {
            if (!TryGet(id, out var v)) return def;
            switch (v)
            {
                case Color c: return c;
                case Vector4 q: return new Color(q.x, q.y, q.z, q.w);
                case float f: return new Color(f, f, f, f);
                default: return def;
            }
        }

        public Vector4 GetVector(int id, Vector4 def)
        {
            if (!TryGet(id, out var v)) return def;
            switch (v)
            {
                case Vector4 q: return q;
                case Color c: return new Vector4(c.r, c.g, c.b, c.a);
                case float f: return new Vector4(f, f, f, f);
                default: return def;
            }
        }

        public Texture GetTexture(int id) => TryGet(id, out var v) ? v as Texture : null;
    }

    public class Material : Object
    {
        Shader _shader;
        internal readonly PropertyBag props = new PropertyBag();
        readonly Dictionary<int, Vector4> _st = new Dictionary<int, Vector4>();   // texture scale (xy) / offset (zw)
        readonly HashSet<string> _keywords = new HashSet<string>();
        int _renderQueue = -1;

        public Material(Shader shader)
        {
            _shader = shader;
            name = string.Empty;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            _shader = source._shader;
            CopyPropertiesFromMaterial(source);
            _renderQueue = source._renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader
        {
            get => _shader;
            set => _shader = value;
        }

        ShaderInfo Info => _shader != null ? _shader.info : null;

        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : (_shader != null ? _shader.renderQueue : 2000);
            set => _renderQueue = value;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public bool HasProperty(int nameID)
        {
            var info = Info;
            // When the shader's property list is not known, the answer is whether a value was set
            // under that ID; Unity answers from the shader's declared properties alone.
            if (info != null && info.known)
            {
                string n = Shader.NameOfID(nameID);
                return n != null && info.props.ContainsKey(n);
            }
            return props.Has(nameID);
        }

        object Declared(int id)
        {
            var info = Info;
            if (info == null || !info.known) return null;
            string n = Shader.NameOfID(id);
            return n != null && info.props.TryGetValue(n, out var d) ? d : null;
        }

        public void SetFloat(string name, float value) => props.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => props.Set(nameID, value);
        public void SetInt(string name, int value) => props.Set(Shader.PropertyToID(name), (float)value);
        public void SetColor(string name, Color value) => props.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => props.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => props.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => props.Set(nameID, value);
        public void SetTexture(string name, Texture value) => props.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => props.Set(nameID, value);

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => props.GetFloat(nameID, Declared(nameID) is float f ? f : 0f);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => props.GetColor(nameID, Declared(nameID) is Color c ? c : new Color(0f, 0f, 0f, 0f));
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID)
        {
            var d = Declared(nameID);
            var def = d is Color c ? new Vector4(c.r, c.g, c.b, c.a) : Vector4.zero;
            return props.GetVector(nameID, def);
        }
        public Texture GetTexture(string name) => props.GetTexture(Shader.PropertyToID(name));

        public Vector2 GetTextureScale(string name)
            => _st.TryGetValue(Shader.PropertyToID(name), out var v) ? new Vector2(v.x, v.y) : new Vector2(1f, 1f);
        public Vector2 GetTextureOffset(string name)
            => _st.TryGetValue(Shader.PropertyToID(name), out var v) ? new Vector2(v.z, v.w) : new Vector2(0f, 0f);

        public void EnableKeyword(string keyword) { lock (_keywords) _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { lock (_keywords) _keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { lock (_keywords) return _keywords.Contains(keyword); }

        public string[] shaderKeywords
        {
            get { lock (_keywords) return new List<string>(_keywords).ToArray(); }
            set
            {
                lock (_keywords)
                {
                    _keywords.Clear();
                    if (value != null) foreach (var k in value) if (!string.IsNullOrEmpty(k)) _keywords.Add(k);
                }
            }
        }

        // No shader runs: a pass is always "ready".
        public bool SetPass(int pass) => _shader != null;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            props.CopyFrom(mat.props);
            foreach (var kv in mat._st) _st[kv.Key] = kv.Value;
            shaderKeywords = mat.shaderKeywords;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyBag props = new PropertyBag();

        public void SetFloat(string name, float value) => props.Set(Shader.PropertyToID(name), value);
        public void SetVector(string name, Vector4 value) => props.Set(Shader.PropertyToID(name), value);
        public void SetTexture(string name, Texture value) => props.Set(Shader.PropertyToID(name), value);
    }
}
