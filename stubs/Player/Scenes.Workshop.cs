// Stand-in for the TorbeDorWorkshop scene's content: the workshop prototype (Kunduz with saw, AK-47 and bazooka; with `--dayi`, Dayı with the knife against the beaver target).
using System;
using System.Collections.Generic;
using System.Linq;
using TorbeDor.Workshop;
using UnityEngine;

namespace TorbeDor.Player
{
    internal static partial class Scenes
    {
        /// <summary>The HUD reads Dayı's knife, crates and the beaver when the player's model is Dayı, else the loadout and the saw:
        /// the Player's `--dayi` option builds the Dayı workshop, without it the Kunduz workshop.</summary>
        static partial void WorkshopParts()
        {
            bool dayi = Array.IndexOf(Environment.GetCommandLineArgs(), "--dayi") >= 0;
            var shop = Root("Atölye").transform;
            Primitive(PrimitiveType.Cube, "Zemin", new Vector3(0, -.5f, 0), new Vector3(20, 1, 20), shop);
            // Kunduz's crates stand on the floor; Dayı's stand on a bench, at the height of his knife.
            if (dayi) Primitive(PrimitiveType.Cube, "Tezgâh", new Vector3(.65f, .3f, .85f), new Vector3(1.3f, .6f, .6f), shop);
            var crates = (dayi ? new[] { (.35f, .85f), (1f, .85f) } : new[] { (.3f, 1.3f), (0f, 4.6f), (0f, 7.5f), (1.6f, 5f) })
                .Select(c => Primitive(PrimitiveType.Cube, "Kasa", new Vector3(c.Item1, dayi ? .9f : .45f, c.Item2), new Vector3(.6f, dayi ? .6f : .9f, .6f), shop)
                    .AddComponent<WorkshopCutTarget>())
                .ToArray();
            var eyes = MainCamera(new Vector3(0, 2, -5));
            var body = Root(dayi ? "Dayı" : "Kunduz");
            var motor = body.AddComponent<CharacterController>();
            (motor.height, motor.radius, motor.center, motor.minMoveDistance) = (1.8f, .28f, new Vector3(0, .9f, 0), 0);
            var player = body.AddComponent<WorkshopPlayer>();
            WorkshopSaw saw = null;
            if (dayi)
            {
                var target = Root("Kunduz hedefi");
                target.transform.SetPositionAndRotation(new Vector3(-1.5f, 0, 4.5f), Quaternion.Euler(0, 180, 0));
                var hurtbox = target.AddComponent<CapsuleCollider>();
                (hurtbox.radius, hurtbox.height, hurtbox.center) = (.3f, 1.1f, new Vector3(0, .55f, 0));
                var beaver = Set(target.AddComponent<WorkshopBeaverTarget>(), ("view", BeaverRig(target.transform, true)));
                Set(player, ("eyes", eyes), ("model", DayiModel(body.transform, crates, beaver)));
            }
            else
            {
                var sparks = Child(body.transform, "Talaş", new Vector3(0, 1, .5f)).AddComponent<ParticleSystem>();
                saw = Set(body.AddComponent<WorkshopSaw>(), ("eyes", eyes),
                    ("motorAudio", body.AddComponent<AudioSource>()), ("sawdust", sparks), ("targets", crates));
                var sprite = Child(body.transform, "Kunduz · Yön sprite'ı");
                var views = Enumerable.Range(0, 8).Select(i =>
                {
                    var view = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(.5f, 0), 64, 0, SpriteMeshType.FullRect);
                    view.name = "Kunduz yönü " + i;
                    return view;
                }).ToArray();
                var character = Set(sprite.AddComponent<KunduzDirectionalSprite>(),
                    ("artwork", Child(sprite.transform, "Çizim").AddComponent<SpriteRenderer>()), ("directions", views));
                Set(player, ("eyes", eyes), ("saw", saw), ("character", character), ("model", BeaverRig(body.transform, false)),
                    ("loadout", Loadout(body)));
            }
            Texture2D Blank(string name) => new Texture2D(64, 64) { name = name };
            Set(Root("Atölye arayüzü").AddComponent<WorkshopHud>(), ("player", player), ("saw", saw),
                ("idleFace", Blank("Kunduz yüzü")), ("jumpFace", Blank("Zıplayan Kunduz")), ("workFace", Blank("Çalışan Kunduz")));
        }

