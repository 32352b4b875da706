using System.Collections.Generic;
using UnityEngine;

namespace RuntimeLightbaker.Demo
{
    /// <summary>
    /// Procedurally builds a square BLOCK TOWN of coloured boxes in real 3D: a street
    /// grid carved into lots, each holding a few buildings (walls + roofs + chimneys +
    /// doors + windows), plus trees, bushes and cars. Materials are keyed by colour and
    /// shared, so a single bake lights a dense network of many meshes — which makes it
    /// a good stress scene for the lightbaker.
    ///
    /// Everything is plain MeshFilter + MeshRenderer on a lit shader. Build it from the
    /// component's context menu, or let the chunk spawner call <see cref="Populate"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public class RLBDemoBlockTownGenerator : MonoBehaviour
    {
        [Header("Area")]
        [Tooltip("Side length of the square town, in units.")]
        public float areaSize = 100f;

        [Tooltip("Street-grid cells per side. More = denser streets, smaller lots.")]
        [Range(2, 8)]
        public int cells = 4;

        [Tooltip("Change for a different random layout (deterministic).")]
        public int seed = 12345;

        [Header("Streets")]
        public float roadWidth = 6f;

        public float sidewalkWidth = 1.5f;

        [Tooltip("Draw roads/sidewalks on the FAR (+X/+Z) edges too. Leave ON for a standalone town; the chunk spawner turns it OFF so neighbouring chunks tile without a doubled road at the seam.")]
        public bool drawFarEdgeRoads = true;

        [Header("Buildings (per lot)")]
        [Range(0, 4)] public int minBuildingsPerLot = 1;
        [Range(1, 6)] public int maxBuildingsPerLot = 3;
        public float minBuildingSize = 4f;
        public float maxBuildingSize = 9f;
        public float minBuildingHeight = 4f;
        public float maxBuildingHeight = 13f;

        [Header("Nature (per lot)")]
        [Range(0, 64)] public int treesPerLot = 3;
        [Range(0, 64)] public int bushesPerLot = 4;

        [Header("Interaction")]
        [Tooltip("Give each PROP — a whole building, tree, road segment or bush — a BoxCollider + RLBDemoSelectable so it can be clicked/picked by the demo scene editor (a click selects the WHOLE prop, not one window). Grouping keeps it to ~one collider per prop. Turn OFF if you don't need picking.")]
        public bool addSelectable = true;

        [Header("Colours — each drives a distinct material")]
        public Color groundColor = new Color(0.42f, 0.52f, 0.30f);
        public Color roadColor = new Color(0.15f, 0.15f, 0.17f);
        public Color sidewalkColor = new Color(0.62f, 0.62f, 0.64f);
        public Color[] wallColors =
        {
            new Color(0.86f, 0.80f, 0.66f), new Color(0.80f, 0.68f, 0.52f),
            new Color(0.62f, 0.70f, 0.78f), new Color(0.88f, 0.86f, 0.80f),
            new Color(0.78f, 0.52f, 0.40f),
        };
        public Color[] roofColors =
        {
            new Color(0.45f, 0.16f, 0.14f), new Color(0.28f, 0.32f, 0.42f),
            new Color(0.36f, 0.26f, 0.18f), new Color(0.22f, 0.22f, 0.24f),
            new Color(0.24f, 0.38f, 0.26f),
        };
        public Color chimneyColor = new Color(0.45f, 0.24f, 0.20f);
        public Color doorColor = new Color(0.34f, 0.22f, 0.12f);
        public Color windowColor = new Color(0.55f, 0.72f, 0.85f);

        [Header("Window lights (RLBAreaLight)")]
        [Tooltip("Fraction of windows that become LIT: each gets an outward-facing baked RLBAreaLight + an emissive glowing pane. Area lights are the most expensive thing to bake (a shadow ray per texel), so keep this low — 0.1 ≈ 1 in 10.")]
        [Range(0f, 1f)] public float litWindowChance = 0.10f;

        [Tooltip("Warm end of the random lit-window colour (deep warm yellow). Each lit window picks a random colour between this and Window Light Cool.")]
        public Color windowLightWarm = new Color(1f, 0.62f, 0.20f);

        [Tooltip("Cool end of the random lit-window colour (blue).")]
        public Color windowLightCool = new Color(0.35f, 0.55f, 1f);

        [Tooltip("Brightness of each lit window's baked RLBAreaLight (the actual light the baker uses).")]
        [Min(0f)] public float windowLightIntensity = 3f;

        [Tooltip("How brightly the emissive lit-window panes glow (visual only — the baked light is the RLBAreaLight above).")]
        [Min(0f)] public float litWindowGlow = 0.5f;

        [Tooltip("How far each lit window's light reaches, in metres.")]
        [Min(0.01f)] public float windowLightRange = 10f;

        public Color trunkColor = new Color(0.34f, 0.24f, 0.15f);
        public Color[] foliageColors =
        {
            new Color(0.20f, 0.42f, 0.20f), new Color(0.28f, 0.50f, 0.24f),
            new Color(0.16f, 0.36f, 0.18f),
        };
        public Color bushColor = new Color(0.26f, 0.46f, 0.22f);

        [Header("Cars")]
        [Tooltip("Spawn low-poly cars on the roads. Right-hand traffic: each car sits in the RIGHT lane for its (random) heading and faces its travel direction. Cars never overlap each other or sit in an intersection.")]
        public bool spawnCars = true;

        [Tooltip("Chance each candidate slot along a road gets a car. Lower = sparser traffic and a lighter bake (each car is ~12 baked boxes).")]
        [Range(0f, 1f)] public float carSpawnChance = 0.5f;

        [Tooltip("Body colours — each car picks one at random.")]
        public Color[] carColors =
        {
            new Color(0.74f, 0.15f, 0.15f), new Color(0.16f, 0.30f, 0.62f),
            new Color(0.88f, 0.88f, 0.90f), new Color(0.10f, 0.10f, 0.12f),
            new Color(0.55f, 0.57f, 0.60f), new Color(0.18f, 0.44f, 0.30f),
            new Color(0.86f, 0.70f, 0.16f), new Color(0.80f, 0.42f, 0.14f),
        };

        [Tooltip("Tyre colour (the four wheels).")]
        public Color carWheelColor = new Color(0.06f, 0.06f, 0.07f);

        [Tooltip("Headlight colour — both the emissive glow of the lamps AND the baked headlight area light.")]
        public Color carHeadlightColor = new Color(1f, 0.95f, 0.78f);

        [Tooltip("How brightly the emissive headlight lamps glow (visual only — the baked light is the area light below).")]
        [Min(0f)] public float carHeadlightGlow = 2.5f;

        [Tooltip("Fraction of cars that get a BAKED headlight area light (all cars still show the emissive glow). Baked area lights are the single priciest thing to bake AND are gathered scene-wide across EVERY live chunk, so too many across the live chunks overload a bake frame and crash the GPU watchdog — keep this LOW. 0.15 ≈ 1 in 7.")]
        [Range(0f, 1f)] public float carHeadlightChance = 0.15f;

        [Tooltip("Baked intensity of each car's headlight area light (a single thin area light envelops both lamps). 0 = never add the baked light (glowing lamps only). Area lights are the priciest thing to bake — see note.")]
        [Min(0f)] public float carHeadlightIntensity = 100f;

        [Tooltip("How far each car's headlight area light reaches, in metres.")]
        [Min(0.01f)] public float carHeadlightRange = 15f;

        // A handful of colour-keyed materials, SHARED across the whole town — so the
        // bake sees only a few materials over hundreds of meshes and domain-reload
        // caching stays bounded.
        private static readonly Dictionary<Color, Material> s_mats = new Dictionary<Color, Material>();
        // Emissive "lit window" materials, keyed by the random per-window colour (a small set), shared across the town.
        private static readonly Dictionary<Color, Material> s_litMats = new Dictionary<Color, Material>();
        // Emissive HEADLIGHT material, keyed by colour — ONE shared by all lit cars.
        private static readonly Dictionary<Color, Material> s_headlightMats = new Dictionary<Color, Material>();
        private const string RootName = "GeneratedTown";

        [Tooltip("Also build automatically on Play (standalone use only — leave OFF when the chunk spawner drives it).")]
        public bool generateOnStart = false;

        private System.Random _rng;
        private Transform _root;   // the "GeneratedTown" container — the public Populate() target
        private static Mesh s_boxMesh;
        private static Mesh s_quadMesh;   // unit horizontal quad, scaled for ALL flat ground surfaces

        void Start()
        {
            // Off by default because the chunk spawner calls Populate itself, and building here
            // too would double the town.
            if (generateOnStart) Generate();
        }

        // Shared unit meshes, lazy + static → reused across rebuilds (no leak on every regenerate).
        private Mesh BoxMesh { get { if (s_boxMesh == null) s_boxMesh = BuildBoxMesh(); return s_boxMesh; } }
        private Mesh QuadMesh { get { if (s_quadMesh == null) s_quadMesh = BuildQuadMesh(); return s_quadMesh; } }

        // ---- Public entry points ----

        /// <summary>
        /// Build the town as a child of THIS component (the standalone, editor-button path):
        /// wipes its previous output first. Used by the inspector "Generate" button, and by
        /// <c>generateOnStart</c>. The chunk spawner uses <see cref="Populate"/> instead.
        /// </summary>
        [ContextMenu("Generate")]
        public void Generate()
        {
            // Clear runs before the new root is created, so repeated Generate calls never stack
            // towns under this component.
            Clear();
            _root = new GameObject(RootName).transform;
            _root.SetParent(transform, false);
            Build(seed);
            // childCount counts only direct children (props, road and grass quads, sidewalks,
            // bushes), not every mesh inside a building or car.
            Debug.Log($"[{nameof(RLBDemoBlockTownGenerator)}] Generated a {areaSize}×{areaSize} block town — " +
                      $"{_root.childCount} objects, seed {seed}.");
        }

        /// <summary>
        /// Populate a PRE-EXISTING, EMPTY transform (the chunk spawner's per-chunk holder)
        /// with a town using an EXPLICIT <paramref name="seedOverride"/> — so consecutive
        /// chunks differ while staying deterministic. The parent is already positioned at
        /// its world offset, so the local-space layout here tiles up into world space with
        /// no per-object offset math. <paramref name="parent"/> is assumed FRESH (empty).
        /// </summary>
        public void Populate(Transform parent, int seedOverride)
        {
            // Nothing is cleared here: the caller owns the holder and must pass it empty. Clear
            // later only removes GeneratedTown children, never this holder.
            _root = parent;
            Build(seedOverride);
        }

        /// <summary>Remove the previously generated town (editor-safe). Targets ONLY our
        /// own <c>GeneratedTown</c> child — never a parent — so it's safe in the chunk
        /// spawner, where this generator lives on a shared prefab.</summary>
        [ContextMenu("Clear")]
        public void Clear()
        {
            // Each child is detached before it is destroyed. Destroy is deferred in Play mode, so
            // without the detach, Find would keep returning the same child and the loop would
            // never end.
            for (var child = transform.Find(RootName); child != null; child = transform.Find(RootName))
                { child.SetParent(null, false); DestroyGO(child.gameObject); }
            _root = null;
        }

        // ---- Core build (used by both the standalone and chunk paths) ----

        private void Build(int buildSeed)
        {
            // All randomness comes from this one generator in call order. Adding, removing or
            // reordering any Rf, Ri, Pick or NextDouble call shifts every later draw and changes
            // the layout for the same seed.
            _rng = new System.Random(buildSeed);
            var _ = BoxMesh;                       // warm the shared box mesh

            float half = areaSize * 0.5f;
            // For example, areaSize 100 with cells 4 gives cell 25.
            float cell = areaSize / cells;

            // Street grid lines at `-half + i*cell`. With drawFarEdgeRoads off, the far
            // (+X/+Z) border line is skipped so the neighbouring chunk's near road joins it.
            int roadCount = drawFarEdgeRoads ? cells : cells - 1;

            // ---- Streets: full-length roads along Z ----
            for (int i = 0; i <= roadCount; i++)
            {
                // With those numbers and far roads on, i = 0..4 gives lines at -50, -25, 0, 25,
                // 50. With far roads off, the +50 line is left to the neighbour.
                float x = -half + i * cell;
                // Roads sit 0.07 above the grass plane. Cars use the same height, so their wheels
                // rest on the road.
                SpawnQuad(_root, "Road", new Vector3(x, 0.07f, 0f), roadWidth, areaSize, roadColor);      // along Z
            }

            // ---- Streets: roads along X, split between the Z roads so they don't overlap ----
            for (int i = 0; i <= roadCount; i++)
            {
                float z = -half + i * cell;
                float start = -half;
                for (int j = 0; j <= roadCount; j++)
                {
                    float x = -half + j * cell;
                    // For j = 0 the interval runs from -half to -half - roadWidth/2, which is
                    // negative, so SpawnRoadSegmentX drops it.
                    SpawnRoadSegmentX(z, start, x - roadWidth * 0.5f);
                    start = x + roadWidth * 0.5f;
                }
                // With far roads on, this tail starts past +half and is dropped. With them off, it
                // runs from the last road's edge to +half, up to the neighbouring chunk's road.
                SpawnRoadSegmentX(z, start, half);
            }

            // Sidewalks: INSIDE each lot, butted against its four surrounding roads —
            // a segmented FRAME (two bands along Z at ±inner, two along X) so the grass
            // fills the centre.
            float roadHalf = Mathf.Max(1f, cell * 0.5f - roadWidth * 0.5f);     // lot centre → road edge
            // With cell 25 and road 6: roadHalf 9.5, innerHalf 8, lotHalf 7. The Max floors keep
            // all three positive on crowded grids; cells 8 gives 3.25, 1.75, 1.5.
            float innerHalf = Mathf.Max(0.5f, roadHalf - sidewalkWidth);        // lot centre → sidewalk inner (grass) edge
            // This leaves 1 m of grass between the sidewalk and anything placed on the lot.
            float lotHalf = Mathf.Max(1.5f, innerHalf - 1.0f);                  // how far buildings + plants reach inside

            // ---- For each lot: grass + a sidewalk frame + buildings/trees ----
            for (int lx = 0; lx < cells; lx++)
            {
                for (int lz = 0; lz < cells; lz++)
                {
                    // Lot (0,0) on the 100/4 grid is centred at (-37.5, 0, -37.5), midway between
                    // two street lines.
                    Vector3 c = new Vector3(-half + (lx + 0.5f) * cell, 0f, -half + (lz + 0.5f) * cell);

                    // Grass over the lot's inner area — the sidewalk frame surrounds it.
                    SpawnQuad(_root, "Grass", c, innerHalf * 2f, innerHalf * 2f, groundColor);

                    // Sidewalk FRAME (inner grass edge → road edge on all 4 sides).
                    SpawnSidewalkFrame(c, innerHalf, roadHalf);

                    // Buildings, trees and bushes stay within lotHalf of c; a roof's 0.3 overhang
                    // still stays 0.7 inside the grass.
                    BuildLot(c, lotHalf);
                }
            }

            // ---- Cars along the roads (right-hand traffic) ----
            PlaceCars(half, cell);
        }

        // A road strip along X covering the X-interval [xStart, xEnd] at constant z.
        private void SpawnRoadSegmentX(float zc, float xStart, float xEnd)
        {
            float sx = xEnd - xStart;
            // This discards zero- or negative-length pieces produced at grid ends and where a
            // segment is fully covered by a crossing road.
            if (sx <= 0.01f) return;
            SpawnQuad(_root, "Road", new Vector3((xStart + xEnd) * 0.5f, 0.07f, zc), sx, roadWidth, roadColor);
        }

        // ---- Cars ----

        /// <summary>
        /// Place low-poly cars along the roads: each slides along a road centre line,
        /// sits in a lane for its heading, faces its travel direction and spaces out so
        /// they never overlap. A candidate slot is skipped on chance, when too close to
        /// another car, near an intersection, or when the road is too narrow.
        /// </summary>
        private void PlaceCars(float half, float cell)
        {
            // A null or empty palette disables cars entirely, before any random draw.
            if (!spawnCars || carColors == null || carColors.Length == 0) return;
            // A single list serves every lane in both axes, so cars on crossing streets are tested
            // against each other too.
            var foots = new List<Rect>();                       // crude per-car footprints to avoid overlaps

            // Every drawn street line gets a lane stream in both axes; the
            // drawFarEdgeRoads=false (chunk) path skips the far border line.
            int roadCount = drawFarEdgeRoads ? cells : cells - 1;
            for (int k = 0; k <= roadCount; k++)
            {
                float c = -half + k * cell;
                // roadCoord is an X coordinate here and a Z coordinate in the next call; each car
                // in either stream picks its own heading.
                PlaceCarLane(foots, alongZ: true, roadCoord: c, half: half, cell: cell);   // cars running along Z
                PlaceCarLane(foots, alongZ: false, roadCoord: c, half: half, cell: cell);  // cars running along X
            }
        }

        // One lane stream: cars running along the road at roadCoord, either along Z or along X.
        private void PlaceCarLane(List<Rect> foots, bool alongZ, float roadCoord, float half, float cell)
        {
            float mainEnd = half - 3f;                          // stop short of the town edge
            // The random start keeps neighbouring streams from lining their cars up.
            float mainStart = -half + 3f + Rf(2f, 6f);          // random start offset from the near edge

            // The loop has no increment clause; s must advance before any continue below, or a
            // skipped slot would loop forever.
            for (float s = mainStart; s < mainEnd;)
            {
                float carLen = Rf(3.6f, 4.6f);
                float carW = Rf(1.7f, 2.05f);
                float center = s + carLen * 0.5f;
                // Skipped slots still consume their length, so the spacing stays the same whether
                // or not a slot is filled.
                s += carLen + Rf(2.5f, 6f);                     // breathing room between consecutive cars

                if (center > mainEnd) break;                    // already run off the end of the path

                // Road too narrow for the car plus a margin.
                if (roadWidth < carW + 0.6f) continue;
                // Narrow roads are rejected before this roll, so on them no chance draw is
                // consumed.
                if (Rf(0f, 1f) >= carSpawnChance) continue;     // chance: leave some slots empty
                // With road 6 and car 4: clear = 3 + 2 + 0.4 = 5.4. The car's centre must be over
                // 5.4 from every cross street, leaving its body 0.4 past the crossing road's edge.
                if (NearIntersection(center, half, cell, roadWidth * 0.5f + carLen * 0.5f + 0.4f)) continue;

                // +1 heads toward +X or +Z, -1 the opposite way.
                int sign = (_rng.NextDouble() < 0.5) ? 1 : -1;
                // Offset the car sideways from the centre line into the lane for its heading.
                float lateral = Mathf.Min(roadWidth * 0.25f, roadWidth * 0.5f - carW * 0.5f - 0.15f);

                float posX, posZ; Vector3 fwd;
                // With road 6 and car width 2, lateral = min(1.5, 1.85) = 1.5, the middle of a 3 m
                // lane.
                if (alongZ)
                {
                    // Facing +Z, right is +X, so the offset has the same sign as the heading.
                    posX = roadCoord + sign * lateral; posZ = center; fwd = new Vector3(0f, 0f, sign);
                }
                else
                {
                    // Facing +X, right is -Z in Unity's left-handed axes, hence the minus;
                    // flipping it puts cars in the left lane.
                    posZ = roadCoord - sign * lateral; posX = center; fwd = new Vector3(sign, 0f, 0f);
                }

                // Rect x is X and Rect y is Z, in the root's local space.
                Rect foot = alongZ
                    ? new Rect(posX - carW * 0.5f, posZ - carLen * 0.5f, carW, carLen)
                    : new Rect(posX - carLen * 0.5f, posZ - carW * 0.5f, carLen, carW);
                // Only the candidate is padded, so the clear gap is 0.5, not 1.0.
                if (Overlaps(foots, foot, 0.5f)) continue;   // 0.5 m clear gap between cars
                foots.Add(foot);

                // This position is local to the root because NewProp sets localPosition.
                BuildCar(new Vector3(posX, 0.07f, posZ), fwd, carLen, carW, Pick(carColors));
            }
        }

        private bool NearIntersection(float coord, float half, float cell, float clear)
        {
            for (int k = 0; k <= cells; k++)
            {
                float inter = -half + k * cell;                 // street-line coordinate of intersection k
                if (Mathf.Abs(coord - inter) < clear) return true;
            }
            return false;
        }

        // FRAME of sidewalk (four bands) around a lot, so the grass stays continuous: two bands
        // spanning the full outer extent, and two spanning the inner width only.
        // (Covers innerHalf→outerHalf on all sides; corners come from the full-width pair.)
        private void SpawnSidewalkFrame(Vector3 c, float innerHalf, float outerHalf)
        {
            // A zero sidewalkWidth gives no band and no sidewalk boxes.
            float band = outerHalf - innerHalf;                 // band width
            if (band <= 0.01f) return;
            // With innerHalf 8 and outerHalf 9.5: band 1.5, midBand 8.75, fullSpan 19, insideSpan
            // 16, so the four corner squares are covered once.
            float midBand = (innerHalf + outerHalf) * 0.5f;     // band centre from the lot centre
            float fullSpan = outerHalf * 2f;                    // along the band
            float insideSpan = innerHalf * 2f;                  // across the X bands

            // ±Z bands (full width, thin along Z)
            SpawnBox(_root, "Sidewalk", c + new Vector3(0f, 0.05f, midBand), new Vector3(fullSpan, 0.12f, band), sidewalkColor);
            // The box spans y -0.01..0.11, so the kerb stands above the road quads at 0.07.
            SpawnBox(_root, "Sidewalk", c + new Vector3(0f, 0.05f, -midBand), new Vector3(fullSpan, 0.12f, band), sidewalkColor);
            // ±X bands (thin along X, inner width only so they don't overlap the Z bands)
            SpawnBox(_root, "Sidewalk", c + new Vector3(-midBand, 0.05f, 0f), new Vector3(band, 0.12f, insideSpan), sidewalkColor);
            SpawnBox(_root, "Sidewalk", c + new Vector3(midBand, 0.05f, 0f), new Vector3(band, 0.12f, insideSpan), sidewalkColor);
        }

        private void BuildLot(Vector3 center, float halfU)
        {
            // Min/Max tolerate swapped inspector limits, and Ri includes its upper bound, so 1 and
            // 3 yield 1, 2 or 3 buildings.
            int nb = Ri(Mathf.Min(minBuildingsPerLot, maxBuildingsPerLot), Mathf.Max(minBuildingsPerLot, maxBuildingsPerLot));
            var foots = new List<Rect>();
            for (int i = 0; i < nb; i++)
            {
                // After 8 overlapping tries this building is dropped, so a lot can hold fewer than
                // nb.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    // Capping at the lot width keeps the centre range below non-inverted; at the
                    // cap it collapses to 0.
                    float w = Mathf.Min(Rf(minBuildingSize, maxBuildingSize), halfU * 2f);
                    float d = Mathf.Min(Rf(minBuildingSize, maxBuildingSize), halfU * 2f);
                    float cx = Rf(-halfU + w * 0.5f, halfU - w * 0.5f);
                    float cz = Rf(-halfU + d * 0.5f, halfU - d * 0.5f);
                    // The footprint is offset by center because trees and bushes test it against
                    // root-local positions.
                    var foot = new Rect(center.x + cx - w * 0.5f, center.z + cz - d * 0.5f, w, d);
                    // Only the candidate is padded, so buildings keep at least 1.2 apart.
                    if (Overlaps(foots, foot, 1.2f)) continue;
                    foots.Add(foot);
                    BuildBuilding(new Vector3(center.x + cx, 0f, center.z + cz), w, d);
                    break;
                }
            }

            // Trees and bushes are tested only against buildings, so they may overlap each other.
            for (int i = 0; i < treesPerLot; i++)
            {
                Vector3 p = center + new Vector3(Rf(-halfU, halfU), 0f, Rf(-halfU, halfU));
                if (NearBuilding(foots, p, 1.5f)) continue;
                BuildTree(p);
            }
            for (int i = 0; i < bushesPerLot; i++)
            {
                Vector3 p = center + new Vector3(Rf(-halfU, halfU), 0f, Rf(-halfU, halfU));
                if (NearBuilding(foots, p, 1.0f)) continue;
                BuildBush(p);
            }
        }

