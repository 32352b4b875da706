using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuntimeLightbaker
{
    /// <summary>
    /// Wires a baked lightmap into scene renderers.
    /// </summary>
    public static class LightmapInjector
    {
        /// <summary>
        /// v1 requires meshes WITH authored UV2 on every baked renderer —
        /// generating/repacking lightmap UVs at runtime is out of scope here.
        /// False returns the reason.
        /// </summary>
        public static bool HasAuthoredUV2(Renderer renderer, out string reason)
        {
            reason = null;
            if (renderer == null) { reason = "renderer is null"; return false; }
            var mf = renderer.GetComponent<MeshFilter>();
            var mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null) { reason = "no MeshFilter / sharedMesh"; return false; }
            if (!mesh.HasVertexAttribute(VertexAttribute.TexCoord1))
            {
                reason = $"mesh '{mesh.name}' has no UV2 (TexCoord1); v1 requires authored UV2";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Installs the textures in a lightmap slot (reusing a freed slot if one
        /// exists, otherwise appending) and assigns the given renderers to it.
        /// </summary>
        /// <param name="color">Baked color lightmap (RGBAHalf). Must outlive injection; ownership stays with the caller.</param>
        /// <param name="dir">Directional mode: CombinedDirectional lightmap dir texture; null → NonDirectional mode.</param>
        /// <param name="scaleOffset">Scale/offset given to every target.</param>
        /// <param name="targets">Renderers whose lightmapIndex is set to the slot; null/empty = content-only installation (no scene link).</param>
        /// <returns>The 0-based lightmap index now containing the textures, or -1 on invalid input.</returns>
        public static int InjectNewLightmap(Texture2D color,
                                            Texture2D dir,
                                            Vector4 scaleOffset,
                                            Renderer[] targets)
        {
            Vector4[] targetOffsets = null;
            if (targets != null)
            {
                targetOffsets = new Vector4[targets.Length];
                for (int i = 0; i < targetOffsets.Length; i++)
                    targetOffsets[i] = scaleOffset;
            }
            return InjectAndLink(color, dir, targets, targetOffsets);
        }

        /// <summary>
        /// Inject a paired color/direction atlas and IMMEDIATELY assign it to the given
        /// renderers — the lightmap index and stored scaleOffset set together. The global
        /// lightmaps mode is then switched to match the page: NonDirectional when
        /// <paramref name="dir"/> is null (a half-range direction decode over a
        /// direction-less page multiplies every pixel by zero), CombinedDirectional
        /// otherwise. Returns the assigned lightmap index.
        /// </summary>
        public static int InjectAndLink(Texture2D color, Texture2D dir, Renderer[] renderers, Vector4[] scaleOffsets)
        {
            if (color == null) { Debug.LogError("[RuntimeLightbaker] InjectAndLink: color texture is null."); return -1; }
            var current = LightmapSettings.lightmaps ?? Array.Empty<LightmapData>();

            // Reuse the first slot whose colour texture is gone, so the array stays
            // compact across rebakes.
            int freed = -1;
            for (int i = 0; i < current.Length; i++)
                if (current[i] != null && current[i].lightmapColor == null) { freed = i; break; }
            bool append = freed < 0;
            int index = append ? current.Length : freed;

            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    var r = renderers[i]; if (r == null) continue;
                    WarnIfStaticBatched(r);
                    r.lightmapIndex = index;
                    r.lightmapScaleOffset = scaleOffsets != null && i < scaleOffsets.Length
                        ? scaleOffsets[i] : new Vector4(1, 1, 0, 0);
                }
            }
            if (append) Array.Resize(ref current, index + 1);
            current[index] = new LightmapData { lightmapColor = color, lightmapDir = dir };
            LightmapSettings.lightmaps = current;
            // lightmapsMode is a GLOBAL setting but directionality is per-page —
            // keep it matching the page actually injected.
            LightmapsMode want = dir != null ? LightmapsMode.CombinedDirectional : LightmapsMode.NonDirectional;
            if (LightmapSettings.lightmapsMode != want)
            {
                if (want == LightmapsMode.NonDirectional) RlbLog.Trace(
                    "[RuntimeLightbaker] Lightmaps mode -> NonDirectional: this page has NO direction map, and CombinedDirectional "
                    + "would multiply its colour by a zero half-Lambert term (black surfaces). Any directional page loses only "
                    + "its directionality. [RLBINJ]");
                LightmapSettings.lightmapsMode = want;
            }
            return index;
        }

        private static readonly HashSet<EntityId> _staticWarned = new HashSet<EntityId>();
        private static bool FirstSighting(Renderer r) => _staticWarned.Add(r.GetEntityId());

        private static void WarnIfStaticBatched(Renderer r)
        {
            // Warn once per renderer — this runs per Apply/rebake, and a repeat warning is noise, not signal.
            if (r.gameObject.isStatic && FirstSighting(r))
                Debug.LogWarning($"[RuntimeLightbaker] '{r.name}' is marked Static. ContributeGI is fine, but make sure " +
                                 "'Batching Static' is OFF — static batching rewrites UV2/lightmapScaleOffset and corrupts runtime lightmaps.");
        }
    }
}
