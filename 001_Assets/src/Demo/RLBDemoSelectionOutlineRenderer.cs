using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuntimeLightbaker.Demo
{
    /// <summary>
    /// SCREEN-SPACE OUTLINE around the currently selected object and the one
    /// the pointer is over, using the mask shader pair
    /// (<c>SelectionOutlineMask.shader</c> + <c>SelectionOutlineComposite.shader</c>).
    ///
    /// Every frame, while an outline is active:
    /// 1. Render the inspected objects' silhouettes into a full-resolution ARGB32
    ///    mask —
    ///    R = selected object, G = hovered object. Rendering per-object with their
    ///    own meshes gives the exact shapes without depending on the scene
    ///    camera's depth buffer.
    /// 2. In OnRenderObject, draw a fullscreen quad that turns the mask into
    ///    outlines of the configured widths, composited over the scene.
    /// <para>Idle fade: the whole outline eases (<c>fadeSpeed</c>) towards the
    /// target set with <see cref="SetVisibleTarget"/>.</para>
    /// </summary>
    [AddComponentMenu("Runtime Lightbaker/Demo/Selection Outline Renderer")]
    public sealed class RLBDemoSelectionOutlineRenderer : MonoBehaviour
    {
        public Camera cam;

        [Tooltip("Leave off: the outline is already drawn the right way up on every platform. Only turn on if the outline ever appears upside-down on an unusual setup.")]
        public bool flipMaskY;

        [Tooltip("Debugging aid: shows the raw object shapes as solid red (selected) and green (hovered) fills instead of the outline.")]
        public bool debugShowMask;

        [Header("Hover")]
        public Color hoverColor = new Color(0.0f, 1.0f, 1.0f, 1f);
        [Range(0f, 8f)] public float hoverWidthPixels = 2f;

        [Header("Selected")]
        public Color selectColor = new Color(1.0f, 0.5f, 0f, 1f);
        [Range(0f, 8f)] public float selectWidthPixels = 4f;

        [Header("Idle fade")]
        [Tooltip("How fast the outlines fade in and out. Raise for a snappier appear/disappear, lower for a softer fade.")]
        [Range(1f, 30f)] public float fadeSpeed = 8f;

        static readonly int IdColorId = Shader.PropertyToID("_OutlineId");
        static readonly int MaskTexId = Shader.PropertyToID("_OutlineMask");
        static readonly int TexelId = Shader.PropertyToID("_TexelSize");
        static readonly int SelColorId = Shader.PropertyToID("_SelectColor");
        static readonly int HovColorId = Shader.PropertyToID("_HoverColor");
        static readonly int SelWidthId = Shader.PropertyToID("_SelectWidth");
        static readonly int HovWidthId = Shader.PropertyToID("_HoverWidth");
        static readonly int FlipYId = Shader.PropertyToID("_FlipY");
        static readonly int DebugId = Shader.PropertyToID("_Debug");

        /// <summary>Mask channel for the selected object, and for the hovered one.</summary>
        static readonly Color SelectChannel = new Color(1f, 0f, 0f, 0f);
        static readonly Color HoverChannel = new Color(0f, 1f, 0f, 0f);

        readonly List<MeshRenderer> _renderers = new List<MeshRenderer>();
        Material _maskMat, _compositeMat;
        RenderTexture _mask;
        CommandBuffer _cmd;
        bool _warned;

        /// <summary>Idle fade amount: 1 = outlines fully visible, 0 = none.</summary>
        float _fade = 1f;
        float _fadeTarget = 1f;

        public static RLBDemoSelectionOutlineRenderer Instance { get; private set; }

        void OnEnable()
        {
            // The most recently enabled instance wins.
            Instance = this;
            if (cam == null) cam = GetComponent<Camera>();
            if (cam == null) cam = Camera.main;
            EnsureMaterials();
        }

        void OnDisable()
        {
            // Clears Instance only if no other instance has taken it over since.
            if (Instance == this) Instance = null;
            // Everything created here is rebuilt lazily: materials in OnEnable or LateUpdate, the
            // mask and command buffer on the next render.
            if (_mask != null) { _mask.Release(); Destroy(_mask); _mask = null; }
            if (_cmd != null) { _cmd.Release(); _cmd = null; }
            if (_maskMat != null) { Destroy(_maskMat); _maskMat = null; }
            if (_compositeMat != null) { Destroy(_compositeMat); _compositeMat = null; }
        }

        /// <summary>Sets whether the outline should fade in (true) or out (false).</summary>
        public void SetVisibleTarget(bool visible) => _fadeTarget = visible ? 1f : 0f;

        void LateUpdate()
        {
            // Uses unscaled time so the fade still progresses while Time.timeScale is 0. At
            // fadeSpeed 8, a full fade from 1 to 0 takes 1/8 s.
            _fade = Mathf.MoveTowards(_fade, _fadeTarget, fadeSpeed * Time.unscaledDeltaTime);

            if (cam == null) cam = Camera.main;
            // The fade is advanced before this early-out, so it keeps moving toward the target
            // even on frames that render nothing.
            if (cam == null || !RLBDemoSelectionOutline.HasAny || _fade <= 0.001f) return;
            if (!EnsureMaterials() || !EnsureMask()) return;
            RenderMask();
        }

        bool EnsureMaterials()
        {
            if (_maskMat == null)
            {
                var sh = Shader.Find("Hidden/RuntimeLightbaker/SelectionOutlineMask");
                // Returns before creating the second material. The lookup is retried every
                // LateUpdate, but the error is logged only once.
                if (sh == null) { Warn("SelectionOutlineMask"); return false; }
                _maskMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            }
            if (_compositeMat == null)
            {
                var sh = Shader.Find("Hidden/RuntimeLightbaker/SelectionOutlineComposite");
                if (sh == null) { Warn("SelectionOutlineComposite"); return false; }
                _compositeMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            }
            return true;
        }

        void Warn(string name)
        {
            if (_warned) return;
            _warned = true;
            Debug.LogError("[RLBDemoSelectionOutline] Shader 'Hidden/RuntimeLightbaker/" + name + "' not found / failed to compile. " +
                           "Make sure the .shader files imported (check the Console for shader errors); " +
                           "in a BUILD run Tools ▸ Runtime Lightbaker ▸ 'Configure Project For Demo Scenes' " +
                           "so they're added to Always Included Shaders, then rebuild.");
        }

        /// <summary>Full-resolution ARGB32 mask target (created once; recreated on a
        /// resolution change).</summary>
        bool EnsureMask()
        {
            // Clamped to 1 because a zero-size screen (for example a minimized window) cannot back
            // a RenderTexture.
            int w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            if (_mask != null && _mask.width == w && _mask.height == h) return true;

            if (_mask != null) { _mask.Release(); Destroy(_mask); }
            _mask = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32)
            {
                name = "_RLB_SelectionOutlineMask",
                filterMode = FilterMode.Point,
                antiAliasing = 1,
                useMipMap = false
            };
            // If creation fails, the caller skips rendering this frame and tries again next frame.
            return _mask.Create();
        }

        /// <summary>Render both groups' silhouettes into the mask, with the scene
        /// camera's matrices. Per-object draws so each object uses its own
        /// sharedMesh — including submeshes.</summary>
        void RenderMask()
        {
            // Reuse one command buffer every frame.
            if (_cmd == null) _cmd = new CommandBuffer { name = "RLB Selection Outline Mask" };
            _cmd.Clear();
            _cmd.SetRenderTarget((RenderTargetIdentifier)_mask);
            // Both channels start at 0, so any pixel not covered by a drawn object reads as empty.
            // Depth is cleared with it so one frame's depth never leaks into the next.
            _cmd.ClearRenderTarget(clearDepth: true, clearColor: true, Color.clear); // (0,0,0,0)
            // Passing true adapts the projection for rendering into a texture rather than to the
            // screen.
            _cmd.SetViewProjectionMatrices(cam.worldToCameraMatrix, GL.GetGPUProjectionMatrix(cam.projectionMatrix, true));
            AppendGroup(RLBDemoSelectionOutline.Selected, SelectChannel);
            AppendGroup(RLBDemoSelectionOutline.Hovered, HoverChannel);
            Graphics.ExecuteCommandBuffer(_cmd);
        }

        void AppendGroup(GameObject root, Color channel)
        {
            if (root == null) return;
            // The command buffer records commands in order, so each group's draws pick up the
            // channel set just before them.
            _cmd.SetGlobalColor(IdColorId, channel);
            // Fills the reused list in place. Inactive children are excluded.
            root.GetComponentsInChildren(false, _renderers);
            for (int i = 0; i < _renderers.Count; i++)
            {
                var r = _renderers[i];
                // Renderers on objects named __RLB_SelectionOutline never contribute to the mask.
                if (r == null || !r.enabled || r.gameObject.name == "__RLB_SelectionOutline") continue;
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                int subs = mf.sharedMesh.subMeshCount;
                // One draw per submesh so every submesh adds to the silhouette, not just submesh
                // 0.
                for (int s = 0; s < subs; s++)
                    _cmd.DrawRenderer(r, _maskMat, s, 0);
            }
        }

        /// <summary>Composite the outline over the scene on the scene camera.</summary>
        void OnRenderObject()
        {
            if (cam == null || _compositeMat == null || _mask == null || !RLBDemoSelectionOutline.HasAny || _fade <= 0.001f) return;
            var current = Camera.current;
            // A null Camera.current still draws. Only a different, non-null camera is skipped.
            if (current != null && current != cam) return; // Scene view etc.

            // The fade scales only alpha, so the hue stays constant while fading.
            var selCol = selectColor; selCol.a *= _fade;
            var hovCol = hoverColor; hovCol.a *= _fade;

            _compositeMat.SetTexture(MaskTexId, _mask);
            // Layout is (1/width, 1/height, width, height). For 1920×1080 that gives (0.00052,
            // 0.00093, 1920, 1080).
            _compositeMat.SetVector(TexelId, new Vector4(1f / _mask.width, 1f / _mask.height, _mask.width, _mask.height));
            _compositeMat.SetColor(SelColorId, selCol);
            _compositeMat.SetColor(HovColorId, hovCol);
            _compositeMat.SetFloat(SelWidthId, selectWidthPixels);
            _compositeMat.SetFloat(HovWidthId, hoverWidthPixels);
            // flipMaskY inverts the platform default. For example, if graphicsUVStartsAtTop is
            // true and flipMaskY is off, the shader gets 1. Turning flipMaskY on gives 0.
            bool flipY = SystemInfo.graphicsUVStartsAtTop ^ flipMaskY;
            _compositeMat.SetFloat(FlipYId, flipY ? 1f : 0f);
            _compositeMat.SetFloat(DebugId, debugShowMask ? 1f : 0f);
            _compositeMat.SetPass(0);

            GL.PushMatrix();
            // In ortho space, 0..1 spans the whole viewport, so the quad's texcoords map the mask
            // 1:1 onto the screen.
            GL.LoadOrtho();
            GL.Begin(GL.QUADS);
            GL.TexCoord2(0f, 0f); GL.Vertex3(0f, 0f, 0f);
            GL.TexCoord2(1f, 0f); GL.Vertex3(1f, 0f, 0f);
            GL.TexCoord2(1f, 1f); GL.Vertex3(1f, 1f, 0f);
            GL.TexCoord2(0f, 1f); GL.Vertex3(0f, 1f, 0f);
            GL.End();
            GL.PopMatrix();
        }
    }
}
