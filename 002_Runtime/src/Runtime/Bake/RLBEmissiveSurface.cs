using System.Collections.Generic;
using UnityEngine;
using RuntimeLightbaker.Cache;

namespace RuntimeLightbaker.Bake
{
    /// <summary>
    /// Emissive surface contract. Geometry is oriented and approximated by one
    /// or more world OBBs, one per included mesh.
    /// </summary>
    [AddComponentMenu("Runtime Lightbaker/RLB Emissive Surface")]
    [DisallowMultipleComponent]
    public sealed class RLBEmissiveSurface : MonoBehaviour
    {
        /// <summary>Selects the source-volume geometry used to derive the OBBs. The chosen shape is baked into <see cref="obbs"/>, so it does not live-track
        /// deformation after the last successful recompute.</summary>
        [Tooltip("Shape of the emitter's light box. Mesh Renderer (recommended) = the mesh's bounds oriented by the transform: fast + predictable. Closest Fit = a tight box hugging the geometry, less predictable on chunky meshes.")]
        public EmitterBoundsType boundsType = EmitterBoundsType.MeshRenderer;

        /// <summary>The colour of the emitted light: a plain LDR colour like a Light. Auto-filled from the captured emissive material and editable thereafter.</summary>
        [Tooltip("The COLOUR (hue) of the emitted light — a plain LDR colour, exactly like a Light's Color. Brightness is the Intensity slider below, NOT this. Auto-filled from the material's Emission Color when you add the component (its HDR emission is split into this colour + Intensity); edit to taste.")]
        [ColorUsage(hdr: false, showAlpha: false)]
        public Color emissionColor = Color.white;

        /// <summary>A linear scalar beside <see cref="emissionColor"/>; an HDR emissive material is decomposed into those two fields.</summary>
        [Tooltip("How bright the emitted light is (a linear multiplier on the Colour above — like a Light's Intensity). Auto-filled from the captured material's HDR emission magnitude. Raise for a stronger glow onto nearby surfaces.")]
        [Min(0f)]
        public float emissionIntensity = 1f;

        /// <summary>Reach of the emitted light in metres; 0 = auto from the surface size.</summary>
        [Tooltip("How far this surface's light reaches, in metres. 0 = auto from the surface size. Shorter = cheaper and more local.")]
        [Min(0f)]
        public float range = 10f;

        /// <summary>Cached world-space OBBs, one per included mesh.</summary>
        [HideInInspector]
        public List<EmitterBox> obbs = new List<EmitterBox>();

        [HideInInspector]
        public bool obbValid;
        [HideInInspector]
        public int obbFingerprint;

        private static readonly HashSet<string> s_warnedProps = new HashSet<string>();
        /// <summary>
        /// Keyed by Mesh reference and holds a transform-free local fit, so one entry serves every
        /// object that shares the mesh.
        /// </summary>
        private static readonly Dictionary<Mesh, EmitterBox> s_localObbCache = new Dictionary<Mesh, EmitterBox>();

        /// <summary>
        /// Static state can outlive a play session when domain reload is skipped; clearing at
        /// SubsystemRegistration lets each session warn again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetWarnedProps() { s_warnedProps.Clear(); }

        /// <summary>Warn once per prop name × kind for this session.</summary>
        internal static void WarnOncePerProp(string propName, string kind, string message, Object context = null)
        {
            // HashSet.Add returns false for a key already seen. The key joins kind and prop name,
            // so one object can still raise different kinds of warning once each.
            if (!s_warnedProps.Add(kind + "|" + propName)) return;
            Debug.LogWarning(message + " (further copies of this prop are suppressed for this session)", context);
        }

