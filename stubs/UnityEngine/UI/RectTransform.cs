// Stand-in for the Unity engine: RectTransform (a Transform; no layout is computed) and CanvasGroup (plain state).
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        internal RectTransform() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
    }
}
