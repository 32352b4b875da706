using UnityEngine;
using UnityEngine.EventSystems;

namespace RuntimeLightbaker.Demo
{
    /// <summary>
    /// Play-mode scene editing for the demo. Click an object to select it, then drag the
    /// world-axis gizmo to move, or the rotation rings to rotate. Click the centre square to
    /// switch between Move and Rotate.
    ///
    /// Hold Ctrl and press Z to undo the last move/rotate/selection change.
    ///
    /// Place ONE of these in the scene - not on each object. Objects only need the small
    /// RLBDemoSelectable marker.
    ///
    /// Press F with an object selected to fly the camera in and frame it. Double-tapping
    /// an object on a touch screen does the same.
    /// </summary>
    [AddComponentMenu("Runtime Lightbaker/Demo/Runtime Scene Editor")]
    public sealed class RLBDemoRuntimeSceneEditor : MonoBehaviour
    {
        public Camera cam;
        public float startupDelay = 0.5f;

        [Tooltip("Turn on so objects without a collider can still be clicked. Turn off if clicks pick the wrong object.")]
        public bool boundsFallback = true;

        [Header("Sizing")]
        [Tooltip("On-screen size of the move/rotate gizmo. Raise to make the handles bigger, " +
                 "lower to make them smaller.")]
        [Range(0.03f, 0.5f)]
        public float handleScreenSize = 0.15f;

        [Tooltip("How close (in pixels) the mouse must be to grab a handle. Raise if handles are " +
                 "hard to click, lower if they grab too easily.")]
        public float pickPixels = 12f;

        [Header("Rotate")]
        [Tooltip("How fast a rotation ring spins when you view it nearly edge-on. Raise for faster " +
                 "spinning, lower for finer control.")]
        [Range(0.1f, 1.5f)]
        public float edgeOnRotateSpeed = 0.4f;

        [Header("Handle colours")]
        public Color xColor = new Color(0.9f, 0.25f, 0.25f);
        public Color yColor = new Color(0.35f, 0.85f, 0.35f);
        public Color zColor = new Color(0.3f, 0.5f, 1f);
        public Color highlight = new Color(1f, 0.92f, 0.2f);
        public Color centerColor = new Color(0.9f, 0.9f, 0.9f);

        [Header("Touch (mobile)")]
        [Tooltip("On touch screens, double-tap an object to fly the camera in and frame it. " +
                 "A single tap still selects.")]
        public bool doubleTapToFocus = true;

        [Tooltip("Longest time (in seconds) allowed between two taps to count as a double-tap. Raise " +
                 "if double-taps are missed.")]
        [Range(0.1f, 0.6f)]
        public float doubleTapTime = 0.35f;

        [Tooltip("How far (in pixels) a finger may move and still count as a tap rather than a " +
                 "drag. Raise if taps register as drags.")]
        public float doubleTapSlop = 60f;

        /// <summary>
        /// Indices 0, 1, 2 are world X, Y, Z. The gizmo follows world axes whatever the object's
        /// rotation.
        /// </summary>
        private static readonly Vector3[] Axis = { Vector3.right, Vector3.up, Vector3.forward };

        private enum Mode { Move, Rotate }

        private Transform _sel;
        private Mode _mode = Mode.Move;

        /// <summary>
        /// -1 means no drag. Otherwise it holds an index into Axis.
        /// </summary>
        private int _activeAxis = -1;   // being dragged
        private int _hoverAxis = -1;
        private bool _hoverCenter;

        // move state
        private Vector3 _moveStartPos;
        private Vector3 _moveStartClosest;
        private Vector3 _movePivotStart;   // object pivot when the drag began

        // rotate state: cached anchor stops it hopping as the ring re-centres on the object
        private Vector3 _gizmoAnchor;
        private Vector3 _rotGrabVec;
        private bool _rotEdgeOn;
        private Vector2 _rotStartMouse;
        private Vector2 _rotTangent;

        // undo history: each entry reverts one change. Ctrl + Z pops the most recent.
        private const int MaxUndo = 256;
        private readonly System.Collections.Generic.List<System.Action> _undo =
            new System.Collections.Generic.List<System.Action>();

