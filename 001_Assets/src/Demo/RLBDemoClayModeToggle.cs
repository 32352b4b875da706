/*
 * Keeps, per renderer, the material array it had before clay was applied, and swaps between that
 * array and clay. Toggle flips the mode first and then sends every renderer in the scene, inactive
 * ones too, through Apply. ApplyClayTo sends one object's hierarchy through the same Apply, so the
 * dictionary of originals is the only state both paths share. One clay material is built on first
 * use and reused for every slot. OnDestroy turns clay off before destroying that material, so the
 * renderers it covered get their originals back first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RuntimeLightbaker.Demo
{
    // Clay mode: every renderer shows one plain matte clay material instead of its own, so the baked
    // light reads without the colours. Toggling off restores the originals.
    [AddComponentMenu("Runtime Lightbaker/Demo/Clay Mode Toggle")]
    public sealed class RLBDemoClayModeToggle : MonoBehaviour
    {
        /// <summary>
        /// Read only when the clay material is first built, so changing it later does not recolour
        /// the material already made.
        /// </summary>
        [Tooltip("The clay colour.")]
        public Color clayColor = new Color(0.78f, 0.76f, 0.72f);
        /// <summary>
        /// Polled once per frame with GetKeyDown, so holding the key toggles only once.
        /// </summary>
        [Tooltip("Key that turns clay mode on and off (the desktop stand-in for the mobile Toggle Clay button).")]
        public KeyCode key = KeyCode.C;

        /// <summary>
        /// An entry exists only while clay is on for that renderer: it is added on the first clay
        /// Apply and removed when clay is turned off.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> _originals = new Dictionary<Renderer, Material[]>();
        private Material _clay;
        private bool _on;

        public bool IsOn => _on;

        public void Toggle()
        {
            // Flipped before the loop so that Apply sees the new mode for every renderer.
            _on = !_on;
            // Including inactive renderers means objects shown later are already in the right
            // mode.
            foreach (var r in FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                Apply(r);
        }

        // Brings one object's renderers to the current mode (chunks spawned or re-shown while clay is on).
        public void ApplyClayTo(GameObject go)
        {
            if (go == null) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                Apply(r);
        }

        private void Apply(Renderer r)
        {
            if (r == null) return;
            if (!_on)
            {
                // A renderer with no stored entry (it never got clay) keeps whatever it has;
                // removing a missing key does nothing.
                if (_originals.TryGetValue(r, out var originals)) r.sharedMaterials = originals;
                _originals.Remove(r);
                return;
            }
            // Captured only the first time, so a second clay Apply on the same renderer does not
            // overwrite the real originals with clay.
            if (!_originals.ContainsKey(r)) _originals[r] = r.sharedMaterials;
            // One clay slot per original slot, and at least one: 3 materials give 3 clay
            // references, and 0 materials give 1.
            var clay = new Material[Mathf.Max(1, _originals[r].Length)];
            for (int i = 0; i < clay.Length; i++) clay[i] = ClayMaterial();
            r.sharedMaterials = clay;
        }

        private Material ClayMaterial()
        {
            if (_clay != null) return _clay;
            // The colour and smoothness are set under both property names, and only where the
            // shader has them, so either naming gets a matte clay of the chosen colour.
            _clay = new Material(RLBDemoShaderUtil.GetLitShader(null)) { name = "RLB_Clay" };
            if (_clay.HasProperty("_BaseColor")) _clay.SetColor("_BaseColor", clayColor);
            if (_clay.HasProperty("_Color")) _clay.SetColor("_Color", clayColor);
            if (_clay.HasProperty("_Smoothness")) _clay.SetFloat("_Smoothness", 0f);
            if (_clay.HasProperty("_Glossiness")) _clay.SetFloat("_Glossiness", 0f);
            return _clay;
        }

        private void Update()
        {
            if (Input.GetKeyDown(key)) Toggle();
        }

        private void OnDestroy()
        {
            // Restores the originals while the clay material still exists.
            if (_on) Toggle();
            if (_clay != null) Destroy(_clay);
        }
    }
}