        private void BuildBuilding(Vector3 basePos, float w, float d)
        {
            // Children are placed relative to this base: y 0 is the ground and the footprint
            // centre is the origin.
            Transform prop = NewProp("Building", basePos);   // whole building = ONE selectable prop
            float h = Rf(minBuildingHeight, maxBuildingHeight);

            // Walls.
            SpawnBox(prop, "Wall", new Vector3(0f, h * 0.5f, 0f), new Vector3(w, h, d),
                     Pick(wallColors));
            // Roof slab (slightly overhanging).
            SpawnBox(prop, "Roof", new Vector3(0f, h + 0.25f, 0f),
                     new Vector3(w + 0.6f, 0.5f, d + 0.6f), Pick(roofColors));

            // Optional chimney.
            if (_rng.NextDouble() < 0.75)
            {
                // The roof slab's top is at h + 0.5, so the chimney stands on it.
                float ch = Rf(1.2f, 2.4f);
                // The ±0.3 range keeps the 0.7 chimney over the roof for w or d down to 4.
                SpawnBox(prop, "Chimney", new Vector3(Rf(-w * 0.3f, w * 0.3f), h + 0.5f + ch * 0.5f,
                         Rf(-d * 0.3f, d * 0.3f)), new Vector3(0.7f, ch, 0.7f), chimneyColor);
            }

            // Door on the front (z+) face.
            float dh = Mathf.Min(2.2f, h * 0.6f);
            // The door centre sits 0.06 out and is 0.12 thick, so its back face lies flush on the
            // wall; windows use the same offset.
            SpawnBox(prop, "Door", new Vector3(0f, dh * 0.5f, d * 0.5f + 0.06f),
                     new Vector3(1.1f, dh, 0.12f), doorColor);

            // Windows — the COUNT of windows scales with the building's height and width so a
            // bigger building shows more windows at the same spacing.
            AddWindows(prop, w, d, h);

            // The collider must be fitted after every child, including windows and lights, exists.
            FinishProp(prop);
        }

