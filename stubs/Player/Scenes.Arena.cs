// Stand-in for the TorbeDorArena scene's content: the duel arena, its two fighter rigs, the tool rack, crates and placeholder assets.
using System.Collections.Generic;
using System.Linq;
using TorbeDor.Workshop;
using UnityEngine;

namespace TorbeDor.Player
{
    internal static partial class Scenes
    {
        /// <summary>
        /// The arena is built in code from primitives and empty child objects, not loaded from a
        /// scene file as in Unity.
        /// </summary>
        static readonly string[] Digits = { "Thumb", "Index", "Middle", "Ring", "Little" };

        static partial void ArenaParts(Camera view)
        {
            var yard = Root("Saha").transform;
            foreach (var (x, z, w, d) in new[] { (-12f, -4f, .4f, 24f), (12f, -4f, .4f, 24f), (0f, -16f, 24f, .4f), (0f, 8f, 24f, .4f) })
                Primitive(PrimitiveType.Cube, "Saha sınırı", new Vector3(x, 1.5f, z), new Vector3(w, 3, d), yard);
            var crates = Root("Sandıklar").transform;
            foreach (var (x, z) in new[] { (-3f, -6f), (3.2f, -5.4f), (-1.6f, -3f), (2f, -2.2f) })
                Primitive(PrimitiveType.Cube, "Sandık", new Vector3(x, .3f, z), Vector3.one * .6f, crates).AddComponent<WorkshopCutTarget>();
            ArmoryArena(view, new Vector3(-.8f, 0, -7.5f), new Vector3(.8f, 0, -7.5f));
        }

        /// <summary>The arena component (shared by the workshop and the villages) with its fighters, rack and placeholder assets.</summary>
        static WorkshopArmoryArena ArmoryArena(Camera view, Vector3 dayiAt, Vector3 beaverAt)
        {
            for (int i = 11; i < ArmoryWeapon.All.Length; i++) Asset("RuralArmory/" + (ArmoryTool)i);
            Asset("SuppliedModels/Ghost/RiggedGhost", new[] { "GhostFront", "Ghost_Body", "Ghost_Head" }
                .Concat(new[] { "L", "R", "F", "B" }.SelectMany(s => new[] { "Ghost_Drape_" + s, "Ghost_Hem_" + s })).ToArray())
                .transform.GetChild(0).localPosition = Vector3.forward * .3f;
            var rack = Root("Alet rafı").transform;
            rack.position = new Vector3(3.4f, 0, -9);
            var tools = new[] { ArmoryTool.Knife, ArmoryTool.Saw }.Select((tool, i) =>
            {
                var weapon = Child(rack, ArmoryWeapon.All[(int)tool].Name, new Vector3(0, 1.1f, .3f * i));
                Child(weapon.transform, "Model");
                return weapon.AddComponent<WorkshopArmoryWeapon>();
            }).ToArray();
            Material Paint(string name) => new Material(Shader.Find("Standard")) { name = name };
            return Set(Root("Atölye düellosu").AddComponent<WorkshopArmoryArena>(),
                ("dayi", Fighter("Dayı", true, dayiAt)), ("beaver", Fighter("Kunduz", false, beaverAt)),
                ("view", view), ("rack", tools), ("effectMaterial", Paint("Efekt")), ("muzzleFire", Paint("Namlu alevi")),
                ("bulletModel", new Mesh { name = "Mermi" }), ("rocketModel", new Mesh { name = "Roket" }),
                ("bulletMaterial", Paint("Mermi")), ("rocketMaterial", Paint("Roket")));
        }

