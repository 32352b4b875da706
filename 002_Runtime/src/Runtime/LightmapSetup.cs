using UnityEngine;
using UnityEngine.Rendering;

namespace RuntimeLightbaker
{
    /// <summary>
    /// Runtime lightmap support and shader-variant guidance.
    ///
    /// The #1 "works in the Editor, black in a build" cause: LIGHTMAP_ON (and
    /// DIRLIGHTMAP_COMBINED) shader variants are STRIPPED from player builds
    /// unless something references them.</summary>
    public static class LightmapSetup
    {
        /// <summary>
        /// Cannot be done silently at runtime — surfaces the required
        /// build-time setup.
        /// </summary>
        public static void LogVariantGuidance()
        {
            RlbLog.Trace("[RuntimeLightbaker] If injected lightmaps do not light surfaces in "
                              + "a BUILD, the LIGHTMAP_ON (and DIRLIGHTMAP_COMBINED) shader variants "
                              + "were stripped. Run 'Tools > Runtime Lightbaker > Configure "
                              + "Project For Runtime Lightmaps' in the Editor before building. "
                              + "This is the #1 'works in Editor, black in build' failure.");
        }
    }
}
