/*
 * Drives the demo's runtime scene editor and selection outline with simulated mouse, touch and key
 * input. It checks selection and hover, move and rotate gizmo drags, undo, camera framing and the
 * outline renderer's mask and composite material. Each test builds a small scene in front of the
 * camera made in the constructor and converts world points to screen pixels through that camera.
 * It then feeds those pixels to the host input and advances frames so the components react. The
 * static selection state is cleared before and after each test because it outlives the test
 * objects.
 */
using System.Linq;
using RuntimeLightbaker.Demo;
using UnityEngine;
using Xunit;

namespace RuntimeLightbaker.Tests
{
    public class DemoEditorTests : SceneTest
    {
        /// <summary>
        /// The single main camera used for every screen-space conversion and handed to the editor.
        /// It sits at (0,3,-10) and looks at the origin, so the origin projects to the middle of
        /// the screen.
        /// </summary>
        readonly Camera _cam;

        public DemoEditorTests()
        {
            // Cleared first so a selection or hover left by another test cannot leak in through
            // the static state.
            RLBDemoSelectionOutline.Clear();
            var go = new GameObject("Cam") { tag = "MainCamera" };
            go.transform.position = new Vector3(0f, 3f, -10f);
            // Looking along -position aims the camera at the world origin. The gizmo-size maths in
            // the drag tests uses this point's distance to the origin.
            go.transform.rotation = Quaternion.LookRotation(-go.transform.position);
            _cam = go.AddComponent<Camera>();
        }

        public override void Dispose()
        {
            base.Dispose();
            // Cleared again after teardown so the static Selected and Hovered do not keep pointing
            // at this test's objects.
            RLBDemoSelectionOutline.Clear();
        }

        /// <summary>
        /// Px converts an object's position, or any world point, to screen pixels through _cam, the
        /// same camera the editor is given.
        /// </summary>
        Vector3 Px(GameObject go) => Px(go.transform.position);
        Vector3 Px(Vector3 world) => _cam.WorldToScreenPoint(world);

        /// <summary>
        /// A box with a BoxCollider and the RLBDemoSelectable marker, the combination the selection
        /// tests click on.
        /// </summary>
        static GameObject Selectable(string name, Vector3 pos)
        {
            var go = TestScene.Box(name, pos, Vector3.one);
            go.AddComponent<BoxCollider>();
            go.AddComponent<RLBDemoSelectable>();
            return go;
        }

        /// <summary>
        /// Runs five frames before returning so the editor's 0.05 s startup delay has passed before
        /// any input arrives. The fly camera is returned for the framing checks.
        /// </summary>
        RLBDemoFlyCamera Editor()
        {
            var fly = _cam.gameObject.AddComponent<RLBDemoFlyCamera>();
            var ed = new GameObject("Editor").AddComponent<RLBDemoRuntimeSceneEditor>();
            ed.cam = _cam;
            ed.startupDelay = 0.05f;
            Frames(5);
            return fly;
        }

        /// <summary>
        /// Every input helper advances a frame after changing input state, so the editor sees each
        /// change in a separate update.
        /// </summary>
        static void Mouse(Vector3 p) { Host.SetMousePosition(p); Frames(1); }

        /// <summary>
        /// A click spans three frames: move, press, release. The editor therefore observes the
        /// hover, the button-down and the button-up separately.
        /// </summary>
        static void Click(Vector3 p)
        {
            Mouse(p);
            Host.SetMouseButton(0, true);
            Frames(1);
            Host.SetMouseButton(0, false);
            Frames(1);
        }

        /// <summary>
        /// Sends one touch with the given phase for a single frame; a double tap is composed from
        /// several calls.
        /// </summary>
        static void Tap(Vector3 p, TouchPhase phase)
        {
            Host.SetTouches(new Touch { fingerId = 0, position = p, phase = phase, tapCount = 1 });
            Frames(1);
        }

        /// <summary>
        /// Ctrl is held while Z is pressed for one frame; both are then released without a further
        /// frame.
        /// </summary>
        static void Undo()
        {
            Host.SetKey(KeyCode.LeftControl, true);
            Host.PressKey(KeyCode.Z);
            Frames(1);
            Host.SetKey(KeyCode.Z, false);
            Host.SetKey(KeyCode.LeftControl, false);
        }

