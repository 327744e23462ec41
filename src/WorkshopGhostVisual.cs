/*
 * Builds a ghost from a prefab loaded through Resources and sways it procedurally. The constructor
 * instantiates the model under the given root and turns it around when its front marker lies
 * behind the root. It records the rest rotation of body, head and four drape/hem pairs and paints
 * every skinned mesh with one material. Pose then sets each bone from its rest rotation plus sine
 * offsets, so repeated calls never accumulate.
 */
using System;
using UnityEngine;

namespace TorbeDor.Workshop
{
    /// <summary>
    /// Instantiates the supplied rigged ghost and sways its body, head, drape and hem bones.
    /// </summary>
    internal sealed class WorkshopGhostVisual
    {
        readonly Joint body, head;
        readonly Joint[] drapes, hems;

        internal WorkshopGhostVisual(Transform root, Material material)
        {
            var prefab = Resources.Load<GameObject>("SuppliedModels/Ghost/RiggedGhost")
                ?? throw new InvalidOperationException("Hayalet modeli eksik.");
            var model = UnityEngine.Object.Instantiate(prefab, root, false).transform;
            var parts = model.GetComponentsInChildren<Transform>(true);
            // A model whose front marker is behind the root is turned 180 degrees.
            if (root.InverseTransformPoint(Part("GhostFront", parts).position).z < 0f)
                model.localRotation = Quaternion.Euler(0f, 180f, 0f);
            body = new(Part("Ghost_Body", parts)); head = new(Part("Ghost_Head", parts));
            string[] sides = { "L", "R", "F", "B" };
            drapes = new Joint[sides.Length]; hems = new Joint[sides.Length];
            for (int i = 0; i < sides.Length; i++)
            {
                drapes[i] = new(Part("Ghost_Drape_" + sides[i], parts));
                hems[i] = new(Part("Ghost_Hem_" + sides[i], parts));
            }
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var shared = renderer.sharedMaterials;
                Array.Fill(shared, material);
                renderer.sharedMaterials = shared;
                Bounds bounds = renderer.localBounds;
                // Swaying bones move vertices past the rest bounds, so the bounds are enlarged to
                // keep the mesh from being culled.
                bounds.Expand(0.35f);
                renderer.localBounds = bounds;
            }
        }

        internal void Pose(float age, int id)
        {
            // The id offsets the phase so ghosts posed at the same age do not move in step.
            float phase = age * 5.6f + id * 0.79f;
            // Lean eases from 0 to 1 as age goes from 0 to 0.24, tipping the body forward and the
            // head back.
            float lean = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.24f));
            body.Rotate(3.5f * Mathf.Sin(phase) + 9f * lean, 3f * Mathf.Sin(phase + .3f), 2.5f * Mathf.Cos(phase));
            head.Rotate(-3f * Mathf.Sin(phase) - 5f * lean, 2.5f * Mathf.Sin(phase - .5f), -2f * Mathf.Cos(phase));
            for (int i = 0; i < drapes.Length; i++)
            {
                float offset = phase + i * 1.65f;
                // Index 3, the "B" side, gets a larger lean boost than the others.
                float boost = lean * (i == 3 ? 11f : 5f);
                drapes[i].Rotate(9f * Mathf.Sin(offset * 1.8f) + boost, 3f * Mathf.Cos(offset), 6f * Mathf.Sin(offset));
                // Hems lag their drapes in phase, so the motion trails down the cloth.
                hems[i].Rotate(14f * Mathf.Sin(offset * 1.8f - .85f) + boost, 5f * Mathf.Cos(offset - .54f), 9f * Mathf.Sin(offset - .54f));
            }
        }

        /// <summary>
        /// Throws when a named bone is missing, so a wrong model fails at construction rather than
        /// during posing.
        /// </summary>
        static Transform Part(string name, Transform[] parts) =>
            Array.Find(parts, part => part.name == name) ?? throw new InvalidOperationException("Hayalet modeli parçası eksik: " + name);

        readonly struct Joint
        {
            readonly Transform bone; readonly Quaternion restRotation;
            internal Joint(Transform bone) { this.bone = bone; restRotation = bone.localRotation; }
            internal void Rotate(float pitch, float twist, float roll) =>
                bone.localRotation = restRotation * Quaternion.Euler(pitch, twist, roll);
        }
    }
}
