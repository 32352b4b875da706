// Stand-in for the Unity engine: Input (keys, mouse, touches) as state the host sets, KeyCode, Touch.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
    }

    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        // Mouse buttons are the keys Mouse0..Mouse2, as in Unity (GetKey(KeyCode.Mouse0) == GetMouseButton(0)).
        internal static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        internal static readonly List<Touch> s_Touches = new List<Touch>();
        internal static Vector3 s_MousePosition;

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);

        public static bool GetMouseButton(int button) => s_Held.Contains(MouseKey(button));
        public static bool GetMouseButtonDown(int button) => s_Down.Contains(MouseKey(button));
        public static bool GetMouseButtonUp(int button) => s_Up.Contains(MouseKey(button));

        public static Vector3 mousePosition => s_MousePosition;

        public static int touchCount => s_Touches.Count;

        public static Touch GetTouch(int index)
        {
            if (index < 0 || index >= s_Touches.Count) throw new System.ArgumentException("Index out of bounds.");
            return s_Touches[index];
        }

        internal static KeyCode MouseKey(int button) => KeyCode.Mouse0 + button;
    }

    public static partial class Host
    {
        // A change of a held key sets its down (pressed) or up (released) edge for this frame.
        public static void SetKey(KeyCode key, bool held)
        {
            if (held == Input.s_Held.Contains(key)) return;
            if (held) { Input.s_Held.Add(key); Input.s_Down.Add(key); }
            else { Input.s_Held.Remove(key); Input.s_Up.Add(key); }
        }

        // Holds the key and sets its down edge; release it later with SetKey(key, false).
        public static void PressKey(KeyCode key)
        {
            Input.s_Held.Add(key);
            Input.s_Down.Add(key);
        }

        public static void SetMousePosition(Vector3 position) => Input.s_MousePosition = position;

        public static void SetMouseButton(int button, bool held) => SetKey(Input.MouseKey(button), held);

        // The touches on the screen now. At the end of the frame a Began or Moved touch turns Stationary
        // (no delta) and an Ended or Canceled one is lifted, so the host sets only the changes.
        public static void SetTouches(params Touch[] touches)
        {
            Input.s_Touches.Clear();
            if (touches != null) Input.s_Touches.AddRange(touches);
        }

        static partial void ClearInputEdges()
        {
            Input.s_Down.Clear();
            Input.s_Up.Clear();
            for (int i = Input.s_Touches.Count - 1; i >= 0; i--)
            {
                var t = Input.s_Touches[i];
                if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) { Input.s_Touches.RemoveAt(i); continue; }
                t.phase = TouchPhase.Stationary;
                t.deltaPosition = Vector2.zero;
                Input.s_Touches[i] = t;
            }
        }

        static partial void ResetInput()
        {
            Input.s_Held.Clear();
            Input.s_Down.Clear();
            Input.s_Up.Clear();
            Input.s_Touches.Clear();
            Input.s_MousePosition = Vector3.zero;
            SetScreenSize(1280, 720);
        }
    }
}