        // Dense uniform window grid on every façade. Footprint picks one of three sizes
        // (wide / tall-thin / square) per building; COUNTS scale with the wall so the
        // grid is dense and even regardless of building size or façade.
        private void AddWindows(Transform prop, float w, float d, float h)
        {
            // This must equal winSpacing in PlaceWindows, which uses it for the row heights.
            const float winSpacing = 2.4f;
            // Rows scale with HEIGHT; cap so a tiny building doesn't cram windows up to the roof.
            int rows = Mathf.Clamp(Mathf.FloorToInt((h - 1.5f) / winSpacing), 1, 3);

            float winW, winH;
            // One size is drawn per building, so all four façades share one window shape.
            float pick = Rf(0f, 1f);
            if (pick < 0.34f) { winW = Rf(1.5f, 2.0f); winH = Rf(0.7f, 1.0f); }   // wide
            else if (pick < 0.67f) { winW = Rf(0.8f, 1.1f); winH = Rf(1.4f, 1.9f); } // tall thin
            else { float s = Rf(1.0f, 1.45f); winW = s; winH = s * Rf(0.9f, 1.1f); } // square

            // Columns along w on the ±Z (front/back) faces; along d on the ±X (side) faces.
            PlaceWindows(prop, facingZ: true,  faceOffset: d * 0.5f,
                         spanHalf: w * 0.5f, cols: Mathf.Clamp(Mathf.FloorToInt(w / winSpacing), 1, 4),
                         rows: rows, buildingH: h, winW: winW, winH: winH);
            // For example, w 9 gives cols floor(3.75) = 3, and h 13 gives rows floor(4.79) = 4,
            // clamped to 3.
            PlaceWindows(prop, facingZ: false, faceOffset: w * 0.5f,
                         spanHalf: d * 0.5f, cols: Mathf.Clamp(Mathf.FloorToInt(d / winSpacing), 1, 4),
                         rows: rows, buildingH: h, winW: winW, winH: winH);
        }

