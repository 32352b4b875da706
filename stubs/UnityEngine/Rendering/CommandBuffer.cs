// Stand-in for the Unity engine: CommandBuffer (recorded, run by Graphics.ExecuteCommandBuffer), render target identifiers and bindings.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        readonly BuiltinRenderTextureType _type;
        readonly int _nameID;
        readonly Texture _tex;

        public RenderTargetIdentifier(Texture tex)
        {
            _type = tex is RenderTexture ? BuiltinRenderTextureType.RenderTexture : BuiltinRenderTextureType.BindableTexture;
            _nameID = -1; _tex = tex;
        }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);

        // The texture this identifies when the buffer runs (null = the back buffer / nothing).
        internal Texture Resolve(CommandBuffer cb)
        {
            switch (_type)
            {
                case BuiltinRenderTextureType.RenderTexture:
                case BuiltinRenderTextureType.BindableTexture: return _tex;
                case BuiltinRenderTextureType.PropertyName: return Shader.GetGlobalTexture(_nameID);
                case BuiltinRenderTextureType.CurrentActive: return RenderTexture.active;
                default: return null;
            }
        }

        public bool Equals(RenderTargetIdentifier other)
            => _type == other._type && _nameID == other._nameID && ReferenceEquals(_tex, other._tex);
        public override bool Equals(object obj) => obj is RenderTargetIdentifier o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(_type, _nameID, _tex);
        public override string ToString() => $"Type {_type} NameID {_nameID} Texture {(_tex != null ? _tex.name : "null")}";
    }

    public struct RenderTargetBinding
    {
        public RenderTargetIdentifier[] colorRenderTargets { get; set; }
        public RenderTargetIdentifier depthRenderTarget { get; set; }

        /// <summary>
        /// The load and store actions are dropped and not kept on the binding, unlike Unity, which
        /// stores them in its action properties.
        /// </summary>
        public RenderTargetBinding(RenderTargetIdentifier[] colorRenderTargets, RenderBufferLoadAction[] colorLoadActions,
                                   RenderBufferStoreAction[] colorStoreActions, RenderTargetIdentifier depthRenderTarget,
                                   RenderBufferLoadAction depthLoadAction, RenderBufferStoreAction depthStoreAction)
        {
            this.colorRenderTargets = colorRenderTargets != null ? (RenderTargetIdentifier[])colorRenderTargets.Clone() : null;
            this.depthRenderTarget = depthRenderTarget;
        }
    }

    public class CommandBuffer : IDisposable
    {
        readonly List<Action<CommandBuffer>> _commands = new List<Action<CommandBuffer>>();
        RenderTexture[] _targets = new RenderTexture[0];   // while executing

        public string name { get; set; } = string.Empty;

        public void Clear() => _commands.Clear();
        /// <summary>
        /// Only drops the recorded commands, like Clear; Unity's Release also frees the buffer's
        /// native resources.
        /// </summary>
        public void Release() { _commands.Clear(); }
        public void Dispose() => Release();

        internal void Execute()
        {
            var prev = RenderTexture.active;
            _targets = prev != null ? new[] { prev } : new RenderTexture[0];
            try
            {
                for (int i = 0; i < _commands.Count; i++) _commands[i](this);
            }
            finally { _targets = new RenderTexture[0]; }
        }

        void Add(Action<CommandBuffer> cmd) => _commands.Add(cmd);

        static RenderTexture AsRT(Texture t) => t as RenderTexture;

        // ---- markers ----
        public void BeginSample(string name) { }
        public void EndSample(string name) { }

        // ---- targets ----
        public void SetRenderTarget(RenderTargetIdentifier rt)
            => Add(cb => cb._targets = One(AsRT(rt.Resolve(cb))));
        /// <summary>
        /// The load and store actions are ignored; Unity applies them to the target when it is
        /// bound.
        /// </summary>
        public void SetRenderTarget(RenderTargetIdentifier rt, RenderBufferLoadAction loadAction, RenderBufferStoreAction storeAction)
            => Add(cb => cb._targets = One(AsRT(rt.Resolve(cb))));
        /// <summary>
        /// The depth target is ignored; Unity binds it together with the colour targets.
        /// </summary>
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth)
        {
            var copy = colors != null ? (RenderTargetIdentifier[])colors.Clone() : new RenderTargetIdentifier[0];
            Add(cb => cb._targets = Many(cb, copy));
        }
        public void SetRenderTarget(RenderTargetBinding binding)
        {
            var copy = binding.colorRenderTargets != null ? (RenderTargetIdentifier[])binding.colorRenderTargets.Clone() : new RenderTargetIdentifier[0];
            Add(cb => cb._targets = Many(cb, copy));
        }

        static RenderTexture[] One(RenderTexture rt) => rt != null ? new[] { rt } : new RenderTexture[0];

        static RenderTexture[] Many(CommandBuffer cb, RenderTargetIdentifier[] ids)
        {
            var list = new List<RenderTexture>();
            foreach (var id in ids) { var rt = AsRT(id.Resolve(cb)); if (rt != null) list.Add(rt); }
            return list.ToArray();
        }

        // Fills the current target(s) with the colour.
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => ClearRenderTarget(clearDepth, clearColor, backgroundColor, 1f);
        /// <summary>
        /// The depth flag and value are ignored; Unity also clears the depth buffer when clearDepth
        /// is set.
        /// </summary>
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            if (!clearColor) return;
            Add(cb => { foreach (var rt in cb._targets) rt.Plane(0)?.Fill(backgroundColor); });
        }

        /// <summary>
        /// Records nothing, so later clears still fill the whole target; Unity limits later
        /// rendering to this rectangle.
        /// </summary>
        public void SetViewport(Rect pixelRect) { }
        /// <summary>
        /// Records nothing; Unity sets the view and projection matrices that later draws in the
        /// buffer use.
        /// </summary>
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }

        // ---- draws: nothing changes ----
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount, MaterialPropertyBlock properties) { }

        // ---- copies ----
        public void CopyTexture(RenderTargetIdentifier src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
                                RenderTargetIdentifier dst, int dstElement, int dstMip, int dstX, int dstY)
            => Add(cb => Graphics.CopyTexture(src.Resolve(cb), srcElement, srcMip, srcX, srcY, srcWidth, srcHeight,
                                              dst.Resolve(cb), dstElement, dstMip, dstX, dstY));

        // ---- globals (applied when the buffer runs) ----
        public void SetGlobalFloat(string name, float value) => Add(cb => Shader.SetGlobalFloat(name, value));
        public void SetGlobalVector(string name, Vector4 value) => Add(cb => Shader.SetGlobalVector(name, value));
        public void SetGlobalColor(int nameID, Color value) => Add(cb => Shader.SetGlobalColor(nameID, value));

        // ---- compute (parameters are set when the buffer runs; dispatches do nothing) ----
        public void SetComputeVectorParam(ComputeShader cs, string name, Vector4 val) => Add(cb => cs.SetVector(name, val));
        public void SetComputeVectorArrayParam(ComputeShader cs, string name, Vector4[] values)
        {
            var copy = values != null ? (Vector4[])values.Clone() : null;
            Add(cb => cs.SetVectorArray(name, copy));
        }
        public void SetComputeTextureParam(ComputeShader cs, int kernelIndex, string name, RenderTargetIdentifier rt)
            => Add(cb => cs.SetTexture(kernelIndex, name, rt.Resolve(cb)));
        public void SetComputeBufferParam(ComputeShader cs, int kernelIndex, string name, GraphicsBuffer buffer) => Add(cb => cs.SetBuffer(kernelIndex, name, buffer));
        public void DispatchCompute(ComputeShader cs, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
            => Add(cb => cs.Dispatch(kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ));
    }
}
