// Stand-in for the Unity engine: Graphics and GL (copies and clears move CPU pixels; draws change nothing).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        // ---- copies ----
        public static void CopyTexture(Texture src, Texture dst) => CopyElement(src, 0, dst, 0, true);
        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement) => CopyElement(src, srcElement, dst, dstElement, true);

        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
                                       Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            // A copy that names any mip other than 0 does nothing in this stub, unlike Unity,
            // which copies between mip levels.
            if (srcMip != 0 || dstMip != 0) return;
            var sp = PlaneOf(src, srcElement, "source");
            var dp = PlaneOf(dst, dstElement, "destination");
            if (sp == null || dp == null) return;
            if (srcX < 0 || srcY < 0 || srcX + srcWidth > sp.width || srcY + srcHeight > sp.height
                || dstX < 0 || dstY < 0 || dstX + srcWidth > dp.width || dstY + srcHeight > dp.height)
            {
                Debug.LogError("Graphics.CopyTexture called with a region out of the texture's bounds");
                return;
            }
            dp.CopyRegion(sp, srcX, srcY, srcWidth, srcHeight, dstX, dstY);
        }

        static void CopyElement(Texture src, int srcElement, Texture dst, int dstElement, bool wholeSize)
        {
            var sp = PlaneOf(src, srcElement, "source");
            var dp = PlaneOf(dst, dstElement, "destination");
            if (sp == null || dp == null) return;
            if (wholeSize && (sp.width != dp.width || sp.height != dp.height))
            {
                Debug.LogError($"Graphics.CopyTexture called with mismatching texture sizes (src {sp.width}x{sp.height} dst {dp.width}x{dp.height})");
                return;
            }
            dp.CopyRegion(sp, 0, 0, sp.width, sp.height, 0, 0);
        }

        static PixelPlane PlaneOf(Texture t, int element, string what)
        {
            if (t == null) { Debug.LogError($"Graphics.CopyTexture: {what} texture is null"); return null; }
            return t.Plane(element);
        }

        // ---- blits: a plain blit copies the source (resampled to the target size); one with a material is a
        // draw whose shader writes the output, and no shader runs here, so it changes no pixel ----
        public static void Blit(Texture source, RenderTexture dest, Material mat) { if (dest != null) RenderTexture.active = dest; }

        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            var sp = source.Plane(0);
            var dp = dest.Plane(0);
            if (sp == null || dp == null) return;
            dp.Resample(sp, source.filterMode != FilterMode.Point);
            RenderTexture.active = dest;
        }

        // ---- render targets ----
        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;

        public static void SetRenderTarget(RenderBuffer[] colorBuffers, RenderBuffer depthBuffer)
        {
            if (colorBuffers == null || colorBuffers.Length == 0) { RenderTexture.active = null; return; }
            RenderTexture.active = colorBuffers[0].rt;
            var targets = new RenderTexture[colorBuffers.Length];
            for (int i = 0; i < targets.Length; i++) targets[i] = colorBuffers[i].rt;
            RenderTexture.s_activeTargets = targets;
        }

        // ---- draws: no shader runs here ----
        public static void DrawProceduralNow(MeshTopology topology, int vertexCount, int instanceCount = 1) { }

        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            if (buffer == null) throw new System.ArgumentNullException(nameof(buffer));
            buffer.Execute();
        }
    }

    public static class GL
    {
        public const int TRIANGLES = 4, QUADS = 7, LINES = 1;

        // Fills the active render target(s) with the colour; the back buffer has no CPU pixels.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) => Clear(clearDepth, clearColor, backgroundColor, 1f);
        /// <summary>
        /// Only colour is cleared: clearDepth and depth are ignored here, while Unity also clears
        /// the depth buffer when clearDepth is true.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            if (!clearColor) return;
            foreach (var rt in RenderTexture.ActiveTargets())
                if (rt != null) rt.Plane(0)?.Fill(backgroundColor);
        }

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void MultMatrix(Matrix4x4 m) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Vertex(Vector3 v) { }
        public static void TexCoord2(float x, float y) { }
        public static void Color(Color c) { }
        /// <summary>
        /// The matrix comes back unchanged in this stub; Unity adjusts it to the graphics API's
        /// clip-space conventions, such as depth range and flipping for rendering into a texture.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }
}