        // A grid of window panes on a pair of opposite faces; some become LIT (emissive) panes
        // with an RLBAreaLight just OUTSIDE them.
        private void PlaceWindows(Transform prop, bool facingZ, float faceOffset, float spanHalf,
                                  int cols, int rows, float buildingH, float winW, float winH)
        {
            // Must match AddWindows, whose row count assumes this spacing.
            const float winSpacing = 2.4f;
            // Place windows on BOTH faces along this axis (negative sign first, then positive).
            for (int sign = -1; sign <= 1; sign += 2)
            {
                for (int c = 0; c < cols; c++)
                {
                    // With w 9 and 3 columns: -3.3, 0, 3.3, keeping each pane 1.2 from the wall
                    // corner.
                    float along = cols == 1 ? 0f
                        : Mathf.Lerp(-spanHalf + 1.2f, spanHalf - 1.2f, (float)c / (cols - 1));

                for (int row = 0; row < rows; row++)
                {
                    // Rows sit at 1.8, 4.2 and 6.6.
                    float wy = 1.8f + row * winSpacing;
                    // For example, with h 4 and a 1.0 pane, row 0 tops out at 2.3, under 3.6.
                    if (wy + winH * 0.5f > buildingH - 0.4f) continue;   // keep windows off the roof

                    // Skip any front-face ground-floor pane that would overlap the door.
                    if (facingZ && sign == 1 &&
                        Mathf.Abs(along) < 0.55f + winW * 0.5f && wy < 2.4f) continue;

                    // sign +1 with facingZ is the door's face, which the skip above relies on.
                    Vector3 pos = facingZ
                        ? new Vector3(along, wy, sign * (faceOffset + 0.06f))
                        : new Vector3(sign * (faceOffset + 0.06f), wy, along);
                    Vector3 size = facingZ ? new Vector3(winW, winH, 0.12f) : new Vector3(0.12f, winH, winW);

                    // Normal window to start with.
                    Transform winT = SpawnBox(prop, "Window", pos, size, windowColor);

                    // The lit-colour draw below happens only on lit panes, so this chance also
                    // shifts every later draw.
                    if (Rf(0f, 1f) < litWindowChance)
                    {
                        // Each lit window gets its OWN fixed colour between the warm and cool
                        // extremes, snapped to one of six steps (0, 1/5, … 1) along the blend.
                        Color litColor = Color.Lerp(windowLightWarm, windowLightCool,
                                                    Mathf.Round(Rf(0f, 1f) * 5f) / 5f);

                        // Re-assign the window's material to its colour's shared emissive lit
                        // material, so it batches with every window of the same colour.
                        var mr = winT.GetComponent<MeshRenderer>();
                        // Rounding to fifths caps distinct lit colours at six per warm/cool pair,
                        // which bounds s_litMats.
                        Material lm = LitWindowMaterial(litColor);
                        // Without an emissive shader the pane keeps windowColor, but still gets
                        // its area light below.
                        if (mr != null && lm != null) mr.sharedMaterial = lm;

                        // Outward normal (away from the building).
                        Vector3 outward = facingZ
                            ? new Vector3(0f, 0f, sign)
                            : new Vector3(sign, 0f, 0f);
                        AddWindowLight(prop, pos, outward, new Vector2(winW, winH), litColor);
                    }
                }
            }
            }
        }

