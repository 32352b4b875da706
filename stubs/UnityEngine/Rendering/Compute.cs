// Stand-in for the Unity engine: ComputeShader (dispatch does nothing) and GraphicsBuffer (managed data).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public sealed class ComputeShader : Object
    {
        readonly Dictionary<string, int> _kernels = new Dictionary<string, int>();

        // The stand-in's own surface: no compute shader asset exists here, a test makes one with new.
        public ComputeShader() { }

        public int FindKernel(string name)
        {
            lock (_kernels)
            {
                // Each new name gets the next free index, in the order names are first asked for,
                // so no name is ever missing here; Unity throws when the shader has no kernel of
                // that name.
                if (!_kernels.TryGetValue(name, out int k)) { k = _kernels.Count; _kernels[name] = k; }
                return k;
            }
        }

        /// <summary>
        /// Any non-negative index counts as supported, including one that FindKernel never handed
        /// out; Unity reports whether that kernel was compiled for the running platform.
        /// </summary>
        public bool IsSupported(int kernelIndex) => kernelIndex >= 0;

        /// <summary>
        /// Every kernel reports 8 x 8 x 1 here, whatever the index; Unity returns the thread group
        /// size that the kernel itself declares.
        /// </summary>
        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z) { x = 8; y = 8; z = 1; }

        // Unity's ComputeShader has no getters, and no kernel runs here: the values go nowhere.
        public void SetFloat(string name, float val) { }
        public void SetVector(string name, Vector4 val) { }
        public void SetVectorArray(string name, Vector4[] values) { }
        public void SetTexture(int kernelIndex, string name, Texture texture) { }
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) { }

        // The stand-in's own surface: a test sees each dispatch (kernel, thread groups x, y, z).
        public event Action<int, int, int, int> Dispatched;

        // No GPU: a dispatch runs nothing.
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
            => Dispatched?.Invoke(kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ);
    }

    // Managed storage of a GraphicsBuffer.
    internal sealed class BufferData
    {
        public byte[] bytes;

        public BufferData(int count, int stride)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("buffer count and stride must be positive");
            bytes = new byte[(long)count * stride];
        }

        static int ElementSize(Array a) => Marshal.SizeOf(a.GetType().GetElementType());

        public void SetData(Array data, int managedStart, int bufferStart, int n)
        {
            if (bytes == null) throw new ObjectDisposedException("buffer");
            if (data == null) throw new ArgumentNullException(nameof(data));
            int es = ElementSize(data);
            long len = (long)n * es, dst = (long)bufferStart * es;
            if (managedStart < 0 || managedStart + n > data.Length || dst + len > bytes.Length)
                throw new ArgumentOutOfRangeException(nameof(data), "SetData: bad start or count");
            var h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(h.AddrOfPinnedObject() + managedStart * es, bytes, (int)dst, (int)len); }
            finally { h.Free(); }
        }

        public void GetData(Array data, int managedStart, int bufferStart, int n)
        {
            if (bytes == null) throw new ObjectDisposedException("buffer");
            if (data == null) throw new ArgumentNullException(nameof(data));
            int es = ElementSize(data);
            long len = (long)n * es, src = (long)bufferStart * es;
            if (managedStart < 0 || managedStart + n > data.Length || src + len > bytes.Length)
                throw new ArgumentOutOfRangeException(nameof(data), "GetData: bad start or count");
            var h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(bytes, (int)src, h.AddrOfPinnedObject() + managedStart * es, (int)len); }
            finally { h.Free(); }
        }

        public int MaxElements(Array data) => (int)Math.Min(data.Length, bytes.LongLength / ElementSize(data));
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }

        BufferData _d;
        public Target target { get; }

        public GraphicsBuffer(Target target, int count, int stride)
        {
            this.target = target;
            _d = new BufferData(count, stride);
        }

        public void Release() { _d = null; }
        public void Dispose() => Release();

        public void SetData(Array data) => _d.SetData(data, 0, 0, _d.MaxElements(data));
        public void GetData(Array data) => _d.GetData(data, 0, 0, _d.MaxElements(data));
    }
}
