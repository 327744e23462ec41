// Stand-in for UnityEngine.Camera (projection math, nothing renders), Screen, Cursor, AnimationClip and Animator.
using System;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPostRender;
        internal bool orthographic;
        internal float nearClipPlane = .3f;
        public float fieldOfView { get; set; } = 60;
        public float orthographicSize { get; set; } = 5;
        public float aspect => Screen.width / (float)Screen.height;
        public int pixelHeight => Screen.height;
        float Tan => MathF.Tan(fieldOfView * .5f * Mathf.Deg2Rad);

        /// <summary>
        /// Unlike Unity, which returns the first enabled camera tagged MainCamera, this stub takes
        /// the first active and enabled camera of any tag.
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>()) if (c.isActiveAndEnabled) return c;
                return null;
            }
        }

        public static float HorizontalToVerticalFieldOfView(float horizontalFieldOfView, float aspectRatio) =>
            2 * MathF.Atan(MathF.Tan(horizontalFieldOfView * .5f * Mathf.Deg2Rad) / aspectRatio) * Mathf.Rad2Deg;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float hy = orthographic ? orthographicSize : p.z * Tan, hx = hy * aspect;
            return new Vector3(.5f + .5f * p.x / hx, .5f + .5f * p.y / hy, p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            float x = pos.x * 2 - 1, y = pos.y * 2 - 1;
            Quaternion r = transform.rotation;
            if (orthographic)
                return new Ray(transform.position + r * new Vector3(x * orthographicSize * aspect, y * orthographicSize, nearClipPlane), r * Vector3.forward);
            Vector3 d = new(x * Tan * aspect, y * Tan, 1);
            return new Ray(transform.position + r * (d * nearClipPlane), (r * d).normalized);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / Screen.width, pos.y / Screen.height, 0));
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280 by 720 here, whereas Unity reports the real window or display size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
        public static Rect safeArea => new(0, 0, width, height);
    }

    public enum CursorLockMode { None = 0, Locked = 1 }
    public enum CursorMode { Auto = 0 }

    public static class Cursor
    {
        internal static Texture2D texture;
        internal static Vector2 hotspot;
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { Cursor.texture = texture; Cursor.hotspot = hotspot; }
    }

    public sealed class AnimationClip : Object
    {
        internal AnimationClip() { }
        public bool legacy { get; internal set; }
        public float length { get; internal set; }
        /// <summary>
        /// Empty in this stub, whereas Unity's SampleAnimation poses the object at the given time
        /// of the clip.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class Animator : Behaviour { }
}