        // A baked rectangular area light just in front of the window, facing outward.
        private void AddWindowLight(Transform prop, Vector3 winLocalPos, Vector3 outwardLocal, Vector2 faceSize,
                                    Color color)
        {
            var go = new GameObject("WindowLight");
            go.transform.SetParent(prop, false);
            // The pane's outer face is 0.06 past pos, so the light sits 0.09 in front of it.
            go.transform.localPosition = winLocalPos + outwardLocal * 0.15f;   // just in front of the pane
            // LookRotation points the light's +Z away from the wall.
            go.transform.localRotation = Quaternion.LookRotation(outwardLocal);

            var al = go.AddComponent<global::RuntimeLightbaker.Bake.RLBAreaLight>();
            al.shape = global::RuntimeLightbaker.Bake.RLBAreaLight.AreaShape.Rectangle;
            al.mode = LightmapBakeType.Baked;   // static; excluded from realtime rigs
            al.color = color;
            al.intensity = windowLightIntensity;
            // [Min] only constrains inspector edits, so this clamp also covers values set from
            // code.
            al.range = Mathf.Max(0.01f, windowLightRange);
            al.areaSize = faceSize;              // same size as the pane
            al.bounceIntensity = 1f;
        }

        // One shared emissive material per random window colour.
        private Material LitWindowMaterial(Color c)
        {
            // The null check catches Unity-destroyed materials, which are rebuilt instead of
            // reused.
            if (s_litMats.TryGetValue(c, out var m) && m != null) return m;
            Shader sh = RLBDemoShaderUtil.GetEmissiveGlowShader();   // plain emissive glow
            if (sh == null) return null;                             // windows stay as their regular material
            m = new Material(sh);
            m.name = "WindowLit_" + ColorUtility.ToHtmlStringRGB(c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);      // full base colour
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", c * Mathf.Max(0f, litWindowGlow));
            // Unity's GI treats this emission as black, so the glow is visual and the RLBAreaLight
            // carries the light.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            s_litMats[c] = m;
            return m;
        }

