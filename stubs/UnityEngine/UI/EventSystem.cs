// Stand-in for the Unity engine: UIBehaviour and EventSystem (the pointer is over UI only when the host says so).
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Enabled = new List<EventSystem>();

        public static EventSystem current => s_Enabled.Count > 0 ? s_Enabled[0] : null;

        // No UI is drawn, so the pointer is never over it.
        public bool IsPointerOverGameObject() => false;

        void OnEnable() { if (!s_Enabled.Contains(this)) s_Enabled.Add(this); }
        void OnDisable() => s_Enabled.Remove(this);
    }
}
