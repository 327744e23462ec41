/*
 * Builds the visible weapon and prop meshes at runtime from Unity primitive shapes, parenting
 * every piece under a new root object. Create picks a layout by signature style, or uses a
 * Resources prefab for the Shepherd staff. It then adds a WorkshopArmoryWeapon component to the
 * root. CreateRollingPin and CreateSlipperVisual reuse the same helpers for fixed props. Every
 * piece passes through Part, and Rod and Pair are thin wrappers over Part. Part fills two static
 * caches so each primitive mesh and each colour/metal material is created only once and then
 * shared by every later part.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
    internal static class WorkshopSignatureEquipment
    {
        /// <summary>
        /// One shared mesh per primitive type, filled lazily by Part and never cleared.
        /// </summary>
        private static readonly Dictionary<PrimitiveType, Mesh> Meshes = new Dictionary<PrimitiveType, Mesh>();
        /// <summary>
        /// Materials keyed by colour plus the metal flag, so the same colour can exist once as
        /// matte and once as metallic.
        /// </summary>
        private static readonly Dictionary<(Color32, bool), Material> Paint =
            new Dictionary<(Color32, bool), Material>();

        /// <summary>
        /// Fixed palette for non-tinted pieces. The profile tint supplies the character-specific
        /// accents.
        /// </summary>
        private static readonly Color32 Wood = new Color32(115, 74, 43, 255);
        private static readonly Color32 Steel = new Color32(137, 150, 155, 255);
        private static readonly Color32 Rubber = new Color32(44, 42, 41, 255);
        private static readonly Color32 Copper = new Color32(181, 102, 59, 255);
        private static readonly Color32 Bark = new Color32(86, 61, 43, 255);
        private static readonly Color32 Bone = new Color32(210, 186, 128, 255);

        /// <summary>
        /// Returns the WorkshopArmoryWeapon added to a new root under owner. The root is named
        /// after the gear, and its parts sit in owner's local space with the weapon lying along +Z.
        /// </summary>
        internal static WorkshopArmoryWeapon Create(Transform owner, WorkshopSignature signature)
        {
            var root = new GameObject(signature.Gear.Name);
            root.transform.SetParent(owner, false);
            // If the Shepherd prefab loads, it replaces all procedural parts and the method
            // returns early. If it is missing, the code falls through, and since the switch below
            // has no Shepherd case, only the generic handle is built.
            if (signature.Style == SignatureStyle.Shepherd)
            {
                var model = Resources.Load<GameObject>("CamlitepeRoster/coban-ahmet/AhmetDegnek");
                if (model != null)
                {
                    var instance = Object.Instantiate(model, root.transform, false);
                    instance.name = "Değnek · Blender modeli";
                    return root.AddComponent<WorkshopArmoryWeapon>();
                }
            }
            var handle = new GameObject("Kabza").transform;
            handle.SetParent(root.transform, false);
            var head = new GameObject("Başlık").transform;
            head.SetParent(root.transform, false);
            // Length comes from the gear's Z extent, so the shaft scales with each profile's
            // weapon length.
            var length = signature.Gear.Muzzle.z;
            var tint = (Color32)signature.Tint;
            // These three styles get a metallic shaft. The rubber grip and stripes stay matte.
            var isMetal = signature.Style is SignatureStyle.Chili or SignatureStyle.Alley or SignatureStyle.LowGear;
            // The shaft starts slightly behind the grip and ends at 82% of the weapon length,
            // leaving the head parts to cover the tip.
            Rod(handle, "Gövde", -0.14f, length * 0.82f, 0.028f, isMetal ? Steel : Wood, isMetal);
            Rod(handle, "Kavrama", -0.125f, 0.13f, 0.045f, Rubber);
            // Five thin bands, each 0.014 long, are spaced 0.047 apart along the grip; stripe 2
            // spans −0.011 to 0.003. Only the first and last bands use the tint, and the middle
            // three use Bark.
            for (var stripe = 0; stripe < 5; stripe++)
            {
                Rod(handle, "Kabza şeridi", -0.105f + (stripe * 0.047f), -0.091f + (stripe * 0.047f), 0.049f, stripe == 0 || stripe == 4 ? tint : Bark);
            }
            // Styles with no case here (Tea, Saw, Shepherd) end up with only the handle.
            switch (signature.Style)
            {
                case SignatureStyle.PanelGuard:
                    Part(head, "Kauçuk uç", PrimitiveType.Cylinder, new Vector3(0, 0, 0.43f), new Vector3(0.21f, 0.115f, 0.21f), Rubber, new Vector3(0, 0, 90));
                    Part(head, "Çelik bilezik", PrimitiveType.Cylinder, new Vector3(0, 0, 0.430f), new Vector3(0.23f, 0.034f, 0.23f), tint, new Vector3(0, 0, 90), true);
                    Part(head, "Kauçuk yanak", PrimitiveType.Cylinder, new Vector3(-0.095f, 0, 0.430f), new Vector3(0.17f, 0.021f, 0.17f), Rubber, new Vector3(0, 0, 90));
                    break;
                case SignatureStyle.Chili:
                    Pair(head, "Maşa kolu", PrimitiveType.Cube, new Vector3(0.048f, 0, 0.42f), new Vector3(0.034f, 0.027f, 0.34f), Steel, 7);
                    Pair(head, "Dişli maşa ucu", PrimitiveType.Sphere, new Vector3(0.067f, 0, 0.598f), new Vector3(0.066f, 0.042f, 0.092f), Steel, -6);
                    Rod(handle, "Kırmızı kaplama", 0.14f, 0.29f, 0.034f, tint);
                    break;
                case SignatureStyle.Alley:
                    Rod(head, "Boyası atmış levye", 0.100f, 0.470f, 0.033f, tint, true);
                    Part(head, "Eğri uç", PrimitiveType.Cube, new Vector3(0.052f, 0, 0.478f), new Vector3(0.143f, 0.043f, 0.073f), Steel, new Vector3(0, -24, 0), true);
                    Part(head, "Çatallı uç", PrimitiveType.Cube, new Vector3(0.118f, 0, 0.505f), new Vector3(0.055f, 0.030f, 0.079f), tint, new Vector3(0, 17, 0));
                    break;
                case SignatureStyle.PotLid:
                    Part(head, "Kepçe kasesi", PrimitiveType.Sphere, new Vector3(0, 0.010f, 0.365f), new Vector3(0.222f, 0.074f, 0.232f), Copper, default, true);
                    Part(head, "Kepçe dudağı", PrimitiveType.Sphere, new Vector3(0, 0.045f, 0.365f), new Vector3(0.228f, 0.022f, 0.233f), tint, default, true);
                    Part(head, "Kepçe içi", PrimitiveType.Sphere, new Vector3(0, 0.055f, 0.365f), new Vector3(0.174f, 0.018f, 0.178f), Copper, default, true);
                    break;
                case SignatureStyle.Soup:
                    Part(head, "Baş", PrimitiveType.Sphere, new Vector3(0, 0.008f, 0.43f), new Vector3(0.154f, 0.053f, 0.248f), Wood);
                    Part(head, "Kaşık içi", PrimitiveType.Sphere, new Vector3(0, 0.034f, 0.438f), new Vector3(0.123f, 0.011f, 0.203f), Bone);
                    Rod(handle, "Renkli bilezik", 0.185f, 0.213f, 0.035f, tint);
                    break;
                case SignatureStyle.EvilEye:
                    Rod(head, "Baston boğazı", 0.490f, 0.650f, 0.052f, Copper, true);
                    Part(head, "Boncuk", PrimitiveType.Sphere, new Vector3(0, 0, 0.653f), new Vector3(0.169f, 0.127f, 0.142f), tint);
                    Part(head, "Boncuk gözü", PrimitiveType.Sphere, new Vector3(0, 0.055f, 0.655f), new Vector3(0.092f, 0.031f, 0.083f), Bone);
                    Part(head, "Göz bebeği", PrimitiveType.Sphere, new Vector3(0, 0.071f, 0.657f), new Vector3(0.042f, 0.018f, 0.040f), Rubber);
                    break;
                case SignatureStyle.LowGear:
                    Part(head, "Enine anahtar kolu", PrimitiveType.Cylinder, new Vector3(0, 0, 0.530f), new Vector3(0.057f, 0.145f, 0.057f), Steel, new Vector3(0, 0, 90), true);
                    Pair(head, "Lokma", PrimitiveType.Cylinder, new Vector3(0.131f, 0, 0.550f), new Vector3(0.070f, 0.041f, 0.070f), Copper, 0);
                    Rod(handle, "Bez sargı", 0.13f, 0.27f, 0.037f, tint);
                    break;
                case SignatureStyle.Log:
                    Rod(head, "Kütük", 0.19f, 0.57f, 0.109f, Bark);
                    Rod(head, "Kesit", 0.566f, 0.578f, 0.095f, Wood);
                    Rod(head, "İç halka", 0.578f, 0.583f, 0.061f, Bone);
                    Rod(head, "Deri bağ", 0.255f, 0.297f, 0.119f, tint);
                    Rod(head, "Deri bağ", 0.454f, 0.492f, 0.116f, Rubber);
                    break;
                case SignatureStyle.Feint:
                    Pair(head, "Çatal dal", PrimitiveType.Cylinder, new Vector3(0.053f, 0, 0.470f), new Vector3(0.058f, 0.112f, 0.064f), Bark, 22, true);
                    Pair(head, "Dal ucu", PrimitiveType.Sphere, new Vector3(0.094f, 0, 0.595f), new Vector3(0.057f, 0.056f, 0.078f), Wood, 16);
                    break;
                case SignatureStyle.Mud:
                    Part(head, "Kürek levhası", PrimitiveType.Cube, new Vector3(0, 0, 0.535f), new Vector3(0.225f, 0.047f, 0.233f), Steel, default, true);
                    Part(head, "Çamur izi", PrimitiveType.Sphere, new Vector3(0.04f, 0.028f, 0.586f), new Vector3(0.098f, 0.024f, 0.118f), tint);
                    Part(head, "Çamur izi", PrimitiveType.Sphere, new Vector3(-0.067f, 0.027f, 0.497f), new Vector3(0.049f, 0.022f, 0.064f), Bark);
                    break;
                case SignatureStyle.Burrow:
                    Part(head, "Çapa", PrimitiveType.Cube, new Vector3(0.091f, 0.004f, 0.486f), new Vector3(0.225f, 0.044f, 0.138f), Steel, new Vector3(0, 19, 0), true);
                    Rod(head, "Kök sargısı", 0.370f, 0.490f, 0.050f, tint);
                    break;
                case SignatureStyle.Canopy:
                    Part(head, "Kozalak", PrimitiveType.Sphere, new Vector3(0, 0, 0.316f), new Vector3(0.172f, 0.174f, 0.222f), Bark);
                    // Four rings of six scales each, 24 in all, spaced 60° apart around a 0.071
                    // radius. Odd rows shift by half a step; row 1 petal 0 sits at π/6, or 30°.
                    // Each row moves 0.039 further along Z, and rows alternate between wood and
                    // tint.
                    for (var row = 0; row < 4; row++)
                    {
                        for (var petal = 0; petal < 6; petal++)
                        {
                            var angle = (petal + row * 0.5f) * Mathf.PI / 3f;
                            Part(head, "Kozalak pulu", PrimitiveType.Sphere,
                                new Vector3(Mathf.Cos(angle) * 0.071f, Mathf.Sin(angle) * 0.071f, 0.251f + row * 0.039f),
                                new Vector3(0.058f, 0.038f, 0.074f), row % 2 == 0 ? Wood : tint, new Vector3(0, 0, angle * Mathf.Rad2Deg));
                        }
                    }
                    break;
                case SignatureStyle.Quills:
                    Part(head, "Hasır çekirdek", PrimitiveType.Sphere, new Vector3(0, 0, 0.203f), new Vector3(0.212f, 0.135f, 0.157f), tint);
                    // Five spines spread along X from −0.074 to 0.074, with roll angles fanning
                    // from +24° to −24°.
                    for (var quill = -2; quill <= 2; quill++)
                    {
                        Part(head, "Küt diken", PrimitiveType.Cylinder, new Vector3(0.037f * quill, 0.057f, 0.229f), new Vector3(0.035f, 0.038f, 0.035f), Bone, new Vector3(21, 0, quill * -12));
                    }
                    break;
                case SignatureStyle.Watch:
                    Part(head, "Tünek çaprazı", PrimitiveType.Cylinder, new Vector3(0, 0, 0.596f), new Vector3(0.071f, 0.145f, 0.071f), Bark, new Vector3(0, 0, 90));
                    Part(head, "Baykuş başı", PrimitiveType.Sphere, new Vector3(0, 0, 0.655f), new Vector3(0.149f, 0.104f, 0.119f), Wood);
                    Pair(head, "Cam göz", PrimitiveType.Sphere, new Vector3(0.041f, 0.049f, 0.665f), new Vector3(0.046f, 0.026f, 0.044f), tint, 0);
                    break;
                case SignatureStyle.Bark:
                    Rod(head, "Keçe bağ", 0.220f, 0.410f, 0.040f, Bark);
                    Part(head, "Çan omzu", PrimitiveType.Sphere, new Vector3(0, 0, 0.453f), new Vector3(0.120f, 0.122f, 0.144f), Copper, default, true);
                    Rod(head, "Çan eteği", 0.501f, 0.527f, 0.080f, tint, true);
                    Part(head, "Çan dili", PrimitiveType.Sphere, new Vector3(0, 0, 0.529f), new Vector3(0.058f, 0.055f, 0.065f), Rubber);
                    break;
            }
            return root.AddComponent<WorkshopArmoryWeapon>();
        }

        /// <summary>
        /// Builds a fixed wooden pin under owner with no signature input and returns its weapon
        /// component.
        /// </summary>
        internal static WorkshopArmoryWeapon CreateRollingPin(Transform owner)
        {
            var root = new GameObject("Oklava");
            root.transform.SetParent(owner, false);
            Rod(root.transform, "Tornalanmış ahşap", 0.055f, 0.560f, 0.061f, Wood);
            Rod(root.transform, "El kavraması", -0.115f, 0.093f, 0.034f, Bark);
            Rod(root.transform, "Ahşap sap", 0.530f, 0.660f, 0.035f, Wood);
            Rod(root.transform, "Aşınmış damar", 0.195f, 0.201f, 0.062f, Bone);
            Rod(root.transform, "Aşınmış damar", 0.420f, 0.426f, 0.062f, Bone);
            return root.AddComponent<WorkshopArmoryWeapon>();
        }

        /// <summary>
        /// Owner may be null, leaving the root unparented. Unlike the other builders, it returns
        /// the GameObject itself with no weapon component.
        /// </summary>
        internal static GameObject CreateSlipperVisual(Transform owner, Color32 color)
        {
            var root = new GameObject("Uçan terlik");
            if (owner != null) root.transform.SetParent(owner, false);
            Part(root.transform, "Kauçuk taban", PrimitiveType.Sphere, new Vector3(0, 0, 0.054f), new Vector3(0.151f, 0.044f, 0.322f), Rubber);
            Part(root.transform, "İç taban", PrimitiveType.Sphere, new Vector3(0, 0.022f, 0.063f), new Vector3(0.133f, 0.023f, 0.278f), Bone);
            Part(root.transform, "Burun bandı", PrimitiveType.Sphere, new Vector3(0, 0.049f, 0.121f), new Vector3(0.139f, 0.102f, 0.145f), color);
            Part(root.transform, "Bant dikişi", PrimitiveType.Sphere, new Vector3(0, 0.095f, 0.137f), new Vector3(0.079f, 0.015f, 0.064f), Bone);
            return root;
        }

        /// <summary>
        /// Places a part, then a mirror copy at −x with its yaw negated, so the pair is symmetric.
        /// cylinderFacing adds a 90° X pitch to both copies.
        /// </summary>
        private static void Pair(
            Transform parent, string name, PrimitiveType primitive, Vector3 point, Vector3 scale, Color32 paint,
            float angle, bool cylinderFacing = false)
        {
            Part(parent, name, primitive, point, scale, paint, new Vector3(cylinderFacing ? 90 : 0, angle, 0));
            point.x *= -1;
            Part(parent, name, primitive, point, scale, paint, new Vector3(cylinderFacing ? 90 : 0, -angle, 0));
        }

        /// <summary>
        /// Unity's cylinder primitive is 2 units tall along Y with a diameter of 1. That is why the
        /// Y scale is half the length and X/Z are twice the radius, and the 90° X rotation lays it
        /// along Z. Start 0.1 and end 0.47 give a centre at 0.285 and a Y scale of 0.185, which is
        /// 0.37 long.
        /// </summary>
        private static void Rod(Transform parent, string name, float start, float end, float radius, Color32 color, bool metal = false)
        {
            Part(parent, name, PrimitiveType.Cylinder, new Vector3(0, 0, (start + end) * 0.5f), new Vector3(radius * 2f, (end - start) * 0.5f, radius * 2f), color, new Vector3(90, 0, 0), metal);
        }

        private static void Part(
            Transform parent, string name, PrimitiveType primitive, Vector3 point, Vector3 scale, Color32 color,
            Vector3 angles = default, bool metal = false)
        {
            // The mesh comes from a temporary primitive that is deactivated and then destroyed;
            // only its shared mesh is kept in the cache.
            if (!Meshes.TryGetValue(primitive, out var mesh))
            {
                var shape = GameObject.CreatePrimitive(primitive);
                shape.SetActive(false);
                mesh = shape.GetComponent<MeshFilter>().sharedMesh;
                Meshes[primitive] = mesh;
                Object.Destroy(shape);
            }
            var key = (color, metal);
            // The null check also catches a cached material that Unity has since destroyed, which
            // is then rebuilt and re-cached.
            if (!Paint.TryGetValue(key, out var material) || material == null)
            {
                // Shader.Find returns null when the shader isn't available, so the built-in
                // Standard shader is tried next.
                material = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard")) { color = color };
                material.SetFloat("_Smoothness", metal ? 0.58f : 0.24f);
                material.SetFloat("_Metallic", metal ? 0.68f : 0);
                Paint[key] = material;
            }
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            // Angles are Euler degrees applied in local space, after the part is parented without
            // keeping world position.
            part.transform.SetLocalPositionAndRotation(point, Quaternion.Euler(angles));
            part.transform.localScale = scale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
    }
}