        /// <summary>
        /// Computes one world OBB per included mesh (skipped children are omitted).
        /// <see cref="EmitterBoundsType.MeshRenderer"/> never reads mesh data. Otherwise the local fit is cached by
        /// mesh instance and transformed per object, so a shared mesh under N moved objects runs the fit once.
        /// Nonuniform scale falls back to a world-space fit.
        /// </summary>
        public bool RecomputeObb()
        {
            var boxes = new List<EmitterBox>();
            int meshCount = 0;
            foreach (var mf in GetComponentsInChildren<MeshFilter>(true))
            {
                if (!IncludeForEmission(mf)) continue;               // skip non-LOD0 renderers
                meshCount++;

                var world = mf.transform.localToWorldMatrix;
                // This branch never fails, because IncludeForEmission already guaranteed a
                // sharedMesh. Here every included mesh yields exactly one box.
                if (boundsType == EmitterBoundsType.MeshRenderer)
                {
                    // Fast path: the mesh's local bounds transformed by the object matrix — no vertex scan and no readable/cached mesh required.
                    var meshBounds = mf.sharedMesh.bounds;
                    var footprint = new EmitterBox
                    {
                        center = meshBounds.center,
                        axisX = Vector3.right,
                        axisY = Vector3.up,
                        axisZ = Vector3.forward,
                        halfExtents = meshBounds.extents
                    };
                    boxes.Add(TransformObbToWorld(footprint, world));
                }
                else if (IsUniformScale(world))
                {
                    // Local fit is orientation-only: reuse it for every instance of this mesh instead of rescanning vertices per object.
                    if (TryGetLocalObb(mf.sharedMesh, out var localBox)) boxes.Add(TransformObbToWorld(localBox, world));
                }
                else
                {
                    // Nonuniform scale changes spatial lengths, so this cannot share the local cache
                    if (TryFitWorldObb(mf.sharedMesh, world, out var worldBox)) boxes.Add(worldBox);
                }
            }

            // Three outcomes. Any box at all replaces the cache, and meshes that failed are
            // dropped. With no box but an earlier cache, the old boxes stay and the fingerprint is
            // not updated, so ObbStale stays true and a later call retries. Otherwise the cache is
            // cleared and marked invalid.
            if (boxes.Count > 0)
            {
                obbs = boxes;
                obbValid = true;
                obbFingerprint = ComputeFingerprint();
            }
            else if (meshCount > 0 && obbs.Count > 0)
            {
                // A mesh filter exists and a prior box was cached, but no vertices could be read now
                // (asset reimport, Read/Write toggled off, cache eviction) — keep the last cache.
                WarnOncePerProp(name, "refit-unreadable",
                    $"[RuntimeLightbaker] RLBEmissiveSurface '{name}': could not read mesh vertices to refit the emitter box(es) " +
                    "(mesh is not Read/Write-enabled and not in the mesh cache) — keeping the last computed box(es). " +
                    "Enable Read/Write on the mesh or rebuild the mesh cache. [RLBEMIT]", this);
            }
            else
            {
                // No mesh at all, or every mesh's vertices were unreadable — keep the no-box tier.
                obbs = boxes;
                // Invalid with an empty list keeps ObbStale true even though the fingerprint is
                // current.
                obbValid = false;
                obbFingerprint = ComputeFingerprint();
                WarnOncePerProp(name,
                    meshCount == 0 ? "no-emissive-mesh" : "no-readable-vertices",
                    meshCount == 0
                        ? $"[RuntimeLightbaker] RLBEmissiveSurface '{name}': no emissive meshes found on this object or its children " +
                          "(need a MeshFilter + mesh; non-LOD0 LOD levels are skipped). [RLBEMIT]"
                        : $"[RuntimeLightbaker] RLBEmissiveSurface '{name}': found {meshCount} mesh(es) but could not read any " +
                          "vertices (Read/Write disabled and not cached). No emitter box produced. [RLBEMIT]", this);
            }
            // In the keep-last branch this still reports the previous validity, usually true.
            return obbValid;
        }

        /// <summary>Clears the local-OBB memo cache. Call when mesh vertex data for an already-cached mesh instance changes in place (asset reload) — <see cref="Mesh"/> references are otherwise a valid cache key.</summary>
        public static void ResetLocalObbCache()
        {
            s_localObbCache.Clear();
        }

        private static bool TryGetLocalObb(Mesh mesh, out EmitterBox local)
        {
            local = default;
            if (mesh == null) return false;
            // Only successful fits are stored; a failed read is retried on the next call.
            if (s_localObbCache.TryGetValue(mesh, out local)) return true;

            var verts = LocalVerts(mesh);
            if (verts == null || verts.Length == 0) return false;
            if (!ObbCompute.FromPoints(verts, verts.Length, out var c, out var ax, out var ay, out var az, out var he)) return false;

            local = new EmitterBox { center = c, axisX = ax, axisY = ay, axisZ = az, halfExtents = he };
            s_localObbCache[mesh] = local;
            return true;
        }

        private static bool TryFitWorldObb(Mesh mesh, Matrix4x4 m, out EmitterBox world)
        {
            world = default;
            var verts = LocalVerts(mesh);
            if (verts == null || verts.Length == 0) return false;
            // A fresh array is required because LocalVerts may return the mesh cache's own array,
            // which must not be overwritten.
            var worldVerts = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++) worldVerts[i] = m.MultiplyPoint3x4(verts[i]);
            if (!ObbCompute.FromPoints(worldVerts, worldVerts.Length, out var c, out var ax, out var ay, out var az, out var he)) return false;
            world = new EmitterBox { center = c, axisX = ax, axisY = ay, axisZ = az, halfExtents = he };
            return true;
        }

