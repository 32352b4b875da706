using System;
using System.IO;
using RuntimeLightbaker.Accel;
using UnityEngine;

namespace RuntimeLightbaker.Cache
{
    /// <summary>
    /// The <c>.bytes</c> container: magic, version, a mesh fingerprint, then the raw arrays. Loaded
    /// through <see cref="UnityEngine.Resources"/> as a TextAsset, so it is platform-agnostic — the
    /// same file ships for every platform with no per-platform import-setting fiddling.
    /// </summary>
    public static class MeshCacheFormat
    {
        public const uint Magic = 0x424C524D;      // 'MRLB' read little-endian
        public const uint Version = 1;
        public const string Subfolder = "RLB_MeshCache";   // <Assets>/<Subfolder>/<fingerprint:x16>.bytes
        public const string Extension = ".bytes";

        // Flag bits.
        const uint FlagHasNormals = 1u << 0;
        const uint FlagHasUV0 = 1u << 1;
        const uint FlagHasUV2 = 1u << 2;

        // 64-bit FNV-1a. Deterministic across runs and platforms (unlike
        // string.GetHashCode), so the editor writer and the player compute the SAME key — which is
        // what makes a build-time cache verifiable at all.
        const ulong FnvOffset = 14695981039346656037UL;
        const ulong FnvPrime = 1099511628211UL;

        /// <summary>
        /// The key covers the mesh name (each UTF-16 unit as low then high byte), the vertex,
        /// submesh and attribute counts, each submesh's index count, and the quantized bounds.
        /// Renaming the mesh changes the key, but vertex positions are not hashed, so edits that
        /// keep the counts and bounds keep the same key.
        /// </summary>
        public static ulong Fingerprint(Mesh mesh)
        {
            ulong h = FnvOffset;
            string name = mesh.name ?? string.Empty;
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                HashByte(ref h, (byte)(ch & 0xFF));
                HashByte(ref h, (byte)(ch >> 8));
            }
            HashInt(ref h, mesh.vertexCount);
            HashInt(ref h, mesh.subMeshCount);
            HashInt(ref h, mesh.vertexAttributeCount);
            for (int s = 0; s < mesh.subMeshCount; s++) HashInt(ref h, (int)mesh.GetIndexCount(s));
            var b = mesh.bounds;
            // Example: center.x 1.2345 becomes RoundToInt(1264.128) = 1264. Values closer than
            // about 1/2048 usually map to the same int, but two values on either side of a
            // rounding step still differ.
            HashInt(ref h, Quantize(b.center.x)); HashInt(ref h, Quantize(b.center.y)); HashInt(ref h, Quantize(b.center.z));
            HashInt(ref h, Quantize(b.extents.x)); HashInt(ref h, Quantize(b.extents.y)); HashInt(ref h, Quantize(b.extents.z));
            return h;
        }

        /// <summary>
        /// "x16" zero-pads to exactly 16 hex digits, the same text ResourceLoadPath uses, so the
        /// written file and the load path name the same key.
        /// </summary>
        public static string FileName(ulong fingerprint) => fingerprint.ToString("x16") + Extension;

        /// <summary>
        /// Absolute path to the cache directory under the given base directory.
        /// </summary>
        public static string CacheDir(string baseDir) => System.IO.Path.Combine(baseDir, Subfolder);

        /// <summary>
        /// The Resources.Load path (no extension) for a mesh's bake, given its fingerprint.
        /// Forward slashes regardless of OS — Resources.Load expects them.
        /// </summary>
        public static string ResourceLoadPath(ulong fingerprint)
            => (Subfolder + "/" + fingerprint.ToString("x16"));

        static void HashByte(ref ulong h, byte b) { h = (h ^ b) * FnvPrime; }

        /// <summary>
        /// Ints are hashed byte by byte, low byte first, whatever the platform's byte order.
        /// </summary>
        static void HashInt(ref ulong h, int v) { HashByte(ref h, (byte)v); HashByte(ref h, (byte)(v >> 8)); HashByte(ref h, (byte)(v >> 16)); HashByte(ref h, (byte)(v >> 24)); }

