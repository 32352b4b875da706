using UnityEngine;

namespace RuntimeLightbaker.Bake
{
    /// <summary>One square atlas page's bake-time render targets: Position (ARGBFloat, with a 16-bit
    /// depth buffer) and Normal (ARGBFloat) G-buffer, plus ping-pong accumulate targets (ARGBHalf,
    /// sentinel-cleared with alpha -1). On the compute path the accumulate targets are
    /// GraphicsBuffers instead.</summary>
    public sealed class BakeAtlas : System.IDisposable
    {
        public readonly int resolution, atlasIndex;
        public RenderTexture gbufferPos, gbufferNormal;
        private RenderTexture _accumA, _accumB;
        public readonly bool computeAccum;
        // Compute-path accumulator buffers, one 8-byte element per texel.
        public GraphicsBuffer accumState;
        public GraphicsBuffer dirAccumState;
        // Set while the accum / dir pairs point at externally owned RTs.
        private bool _sharedAccumAttached;
        private bool _sharedDirAttached;
        private RenderTexture _dirAccumA, _dirAccumB;

        public RenderTexture AccumRead => _readIsA ? _accumA : _accumB;
        public RenderTexture AccumWrite => _readIsA ? _accumB : _accumA;
        /// <summary>The target that holds the accumulated result after the last SwapAccum().</summary>
        public RenderTexture AccumResult => AccumRead;
        private bool _readIsA = true;

        /// <summary>Swap which of the pair is "read". Pure pointer swap, no copies.</summary>
        public void SwapAccum() => _readIsA = !_readIsA;
        /// <summary>Binds the atlas's accum read/write to externally owned RTs: AccumRead/Write/Result
        /// read these instead of the atlas's own pair, starting with `read` as the read side.</summary>
        public void AttachSharedAccum(RenderTexture read, RenderTexture write)
        {
            // The atlas's own pair is freed only on the first attach. On a re-attach the
            // previously borrowed RTs are overwritten without being released, because their owner
            // frees them.
            if (!_sharedAccumAttached) { Free(ref _accumA); Free(ref _accumB); }
            _accumA = read; _accumB = write; _readIsA = true; _sharedAccumAttached = true;
        }

        /// <summary>Undo <c>AttachSharedAccum</c> — clears the borrowed slots so they are not
        /// released by this atlas. No-op when this atlas isn't sharing accum.</summary>
        public void DetachSharedAccum()
        {
            // Nulling the slots keeps Dispose's Free calls from releasing RTs that this atlas does
            // not own.
            if (!_sharedAccumAttached) return;
            _accumA = null;
            _accumB = null;
            _readIsA = true;
            _sharedAccumAttached = false;
        }