        private static bool IsUniformScale(Matrix4x4 m)
        {
            // Column lengths are per-axis scale with rotation removed. Mirroring is lost, so scale
            // (-2, 2, 2) counts as uniform.
            float sx = ((Vector3)m.GetColumn(0)).magnitude;
            float sy = ((Vector3)m.GetColumn(1)).magnitude;
            float sz = ((Vector3)m.GetColumn(2)).magnitude;
            float largestScale = Mathf.Max(sx, Mathf.Max(sy, sz));
            // Near-zero scale counts as uniform so it never meets a zero tolerance.
            if (largestScale < 1e-6f) return true;
            // A 1% relative tolerance: with a largest scale of 2 it is 0.02, so (2, 1.99, 2)
            // passes and (2, 1.9, 2) does not.
            float tolerance = 0.01f * largestScale;
            return Mathf.Abs(sx - sy) <= tolerance && Mathf.Abs(sx - sz) <= tolerance && Mathf.Abs(sy - sz) <= tolerance;
        }

        /// <summary>
        /// A half-extent spans both signs of its centered axis, so each half extent uses that axis' absolute world lengths; orthonormalization
        /// supplies a valid right-handed frame for every finite matrix, including mirroring.
        /// </summary>
        private static EmitterBox TransformObbToWorld(EmitterBox lo, Matrix4x4 m)
        {
            var c = m.MultiplyPoint3x4(lo.center);
            var rawX = m.MultiplyVector(lo.axisX);
            var rawY = m.MultiplyVector(lo.axisY);
            var rawZ = m.MultiplyVector(lo.axisZ);
            // Extents take the transformed axis length: a half-extent of 0.5 on an axis scaled to
            // length 3 becomes 1.5.
            float extentX = rawX.magnitude * lo.halfExtents.x;
            float extentY = rawY.magnitude * lo.halfExtents.y;
            float extentZ = rawZ.magnitude * lo.halfExtents.z;

            var axisX = SafeNormalize(rawX, Vector3.right);
            // Removing the X component from Y keeps the frame orthogonal when the matrix shears.
            var axisY = rawY - Vector3.Dot(rawY, axisX) * axisX;
            // If Y collapses onto X, a perpendicular is taken from X × up, or from X × right when
            // X points along up.
            axisY = SafeNormalize(axisY, Vector3.Cross(axisX, Vector3.up).sqrMagnitude > 1e-8f ? Vector3.Cross(axisX, Vector3.up) : Vector3.Cross(axisX, Vector3.right));
            // Z comes from the cross product, not from rawZ, so a mirroring matrix still gives a
            // right-handed frame; only rawZ's length feeds the Z extent.
            var axisZ = Vector3.Cross(axisX, axisY);
            if (axisZ.sqrMagnitude < 1e-12f) { axisY = SafeNormalize(Vector3.Cross(Vector3.right, axisX), Vector3.up); axisZ = Vector3.Cross(axisX, axisY); }
            axisZ = SafeNormalize(axisZ, Vector3.forward);

            return new EmitterBox
            {
                center = c, axisX = axisX, axisY = axisY, axisZ = axisZ,
                halfExtents = new Vector3(Mathf.Max(0.0001f, extentX), Mathf.Max(0.0001f, extentY), Mathf.Max(0.0001f, extentZ))
            };
        }

        private static Vector3 SafeNormalize(Vector3 v, Vector3 fallback)
        {
            float len = v.magnitude;
            // The fallback is normalised here, so callers may pass an unnormalised cross product.
            return (len > 1e-8f) ? v / len : fallback.normalized;
        }

        /// <summary>
        /// Resolves source vertices: the persistent mesh cache first (the only source in player builds for non-readable meshes),
        /// otherwise the live mesh while it is CPU-readable or running in the editor. A failed read is not memoized, so the object may retry
        /// after its mesh cache or Read/Write state changes.
        /// </summary>
        private static Vector3[] LocalVerts(Mesh mesh)
        {
            if (mesh == null) return null;
            // The mesh cache already holds clean local vertices.
            if (MeshCacheReader.TryGet(mesh, out var cached) && cached.localVerts != null && cached.localVerts.Length > 0) return cached.localVerts;
            if (!mesh.isReadable && !Application.isEditor) return null;   // player build: the cache is the only source
            // Reading vertices can throw for a non-readable mesh in the editor; that read counts
            // as a failure.
            try { return mesh.vertices; }
            catch { return null; }
        }

        /// <summary>
        /// True when the cached box(es) are missing or no longer match the current structure and transforms.
        /// </summary>
        public bool ObbStale()
        {
            // Also stale after a kept-last-cache refit, whose fingerprint was left at its older
            // value.
            return !obbValid || obbs.Count == 0 || obbFingerprint != ComputeFingerprint();
        }