        // Set when a drag begins so the drag's net change can be recorded as one undo step.
        private Transform _dragUndoTarget;
        private Vector3 _dragUndoPos;
        private Quaternion _dragUndoRot;

        [Tooltip("Outlines and the gizmo fade out after the mouse sits still this long (seconds), and come back " +
                 "when you move it. Raise to keep them visible longer.")]
        public float idleHideSeconds = 2f;
        [Range(1f, 30f)]
        [Tooltip("How quickly the gizmo fades in and out. Raise for a snappier fade, lower for a softer one.")]
        public float gizmoFadeSpeed = 8f;
        /// <summary>
        /// 1 means fully shown and 0 fully hidden; it multiplies the handle colours' alpha.
        /// </summary>
        private float _gizmoFade = 1f;
        private float _gizmoFadeTarget = 1f;

        private Material _lineMat;

        private IRLBDemoCamera _fly;

        // double-tap detection state (touch only)
        private Vector2 _touchStartPos;
        private float _touchStartTime;
        private Vector2 _lastTapPos;
        private float _lastTapTime;
        private bool _lastTapValid;
        private const float TapMaxDuration = 0.4f;

        private Vector2 _lastMousePos;
        private float _lastMouseMoveTime;

        /// <summary>
        /// Input is ignored until Start's delay has passed.
        /// </summary>
        private bool hasStarted;

        // How far past the object's bounds box the pivot can sit before the gizmo is
        // anchored to the mesh instead. 1.0 = at the box edge, higher = more forgiving.
        private const float PivotOutsideFactor = 1.25f;

        private void OnDisable()
        {
            // Clear the selection and any hover tint so nothing stays highlighted.
            Deselect();
            RLBDemoSelectionOutline.SetHovered(null);
        }

        private void OnDestroy()
        {
            if (_lineMat != null) Destroy(_lineMat);
        }

        private System.Collections.IEnumerator Start()
        {
            // Use the platform's default frame rate.
            Application.targetFrameRate = -1;
            yield return new WaitForSeconds(startupDelay);
            hasStarted = true;
        }