        // ---- D9 ----
        [Fact]
        public void ClickSelectsHoverMarksAndEmptySpaceDeselects()
        {
            // B is hovered but not selected while the mouse rests on it. Clicking A selects A and
            // clears the hover, and a click at pixel (5,5), far from both boxes, deselects.
            Editor();
            var a = Selectable("A", Vector3.zero);
            var b = Selectable("B", new Vector3(3f, 0f, 0f));

            Mouse(Px(b));
            Assert.Same(b, RLBDemoSelectionOutline.Hovered);
            Assert.Null(RLBDemoSelectionOutline.Selected);

            Click(Px(a));
            Assert.Same(a, RLBDemoSelectionOutline.Selected);
            Assert.Null(RLBDemoSelectionOutline.Hovered);

            Click(new Vector3(5f, 5f, 0f));
            Assert.Null(RLBDemoSelectionOutline.Selected);
        }

        [Fact]
        public void DraggingTheMoveArrowMovesAlongItsAxisAndCtrlZUndoes()
        {
            Editor();
            var a = Selectable("A", Vector3.zero);
            Click(Px(a));
            // The move handle runs from 0.18 to 1 gizmo size (distance * handleScreenSize) along the axis.
            float size = Vector3.Distance(_cam.transform.position, Vector3.zero) * 0.15f;
            // With the camera about 10.44 from the origin, size is about 1.57, so the grab point
            // lies about 0.94 to the right of A, inside the handle's span.
            Vector3 grab = Vector3.right * size * 0.6f;

            Mouse(Px(grab));
            Host.SetMouseButton(0, true);
            Frames(1);
            // Five steps of 0.4 drag the cursor 2 units along +x, so A should end at (2,0,0).
            for (int i = 1; i <= 5; i++) Mouse(Px(grab + Vector3.right * 0.4f * i));
            Host.SetMouseButton(0, false);
            Frames(1);

            Assert.True(Vector3.Distance(new Vector3(2f, 0f, 0f), a.transform.position) < 1e-3f, a.transform.position.ToString());
            Assert.Same(a, RLBDemoSelectionOutline.Selected);

            // The first undo reverts the move and keeps the selection; the second undo reverts the
            // selection itself.
            Undo();
            Assert.Equal(Vector3.zero, a.transform.position);
            Assert.Same(a, RLBDemoSelectionOutline.Selected);
            Undo();
            Assert.Null(RLBDemoSelectionOutline.Selected);
        }