        /// <summary>
        /// True when this mesh contributes to emission: it has a mesh, and — for LODGroup meshes — its
        /// renderer belongs to LOD level 0.
        /// </summary>
        private static bool IncludeForEmission(MeshFilter mf)
        {
            if (mf == null || mf.sharedMesh == null) return false;
            var lod = mf.GetComponentInParent<LODGroup>();
            // Meshes outside any LODGroup always contribute.
            if (lod == null) return true;
            var rend = mf.GetComponent<Renderer>();
            if (rend == null) return true;
            var lods = lod.GetLODs();
            for (int i = 0; i < lods.Length; i++)
                for (int j = 0; j < lods[i].renderers.Length; j++)
                    if (lods[i].renderers[j] == rend) return i == 0;
            // Renderers under a LODGroup but not listed in it are treated like bare meshes.
            return true; // renderer is not part of the LODGroup at all — behaves like a bare mesh
        }

        // Hash of the bounds type plus every included mesh's world transform and vertex count, and the mesh filter count.
        private int ComputeFingerprint()
        {
            unchecked
            {
                int h = 17;
                h = h * 31 + (int)boundsType;
                var meshes = GetComponentsInChildren<MeshFilter>(true);
                foreach (var mf in meshes)
                {
                    if (!IncludeForEmission(mf)) continue;
                    // Any move, rotation or scale of an included mesh changes the matrix and
                    // therefore the hash.
                    h = h * 31 + mf.transform.localToWorldMatrix.GetHashCode();
                    h = h * 31 + mf.sharedMesh.vertexCount;
                }
                // Counts all filters, including skipped LOD levels, so adding or removing any
                // child filter marks the boxes stale.
                h = h * 31 + (meshes != null ? meshes.Length : 0);
                return h;
            }
        }

        /// <summary>
        /// Populates emissionColor + emissionIntensity from the material of the first Renderer on this object or a child whose material has an emission colour.
        /// </summary>
        public bool TryCaptureEmissionFromMaterial()
        {
            foreach (var rend in GetComponentsInChildren<Renderer>(true))
            {
                var mat = rend != null ? rend.sharedMaterial : null;
                // Stops at the first renderer whose first material has the property, even when
                // that emission is black, which yields intensity 0.
                if (mat != null && mat.HasProperty("_EmissionColor"))
                {
                    DecomposeEmission(mat.GetColor("_EmissionColor"), out emissionColor, out emissionIntensity);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Splits an HDR emission colour into a display colour (normalised to the dominant channel) and a linear scalar multiplier. In linear
        /// colour space the display colour is converted to gamma like Light.color. A pure black emission yields display black with intensity 0.
        /// </summary>
        public static void DecomposeEmission(Color hdr, out Color ldrColor, out float intensity)
        {
            // Intensity is the largest channel: HDR (4, 2, 0) gives intensity 4 and colour (1,
            // 0.5, 0) before any gamma conversion.
            intensity = Mathf.Max(hdr.r, Mathf.Max(hdr.g, hdr.b));
            // Black or near-black emission would divide by almost zero, so it is pinned to black
            // at intensity 0.
            if (intensity <= 1e-6f) { ldrColor = Color.black; intensity = 0f; return; }
            var linear = new Color(hdr.r / intensity, hdr.g / intensity, hdr.b / intensity, 1f);
            ldrColor = (QualitySettings.activeColorSpace == ColorSpace.Linear) ? linear.gamma : linear;
        }

        /// <summary>All emissive surfaces in the loaded scenes, including disabled ones. Discovery only — no side effects.</summary>
        public static RLBEmissiveSurface[] GatherEmitters()
        {
            return Object.FindObjectsByType<RLBEmissiveSurface>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        }

        /// <summary>Adds the renderer of every included (LOD0 or non-LOD) mesh of each active, enabled emitter into <paramref name="into"/>.</summary>
        public static void CollectOccluderOnlyRenderers(HashSet<Renderer> into)
        {
            if (into == null) return;
            foreach (var e in GatherEmitters())
            {
                // GatherEmitters includes inactive and disabled emitters; only live ones feed the
                // occluder set.
                if (e == null || !e.isActiveAndEnabled) continue;
                foreach (var mf in e.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (!IncludeForEmission(mf)) continue;
                    var rend = mf.GetComponent<Renderer>();
                    // The HashSet removes duplicates when emitters share or nest renderers.
                    if (rend != null) into.Add(rend);
                }
            }
        }

        [System.Serializable]
        public struct EmitterBox
        {
            public Vector3 center;
            public Vector3 axisX;
            public Vector3 axisY;
            public Vector3 axisZ;
            public Vector3 halfExtents;
        }
    }
}