        /// <summary>
        /// On the compute path this stays false until AttachSharedDirAccum, even when dirAccumState
        /// exists.
        /// </summary>
        public bool HasDirAccum => _dirAccumA != null;
        private bool _dirReadIsA = true;
        public RenderTexture DirAccumRead    => _dirReadIsA ? _dirAccumA : _dirAccumB;
        public RenderTexture DirAccumWrite   => _dirReadIsA ? _dirAccumB : _dirAccumA;
        public RenderTexture DirAccumResult  => DirAccumRead;
        public void SwapDirAccum() => _dirReadIsA = !_dirReadIsA;
        /// <summary>Lightmap index this atlas maps to; -1 until assigned.</summary>
        public int lightmapIndex = -1;
        /// <summary>Dirty flag; starts set.</summary>
        public bool dirtySincePublish = true;
        /// <summary>
        /// On the compute path no accumulate RTs exist, so AccumRead and its siblings stay null
        /// until AttachSharedAccum binds a pair.
        /// </summary>
        public BakeAtlas(int resolution, int atlasIndex = 0, bool allocDirAccum = false, bool computeAccum = false)
        {
            // Clamp to at most 4096² and the device's texture size limit.
            this.resolution = Mathf.Clamp(resolution, 16, Mathf.Min(SystemInfo.maxTextureSize, 4096));
            this.atlasIndex = atlasIndex; this.computeAccum = computeAccum;
            gbufferPos    = BakeRtFactory.Create(this.resolution, this.resolution, RenderTextureFormat.ARGBFloat, "RLB_GBufferPos",   true,  16, false);
            gbufferNormal = BakeRtFactory.Create(this.resolution, this.resolution, RenderTextureFormat.ARGBFloat, "RLB_GBufferNormal", true,  0,  false);
            if (computeAccum)
            {
                // Compute-path accumulate targets: plain structured GraphicsBuffers.
                int n = this.resolution * this.resolution;
                // For example, a 1024 atlas holds 1,048,576 elements of 8 bytes, which is 8 MiB
                // per buffer.
                accumState    = new GraphicsBuffer(GraphicsBuffer.Target.Structured, n, 8);
                if (allocDirAccum) dirAccumState = new GraphicsBuffer(GraphicsBuffer.Target.Structured, n, 8);
                return;
            }
            _accumA  = BakeRtFactory.Create(this.resolution, this.resolution, RenderTextureFormat.ARGBHalf, "RLB_AccumA", false, 0, false);
            _accumB  = BakeRtFactory.Create(this.resolution, this.resolution, RenderTextureFormat.ARGBHalf, "RLB_AccumB", false, 0, false);
            // Sentinel-clear accumulate targets to the "no-contribution" marker.
            ClearToSentinel(_accumA);
            ClearToSentinel(_accumB);
            if (allocDirAccum)
            {
                _dirAccumA = BakeRtFactory.Create(this.resolution, this.resolution, RenderTextureFormat.ARGBHalf, "RLB_DirAccumA", false, 16, false);
                _dirAccumB = BakeRtFactory.Create(this.resolution, this.resolution, RenderTextureFormat.ARGBHalf, "RLB_DirAccumB", false, 16, false);
                ClearToSentinel(_dirAccumA);
                ClearToSentinel(_dirAccumB);
            }
        }

        private static void ClearToSentinel(RenderTexture rt)
        {
            // Colour channels cleared to 0, alpha to the -1 sentinel.
            var prev = RenderTexture.active;
            // The previously active target is restored so the caller's render state is left
            // unchanged.
            RenderTexture.active = rt;
            GL.Clear(clearDepth: false, clearColor: true, new Color(0f, 0f, 0f, -1f));
            RenderTexture.active = prev;
        }

        /// <summary>Drop the bake-time G-buffer RTs once the bake is done.</summary>
        public void FreeGbuffer() { Free(ref gbufferPos); Free(ref gbufferNormal); }
        public void Dispose()
        {
            // Detach any borrowed shared pair before Free releases the non-null slots,
            // so RTs owned elsewhere are not released here.
            DetachSharedAccum();
            DetachSharedDirAccum();
            Free(ref gbufferPos); Free(ref gbufferNormal); Free(ref _accumA); Free(ref _accumB);
            Free(ref _dirAccumA); Free(ref _dirAccumB);
            if (accumState    != null) { accumState.Dispose();    accumState    = null; }
            if (dirAccumState != null) { dirAccumState.Dispose(); dirAccumState = null; }
        }
        /// <summary>
        /// The RT is released before it is destroyed, and the ref is nulled so a second Free or
        /// Dispose does nothing.
        /// </summary>
        private static void Free(ref RenderTexture rt) { if (rt != null) { rt.Release(); Object.DestroyImmediate(rt); rt = null; } }

        /// <summary>Binds the dir accum read/write to externally owned RTs, starting with `read`
        /// as the read side.</summary>
        public void AttachSharedDirAccum(RenderTexture read, RenderTexture write)
        {
            // Same ownership rule as AttachSharedAccum: the atlas's own dir pair is freed only
            // when it is not already borrowing.
            if (!_sharedDirAttached) { Free(ref _dirAccumA); Free(ref _dirAccumB); }
            _dirAccumA = read; _dirAccumB = write; _dirReadIsA = true; _sharedDirAttached = true;
        }

        // Symmetric to DetachSharedAccum; no-op when not attached.
        public void DetachSharedDirAccum()
        {
            if (!_sharedDirAttached) return;
            _dirAccumA = null;
            _dirAccumB = null;
            _dirReadIsA = true;
            _sharedDirAttached = false;
        }
    }
}
