// Stand-in for the Unity engine: lightmap, render, quality and graphics settings (plain state).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
        public Texture2D lightmapDir { get; set; }
    }

    public static class LightmapSettings
    {
        static LightmapData[] s_lightmaps = new LightmapData[0];

        public static LightmapData[] lightmaps
        {
            get => (LightmapData[])s_lightmaps.Clone();
            set => s_lightmaps = value != null ? (LightmapData[])value.Clone() : new LightmapData[0];
        }

        public static LightmapsMode lightmapsMode { get; set; } = LightmapsMode.CombinedDirectional;

        internal static void Reset()
        {
            s_lightmaps = new LightmapData[0];
            lightmapsMode = LightmapsMode.CombinedDirectional;
        }
    }

    public static class RenderSettings
    {
        static Material s_skybox;
        static bool s_skyboxSet;

        public static Light sun { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static bool fog { get; set; }

        // A fresh scene's sky: the default procedural skybox material, until a script sets another (or null).
        public static Material skybox
        {
            get
            {
                if (!s_skyboxSet && s_skybox == null)
                    s_skybox = new Material(Shader.Find("Skybox/Procedural")) { name = "Default-Skybox" };
                return s_skybox;
            }
            set { s_skybox = value; s_skyboxSet = true; }
        }

        static RenderSettings() => Reset();

        internal static void Reset()
        {
            // Reset, which Unity lacks, drops the skybox and its set flag, so the next read builds
            // a new Default-Skybox rather than reusing one from an earlier run.
            s_skybox = null; s_skyboxSet = false;
            sun = null;
            ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f);
            ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f);
            ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
            ambientIntensity = 1f;
            ambientMode = AmbientMode.Skybox;
            defaultReflectionMode = DefaultReflectionMode.Skybox;
            fog = false;
        }
    }

    public static class QualitySettings
    {
        // Linear unless a test sets otherwise (the stand-in's own setter).
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
        public static RenderPipelineAsset renderPipeline { get; set; }

        internal static void Reset()
        {
            activeColorSpace = ColorSpace.Linear;
            renderPipeline = null;
        }
    }
}

namespace UnityEngine.Rendering
{
    // Base of a scriptable render pipeline asset; a test subclasses it to play URP or HDRP.
    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        // null = the built-in render pipeline.
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline
            => QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
        public static bool lightsUseColorTemperature { get; set; }

        internal static void Reset()
        {
            defaultRenderPipeline = null;
            lightsUseColorTemperature = false;
        }
    }
}
