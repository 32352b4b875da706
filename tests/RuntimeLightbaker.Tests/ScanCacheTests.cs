/*
 * Tests the on-disk mesh cache: serialization round trips, rejection of damaged bytes, the
 * reader's enable, memoize and release cycle, and that an ingest fed from the cache yields the
 * same world data as one reading the live mesh. Write places serialized bytes under a per-test
 * temporary resources root, at the file name taken from the mesh's fingerprint. Dispose deletes
 * that directory after ScanBase has restored the original root.
 */
using System;
using System.IO;
using System.Linq;
using RuntimeLightbaker.Accel;
using RuntimeLightbaker.Cache;
using RuntimeLightbaker.Scene;
using UnityEngine;
using Xunit;

namespace RuntimeLightbaker.Tests
{
    public class ScanCacheTests : ScanBase
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public override void Dispose()
        {
            base.Dispose();
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Builds the cached form from a readable mesh. Triangles become tuples with 0 in the
        /// fourth slot, the UV2 range is the component-wise min and max, and a BLAS is built in
        /// local space along with its depth.
        /// </summary>
        static CachedMesh FromMesh(Mesh m)
        {
            int[] t = m.triangles;
            var tris = Enumerable.Range(0, t.Length / 3).Select(i => (t[3 * i], t[3 * i + 1], t[3 * i + 2], 0)).ToArray();
            var cm = new CachedMesh
            {
                localVerts = m.vertices, localNormals = m.normals, uv0 = m.uv, hasUV2 = true,
                uv2Min = m.uv2.Aggregate(Vector2.Min), uv2Max = m.uv2.Aggregate(Vector2.Max), blasLocal = Bvh.Build(m.vertices, tris), tris = tris,
            };
            cm.blasMaxDepth = Bvh.MaxDepth(cm.blasLocal);
            return cm;
        }

        /// <summary>
        /// Pointing Host.ResourcesRoot at _dir is what lets MeshCacheReader find the file.
        /// </summary>
        void Write(Mesh mesh, byte[] bytes)
        {
            Host.ResourcesRoot = _dir;
            Directory.CreateDirectory(MeshCacheFormat.CacheDir(_dir));
            File.WriteAllBytes(Path.Combine(MeshCacheFormat.CacheDir(_dir), MeshCacheFormat.FileName(MeshCacheFormat.Fingerprint(mesh))), bytes);
        }

        [Fact]
        public void CachedMeshHydratesTheSameWorldDataAsALiveRead()
        {
            var mesh = TestScene.CubeMesh();
            // Normals are tilted off their face axes, so the comparison covers rotating arbitrary
            // normals, not just axis-aligned ones.
            mesh.normals = mesh.normals.Select(n => (n + Vector3.one * 0.5f).normalized).ToArray();
            TestScene.Box("A", new Vector3(3, 1, -2), new Vector3(1, 2, 0.5f), null, mesh).transform.rotation = Quaternion.Euler(20, 45, 0);
            var targets = SceneScanner.Scan(null);
            var live = Ingest(targets)[0];

            // This is written after the live ingest, while the mesh is still readable for
            // FromMesh.
            Write(mesh, MeshCacheFormat.Serialize(FromMesh(mesh), 0));
            // now only the cache can provide this mesh
            mesh.UploadMeshData(true);
            // Clearing the local memo and enabling the reader come before the serial ingest, which
            // must then take every field from the cache file.
            MeshExtraction.ClearLocalMemo();
            MeshCacheReader.Initialize(true);
            var hit = Ingest(targets, false)[0];

            // No unreadable-mesh warning confirms the data came from the cache.
            Assert.Equal(0, Logged("is not Read/Write enabled"));
            for (int i = 0; i < 24; i++) { Near(live.worldVerts[i], hit.worldVerts[i]); Near(live.worldNormals[i], hit.worldNormals[i]); }
            Assert.Equal(live.worldSurfaceArea, hit.worldSurfaceArea, 3);
            Assert.Equal(live.meshWindingParity, hit.meshWindingParity);
            Near(live.worldBounds.min, hit.worldBounds.min); Near(live.worldBounds.max, hit.worldBounds.max);
            Assert.True(hit.hasUV2 && live.uv2Min == hit.uv2Min && live.uv2Max == hit.uv2Max);
        }

        [Fact]
        public void FormatRoundTripsAndRejectsStaleOrCorruptBytes()
        {
            var cm = FromMesh(TestScene.CubeMesh());
            var bytes = MeshCacheFormat.Serialize(cm, 42);
            // 24 matches the cube's vertex count, and re-serializing the result reproduces the
            // bytes exactly.
            var back = MeshCacheFormat.Deserialize(bytes, 24);
            Assert.Equal(bytes, MeshCacheFormat.Serialize(back, 42));

            // A count of 23, a file one byte short, or a flipped bit in the magic or the version
            // each makes Deserialize return null.
            Assert.Null(MeshCacheFormat.Deserialize(bytes, 23));
            Assert.Null(MeshCacheFormat.Deserialize(bytes[..^1], 24));
            foreach (int at in new[] { 0, 4 }) // magic, version
            {
                var bad = (byte[])bytes.Clone();
                bad[at] ^= 1;
                Assert.Null(MeshCacheFormat.Deserialize(bad, 24));
            }

            // For absent optional data, null normals come back null, null UV0 comes back as an
            // empty array, and hasUV2 stays false.
            cm.localNormals = null; cm.uv0 = null; cm.hasUV2 = false;
            back = MeshCacheFormat.Deserialize(MeshCacheFormat.Serialize(cm, 1), 24);
            Assert.True(back.localNormals == null && back.uv0.Length == 0 && !back.hasUV2);
            Assert.Equal(cm.localVerts, back.localVerts);
        }

        [Fact]
        public void TryGetReadsResourcesOnlyWhenEnabledAndMemoizesUntilRelease()
        {
            var mesh = TestScene.CubeMesh();
            Write(mesh, MeshCacheFormat.Serialize(FromMesh(mesh), 7));
            // The SceneTest constructor left the reader disabled, so a file on disk is ignored
            // until Initialize(true).
            Assert.False(MeshCacheReader.TryGet(mesh, out _));
            MeshCacheReader.Initialize(true);
            Assert.True(MeshCacheReader.TryGet(mesh, out var data));
            Assert.Equal(mesh.vertices, data.localVerts);
            // Emptying the file does not change the answer while the memo holds the first read.
            // After Release the lookup fails.
            Write(mesh, new byte[0]);
            Assert.True(MeshCacheReader.TryGet(mesh, out _)); // memoized
            MeshCacheReader.Release();
            Assert.False(MeshCacheReader.TryGet(mesh, out _));
        }
    }
}
