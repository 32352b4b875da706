// Stand-in for the Unity engine: Renderer, MeshRenderer, MeshFilter (materials, bounds, lightmap slots, property blocks).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        bool[] _instanced = new bool[0];
        MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public int realtimeLightmapIndex { get; set; } = -1;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1u;
        public int sortingOrder { get; set; }
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        // ---- materials ----
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) { _materials = new Material[1]; _instanced = new bool[1]; }
                _materials[0] = value;
                _instanced[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = value != null ? (Material[])value.Clone() : new Material[0];
                _instanced = new bool[_materials.Length];
            }
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(_materials);
        }

        // Instances: the first access clones each shared material for this renderer only.
        public Material material
        {
            get
            {
                if (_materials.Length == 0) return null;
                Instance(0);
                return _materials[0];
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++) Instance(i);
                return (Material[])_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        void Instance(int i)
        {
            if (_instanced[i] || _materials[i] == null) return;
            var src = _materials[i];
            _materials[i] = new Material(src) { name = src.name + " (Instance)" };
            _instanced[i] = true;
        }

        // ---- property block ----
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (_block != null) properties.props.CopyFrom(_block.props);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _block = null; return; }
            _block = new MaterialPropertyBlock();
            _block.props.CopyFrom(properties.props);
        }

        // ---- bounds ----
        internal virtual Mesh BoundsMesh => null;

        public Bounds localBounds
        {
            get
            {
                var m = BoundsMesh;
                return m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }

        // World-space AABB of the mesh bounds under the transform.
        public Bounds bounds
        {
            get
            {
                var m = BoundsMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                return TransformBounds(m.bounds, transform.localToWorldMatrix);
            }
        }

        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center);
            Vector3 e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f));
            Vector3 ay = m.MultiplyVector(new Vector3(0f, e.y, 0f));
            Vector3 az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            var ext = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh
        {
            get
            {
                var f = GetComponent<MeshFilter>();
                return f != null ? f.sharedMesh : null;
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh _shared;
        bool _ownsInstance;

        public Mesh sharedMesh
        {
            get => _shared;
            set { _shared = value; _ownsInstance = false; }
        }

        // The first access gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (_shared == null) { _shared = new Mesh(); _ownsInstance = true; return _shared; }
                if (!_ownsInstance)
                {
                    var copy = _shared.CloneMesh();
                    copy.name = _shared.name + " Instance";
                    _shared = copy;
                    _ownsInstance = true;
                }
                return _shared;
            }
            set => sharedMesh = value;
        }
    }
}
