/*
 * Drives an orthographic, angled camera by moving a ground point it looks at while keeping a fixed
 * offset from that point. Awake finds the point where the forward ray meets the y=0 plane and
 * derives flat pan axes. Each frame, the keyboard and one-finger drags pan the point, while the
 * mouse wheel and two-finger pinches change the orthographic size. The camera is then
 * repositioned. Enhanced touch is switched on only while the component is enabled.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace TorbeDor
{
    [RequireComponent(typeof(Camera))]
    public sealed class PrototypeCamera : MonoBehaviour
    {
        [SerializeField] private float panSpeed = 24f;
        [SerializeField] private float mapPanLimit = 36f;
        [SerializeField] private float minSize = 12f;
        [SerializeField] private float maxSize = 72f;

        private Camera viewCamera;
        private Vector3 lookTarget;
        private Vector3 offset;
        private Vector3 groundForward;
        private Vector3 groundRight;

        private void Awake()
        {
            viewCamera = GetComponent<Camera>();
            var forwardRay = new Ray(transform.position, transform.forward);
            var plane = new Plane(Vector3.up, Vector3.zero);
            plane.Raycast(forwardRay, out var distance);
            lookTarget = forwardRay.GetPoint(distance);
            // The offset never changes afterwards, so panning only translates the camera and never
            // alters its angle.
            offset = transform.position - lookTarget;
            // Projecting onto the ground and crossing with up gives level axes, so panning slides
            // along the ground whatever the camera tilt.
            groundForward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            groundRight = Vector3.Cross(Vector3.up, groundForward);
        }

        private void OnEnable()
        {
            EnhancedTouchSupport.Enable();
        }

        private void OnDisable()
        {
            EnhancedTouchSupport.Disable();
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard is not null)
            {
                var x = Axis(keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed,
                    keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed);
                var z = Axis(keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed,
                    keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed);
                // Clamping to length 1 keeps diagonals as fast as straight moves, and unscaled
                // time keeps panning alive while paused: panSpeed 24 at 60 fps moves 0.4 units per
                // frame.
                Pan(Vector2.ClampMagnitude(new Vector2(x, z), 1f) * (panSpeed * Time.unscaledDeltaTime));
            }

            if (Mouse.current is not null)
            {
                // Negating the scroll makes scrolling up shrink the size, which zooms in; a scroll
                // of 40 changes the size by 1.
                Zoom(-Mouse.current.scroll.y.ReadValue() * 0.025f);
            }

            var touches = Touch.activeTouches;
            // World units per screen pixel: at size 12 and 1080 pixels high, 24/1080 ≈ 0.022. Max
            // avoids dividing by a zero height.
            var pixelToGround = viewCamera.orthographicSize * 2f / Mathf.Max(1, viewCamera.pixelHeight);
            if (touches.Count == 1 && touches[0].phase == TouchPhase.Moved)
            {
                // Negated so the ground follows the finger, like dragging a map.
                Pan(-touches[0].delta * pixelToGround);
            }
            else if (touches.Count == 2 && touches[0].inProgress && touches[1].inProgress)
            {
                var first = touches[0];
                var second = touches[1];
                // Frames where either finger has just touched down are skipped, so a pinch is
                // measured from the next frame on.
                if (first.phase != TouchPhase.Began && second.phase != TouchPhase.Began)
                {
                    var currentDistance = Vector2.Distance(first.screenPosition, second.screenPosition);
                    // Subtracting each delta recovers last frame's positions; fingers spreading
                    // from 100 to 140 pixels gives -40 × pixelToGround, a smaller size and a
                    // zoom-in.
                    var previousDistance = Vector2.Distance(first.screenPosition - first.delta,
                        second.screenPosition - second.delta);
                    Zoom((previousDistance - currentDistance) * pixelToGround);
                }
            }

            // Applied once after all input, so keyboard and touch combine into a single move per
            // frame.
            transform.position = lookTarget + offset;
        }

        private void Pan(Vector2 direction)
        {
            lookTarget += groundRight * direction.x + groundForward * direction.y;
            // Only x and z are clamped, bounding the look target to a square of side 2 ×
            // mapPanLimit, 72 units by default.
            lookTarget.x = Mathf.Clamp(lookTarget.x, -mapPanLimit, mapPanLimit);
            lookTarget.z = Mathf.Clamp(lookTarget.z, -mapPanLimit, mapPanLimit);
        }

        private void Zoom(float amount)
        {
            viewCamera.orthographicSize = Mathf.Clamp(viewCamera.orthographicSize + amount, minSize, maxSize);
        }

        /// <summary>
        /// Holding both opposite keys cancels to 0.
        /// </summary>
        private static int Axis(bool positive, bool negative) => (positive ? 1 : 0) - (negative ? 1 : 0);
    }
}
