/*
 * Shows a character as a camera-facing sprite that picks one of eight direction views from where
 * the viewer stands relative to the object's forward. Awake slices an optional atlas into walking
 * and airborne frames per direction, SetMotion chooses the frame from distance moved, and
 * FaceViewer, run each LateUpdate against the main camera, combines direction and frame into the
 * displayed sprite.
 */
using UnityEngine;

namespace TorbeDor.Workshop
{
    /// <summary>Billboard that chooses one of eight saved views around its pivot.</summary>
    public sealed class KunduzDirectionalSprite : MonoBehaviour
    {
        // 8 direction rows × 5 columns: 4 stride frames and one airborne frame.
        private const int DirectionCount = 8, WalkFrames = 4, Columns = 5;
        [SerializeField] private SpriteRenderer artwork;
        [SerializeField] private Sprite[] directions = new Sprite[DirectionCount];
        [SerializeField] private Texture2D motionAtlas;
        private Camera viewer;
        private Sprite[,] motionFrames;
        private float stridePhase;
        private int motionFrame = -1;

        private void Awake()
        {
            if (motionAtlas == null) return;
            // Direction rows are read top to bottom because sprite rects start at the bottom; each
            // frame keeps the standing sprite's normalized pivot and scales pixels per unit so a
            // cell shows at the standing sprite's world height.
            int cellWidth = motionAtlas.width / Columns;
            int cellHeight = motionAtlas.height / DirectionCount;
            motionFrames = new Sprite[DirectionCount, Columns];
            for (int direction = 0; direction < DirectionCount; direction++)
            {
                Sprite source = directions[direction];
                Vector2 pivot = source.pivot / source.rect.size;
                float scale = source.pixelsPerUnit * cellHeight / source.rect.height;
                for (int frame = 0; frame < Columns; frame++)
                    motionFrames[direction, frame] = Sprite.Create(motionAtlas,
                        new Rect(frame * cellWidth, (DirectionCount - 1 - direction) * cellHeight,
                        cellWidth, cellHeight), pivot, scale, 0, SpriteMeshType.FullRect);
            }
        }

        private void Start() { viewer = Camera.main; }
        private void LateUpdate() { if (viewer != null) FaceViewer(viewer.transform.position); }
        private void OnDestroy()
        {
            if (motionFrames == null) return;
            foreach (Sprite frame in motionFrames) Destroy(frame);
        }

        /// <summary>Stride advances with distance travelled; rest shows the standing view.</summary>
        internal void SetMotion(float travel, bool airborne)
        {
            if (airborne) { motionFrame = 4; return; }
            if (travel <= 0) { stridePhase = 0; motionFrame = -1; return; }
            // One frame passes per 0.46 units travelled and the phase wraps at four, so moving
            // 0.23 advances half a frame; airborne leaves the phase unchanged.
            stridePhase = Mathf.Repeat(stridePhase + travel / 0.46f, WalkFrames);
            motionFrame = Mathf.FloorToInt(stridePhase);
        }

        internal void FaceViewer(Vector3 viewerPosition)
        {
            Vector3 toViewer = Vector3.ProjectOnPlane(viewerPosition - transform.position, Vector3.up);
            if (toViewer.sqrMagnitude < 0.001f) return;
            // The signed angle is binned into 45-degree sectors centred on each direction: 30
            // degrees gives index 1 and -30 gives 7.
            int direction = (Mathf.FloorToInt((Vector3.SignedAngle(transform.forward, toViewer, Vector3.up) +
                22.5f) / 45f) + DirectionCount) % DirectionCount;
            artwork.sprite = motionFrame >= 0 && motionFrames != null ? motionFrames[direction, motionFrame] : directions[direction];
            artwork.transform.rotation = Quaternion.LookRotation(-toViewer, Vector3.up);
        }
    }
}