        // One shared emissive material for car headlights, keyed by colour — every lit car uses the SAME one, so
        // their lights batch together. Emission = colour * glow (HDR); not baked (the lamps are
        // local-only; the cars' baked headlight area light gives the ground glow).
        private Material HeadlightMaterial()
        {
            Color c = carHeadlightColor;
            // Keyed by colour alone, so a cached material keeps the glow it was created with.
            if (s_headlightMats.TryGetValue(c, out var m) && m != null) return m;
            Shader sh = RLBDemoShaderUtil.GetEmissiveGlowShader();
            if (sh == null) return null;
            m = new Material(sh);
            m.name = "CarHeadlight_" + ColorUtility.ToHtmlStringRGB(c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", c * Mathf.Max(0f, carHeadlightGlow));
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;   // local-only glow, never baked
            s_headlightMats[c] = m;
            return m;
        }

        private void BuildTree(Vector3 pos)
        {
            Transform prop = NewProp("Tree", pos);   // whole tree = ONE selectable prop
            float trunk = Rf(2.0f, 3.5f);
            SpawnBox(prop, "Trunk", new Vector3(0f, trunk * 0.5f, 0f), new Vector3(0.5f, trunk, 0.5f), trunkColor);
            float c = Rf(2.0f, 3.5f);
            // The foliage centre at trunk + 0.4c puts its bottom 0.1c below the trunk top,
            // overlapping it so no gap shows.
            SpawnBox(prop, "Foliage", new Vector3(0f, trunk + c * 0.4f, 0f), new Vector3(c, c, c),
                     Pick(foliageColors), rotY: Rf(0f, 45f));
            FinishProp(prop);
        }

        private void BuildBush(Vector3 pos)
        {
            // Bushes go straight under the root with no wrapper; pos is root-local.
            float w = Rf(0.8f, 1.6f), h = Rf(0.5f, 1.0f);
            Transform t = SpawnBox(_root, "Bush", pos + new Vector3(0f, h * 0.5f, 0f), new Vector3(w, h, w),
                                   bushColor, rotY: Rf(0f, 45f));
            FinishSingleProp(t);   // a bush is its own selectable prop
        }

        // ---- Small helpers ----

        // A low stylized car whose model axis +Z is its forward (motion) direction: yaw it onto forwardDir,
        // place it at worldPos on the road, and optionally add a baked headlight area light just in front of
        // its nose. The whole car is one selectable prop.
        private void BuildCar(Vector3 worldPos, Vector3 forwardDir, float carLen, float carW, Color body)
        {
            Transform prop = NewProp("Car", worldPos);
            // forwardDir is always axis-aligned here, so this is a pure yaw in 90° steps.
            prop.localRotation = Quaternion.LookRotation(forwardDir);   // -> local +Z along forward (the nose / front lamps)

            // The body spans y 0.28..0.80 and the cabin 0.80..1.30, sitting on it. Wheels centred
            // at 0.32 with 0.64 height touch y 0.
            float bodyH = 0.54f, bodyTop = bodyH + 0.26f;           // lower body + raised cabin on top
            SpawnBox(prop, "Body", new Vector3(0f, bodyH, 0f), new Vector3(carW, 0.52f, carLen), body);
            float cabinLen = carLen * 0.48f, cabinW = carW * 0.86f, cabinZ = -carLen * 0.05f;
            SpawnBox(prop, "Cabin", new Vector3(0f, bodyTop + 0.25f, cabinZ), new Vector3(cabinW, 0.5f, cabinLen), body);

            // Four dark wheels near the body's sides, bottom on the ground.
            float wx = carW * 0.5f - 0.088f, wz = carLen * 0.5f - 0.95f;
            // With car width 2: wx 0.912, so each 0.22-wide wheel sticks 0.022 past the body side.
            // A 4 m car puts the axles at ±1.05.
            for (int sz = -1; sz <= 1; sz += 2)
                for (int sx = -1; sx <= 1; sx += 2)
                    SpawnBox(prop, "Wheel", new Vector3(sx * wx, 0.32f, sz * wz), new Vector3(0.22f, 0.64f, 0.64f), carWheelColor);

            // Headlight lamps: TWO small boxes at the FRONT corners (+Z == nose). Cars that carry a baked
            // headlight light also get the shared emissive headlight material (visual glow — NOT lightmap-baked).
            bool carHasLight = carHeadlightIntensity > 0f && Rf(0f, 1f) < carHeadlightChance;
            // When intensity is 0 the short-circuit skips the chance roll, so switching between
            // zero and non-zero intensity reshuffles everything placed after this car for a seed.
            Material hlMat = carHasLight ? HeadlightMaterial() : null;   // glowing lamps on lit cars; plain lamps otherwise
            // The 0.1-thick lamps at frontZ sink 0.03 into the nose.
            float frontZ = carLen * 0.5f + 0.02f, hlY = 0.566f, sideX = carW * 0.5f - 0.38f;
            for (int sx = -1; sx <= 1; sx += 2)
            {
                // Unlit cars keep these lamps on the plain lit material in the headlight colour.
                var lamp = SpawnBox(prop, "Headlight", new Vector3(sx * sideX, hlY, frontZ),
                                    new Vector3(0.30f, 0.20f, 0.10f), carHeadlightColor);
                if (hlMat != null)
                {
                    var mr = lamp.GetComponent<MeshRenderer>();
                    if (mr != null) mr.sharedMaterial = hlMat;
                }
            }

            // ONE headlight AREA light (a Rectangle) for a lit car: a thin rectangle just in front of the lamp
            // row, as wide as both lamps.
            if (carHasLight)
            {
                var hl = new GameObject("HeadlightArea");
                hl.transform.SetParent(prop, false);
                // The lamps' front faces are at carLen/2 + 0.07, so the light is 0.05 ahead of
                // them.
                hl.transform.localPosition = new Vector3(0f, hlY, carLen * 0.5f + 0.12f);    // just past the lamps
                hl.transform.localRotation = Quaternion.identity;                            // faces the car's forward
                var light = hl.AddComponent<global::RuntimeLightbaker.Bake.RLBAreaLight>();
                light.shape = global::RuntimeLightbaker.Bake.RLBAreaLight.AreaShape.Rectangle;
                light.mode = LightmapBakeType.Baked;
                light.color = carHeadlightColor;
                light.intensity = carHeadlightIntensity;
                light.range = Mathf.Max(0.01f, carHeadlightRange);
                // With car width 2: sideX 0.62, width 1.54, spanning the outer edges of both
                // lamps.
                light.areaSize = new Vector2(2f * sideX + 0.30f, 0.22f);                   // lamp-to-lamp width x lamp height
                light.bounceIntensity = 1f;
            }

            FinishProp(prop);
        }

        // A unit box mesh scaled to `size`, centred at `localCenter` under `parent`, yawed by rotY degrees.
        private Transform SpawnBox(Transform parent, string name, Vector3 localCenter, Vector3 size, Color color, float rotY = 0f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localCenter;
            go.transform.localRotation = Quaternion.Euler(0f, rotY, 0f);
            go.transform.localScale = size;
            // Every box shares one mesh, so scaling and position come only from the transform.
            go.AddComponent<MeshFilter>().sharedMesh = BoxMesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = MatFor(color);
            return go.transform;
        }

        // A flat ground quad of sizeX × sizeZ, centred at `localCenter` under `parent`.
        private Transform SpawnQuad(Transform parent, string name, Vector3 localCenter, float sizeX, float sizeZ, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localCenter;
            go.transform.localScale = new Vector3(sizeX, 1f, sizeZ);
            go.AddComponent<MeshFilter>().sharedMesh = QuadMesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = MatFor(color);
            return go.transform;
        }

        // An empty container for a multi-mesh prop (building, tree, car) under the town root.
        private Transform NewProp(string name, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root, false);
            go.transform.localPosition = localPos;
            return go.transform;
        }