        /// <summary>A fighter rig: controller, fighter and model view, with the bones the code finds by name
        /// (Dayı: Pelvis/Spine/Chest, `UpperArm.L`, finger joints `Index.01.L`...; Kunduz: Hips/Spine1/Spine2, `EquipLUpper`..., tail).</summary>
        static WorkshopArmoryFighter Fighter(string name, bool dayi, Vector3 position)
        {
            var root = Root(name);
            root.transform.position = position;
            var motor = root.AddComponent<CharacterController>();
            (motor.height, motor.radius, motor.center, motor.minMoveDistance) = (1.8f, .28f, new Vector3(0, .9f, 0), 0);
            var model = Child(root.transform, name + " · Model");
            var b = new Dictionary<string, Transform>();
            Transform B(string bone, string parent, float x, float y, float z) =>
                b[bone] = Child(parent == null ? model.transform : b[parent], bone, new Vector3(x, y, z)).transform;
            string hips = dayi ? "Pelvis" : "Hips", chest = dayi ? "Chest" : "Spine2";
            B(hips, null, 0, .95f, 0); B(dayi ? "Spine" : "Spine1", hips, 0, .12f, 0); B(chest, dayi ? "Spine" : "Spine1", 0, .16f, 0);
            B("Head", chest, 0, .3f, 0);
            var fingers = new Dictionary<string, Transform[]>();
            foreach (var (s, x) in new[] { ("L", -1f), ("R", 1f) })
            {
                string side = x < 0 ? "Left" : "Right", upper = dayi ? "UpperArm." + s : "Equip" + s + "Upper";
                string lower = dayi ? "Forearm." + s : "Equip" + s + "Lower", hand = dayi ? "Hand." + s : "Equip" + s + "Palm";
                B(upper, chest, .2f * x, .1f, 0); B(lower, upper, 0, -.28f, 0); B(hand, lower, 0, -.26f, 0);
                string thigh = dayi ? "Thigh." + s : side + "UpLeg", shin = dayi ? "Shin." + s : side + "Leg", foot = dayi ? "Foot." + s : side + "Foot";
                B(thigh, hips, .1f * x, -.05f, 0); B(shin, thigh, 0, -.42f, 0); B(foot, shin, 0, -.4f, 0);
                B(dayi ? "Toe." + s : side + "ToeBase", foot, 0, -.06f, .12f);
                if (dayi)
                    fingers[s] = Digits.SelectMany((d, k) => new[]
                    {
                        B($"{d}.01.{s}", hand, 0, -.07f, .045f - .022f * k), B($"{d}.02.{s}", $"{d}.01.{s}", 0, -.03f, 0), B($"{d}.03.{s}", $"{d}.02.{s}", 0, -.025f, 0)
                    }).ToArray();
            }
            var view = model.AddComponent<WorkshopModelView>();
            Set(view, ("pelvis", b[hips]), ("chest", b[chest]), ("head", b["Head"]),
                ("leftThigh", b[dayi ? "Thigh.L" : "LeftUpLeg"]), ("leftShin", b[dayi ? "Shin.L" : "LeftLeg"]), ("leftFoot", b[dayi ? "Foot.L" : "LeftFoot"]),
                ("rightThigh", b[dayi ? "Thigh.R" : "RightUpLeg"]), ("rightShin", b[dayi ? "Shin.R" : "RightLeg"]), ("rightFoot", b[dayi ? "Foot.R" : "RightFoot"]));
            if (dayi) Set(view, ("dayi", DayiRig(model, b, fingers)));
            else
            {
                B("Jaw", "Head", 0, .05f, .1f); B("Brow.L", "Head", -.05f, .2f, .12f); B("Brow.R", "Head", .05f, .2f, .12f);
                B("RodinTailBase", hips, 0, -.05f, -.15f); B("RodinTailTip", "RodinTailBase", 0, -.1f, -.3f);
                // The tail mesh has no vertices, so this renderer has nothing to skin or draw.
                Child(model.transform, "RodinTail").AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = "Kuyruk" };
                Set(view, ("jaw", b["Jaw"]), ("leftBrow", b["Brow.L"]), ("rightBrow", b["Brow.R"]),
                    ("tailBase", b["RodinTailBase"]), ("tailTip", b["RodinTailTip"]));
            }
            return Set(root.AddComponent<WorkshopArmoryFighter>(), ("view", view), ("dayi", dayi));
        }

