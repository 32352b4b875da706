// Stand-in for the Unity engine: Shader (every name resolves, property ids, globals) and the table of declared properties.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly List<string> s_idNames = new List<string>();
        internal static readonly PropertyBag s_globals = new PropertyBag();
        internal static readonly HashSet<string> s_globalKeywords = new HashSet<string>();

        internal ShaderInfo info;

        Shader(string shaderName)
        {
            name = shaderName;
            info = ShaderInfo.For(shaderName);
        }

        // Every shader is "included in the build": any name gives one (the same one while it lives).
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_byName)
            {
                if (s_byName.TryGetValue(name, out var s) && s != null) return s;
                // Unity's Shader.Find gives null for a name it cannot find; here any name, even a
                // misspelt one, makes a shader, with an empty ShaderInfo if it is not listed
                // below.
                s = new Shader(name);
                s_byName[name] = s;
                return s;
            }
        }

        public int renderQueue => info.renderQueue;

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (name == null) name = string.Empty;
                if (s_ids.TryGetValue(name, out int id)) return id;
                id = s_idNames.Count + 1;
                s_ids[name] = id;
                s_idNames.Add(name);
                return id;
            }
        }

        internal static string NameOfID(int id)
        {
            lock (s_ids) return id >= 1 && id <= s_idNames.Count ? s_idNames[id - 1] : null;
        }

        public static void SetGlobalFloat(string name, float value) => s_globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(string name, Vector4 value) => s_globals.Set(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => s_globals.Set(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => s_globals.Set(PropertyToID(name), value);

        public static float GetGlobalFloat(string name) => s_globals.GetFloat(PropertyToID(name), 0f);
        public static Vector4 GetGlobalVector(string name) => s_globals.GetVector(PropertyToID(name), Vector4.zero);
        public static Texture GetGlobalTexture(string name) => s_globals.GetTexture(PropertyToID(name));
        public static Texture GetGlobalTexture(int nameID) => s_globals.GetTexture(nameID);

        internal static void ResetGlobals()
        {
            s_globals.Clear();
            lock (s_globalKeywords) s_globalKeywords.Clear();
            // Reset, which Unity lacks, also empties the name table, so Find afterwards makes a
            // new Shader that is not the one handed out before.
            lock (s_byName) s_byName.Clear();
        }
    }

    // What a shader named in the files declares: property names with the default a Get* of an unset one returns.
    internal sealed class ShaderInfo
    {
        public bool known;
        public int renderQueue = 2000;
        public readonly Dictionary<string, object> props = new Dictionary<string, object>();

        static readonly Color White = new Color(1f, 1f, 1f, 1f);
        static readonly Color Black = new Color(0f, 0f, 0f, 1f);

        public static ShaderInfo For(string name)
        {
            var s = new ShaderInfo();
            // Only the names below declare properties; a real shader takes its property list from
            // its source, so any other name here declares none and keeps known false and queue
            // 2000.
            switch (name)
            {
                case "Standard":
                case "Standard (Specular setup)":
                    s.known = true;
                    s.Add("_Color", White).Add("_MainTex", null).Add("_Cutoff", 0.5f)
                     .Add("_Glossiness", 0.5f).Add("_GlossMapScale", 1f).Add("_SmoothnessTextureChannel", 0f)
                     .Add("_Metallic", 0f).Add("_MetallicGlossMap", null)
                     .Add("_SpecularHighlights", 1f).Add("_GlossyReflections", 1f)
                     .Add("_BumpScale", 1f).Add("_BumpMap", null).Add("_Parallax", 0.02f).Add("_ParallaxMap", null)
                     .Add("_OcclusionStrength", 1f).Add("_OcclusionMap", null)
                     .Add("_EmissionColor", Black).Add("_EmissionMap", null)
                     .Add("_DetailMask", null).Add("_DetailAlbedoMap", null).Add("_DetailNormalMapScale", 1f).Add("_DetailNormalMap", null)
                     .Add("_UVSec", 0f).Add("_Mode", 0f).Add("_SrcBlend", 1f).Add("_DstBlend", 0f).Add("_ZWrite", 1f);
                    break;
                case "Universal Render Pipeline/Lit":
                    s.known = true;
                    s.Add("_WorkflowMode", 1f).Add("_BaseMap", null).Add("_BaseColor", White).Add("_Cutoff", 0.5f)
                     .Add("_Smoothness", 0.5f).Add("_SmoothnessTextureChannel", 0f).Add("_Metallic", 0f).Add("_MetallicGlossMap", null)
                     .Add("_SpecColor", new Color(0.2f, 0.2f, 0.2f, 1f)).Add("_SpecGlossMap", null)
                     .Add("_SpecularHighlights", 1f).Add("_EnvironmentReflections", 1f)
                     .Add("_BumpScale", 1f).Add("_BumpMap", null).Add("_Parallax", 0.005f).Add("_ParallaxMap", null)
                     .Add("_OcclusionStrength", 1f).Add("_OcclusionMap", null)
                     .Add("_EmissionColor", Black).Add("_EmissionMap", null)
                     .Add("_DetailMask", null).Add("_DetailAlbedoMapScale", 1f).Add("_DetailAlbedoMap", null)
                     .Add("_DetailNormalMapScale", 1f).Add("_DetailNormalMap", null)
                     .Add("_Surface", 0f).Add("_Blend", 0f).Add("_Cull", 2f).Add("_AlphaClip", 0f)
                     .Add("_SrcBlend", 1f).Add("_DstBlend", 0f).Add("_ZWrite", 1f).Add("_ReceiveShadows", 1f).Add("_QueueOffset", 0f)
                     // obsolete properties the URP Lit shader still declares (hidden)
                     .Add("_MainTex", null).Add("_Color", White).Add("_GlossMapScale", 0f).Add("_Glossiness", 0f).Add("_GlossyReflections", 0f);
                    break;
                case "HDRP/Lit":
                    s.known = true;
                    s.Add("_BaseColor", White).Add("_BaseColorMap", null).Add("_Metallic", 0f).Add("_Smoothness", 0.5f)
                     .Add("_MaskMap", null).Add("_NormalMap", null).Add("_NormalScale", 1f)
                     .Add("_EmissiveColor", Black).Add("_EmissiveColorMap", null).Add("_EmissiveIntensity", 1f)
                     .Add("_SurfaceType", 0f).Add("_BlendMode", 0f).Add("_AlphaCutoff", 0.5f).Add("_AlphaCutoffEnable", 0f)
                     .Add("_DoubleSidedEnable", 0f)
                     // built-in names HDRP/Lit keeps for the GI baking system (hidden)
                     .Add("_EmissionColor", White).Add("_MainTex", null).Add("_Color", White).Add("_Cutoff", 0.5f);
                    break;
                case "RuntimeLightbaker/DemoEmissive":
                    s.known = true;
                    s.Add("_Color", White).Add("_MainTex", null).Add("_EmissionColor", Black);
                    break;
                case "Skybox/Procedural":
                    s.known = true; s.renderQueue = 1000;
                    s.Add("_SunDisk", 2f).Add("_SunSize", 0.04f).Add("_SunSizeConvergence", 5f)
                     .Add("_AtmosphereThickness", 1f).Add("_SkyTint", new Color(0.5f, 0.5f, 0.5f, 1f))
                     .Add("_GroundColor", new Color(0.369f, 0.349f, 0.341f, 1f)).Add("_Exposure", 1.3f);
                    break;
            }
            return s;
        }

        ShaderInfo Add(string prop, object def) { props[prop] = def; return this; }
    }
}