        // Collect the local bounds of every mesh in the prop, then add a single parent-anchored
        // BoxCollider ENVELOPING them all: one compound prop, one selectable item in the demo editor.
        private void FinishProp(Transform prop)
        {
            // With picking off, props get no collider at all.
            if (!addSelectable) return;
            Bounds bounds = LocalPropBounds(prop);
            var bc = prop.gameObject.AddComponent<BoxCollider>();
            bc.center = bounds.center;
            // The 0.02 floor keeps a flat or empty prop pickable.
            bc.size = Vector3.Max(bounds.size, new Vector3(0.02f, 0.02f, 0.02f));
            prop.gameObject.AddComponent<RLBDemoSelectable>();
        }

        // Bush = its own box, no parent → BoxCollider in its own space, no wrapper.
        private void FinishSingleProp(Transform box)
        {
            if (!addSelectable) return;
            // A BoxCollider added beside a MeshFilter sizes itself to the mesh bounds, so no
            // fitting is needed.
            box.gameObject.AddComponent<BoxCollider>();
            box.gameObject.AddComponent<RLBDemoSelectable>();
        }

        /// <summary>
        /// Union of every child mesh's AABB on <paramref name="prop"/>, in the prop's local
        /// space — its collider enveloping the whole MODEL (e.g. a tree's trunk + foliage, or a
        /// car's body + cabin), not just one of them. Falls back to a unit box when there are
        /// no meshes (defensive).
        /// </summary>
        private static Bounds LocalPropBounds(Transform prop)
        {
            // Inactive children are included, so hidden parts still count in the collider.
            var filters = prop.GetComponentsInChildren<MeshFilter>(true);
            bool any = false;
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
            Matrix4x4 worldToProp = prop.worldToLocalMatrix;
            for (int i = 0; i < filters.Length; i++)
            {
                Mesh mesh = filters[i].sharedMesh;
                if (mesh == null) continue;
                // Conservative: enclose all 8 corners of the mesh's AABB, transformed into
                // the prop's local frame — exact under any rotation, never under-covering.
                Vector3 mc = mesh.bounds.center, me = mesh.bounds.extents;
                // Props can be yawed, like cars, so each child is mapped into the prop's frame,
                // not world axes.
                Matrix4x4 meshToProp = worldToProp * filters[i].transform.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 mp = mc + new Vector3((corner & 1) == 0 ? -me.x : me.x,
                                                  (corner & 2) == 0 ? -me.y : me.y,
                                                  (corner & 4) == 0 ? -me.z : me.z);
                    Vector3 pp = meshToProp.MultiplyPoint3x4(mp);
                    lo = Vector3.Min(lo, pp);
                    hi = Vector3.Max(hi, pp);
                    any = true;
                }
            }
            // Any mesh makes any true, so the unit box is used only when no child has a mesh.
            if (!any) return new Bounds(Vector3.zero, Vector3.one);
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        private static Material MatFor(Color c)
        {
            // Keys are exact Color values, so colours differing in any channel get separate
            // materials.
            if (s_mats.TryGetValue(c, out var m) && m != null) return m;
            Shader sh = RLBDemoShaderUtil.GetLitShader(null);   // plain shadow-casting surface (no emission → never self-glows)
            if (sh == null) return null;
            m = new Material(sh);
            m.name = "Town_" + ColorUtility.ToHtmlStringRGB(c);
            // Both pipelines' base-colour names are set; the absent one is skipped.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            // Near-matte: write both smoothness property names; whichever the shader lacks is skipped.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.05f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.05f);
            s_mats[c] = m;
            return m;
        }

