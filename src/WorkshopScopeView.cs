/*
 * WorkshopScopeView raises a scope over time, paints a dark surround and a procedurally built
 * reticle texture over the screen, and hides the holder's renderers from one camera while the
 * scope is mostly up. Advance must be called each frame to move progress and choose the viewer,
 * while Draw is called from IMGUI code and paints only during Repaint events. The constructor
 * subscribes to both the built-in camera callbacks and the render pipeline callbacks, so hiding
 * works under either pipeline. Release must be called to unsubscribe and destroy the lens texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
        // A scope is drawn as a telescopic aperture over the screen; once it is mostly raised,
        // the owner's own renderers are hidden from this camera so they do not block the view.
        internal sealed class WorkshopScopeView
        {
                internal const float FieldOfView = 26f;
                /// <summary>
                /// Progress is eased with SmoothStep so the scope starts and settles slowly;
                /// progress 0.25 gives a weight of about 0.156, and 0.5 gives 0.5.
                /// </summary>
                internal float Weight => Mathf.SmoothStep(0f, 1f, progress);

                private readonly Camera camera;
                /// <summary>
                /// Scratch list reused by HideViewer, so no new list is allocated each frame.
                /// </summary>
                private readonly List<Renderer> renderers = new List<Renderer>();
                /// <summary>
                /// Holds only renderers this class switched off, so RestoreViewer never re-enables
                /// one that was already forced off elsewhere.
                /// </summary>
                private readonly List<Renderer> hidden = new List<Renderer>();
                private Transform viewer;
                private Texture2D lens;
                private float progress;

                internal WorkshopScopeView(Camera camera)
                {
                        this.camera = camera;
                        Camera.onPreCull += HideViewer;
                        Camera.onPostRender += RestoreViewer;
                        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += HideViewerForPipeline;
                        UnityEngine.Rendering.RenderPipelineManager.endCameraRendering += RestoreViewerForPipeline;
                }

                internal void Advance(Transform owner, bool aiming, float dt)
                {
                        // Raising takes 0.24 s from fully down and lowering takes 0.32 s from
                        // fully up.
                        progress = Mathf.MoveTowards(progress, aiming ? 1f : 0f,
                                dt / (aiming ? .24f : .32f));
                        // Hiding begins once weight reaches 0.72, around progress 0.65, and stops
                        // below it, so the owner reappears early while the scope lowers.
                        viewer = Weight >= .72f ? owner : null;
                }

                internal void Reset()
                {
                        progress = 0f;
                        viewer = null;
                        // Restores any renderers still listed as hidden, so a reset never leaves
                        // the owner invisible.
                        RestoreViewer(camera);
                }

                internal void Release()
                {
                        // Reset runs first so nothing stays hidden after the callbacks are
                        // removed; the static events would otherwise keep calling this instance.
                        Reset();
                        Camera.onPreCull -= HideViewer;
                        Camera.onPostRender -= RestoreViewer;
                        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= HideViewerForPipeline;
                        UnityEngine.Rendering.RenderPipelineManager.endCameraRendering -= RestoreViewerForPipeline;
                        if (lens != null) UnityEngine.Object.Destroy(lens);
                }

                private void HideViewerForPipeline(UnityEngine.Rendering.ScriptableRenderContext context, Camera rendering)
                {
                        HideViewer(rendering);
                }

                private void RestoreViewerForPipeline(UnityEngine.Rendering.ScriptableRenderContext context, Camera rendering)
                {
                        RestoreViewer(rendering);
                }

                private void HideViewer(Camera rendering)
                {
                        // These callbacks fire for every camera, so only the constructor's camera
                        // is affected, and only while Advance has chosen a viewer.
                        if (rendering != camera || viewer == null) return;
                        // Collects renderers on the owner and its active descendants; inactive
                        // ones are skipped because includeInactive is false.
                        viewer.GetComponentsInChildren(false, renderers);
                        foreach (Renderer part in renderers)
                                if (!part.forceRenderingOff)
                                {
                                        part.forceRenderingOff = true;
                                        hidden.Add(part);
                                }
                        renderers.Clear();
                }

                private void RestoreViewer(Camera rendering)
                {
                        // Renderers destroyed since hiding are skipped before the list is emptied.
                        if (rendering != camera) return;
                        foreach (Renderer part in hidden)
                                if (part != null) part.forceRenderingOff = false;
                        hidden.Clear();
                }

                internal void Draw(float width, float height)
                {
                        // Nothing is drawn while fully lowered, and Layout and input events are
                        // skipped so the overlay is painted only on Repaint.
                        if (progress <= 0f || Event.current.type != EventType.Repaint) return;
                        // The lens is built on first draw and kept until Release.
                        if (lens is null) lens = BuildLens();
                        // The aperture is a square on the shorter screen side, shrinking from 96%
                        // to 89% as weight rises; on 1920×1080 at full weight it is about 961
                        // pixels, leaving side bars about 479 wide.
                        float diameter = Mathf.Min(width, height) * Mathf.Lerp(.96f, .89f, Weight);
                        var frame = new Rect((width - diameter) * .5f, (height - diameter) * .5f,
                                diameter, diameter);
                        Color previous = GUI.color;
                        // The surround fades in ahead of the weight and is fully opaque from
                        // progress 0.76; the four rectangles cover everything outside the square
                        // frame.
                        GUI.color = new Color(.026f, .032f, .029f, Mathf.SmoothStep(0f, 1f, progress / .76f));
                        GUI.DrawTexture(new Rect(0f, 0f, width, frame.yMin), Texture2D.whiteTexture);
                        GUI.DrawTexture(new Rect(0f, frame.yMax, width, height - frame.yMax), Texture2D.whiteTexture);
                        GUI.DrawTexture(new Rect(0f, frame.yMin, frame.xMin, diameter), Texture2D.whiteTexture);
                        GUI.DrawTexture(new Rect(frame.xMax, frame.yMin, width - frame.xMax, diameter), Texture2D.whiteTexture);
                        // The lens keeps the surround's alpha with a white tint so its own colours
                        // show unchanged, and the previous GUI colour is restored afterwards.
                        GUI.color = new Color(1f, 1f, 1f, GUI.color.a);
                        GUI.DrawTexture(frame, lens);
                        GUI.color = previous;
                }

                private static Texture2D BuildLens()
                {
                        const int size = 512;
                        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                        {
                                name = "Dürbün görüntüsü"
                        };
                        var pixels = new Color32[size * size];
                        Color shadow = new Color(.026f, .032f, .029f);
                        Color edge = new Color(.17f, .19f, .16f);
                        for (int y = 0; y < size; y++)
                                for (int x = 0; x < size; x++)
                                {
                                        // Maps each pixel centre to -1..1 on both axes, so r is 0
                                        // at the centre, 1 at the middle of each edge and about
                                        // 1.41 at the corners.
                                        Vector2 p = new Vector2(2f * (x + .5f) / size - 1f,
                                                2f * (y + .5f) / size - 1f);
                                        float r = p.magnitude;
                                        // A crisp limb preserves horizon reference while blackening world corners.
                                        float ring = Mathf.InverseLerp(.908f, .918f, r);
                                        float band = Mathf.Clamp01(1f - Mathf.Abs(r - .945f) / .032f);
                                        Color limb = Color.Lerp(shadow, edge, band * (.43f + .23f * p.y));

                                        // Fine central hairlines and thicker outer posts
                                        // keep the center readable.
                                        var a = new Vector2(Mathf.Abs(p.x), Mathf.Abs(p.y));
                                        // hair is the distance to the nearer axis inside the
                                        // central 0.3 square; tail is the distance to the axis
                                        // along posts from 0.43 to 0.8 out, and 1 elsewhere so no
                                        // line is drawn.
                                        float hair = a.x < .3f && a.y < .3f ? Mathf.Min(a.x, a.y) : 1f;
                                        float tail = a.x > .43f && a.x < .8f ? a.y :
                                                a.y > .43f && a.y < .8f ? a.x : 1f;
                                        // cut is 1 on a line and fades out over 0.005 for
                                        // hairlines and 0.015 for posts, so posts come out three
                                        // times wider.
                                        float cut = Mathf.Max(1f - Mathf.SmoothStep(0f, 1f, hair / .005f),
                                                1f - Mathf.SmoothStep(0f, 1f, tail / .015f));
                                        // Alpha is the larger of the line at 0.95 and a vignette
                                        // rising toward 0.35 between radius 0.6 and 0.92; the rest
                                        // of the centre is transparent.
                                        var reticle = new Color(.031f, .067f, .055f,
                                                Mathf.Max(.95f * cut,
                                                        Mathf.SmoothStep(0f, .35f, Mathf.InverseLerp(.6f, .92f, r))));
                                        pixels[y * size + x] = Color.Lerp(reticle, limb, ring);
                                }
                        texture.SetPixels32(pixels);
                        // Uploads without mipmaps and marks the texture unreadable, dropping the
                        // CPU copy of its pixels.
                        texture.Apply(false, true);
                        return texture;
                }
        }
}