        [Fact]
        public void ClickingTheCentreSwitchesToRotateAndDraggingARingTurnsTheObject()
        {
            Editor();
            var a = Selectable("A", Vector3.zero);
            Click(Px(a));
            // A second click on the selected object's centre switches the gizmo from move to
            // rotate.
            Click(Px(a));
            float size = Vector3.Distance(_cam.transform.position, Vector3.zero) * 0.15f;
            // Ring(yaw) is a point on the horizontal circle of radius one gizmo size around A, at
            // the given yaw measured from +z.
            Vector3 Ring(float yaw) => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * size;

            Mouse(Px(Ring(225f)));
            Host.SetMouseButton(0, true);
            Frames(1);
            // Sweeping from yaw 225 down to 135 in 15° steps turns the cursor through 90°, which
            // should leave A at -90° about y without moving it.
            for (int yaw = 210; yaw >= 135; yaw -= 15) Mouse(Px(Ring(yaw)));
            Host.SetMouseButton(0, false);
            Frames(1);

            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, -90f, 0f), a.transform.rotation) < 0.1f, a.transform.eulerAngles.ToString());
            Assert.Equal(Vector3.zero, a.transform.position);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FAndDoubleTapFlyTheCameraInToFrameTheObject(bool doubleTap)
        {
            // Both paths must select A and start the fly camera: a touch double tap (Began, Ended,
            // Began on A) or a click followed by F.
            var fly = Editor();
            var a = Selectable("A", new Vector3(2f, 0.5f, 4f));
            if (doubleTap)
            {
                Tap(Px(a), TouchPhase.Began);
                Tap(Px(a), TouchPhase.Ended);
                Tap(Px(a), TouchPhase.Began);
            }
            else
            {
                Click(Px(a));
                Host.PressKey(KeyCode.F);
                Frames(1);
                Host.SetKey(KeyCode.F, false);
            }

            Assert.Same(a, RLBDemoSelectionOutline.Selected);
            Assert.True(fly.IsMoving);
            Vector3 start = _cam.transform.position;
            // After 10 frames the flight is still running and the camera has moved; 30 more frames
            // end it.
            Frames(10);
            Assert.True(fly.IsMoving);
            Assert.NotEqual(start, _cam.transform.position);
            Frames(30);
            Assert.False(fly.IsMoving);

            var bounds = a.GetComponent<Renderer>().bounds;
            // Expected framing distance is the bounds' half-diagonal divided by sin 30° times
            // fly.fill. For the unit box that is about 0.866 / (0.5 · fill).
            float dist = bounds.extents.magnitude / (Mathf.Sin(30f * Mathf.Deg2Rad) * fly.fill);
            Assert.Equal(dist, Vector3.Distance(_cam.transform.position, bounds.center), 3);
            Vector3 s = Px(bounds.center);
            // The object's centre must land at pixel (640,360), the middle of the 1280×720 screen,
            // within half a pixel.
            Assert.True(Mathf.Abs(s.x - 640f) < 0.5f && Mathf.Abs(s.y - 360f) < 0.5f, s.ToString());
        }

        // ---- D10 ----
        static Material Composite() => Object.FindObjectsByType<Material>(FindObjectsSortMode.None)
            .SingleOrDefault(m => m.shader.name == "Hidden/RuntimeLightbaker/SelectionOutlineComposite");

        /// <summary>
        /// Clears a render texture to one colour, so a later read shows whether the renderer
        /// cleared or redrew it.
        /// </summary>
        static void Fill(RenderTexture rt, Color c)
        {
            RenderTexture.active = rt;
            GL.Clear(false, true, c);
            RenderTexture.active = null;
        }

        /// <summary>
        /// Reads the bottom-left texel into a float RGBA texture so colours compare exactly.
        /// </summary>
        static Color Pixel(RenderTexture rt)
        {
            var tex = new Texture2D(1, 1, TextureFormat.RGBAFloat, false);
            RenderTexture.active = rt;
            tex.ReadPixels(new Rect(0f, 0f, 1f, 1f), 0, 0);
            RenderTexture.active = null;
            return tex.GetPixel(0, 0);
        }

        [Fact]
        public void OutlineRendererMasksTheOutlinedObjectsAndFadesTheComposite()
        {
            // Selection and hover are set through the static API with no editor present;
            // afterwards exactly one renderer exists, bound to _cam.
            var a = Selectable("A", Vector3.zero);
            RLBDemoSelectionOutline.SetSelected(a);
            RLBDemoSelectionOutline.SetHovered(Selectable("B", Vector3.right));
            var r = RLBDemoSelectionOutlineRenderer.Instance;
            Assert.Single(Object.FindObjectsByType<RLBDemoSelectionOutlineRenderer>(FindObjectsSortMode.None));
            Assert.Same(_cam, r.cam);

            Frames(1);
            var comp = Composite();
            var mask = (RenderTexture)comp.GetTexture("_OutlineMask");
            // The mask matches the 1280×720 screen, and _TexelSize packs 1/width, 1/height, width,
            // height.
            Assert.Equal((1280, 720), (mask.width, mask.height));
            Assert.Equal(new Vector4(1f / 1280f, 1f / 720f, 1280f, 720f), comp.GetVector("_TexelSize"));
            Assert.Equal(r.selectColor, comp.GetColor("_SelectColor"));
            Assert.Equal(r.hoverColor, comp.GetColor("_HoverColor"));
            Assert.Equal((4f, 2f), (comp.GetFloat("_SelectWidth"), comp.GetFloat("_HoverWidth")));
            // Red written into the mask is gone after a frame while something is outlined, because
            // the renderer clears the mask again.
            Fill(mask, Color.red);
            Frames(1);
            Assert.Equal(Color.clear, Pixel(mask));

            r.SetVisibleTarget(false);
            Frames(3);
            // After three frames of fading, alpha should be 1 - 3·fadeSpeed/60. Each frame
            // therefore lowers it by fadeSpeed times a 1/60 s step.
            Assert.Equal(1f - 3f * r.fadeSpeed / 60f, comp.GetColor("_SelectColor").a, 3);
            Frames(10);
            // Once fully faded the mask is left alone, so the red fill survives.
            Fill(mask, Color.red);
            Frames(1);
            Assert.Equal(Color.red, Pixel(mask));

            r.SetVisibleTarget(true);
            // A smaller screen makes the renderer replace the mask with a 640×360 one and destroy
            // the old mask. Fading back in restores the full select colour.
            Host.SetScreenSize(640, 360);
            Frames(10);
            var resized = (RenderTexture)comp.GetTexture("_OutlineMask");
            Assert.Equal((640, 360), (resized.width, resized.height));
            Assert.True(mask == null);
            Assert.Equal(r.selectColor, comp.GetColor("_SelectColor"));

            // With nothing selected or hovered, the mask is not cleared either.
            RLBDemoSelectionOutline.Clear();
            Fill(resized, Color.red);
            Frames(1);
            Assert.Equal(Color.red, Pixel(resized));

            // Disabling the renderer drops Instance at once, and by the next frame the composite
            // material and mask are destroyed.
            r.enabled = false;
            Assert.Null(RLBDemoSelectionOutlineRenderer.Instance);
            Frames(1);
            Assert.True(comp == null && resized == null);
        }
    }
}