        private Mesh BuildBoxMesh()
        {
            // Six outward-facing quads (24 verts). Lightmap UVs (uv2) = planar per
            // face, each in its own padded cell of a 3x2 atlas.
            var nrm = new[] { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
            // For every face du × dv must equal the normal; otherwise the triangles wind backwards
            // and the face is culled.
            var du = new[] { new Vector3(0, 0, 1), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 0), new Vector3(0, 1, 0) };
            var dv = new[] { new Vector3(1, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 0, 1), new Vector3(0, 1, 0), new Vector3(0, 1, 0), new Vector3(1, 0, 0) };

            var v = new Vector3[24]; var n = new Vector3[24]; var uv = new Vector2[24]; var uv2 = new Vector2[24];
            var tri = new int[36];
            for (int f = 0; f < 6; f++)
            {
                Vector3 N = nrm[f]; Vector3 U = du[f]; Vector3 W = dv[f];
                Vector3 c = N * 0.5f;
                int b = f * 4;
                v[b + 0] = c - U * 0.5f - W * 0.5f;
                v[b + 1] = c + U * 0.5f - W * 0.5f;
                v[b + 2] = c + U * 0.5f + W * 0.5f;
                v[b + 3] = c - U * 0.5f + W * 0.5f;
                for (int k = 0; k < 4; k++) n[b + k] = N;
                uv[b + 0] = new Vector2(0, 0); uv[b + 1] = new Vector2(1, 0);
                uv[b + 2] = new Vector2(1, 1); uv[b + 3] = new Vector2(0, 1);
                // Lightmap atlas: 3 columns x 2 rows, each face inset by a margin inside its cell.
                int mx = f % 3, my = f / 3;
                // Each cell is 0.333 × 0.5; faces fill 0.253 × 0.42 of it, leaving 0.04 margins,
                // so adjacent faces are 0.08 apart in the lightmap.
                for (int k = 0; k < 4; k++)
                    uv2[b + k] = new Vector2(mx * 0.33333334f + 0.04f + uv[b + k].x * 0.253333330f,
                                             my * 0.50f + 0.04f + uv[b + k].y * 0.42f);
                int t = f * 6;
                tri[t + 0] = b; tri[t + 1] = b + 1; tri[t + 2] = b + 2;
                tri[t + 3] = b; tri[t + 4] = b + 2; tri[t + 5] = b + 3;
            }

            var mesh = new Mesh { name = "BlockTown_Box", vertices = v, normals = n, uv = uv, uv2 = uv2, triangles = tri };
            // Bounds span ±0.5, the unit box LocalPropBounds transforms.
            mesh.RecalculateBounds();
            return mesh;
        }

        // Unit horizontal quad (centre origin, spans X ±0.5, Z ±0.5, normal +Y).
        // Scaled per ground surface (road / grass). UV0 spans the whole quad; UV2 is the
        // lightmap layout inset by a margin (0.04..0.96).
        private Mesh BuildQuadMesh()
        {
            var n = new Vector3(0, 0, 1); var e = new Vector3(1, 0, 0);
            // n is the Z axis here; the winding (-Z,-X) → (+Z,-X) → (+Z,+X) faces +Y.
            var v = new Vector3[] { -n * 0.5f - e * 0.5f, n * 0.5f - e * 0.5f, n * 0.5f + e * 0.5f, -n * 0.5f + e * 0.5f };
            var nm = new Vector3[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            var uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            var uv2 = new Vector2[4];
            for (int k = 0; k < 4; k++) uv2[k] = new Vector2(0.04f + uv[k].x * 0.92f, 0.04f + uv[k].y * 0.92f);
            var mesh = new Mesh
            {
                name = "BlockTown_Quad", vertices = v, normals = nm, uv = uv, uv2 = uv2,
                triangles = new[] { 0, 1, 2, 0, 2, 3 }
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---- Utilities ----

        private static void DestroyGO(GameObject go)
        {
            // Destroy isn't allowed in edit mode, and in Play mode it defers to end of frame;
            // Clear's detach covers that delay.
            if (Application.isPlaying) Destroy(go);
            else DestroyImmediate(go);
        }

        /// <summary>
        /// Uniform in [a, b); a &gt; b still works, drawing from the reversed range.
        /// </summary>
        private float Rf(float a, float b) { return a + (float)_rng.NextDouble() * (b - a); }
        /// <summary>
        /// Inclusive upper bound: Ri(1, 3) returns 1, 2 or 3.
        /// </summary>
        private int Ri(int a, int b) { return _rng.Next(a, b + 1); }
        /// <summary>
        /// A null or empty array returns default(T), a zero Color, without consuming a draw.
        /// </summary>
        private T Pick<T>(T[] arr) { return (arr == null || arr.Length == 0) ? default(T) : arr[_rng.Next(arr.Length)]; }

        private static bool Overlaps(List<Rect> rects, Rect r, float pad)
        {
            // Only the candidate grows by pad, so pad is the minimum gap to any stored rect.
            var rr = new Rect(r.x - pad, r.y - pad, r.width + 2 * pad, r.height + 2 * pad);
            for (int i = 0; i < rects.Count; i++) if (rects[i].Overlaps(rr)) return true;
            return false;
        }

        private static bool NearBuilding(List<Rect> rects, Vector3 worldPos, float pad)
        {
            var p = new Vector2(worldPos.x, worldPos.z);
            for (int i = 0; i < rects.Count; i++)
            {
                var r = rects[i];
                // Points within pad of a footprint, on any side, count as near.
                if (new Rect(r.x - pad, r.y - pad, r.width + 2 * pad, r.height + 2 * pad).Contains(p)) return true;
            }
            return false;
        }
    }
}