        // Quantize to 1/1024 so a 1-bit mantissa difference between otherwise identical meshes
        // does not change the key — keeps the editor write and the player read in agreement.
        static int Quantize(float f) => Mathf.RoundToInt(f * 1024f);

        /// <summary>
        /// Layout, little-endian as BinaryWriter writes it: a 52-byte header (seven 4-byte ints =
        /// 28, uv2 min/max 16, fingerprint 8), then positions at 12 bytes each, normals 12, uv0 8,
        /// triangles 16 (a, b, c, submesh) and BVH nodes 32. Deserialize decodes by these fixed
        /// offsets, so the field order here, the offsets there and Version must change together.
        /// </summary>
        public static byte[] Serialize(CachedMesh m, ulong fingerprint)
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                int vc = m.localVerts.Length;
                // Normals and UV0 are written only when they have exactly one entry per vertex;
                // otherwise their flag stays clear, so the reader's length check still adds up.
                // UV2 itself is not stored, only its presence flag and bounds.
                bool hasN = m.localNormals != null && m.localNormals.Length == vc;
                bool hasUV0 = m.uv0 != null && m.uv0.Length == vc;
                uint flags = (hasN ? FlagHasNormals : 0) | (hasUV0 ? FlagHasUV0 : 0) | (m.hasUV2 ? FlagHasUV2 : 0);