        /// <summary>Dayı's face parts and tea rig: knife in its sheath, glass, kettle, stream, stool and burner.</summary>
        static WorkshopDayiView DayiRig(GameObject model, Dictionary<string, Transform> b, Dictionary<string, Transform[]> fingers)
        {
            T Part<T>(string name, Transform parent, Vector3 at) where T : Component => Child(parent, name, at).AddComponent<T>();
            Transform P(string name, Transform parent, float x, float y, float z) => Child(parent, name, new Vector3(x, y, z)).transform;
            Transform m = model.transform, head = b["Head"];
            var sheath = P("Kın", b["Pelvis"], .16f, -.05f, .08f);
            var knife = P("Çay bıçağı", sheath, 0, 0, 0);
            var blade = Part<MeshFilter>("Bıçak ağzı", knife, Vector3.zero);
            // A two-vertex mesh with no triangles gives the blade bounds but draws nothing, unlike
            // a real blade model.
            blade.sharedMesh = new Mesh { vertices = new[] { new Vector3(-.01f, -.01f, 0), new Vector3(.01f, .01f, .2f) } };
            blade.sharedMesh.RecalculateBounds();
            var cup = P("Çay bardağı", m, .25f, .8f, .35f);
            var kettle = P("Çaydanlık", m, -.3f, .3f, .5f);
            var stool = P("Tabure", m, 0, 0, -.3f);
            var burner = P("Ocak", m, -.3f, 0, .5f);
            var tea = Set(model.AddComponent<WorkshopDayiTea>(),
                ("knife", knife), ("blade", blade.gameObject), ("apronSocket", P("Önlük yuvası", sheath, 0, 0, 0)),
                ("cup", cup), ("tea", P("Çay", cup, 0, .03f, 0)), ("kettle", kettle), ("spout", P("Emzik", kettle, 0, .1f, .12f)),
                ("stream", Part<MeshFilter>("Çay akışı", m, Vector3.zero)),
                ("rightShoulder", b["UpperArm.R"]), ("rightElbow", b["Forearm.R"]), ("rightWrist", b["Hand.R"]),
                ("leftShoulder", b["UpperArm.L"]), ("leftElbow", b["Forearm.L"]), ("leftWrist", b["Hand.L"]), ("head", head),
                ("leftFingers", fingers["L"]), ("rightFingers", fingers["R"]),
                ("rightOpen", fingers["R"].Select(f => Quaternion.Euler(-20, 0, 0)).ToArray()),
                ("stool", stool), ("rearHinge", P("Arka menteşe", stool, 0, .2f, -.1f)), ("frontHinge", P("Ön menteşe", stool, 0, .2f, .1f)),
                ("burner", burner), ("burnerRest", P("Ocak yeri", burner, 0, .1f, 0)), ("flame", P("Alev", burner, 0, .08f, 0)));
            // The swing clip has no curves, so it animates nothing, and mouthParts is an empty
            // array.
            return Set(model.AddComponent<WorkshopDayiView>(),
                ("rigModel", model), ("swing", new AnimationClip { name = "Bıçak savuruşu" }), ("tea", tea),
                ("upperArmLeft", b["UpperArm.L"]), ("forearmLeft", b["Forearm.L"]),
                ("leftEyelid", Part<SkinnedMeshRenderer>("Göz kapağı.L", head, new Vector3(-.04f, .12f, .11f))),
                ("rightEyelid", Part<SkinnedMeshRenderer>("Göz kapağı.R", head, new Vector3(.04f, .12f, .11f))),
                ("mouthParts", new SkinnedMeshRenderer[0]),
                ("leftEye", Part<MeshRenderer>("Göz.L", head, new Vector3(-.04f, .12f, .1f))),
                ("rightEye", Part<MeshRenderer>("Göz.R", head, new Vector3(.04f, .12f, .1f))));
        }
    }
}