        static Mesh BoxMesh(string name, Vector3 min, Vector3 max) => new Mesh
        {
            name = name,
            vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)).ToArray(),
        };

        /// <summary>Kunduz's hands: the tool mount with the electric saw (disc, guard, axle), the AK-47 and the bazooka with their muzzles.</summary>
        static WorkshopLoadout Loadout(GameObject body)
        {
            Transform P(string name, Transform parent, float x, float y, float z) => Child(parent, name, new Vector3(x, y, z)).transform;
            var mount = P("Alet yuvası", body.transform, .28f, .95f, .32f);
            var electric = P("Elektrikli testere", mount, 0, 0, 0);
            var disc = P("Testere diski", electric, 0, 0, .12f);
            var rifle = P("AK-47", mount, 0, 0, 0);
            var launcher = P("Bazuka", mount, 0, 0, 0);
            Material Paint(string name) => new Material(Shader.Find("Standard")) { name = name };
            return Set(body.AddComponent<WorkshopLoadout>(), ("mount", mount), ("electricSaw", electric), ("rifle", rifle), ("launcher", launcher),
                ("disc", disc), ("guard", P("Koruyucu", electric, 0, .06f, .12f)), ("axleDirection", P("Aks", electric, .1f, 0, .12f)),
                ("rifleMuzzle", P("Namlu", rifle, 0, .05f, .62f)), ("launcherMuzzle", P("Namlu", launcher, 0, .08f, .85f)),
                ("effectMaterial", Paint("Efekt")), ("muzzleFire", Paint("Namlu alevi")),
                ("bulletModel", new Mesh { name = "Mermi" }), ("rocketModel", new Mesh { name = "Roket" }),
                ("bulletMaterial", Paint("Mermi")), ("rocketMaterial", Paint("Roket")));
        }

        /// <summary>A Kunduz model on the Hips skeleton (face bones, tail with its skin, arms with fingers, legs);
        /// the beaver target's also holds the "RodinSaw" skin that it drops.</summary>
        static WorkshopModelView BeaverRig(Transform owner, bool target)
        {
            var model = Child(owner, "Kunduz · Model");
            var b = new Dictionary<string, Transform>();
            Transform B(string bone, string parent, float x, float y, float z) =>
                b[bone] = Child(parent == null ? model.transform : b[parent], bone, new Vector3(x, y, z)).transform;
            B("Hips", null, 0, .55f, 0); B("Spine1", "Hips", 0, .12f, 0); B("Spine2", "Spine1", 0, .14f, 0);
            B("Neck", "Spine2", 0, .14f, 0); B("Head", "Neck", 0, .08f, 0);
            B("Jaw", "Head", 0, .05f, .12f); B("Brow.L", "Head", -.05f, .17f, .12f); B("Brow.R", "Head", .05f, .17f, .12f);
            B("RodinTailBase", "Hips", 0, -.05f, -.2f); B("RodinTailTip", "RodinTailBase", 0, -.05f, -.25f);
            Child(model.transform, "RodinTail").AddComponent<SkinnedMeshRenderer>().sharedMesh = BoxMesh("Kuyruk", new Vector3(-.12f, .4f, -.5f), new Vector3(.12f, .5f, -.2f));
            foreach (var (side, x) in new[] { ("Left", -1f), ("Right", 1f) })
            {
                B(side + "Arm", "Spine2", .18f * x, .05f, 0); B(side + "ForeArm", side + "Arm", 0, -.2f, 0); B(side + "Hand", side + "ForeArm", 0, -.18f, 0);
                foreach (var (finger, k) in new[] { "Thumb", "Index", "Middle", "Ring", "Pinky" }.Select((f, k) => (f, k)))
                    for (int joint = 1; joint <= 3; joint++)
                        B(side + "Hand" + finger + joint, joint == 1 ? side + "Hand" : side + "Hand" + finger + (joint - 1), 0, -.025f, joint == 1 ? .03f - .015f * k : 0);
                B(side + "UpLeg", "Hips", .12f * x, -.05f, 0); B(side + "Leg", side + "UpLeg", 0, -.25f, 0); B(side + "Foot", side + "Leg", 0, -.22f, 0);
            }
            if (target)
                Child(b["RightHand"], "RodinSaw", new Vector3(0, -.05f, .15f)).AddComponent<SkinnedMeshRenderer>().sharedMesh =
                    BoxMesh("Rodin hızarı", new Vector3(-.05f, -.12f, -.2f), new Vector3(.05f, .12f, .2f));
            return Set(model.AddComponent<WorkshopModelView>(), ("pelvis", b["Hips"]), ("chest", b["Spine2"]), ("head", b["Head"]),
                ("jaw", b["Jaw"]), ("leftBrow", b["Brow.L"]), ("rightBrow", b["Brow.R"]), ("tailBase", b["RodinTailBase"]), ("tailTip", b["RodinTailTip"]),
                ("leftThigh", b["LeftUpLeg"]), ("leftShin", b["LeftLeg"]), ("leftFoot", b["LeftFoot"]),
                ("rightThigh", b["RightUpLeg"]), ("rightShin", b["RightLeg"]), ("rightFoot", b["RightFoot"]));
        }

        /// <summary>Dayı's model: Pelvis skeleton, face parts, and the döner knife held forward in the right hand; its blade cuts the crates and the beaver.</summary>
        static WorkshopModelView DayiModel(Transform owner, WorkshopCutTarget[] crates, WorkshopBeaverTarget beaver)
        {
            var model = Child(owner, "Dayı · Model");
            var b = new Dictionary<string, Transform>();
            Transform B(string bone, string parent, float x, float y, float z) =>
                b[bone] = Child(parent == null ? model.transform : b[parent], bone, new Vector3(x, y, z)).transform;
            T Part<T>(string name, Transform parent, Vector3 at) where T : Component => Child(parent, name, at).AddComponent<T>();
            B("Pelvis", null, 0, .95f, 0); B("Spine", "Pelvis", 0, .12f, 0); B("Chest", "Spine", 0, .16f, 0); B("Head", "Chest", 0, .3f, 0);
            foreach (var (s, x) in new[] { ("L", -1f), ("R", 1f) })
            {
                B("UpperArm." + s, "Chest", .2f * x, .1f, 0); B("Forearm." + s, "UpperArm." + s, 0, -.28f, 0); B("Hand." + s, "Forearm." + s, 0, x < 0 ? -.26f : 0, x < 0 ? 0 : .26f);
                B("Thigh." + s, "Pelvis", .1f * x, -.05f, 0); B("Shin." + s, "Thigh." + s, 0, -.42f, 0); B("Foot." + s, "Shin." + s, 0, -.4f, 0);
            }
            var knife = Part<MeshFilter>("Döner bıçağı", b["Hand.R"], Vector3.zero);
            knife.sharedMesh = BoxMesh("Bıçak ağzı", new Vector3(-.005f, -.02f, .05f), new Vector3(.005f, .02f, .6f));
            var cut = Set(knife.gameObject.AddComponent<WorkshopDayiCut>(), ("blade", knife), ("targets", crates), ("beaver", beaver),
                ("woodCut", AudioClip.Create("Tahta kesiği", 2205, 1, 22050, false)));
            Transform head = b["Head"];
            var dayi = Set(model.AddComponent<WorkshopDayiView>(),
                ("rigModel", model), ("swing", new AnimationClip { name = "Döner bıçağı savuruşu", length = .8f }), ("crateCut", cut),
                ("upperArmLeft", b["UpperArm.L"]), ("forearmLeft", b["Forearm.L"]),
                ("leftEyelid", Part<SkinnedMeshRenderer>("Göz kapağı.L", head, new Vector3(-.04f, .12f, .11f))),
                ("rightEyelid", Part<SkinnedMeshRenderer>("Göz kapağı.R", head, new Vector3(.04f, .12f, .11f))),
                ("mouthParts", new[] { Part<SkinnedMeshRenderer>("Ağız", head, new Vector3(0, .05f, .11f)) }),
                ("leftEye", Part<MeshRenderer>("Göz.L", head, new Vector3(-.04f, .12f, .1f))),
                ("rightEye", Part<MeshRenderer>("Göz.R", head, new Vector3(.04f, .12f, .1f))));
            return Set(model.AddComponent<WorkshopModelView>(), ("dayi", dayi), ("pelvis", b["Pelvis"]), ("chest", b["Chest"]), ("head", head),
                ("leftThigh", b["Thigh.L"]), ("leftShin", b["Shin.L"]), ("leftFoot", b["Foot.L"]),
                ("rightThigh", b["Thigh.R"]), ("rightShin", b["Shin.R"]), ("rightFoot", b["Foot.R"]));
        }
    }
}
