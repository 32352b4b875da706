// Stand-in for the Unity engine: Light (plain state) and its baking output.
namespace UnityEngine
{
    public struct LightBakingOutput
    {
        public int probeOcclusionLightIndex;
        public int occlusionMaskChannel;
        public LightmapBakeType lightmapBakeType;
        public bool isBaked;
    }

    public sealed class Light : Behaviour
    {
        LightBakingOutput _bakingOutput = new LightBakingOutput
        {
            probeOcclusionLightIndex = -1, occlusionMaskChannel = -1, lightmapBakeType = LightmapBakeType.Realtime
        };

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public Vector2 areaSize { get; set; } = new Vector2(1f, 1f);

        // Setting the mode stands for an editor bake: the baking output follows it.
        public LightmapBakeType lightmapBakeType
        {
            get => _bakingOutput.lightmapBakeType;
            set
            {
                _bakingOutput.lightmapBakeType = value;
                // Unity changes bakingOutput only when a bake runs; here Mixed and Baked mark the
                // light baked at once, with the probe and mask indices left at -1.
                _bakingOutput.isBaked = value != LightmapBakeType.Realtime;
            }
        }

        public LightBakingOutput bakingOutput
        {
            get => _bakingOutput;
            set => _bakingOutput = value;
        }
    }
}