                bw.Write(Magic);
                bw.Write(Version);
                bw.Write(flags);
                bw.Write(vc);
                bw.Write(m.tris.Length);
                bw.Write(m.blasLocal.Length);
                bw.Write(m.blasMaxDepth);
                bw.Write(m.uv2Min.x); bw.Write(m.uv2Min.y); bw.Write(m.uv2Max.x); bw.Write(m.uv2Max.y);
                bw.Write(fingerprint);
                for (int i = 0; i < vc; i++) { var v = m.localVerts[i]; bw.Write(v.x); bw.Write(v.y); bw.Write(v.z); }
                if (hasN) for (int i = 0; i < vc; i++) { var v = m.localNormals[i]; bw.Write(v.x); bw.Write(v.y); bw.Write(v.z); }
                if (hasUV0) for (int i = 0; i < vc; i++) { var v = m.uv0[i]; bw.Write(v.x); bw.Write(v.y); }
                for (int i = 0; i < m.tris.Length; i++)
                {
                    var t = m.tris[i];
                    bw.Write(t.Item1); bw.Write(t.Item2); bw.Write(t.Item3); bw.Write(t.Item4);
                }
                for (int i = 0; i < m.blasLocal.Length; i++)
                {
                    var n = m.blasLocal[i];
                    bw.Write(n.bbMin.x); bw.Write(n.bbMin.y); bw.Write(n.bbMin.z); bw.Write(n.leftFirst);
                    bw.Write(n.bbMax.x); bw.Write(n.bbMax.y); bw.Write(n.bbMax.z); bw.Write(n.primCount);
                }
                bw.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Deserialize one cached mesh. <paramref name="expectedVertexCount"/> is the CURRENT mesh's
        /// vertex count — a cheap guard against a fingerprint collision or a stale export. Returns
        /// null on any mismatch/short read; the caller falls back to runtime parsing.
        /// </summary>
        public static CachedMesh Deserialize(byte[] bytes, int expectedVertexCount)
        {
            // 52 is the header size; a shorter array cannot hold it.
            if (bytes == null || bytes.Length < 52) return null;
            try
            {
                using (var ms = new MemoryStream(bytes, false))
                using (var br = new BinaryReader(ms))
                {
                    if (br.ReadUInt32() != Magic) return null;
                    if (br.ReadUInt32() != Version) return null;
                    uint flags = br.ReadUInt32();
                    int vc = br.ReadInt32();
                    int tc = br.ReadInt32();
                    int bc = br.ReadInt32();
                    int blasDepth = br.ReadInt32();
                    if (vc < 0 || tc < 0 || bc < 0) return null;
                    // A negative expectedVertexCount skips this guard.
                    if (expectedVertexCount >= 0 && vc != expectedVertexCount) return null;

                    bool hasN = (flags & FlagHasNormals) != 0, hasUV0 = (flags & FlagHasUV0) != 0;

                    // Computed in long so huge counts from a corrupt file cannot overflow.
                    // Example: 3 verts with normals, no UV0, 1 triangle, 1 node gives 52 + 36 + 36
                    // + 16 + 32 = 172. The match must be exact, so trailing bytes are rejected
                    // too.
                    long expectedLen = 52L + (long)vc * 12 + (hasN ? (long)vc * 12 : 0) + (hasUV0 ? (long)vc * 8 : 0)
                                     + (long)tc * 16 + (long)bc * 32;
                    if (bytes.Length != expectedLen) return null;   // corrupt / truncated

                    var cm = new CachedMesh { blasMaxDepth = blasDepth };
                    cm.uv2Min = new Vector2(br.ReadSingle(), br.ReadSingle());
                    cm.uv2Max = new Vector2(br.ReadSingle(), br.ReadSingle());
                    // After this read the reader sits at offset 52, where the manual decoding
                    // below starts.
                    br.ReadUInt64();  // fingerprint
                    cm.hasUV2 = (flags & FlagHasUV2) != 0;

                    // Row data is decoded straight from the byte array, starting after the 52-byte header.
                    int p = 52;
                    cm.localVerts = new Vector3[vc];
                    for (int i = 0; i < vc; i++, p += 12)
                        cm.localVerts[i] = new Vector3(BitConverter.ToSingle(bytes, p), BitConverter.ToSingle(bytes, p + 4), BitConverter.ToSingle(bytes, p + 8));

                    if (hasN)
                    {
                        cm.localNormals = new Vector3[vc];
                        for (int i = 0; i < vc; i++, p += 12)
                            cm.localNormals[i] = new Vector3(BitConverter.ToSingle(bytes, p), BitConverter.ToSingle(bytes, p + 4), BitConverter.ToSingle(bytes, p + 8));
                    }

                    // Absent UV0 yields an empty array, while absent normals leave localNormals
                    // null.
                    cm.uv0 = new Vector2[hasUV0 ? vc : 0];
                    if (hasUV0)
                    {
                        for (int i = 0; i < vc; i++, p += 8)
                            cm.uv0[i] = new Vector2(BitConverter.ToSingle(bytes, p), BitConverter.ToSingle(bytes, p + 4));
                    }

                    cm.tris = new (int a, int b, int c, int submesh)[tc];
                    for (int i = 0; i < tc; i++, p += 16)
                        cm.tris[i] = (BitConverter.ToInt32(bytes, p), BitConverter.ToInt32(bytes, p + 4),
                                      BitConverter.ToInt32(bytes, p + 8), BitConverter.ToInt32(bytes, p + 12));

                    cm.blasLocal = new Bvh.Node[bc];
                    for (int i = 0; i < bc; i++, p += 32)
                    {
                        // These offsets mirror Serialize's order: bbMin, leftFirst, bbMax,
                        // primCount.
                        cm.blasLocal[i] = new Bvh.Node
                        {
                            bbMin = new Vector3(BitConverter.ToSingle(bytes, p), BitConverter.ToSingle(bytes, p + 4), BitConverter.ToSingle(bytes, p + 8)),
                            leftFirst = BitConverter.ToInt32(bytes, p + 12),
                            bbMax = new Vector3(BitConverter.ToSingle(bytes, p + 16), BitConverter.ToSingle(bytes, p + 20), BitConverter.ToSingle(bytes, p + 24)),
                            primCount = BitConverter.ToInt32(bytes, p + 28),
                        };
                    }
                    return cm;
                }
            }
            catch (Exception) { return null; }
        }
    }
}
