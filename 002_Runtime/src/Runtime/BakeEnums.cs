/*
 * Declares the baker's shared vocabulary: enums that select modes and name phases or error codes,
 * and plain value structs that carry capability checks, progress, results and readback-probe
 * outcomes between parts of the program. None of these types holds logic; each is a set of public
 * fields.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RuntimeLightbaker
{
    public enum BakeDirectLightMode
    {
        AllExceptSunlight,
        All,
        Off,
    }

    public struct BakeError
    {
        public BakeErrorCode code;
        public string        message;
    }

    /// <summary>
    /// None is the first member, so a default BakeError, or the firstError of a default
    /// CapabilityReport, reads as None.
    /// </summary>
    public enum BakeErrorCode
    {
        None,
        UnsupportedMRT,
        NoFloatRT,
        FloatRTClamped,
        ReadbackUnsupported,
        LightmapVariantStripped,
        NoUV2,
        WasmOOM,
        Unknown,
        PrecisionFailure,
    }

    /// <summary>
    /// Idle is the zero value, so a default-initialised BakeProgress reports the Idle phase.
    /// </summary>
    public enum BakePhase
    {
        Idle,
        SceneBuild,
        PassA,
        PassB,
        Denoise,
        Inject,
        Done,
    }

    public struct BakeProgress
    {
        public float     progress01;
        public int       passIndex;
        public int       totalPasses;
        public BakePhase phase;
    }

    public struct BakeResult
    {
        public int    lightmapCount;
        public double elapsedSeconds;
        public bool   passBRan;
    }

    public enum BakeScope
    {
        AllRegistered,
        StaticOnly,
        Selection,
    }

    public struct CapabilityReport
    {
        public GraphicsDeviceType graphicsDeviceType;
        public ColorSpace         activeColorSpace;
        public int                supportedRenderTargetCount;
        public int                maxTextureSize;
        public bool               rgba16fRenderable;
        public bool               rgba32fRenderable;
        public bool               supportsComputeShaders;
        public bool               supportsAsyncGPUReadback;
        public bool               meetsMinimum;
        public BakeErrorCode      firstError;
    }

    public struct ComputeGateResult
    {
        public bool          usable;
        public string        reason;
        public ComputeShader shader;
    }

    public enum DirectionalLightMode { Off, SunDir, SurfaceNormal, DominantLightDirection }

    /// <summary>
    /// Values are pinned explicitly, so each member's integer form stays the same if members are
    /// reordered.
    /// </summary>
    public enum EmissiveShadowMode
    {
        Off          = 0,
        OneCenterPoint = 1,
        AdaptiveStrip  = 2,
    }

    public struct LightmapReadyInfo
    {
        public int       lightmapIndex;
        public Texture2D color;
        public Texture2D dir;
    }

    /// <summary>
    /// Only 0 and 2 are defined, so a cast from 1 gives an unnamed value that matches neither
    /// member.
    /// </summary>
    public enum LodHandling
    {
        Lod0Only     = 0,
        BakeAllLods  = 2,
    }

    /// <summary>
    /// InspectorName changes only the label shown in the Unity Inspector; code still sees the
    /// member names.
    /// </summary>
    public enum MissingLightmapUVHandling
    {
        [InspectorName("Ignore (skip the mesh)")]
        IgnoreBake,
        [InspectorName("Copy non-overlapping UV0")]
        CopyNonOverlappingUV0,
        [InspectorName("Generate async")]
        GenerateAsync,
    }

    /// <summary>
    /// LoadingScreen is -1, so the default value 0 is SuperFast rather than LoadingScreen.
    /// </summary>
    public enum PerformanceProfile
    {
        LoadingScreen = -1,
        SuperFast     = 0,
        Fast          = 1,
        MinimalImpact = 2,
        Background    = 3,
    }

    public struct ReadbackProbeResult
    {
        public bool  rgba16fRoundTrip;
        public bool  hdrValuePreserved;
        public Color written;
        public Color readBack;
        public bool  pass;
    }

    public enum ReflectionProbeRefresh
    {
        Disabled,
        AfterFullBake,
        AfterBaselineAndRefinement,
    }

    /// <summary>
    /// Each timed member's value equals its interval in seconds; WhenFinished takes 3, the unused
    /// number between 2 and 4, so its value is not a second count.
    /// </summary>
    public enum ReinjectMode
    {
        Every1Second   = 1,
        Every2Seconds  = 2,
        Every4Seconds  = 4,
        WhenFinished   = 3,
    }
}