        private void Update()
        {
            if (!hasStarted) return;
            if (cam == null) cam = Camera.main;
            if (cam == null) return;
            // Touch runs first. It only ends the frame when a double-tap actually focused
            // something.
            if (doubleTapToFocus && Input.touchCount > 0 && HandleTouchTaps()) return;

            // Undo: ctrl + Z.
            bool undoModifier = (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
            if (undoModifier && Input.GetKeyDown(KeyCode.Z))
            {
                // Undo ends the frame, so the same keypress cannot also start a click or a drag.
                Undo();
                return;
            }

            // Focus selection: F flies in and frames it - same as double-tap, but with the keyboard.
            if (Input.GetKeyDown(KeyCode.F) && _sel != null)
            {
                var focusFly = Fly();
                if (focusFly != null) focusFly.TweenToFocus(_sel.gameObject);
            }

            // Track mouse movement for the idle auto-hide
            Vector2 currMousePos = Input.mousePosition;
            if (_lastMousePos != currMousePos)
            {
                _lastMousePos = currMousePos;
                _lastMouseMoveTime = Time.unscaledTime;
            }

            bool isInteracting = _activeAxis >= 0;
            // True for `idleHideSeconds` after the last mouse movement; with the default 2, the
            // gizmo stays up for 2 s of stillness.
            bool mouseRecentlyMoved = (Time.unscaledTime - _lastMouseMoveTime) <= idleHideSeconds;

            // Keep the renderer state up-to-date every frame (idle, axis drag, fly cam motion)
            var fly = Fly();
            bool isMoving = fly != null && fly.IsMoving;
            if (RLBDemoSelectionOutlineRenderer.Instance != null)
            {
                // Outlines show only when nothing is being dragged, the camera is still, and the
                // mouse moved recently.
                RLBDemoSelectionOutlineRenderer.Instance.SetVisibleTarget(!isInteracting && !isMoving && mouseRecentlyMoved);
            }

            // Also fade out the gizmo so everything hides together
            _gizmoFadeTarget = (isInteracting || mouseRecentlyMoved) ? 1f : 0f;
            // At speed 8, a full fade from 1 to 0 takes 1/8 s. A drag forces the target to 1, so
            // the gizmo never fades mid-drag.
            _gizmoFade = Mathf.MoveTowards(_gizmoFade, _gizmoFadeTarget, gizmoFadeSpeed * Time.unscaledDeltaTime);

            // Active drag is owned by the mouse until release.
            if (_activeAxis >= 0 && Input.GetMouseButton(0))
            {
                Drag(currMousePos);
                UpdateHandleHover(currMousePos);
                RLBDemoSelectionOutline.SetHovered(null);
                // Returning here stops a drag from also selecting, toggling mode or hovering this
                // frame.
                return;
            }
            if (Input.GetMouseButtonUp(0))
            {
                if (_activeAxis >= 0 && _dragUndoTarget != null)
                {
                    // Only record a step if the object actually moved or turned.
                    if ((_dragUndoTarget.position - _dragUndoPos).sqrMagnitude > 1e-10f ||
                        Quaternion.Angle(_dragUndoTarget.rotation, _dragUndoRot) > 1e-4f)
                    {
                        // Copied to locals so the closure keeps this drag's values after the
                        // fields are reused.
                        var t = _dragUndoTarget;
                        var oldPos = _dragUndoPos;
                        var oldRot = _dragUndoRot;
                        PushUndo(() =>
                        {
                            // An object destroyed since the drag compares equal to null, and its
                            // undo does nothing.
                            if (t != null)
                            {
                                t.position = oldPos;
                                t.rotation = oldRot;
                                RestoreSelection(t);
                            }
                        });
                    }
                }
                // Reset on every release, whether or not an undo step was recorded.
                _activeAxis = -1;
                _dragUndoTarget = null;
            }

            UpdateHandleHover(currMousePos);

            bool overUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            if (Input.GetMouseButtonDown(0) && !overUI)
            {
                // The centre square wins over the axes; UpdateHandleHover never sets both at once.
                if (_sel != null && _hoverCenter)
                {
                    _mode = _mode == Mode.Move ? Mode.Rotate : Mode.Move;
                    return;
                }
                else if (_sel != null && _hoverAxis >= 0)
                {
                    BeginDrag(_hoverAxis, currMousePos);
                    return;
                }
                else
                {
                    // Whatever you click becomes the selection; clicking empty space clears it.
                    RLBDemoSelectable newSel = PickSelectable(currMousePos, boundsFallback);
                    // Clicking the current selection, or empty space with nothing selected,
                    // records no undo step.
                    if ((newSel?.transform) != _sel)
                    {
                        var prev = _sel;
                        // `prev` may be null, in which case undo goes through RestoreSelection to
                        // a deselect.
                        PushUndo(() => RestoreSelection(prev));
                        if (newSel != null)
                        {
                            SelectInternal(newSel);
                        }
                        else
                        {
                            Deselect();
                        }
                    }
                }
            }

            // Hover outline, but not when the pointer is over UI and not while the camera is moving.
            bool cameraStill = fly == null || !fly.IsMoving;
            // No hover outline while a handle or the centre is under the pointer.
            RLBDemoSelectable hover = (!overUI && cameraStill && _activeAxis < 0 && !_hoverCenter && _hoverAxis < 0)
                ? PickSelectable(currMousePos, false) : null;
            if (hover != null && hover.transform == _sel) hover = null;
            RLBDemoSelectionOutline.SetHovered(hover != null ? hover.gameObject : null);
        }

        // Returns true when a double-tap was spotted this frame (so the caller can skip its own
        // mouse handling for that frame - the tap already did the focus).
        private bool HandleTouchTaps()
        {
            // A second finger cancels any pending first tap.
            if (Input.touchCount != 1)
            {
                if (Input.touchCount >= 2) _lastTapValid = false; // two-finger gesture cancels a tap
                return false;
            }

            var t = Input.GetTouch(0);
            if (t.phase == TouchPhase.Began)
            {
                _touchStartPos = t.position;
                _touchStartTime = Time.unscaledTime;
                // Second tap close enough to the first, and in time, counts as a double-tap.
                if (_lastTapValid &&
                    (Time.unscaledTime - _lastTapTime) <= doubleTapTime &&
                    Vector2.Distance(t.position, _lastTapPos) <= doubleTapSlop)
                {
                    _lastTapValid = false; // reset so triple-taps don't keep firing
                    // A miss returns false, so the rest of Update still handles the touch as a
                    // pointer.
                    return FocusAt(t.position);
                }
            }
            else if (t.phase == TouchPhase.Ended)
            {
                // A tap lasts at most 0.4 s and ends within `doubleTapSlop` pixels of where it
                // began.
                bool wasTapGesture = (Time.unscaledTime - _touchStartTime) <= TapMaxDuration &&
                                     Vector2.Distance(t.position, _touchStartPos) <= doubleTapSlop;
                // A touch that ends as a drag or a long press clears the pending first tap.
                _lastTapValid = wasTapGesture;
                if (wasTapGesture)
                {
                    _lastTapTime = Time.unscaledTime;
                    _lastTapPos = t.position;
                }
            }
            return false;
        }

        // Double-tap: pick the object under the finger, select it too, then fly the camera in and
        // frame it. Returns false on a miss so the caller still runs its normal pointer handling.
        private bool FocusAt(Vector2 screenPos)
        {
            var hit = PickSelectable(screenPos, boundsFallback);
            if (hit == null) return false;

            if (hit.transform != _sel)
            {
                var prev = _sel;
                PushUndo(() => RestoreSelection(prev));
                SelectInternal(hit);
            }

            var fly = Fly();
            if (fly != null) fly.TweenToFocus(hit.gameObject);
            return true;
        }

        // Clicked object, or the nearest scene bounds hit when allowBounds is set.
        private RLBDemoSelectable PickSelectable(Vector2 mouse, bool allowBounds)
        {
            Ray ray = cam.ScreenPointToRay(mouse);
            // Up to 10000 units, all layers, triggers ignored. A collider hit with no
            // RLBDemoSelectable parent yields null without trying bounds.
            if (Physics.Raycast(ray, out RaycastHit hit, 10000f, ~0, QueryTriggerInteraction.Ignore))
                return hit.collider.GetComponentInParent<RLBDemoSelectable>();

            return allowBounds ? PickByBounds(ray) : null;
        }

        private static RLBDemoSelectable PickByBounds(Ray ray)
        {
            var candidates = FindObjectsByType<RLBDemoSelectable>(FindObjectsSortMode.None);
            float best = float.MaxValue;
            RLBDemoSelectable bestSel = null;
            foreach (var sel in candidates)
            {
                if (sel == null) continue;
                if (!TryCombinedBounds(sel.gameObject, out Bounds b)) continue;
                // Keeps the selectable whose box the ray enters nearest to its origin.
                if (b.IntersectRay(ray, out float dist) && dist < best)
                {
                    best = dist;
                    bestSel = sel;
                }
            }
            return bestSel;
        }

        private static bool TryCombinedBounds(GameObject root, out Bounds bounds)
        {
            var renderers = root.GetComponentsInChildren<Renderer>();
            bounds = default;
            bool any = false;
            foreach (var r in renderers)
            {
                // The outline object is skipped so its geometry never widens the bounds used for
                // picking or anchoring.
                if (r == null || r.gameObject.name == "__RLB_SelectionOutline") continue;
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return any;
        }

        // ---------------- gizmo layout ----------------

        // One shared anchor for drawing AND hit-testing so picking never disagrees with rendering.
        private Vector3 GizmoCenter()
        {
            if (_sel == null) return Vector3.zero;

            // Rotating orbits the object about the anchor, so re-deriving the anchor as the object
            // turns would feed back into the orbit point and swing it. During a rotate drag the
            // anchor stays where it was grabbed; otherwise it is re-sampled every time.
            if (_activeAxis >= 0 && _mode == Mode.Rotate) return _gizmoAnchor;

            return ResolveGizmoAnchor(_sel);
        }

        // The pivot is often empty space - between models, or off to the corner of a bounding box
        // - and a gizmo parked there is hard to see and hit. So when the pivot is well clear of
        // everything the object renders, the gizmo moves to the middle of the mesh instead. It
        // stays keyed to the pivot the rest of the time.
        private Vector3 ResolveGizmoAnchor(Transform sel)
        {
            Vector3 pivot = sel.position;

            if (TryCombinedBounds(sel.gameObject, out Bounds b))
            {
                // Allowance past the bounds, so a pivot just outside the surface still counts
                // as on the mesh and the gizmo stays where it is authored to be.
                var grown = b;
                // With extents (1,1,1), the pivot may lie up to 1.25 from the centre on each axis
                // and still be used.
                grown.extents = b.extents * PivotOutsideFactor;
                if (!grown.Contains(pivot)) return b.center;
            }

            return pivot;
        }

        // ---------------- fly control ----------------

        private IRLBDemoCamera Fly()
        {
            // Found once and cached. A scene with no IRLBDemoCamera is searched again on every
            // call.
            if (_fly != null) return _fly;
            if (cam != null) _fly = cam.GetComponent<IRLBDemoCamera>();
            if (_fly == null)
            {
                // Fallback when the editing camera has none: the first IRLBDemoCamera on any
                // active MonoBehaviour.
                foreach (var mb in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                    if (mb is IRLBDemoCamera f) { _fly = f; break; }
            }
            return _fly;
        }

        // ---------------- selection ----------------

        private void SelectInternal(RLBDemoSelectable s)
        {
            _sel = s.transform;
            RLBDemoSelectionOutline.SetSelected(s.gameObject);
        }

        private void RestoreSelection(Transform t)
        {
            if (t != null)
            {
                // A target that has lost its RLBDemoSelectable ends up deselected.
                var sel = t.GetComponent<RLBDemoSelectable>();
                if (sel != null) { SelectInternal(sel); return; }
            }
            Deselect();
        }

        public void Deselect()
        {
            _sel = null;
            _activeAxis = -1;
            RLBDemoSelectionOutline.SetSelected(null);
        }

        // ---------------- undo ----------------

        private void PushUndo(System.Action undo)
        {
            if (undo == null) return;
            _undo.Add(undo);
            // Past 256 entries, the oldest is dropped.
            if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
        }

        private void Undo()
        {
            if (_undo.Count == 0) return;
            // Last in, first out: the most recent change is reverted first.
            var last = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            last();
        }

        // ---------------- drag ----------------

        private void BeginDrag(int axis, Vector2 mouse)
        {
            _activeAxis = axis;

            // Anchor is frozen for the whole drag so the rings hold steady under the cursor.
            Vector3 c = ResolveGizmoAnchor(_sel);
            // GizmoCenter returns this value for the rest of a rotate drag.
            _gizmoAnchor = c;

            Vector3 dir = Axis[axis];
            Ray ray = cam.ScreenPointToRay(mouse);

            // Snapshot the start of the drag so its net change becomes one undo step.
            _dragUndoTarget = _sel;
            _dragUndoPos = _sel.position;
            _dragUndoRot = _sel.rotation;

            if (_mode == Mode.Move)
            {
                _moveStartPos = c;
                _movePivotStart = _sel.position;
                // The start's closest point on the axis line through the anchor. Later offsets are
                // measured from it.
                _moveStartClosest = ClosestPointOnLine(ray, c, dir);
                return;
            }

            // Seeing the ring edge-on makes the circle degenerate: a mouse ray hardly crosses
            // that plane, so the grab point - and the whole object - wobbles or refuses to turn.
            float facing = Vector3.Dot((c - cam.transform.position).normalized, dir);
            // |facing| < 0.2 means the line of sight lies within about 11.5° of the ring's plane.
            _rotEdgeOn = Mathf.Abs(facing) < 0.2f;

            if (!_rotEdgeOn && RayPlane(ray, c, dir, out Vector3 hit))
            {
                Vector3 v = InPlane(hit - c, dir);
                // `_rotGrabVec` is the unit direction from the centre to the grab point, measured
                // in the ring's plane.
                if (v.sqrMagnitude > 1e-6f) _rotGrabVec = v.normalized;
                else _rotEdgeOn = true; // grabbed right on the axis
            }
            else
            {
                _rotEdgeOn = true;
            }

            // Edge-on fallback: drive the rotation straight from mouse travel along a screen
            // direction perpendicular to the rotation axis as it appears on screen.
            if (_rotEdgeOn)
            {
                _rotStartMouse = mouse;

                Vector2 s0 = cam.WorldToScreenPoint(c);
                Vector2 sX = cam.WorldToScreenPoint(c + dir);
                Vector2 axisScreen = sX - s0; // rotation axis projected into screen space
                // A screen axis of near zero length, i.e. viewed end-on, falls back to horizontal
                // mouse travel.
                _rotTangent = axisScreen.sqrMagnitude > 1e-4f
                    ? new Vector2(-axisScreen.y, axisScreen.x).normalized // perpendicular = around the axis
                    : Vector2.right;
            }
        }

        private void Drag(Vector2 mouse)
        {
            if (_sel == null) { _activeAxis = -1; return; }
            Vector3 dir = Axis[_activeAxis];
            Ray ray = cam.ScreenPointToRay(mouse);

            if (_mode == Mode.Move)
            {
                Vector3 closest = ClosestPointOnLine(ray, _moveStartPos, dir);
                // The line offset is added to the pivot, not the anchor. If the closest point goes
                // from (0,1,0) to (0,3,0), a pivot that started at (5,0,0) ends at (5,2,0).
                _sel.position = _movePivotStart + (closest - _moveStartClosest);
                return;
            }

            Vector3 c = GizmoCenter();
            float deltaDeg;

            if (!_rotEdgeOn)
            {
                if (!RayPlane(ray, c, dir, out Vector3 hit)) return;
                Vector3 v = InPlane(hit - c, dir);
                if (v.sqrMagnitude < 1e-6f) return;
                // The total angle since the grab, from -180 to 180, signed about the axis.
                deltaDeg = Vector3.SignedAngle(_rotGrabVec, v, dir);
            }
            else
            {
                // Mouse travel along the ring's screen tangent, scaled to degrees.
                Vector2 dragDelta = mouse - _rotStartMouse;
                float projectedMouseMove = Vector2.Dot(dragDelta, _rotTangent);
                // The total since the grab: 100 px along the tangent at speed 0.4 gives 40°.
                deltaDeg = projectedMouseMove * edgeOnRotateSpeed;
            }

            // The drag-start pose is restored before applying the total angle, so frames never
            // compound.
            _sel.position = _dragUndoPos;
            _sel.rotation = _dragUndoRot;
            _sel.RotateAround(c, dir, deltaDeg);
        }

        // ---------------- hit testing (screen space) ----------------

        private void UpdateHandleHover(Vector2 mouse)
        {
            _hoverAxis = -1;
            _hoverCenter = false;
            if (_sel == null) return;

            Vector3 c = GizmoCenter();
            if (!ToScreen(c, out Vector2 cs)) return;
            // The centre has a radius of 1.3 × pickPixels and is checked first, so it wins over
            // any axis near it.
            if (Vector2.Distance(mouse, cs) <= pickPixels * 1.3f) { _hoverCenter = true; return; }

            float size = GizmoSize(c);
            // Starting at pickPixels means only handles closer than that can be hovered; the
            // nearest one wins.
            float best = pickPixels;
            int hit = -1;
            for (int i = 0; i < 3; i++)
            {
                float d = _mode == Mode.Move ? AxisScreenDist(mouse, c, Axis[i], size) : CircleScreenDist(mouse, c, Axis[i], size);
                if (d < best) { best = d; hit = i; }
            }
            _hoverAxis = hit;
        }

        private float AxisScreenDist(Vector2 mouse, Vector3 c, Vector3 dir, float size)
        {
            // The hit segment runs from 18% of the size to the tip, matching where the drawn shaft
            // starts.
            if (!ToScreen(c + dir * (size * 0.18f), out Vector2 a)) return float.MaxValue;
            if (!ToScreen(c + dir * size, out Vector2 b)) return float.MaxValue;
            return DistToSegment(mouse, a, b);
        }

        private float CircleScreenDist(Vector2 mouse, Vector3 c, Vector3 dir, float size)
        {
            Basis(dir, out Vector3 u, out Vector3 v);
            float best = float.MaxValue;
            const int seg = 48;
            // The ring is tested as 48 screen segments. Points behind the camera are left out.
            ToScreen(c + u * size, out Vector2 prev);
            for (int i = 1; i <= seg; i++)
            {
                float a = i / (float)seg * Mathf.PI * 2f;
                if (!ToScreen(c + (Mathf.Cos(a) * u + Mathf.Sin(a) * v) * size, out Vector2 cur)) continue;
                best = Mathf.Min(best, DistToSegment(mouse, prev, cur));
                prev = cur;
            }
            return best;
        }

        // ---------------- drawing ----------------

        private void OnRenderObject()
        {
            if (_sel == null || cam == null || _gizmoFade <= 0.001f) return;
            // OnRenderObject runs for every camera, so other cameras, such as a preview, are
            // skipped.
            if (Camera.current != null && Camera.current != cam) return; // draw only for the editing camera
            EnsureMat();
            _lineMat.SetPass(0);
            GL.PushMatrix();
            // Identity matrix: vertices are given in world space.
            GL.MultMatrix(Matrix4x4.identity);

            Vector3 c = GizmoCenter();
            float size = GizmoSize(c);

            if (_mode == Mode.Move)
                for (int i = 0; i < 3; i++) DrawArrow(i, c, size);
            else
                for (int i = 0; i < 3; i++) DrawCircle(i, c, size);

            DrawCenter(c, size);
            GL.PopMatrix();
        }

        private Color AxisColor(int i)
        {
            // During a drag, only the dragged axis lights up and hover is ignored.
            if (_activeAxis == i || (_activeAxis < 0 && _hoverAxis == i)) return highlight;
            return i == 0 ? xColor : i == 1 ? yColor : zColor;
        }
        private Color Fade(Color c) { c.a *= _gizmoFade; return c; }

        private void DrawArrow(int i, Vector3 c, float size)
        {
            Vector3 dir = Axis[i];
            Color col = Fade(AxisColor(i));
            Vector3 a0 = c + dir * (size * 0.18f);
            Vector3 a1 = c + dir * (size * 0.82f);
            Vector3 tip = c + dir * size;

            GL.Begin(GL.LINES);
            GL.Color(col);
            GL.Vertex(a0); GL.Vertex(a1);
            GL.End();

            Basis(dir, out Vector3 u, out Vector3 v);
            // The cone has a base radius of 6% of the size at 82% along the axis, tapering to the
            // tip in 12 facets.
            float h = size * 0.06f;
            GL.Begin(GL.TRIANGLES);
            GL.Color(col);
            for (int k = 0; k < 12; k++)
            {
                float a = k / 12f * Mathf.PI * 2f;
                float b = (k + 1) / 12f * Mathf.PI * 2f;
                Vector3 p0 = a1 + (Mathf.Cos(a) * u + Mathf.Sin(a) * v) * h;
                Vector3 p1 = a1 + (Mathf.Cos(b) * u + Mathf.Sin(b) * v) * h;
                GL.Vertex(tip); GL.Vertex(p0); GL.Vertex(p1);
            }
            GL.End();
        }

        private void DrawCircle(int i, Vector3 c, float size)
        {
            Basis(Axis[i], out Vector3 u, out Vector3 v);
            GL.Begin(GL.LINES);
            GL.Color(Fade(AxisColor(i)));
            const int seg = 64;
            Vector3 prev = c + u * size;
            for (int k = 1; k <= seg; k++)
            {
                float a = k / (float)seg * Mathf.PI * 2f;
                Vector3 cur = c + (Mathf.Cos(a) * u + Mathf.Sin(a) * v) * size;
                GL.Vertex(prev); GL.Vertex(cur);
                prev = cur;
            }
            GL.End();
        }

        private void DrawCenter(Vector3 c, float size)
        {
            // The square faces the camera, with a half-width of 9% of the gizmo size.
            Vector3 right = cam.transform.right, up = cam.transform.up;
            float h = size * 0.09f;
            GL.Begin(GL.QUADS);
            GL.Color(Fade(_hoverCenter ? highlight : centerColor));
            GL.Vertex(c - right * h - up * h);
            GL.Vertex(c - right * h + up * h);
            GL.Vertex(c + right * h + up * h);
            GL.Vertex(c + right * h - up * h);
            GL.End();
        }

        private void EnsureMat()
        {
            if (_lineMat != null) return;
            // Built-in unlit colour shader, drawn on top of everything with alpha blending.
            _lineMat = new Material(Shader.Find("Hidden/Internal-Colored"))
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            // ZTest Always with no depth write draws the gizmo over scene geometry without
            // occluding anything.
            _lineMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            _lineMat.SetInt("_ZWrite", 0);
            _lineMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _lineMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _lineMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        }

        private float GizmoSize(Vector3 c)
        {
            // Scales with distance, so the gizmo keeps a steady on-screen size: 20 units away ×
            // 0.15 gives 3 units. The floor is 0.01.
            return Mathf.Max(0.01f, Vector3.Distance(cam.transform.position, c) * handleScreenSize);
        }

        private bool ToScreen(Vector3 world, out Vector2 screen)
        {
            Vector3 p = cam.WorldToScreenPoint(world);
            screen = new Vector2(p.x, p.y);
            // Only points in front of the camera (positive depth) count as on screen.
            return p.z > 0f;
        }

        // ---------------- math helpers ----------------

        private static Vector3 InPlane(Vector3 v, Vector3 planeNormal) =>
            v - planeNormal * Vector3.Dot(v, planeNormal);

        private static bool RayPlane(Ray ray, Vector3 planePoint, Vector3 planeNormal, out Vector3 hit)
        {
            float denom = Vector3.Dot(ray.direction, planeNormal);
            // A ray nearly parallel to the plane gives no hit rather than a huge or unstable
            // distance.
            if (Mathf.Abs(denom) > 1e-6f)
            {
                float t = Vector3.Dot(planePoint - ray.origin, planeNormal) / denom;
                // Only hits ahead of the ray origin count.
                if (t > 0f) { hit = ray.origin + ray.direction * t; return true; }
            }
            hit = default; return false;
        }

        private static Vector3 ClosestPointOnLine(Ray ray, Vector3 lineP, Vector3 lineDir)
        {
            Vector3 d1 = ray.direction.normalized;
            Vector3 d2 = lineDir.normalized;
            Vector3 r = ray.origin - lineP;
            float cosAngle = Vector3.Dot(d1, d2);
            float denominator = 1f - cosAngle * cosAngle; // both directions are unit length
            // Parallel lines have no single closest point, so this falls back to `lineP` itself.
            float s = Mathf.Abs(denominator) < 1e-6f
                ? 0f
                : (Vector3.Dot(d2, r) - cosAngle * Vector3.Dot(d1, r)) / denominator;
            return lineP + d2 * s;
        }

        private static void Basis(Vector3 dir, out Vector3 u, out Vector3 v)
        {
            // The helper vector switches to right when `dir` is close to up, so the cross product
            // never becomes zero. `u` and `v` are then perpendicular to `dir`.
            Vector3 t = Mathf.Abs(dir.y) < 0.99f ? Vector3.up : Vector3.right;
            u = Vector3.Normalize(Vector3.Cross(t, dir));
            v = Vector3.Cross(dir, u);
        }

        private static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float len2 = Vector2.Dot(ab, ab);
            // A segment of near zero length is measured as the point `a`.
            float t = len2 < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
            return Vector2.Distance(p, a + ab * t);
        }
    }
}
