using UnityEngine;

namespace RuntimeLightbaker.Demo
{
    /// <summary>
    /// Shared hover and selection state for the outline renderer, which is created on demand
    /// the first time something is hovered or selected.
    /// </summary>
    public static class RLBDemoSelectionOutline
    {
        public static GameObject Hovered;
        public static GameObject Selected;
        public static bool HasAny => Hovered != null || Selected != null;
        public static void SetHovered(GameObject go)
        {
            Hovered = go;
            // Null only clears the reference; the renderer is never destroyed here.
            if (go != null) EnsureRenderer();
        }
        public static void SetSelected(GameObject go)
        {
            Selected = go;
            if (go != null) EnsureRenderer();
        }
        public static void Clear() { Hovered = null; Selected = null; }
        private static void EnsureRenderer()
        {
            // Skips creation while a renderer instance exists, so repeated hover and select calls
            // add no further hosts.
            if (RLBDemoSelectionOutlineRenderer.Instance != null) return;
            // DontSave keeps this helper object out of saved scenes.
            var host = new GameObject("__RLB_SelectionOutlineRenderer") { hideFlags = HideFlags.DontSave };
            host.AddComponent<RLBDemoSelectionOutlineRenderer>();
        }
    }
}
