// Stand-in for the Çamlıtepe roster's character models (Resources/CamlitepeRoster): blank rigs with the bones the team code looks up.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TorbeDor.Player
{
    internal static partial class Scenes
    {
        static readonly string[] RosterIds =
        {
            "kaportaci-neco", "kebapci-fiko", "mahalle-serserisi-cino", "ev-hanimi-muruvvet", "fikriye-teyze", "hacer-nine", "traktorcu-saban",
            "kutuk-ayi", "kuyruklu-tilki", "camur-domuz", "tunelci-porsuk", "kozalak-sincap", "citirti-kirpi", "bekci-baykus",
        };

        /// <summary>The roster models (folder/id), the kangal variant, the shepherd with his staff and his four-legged dog.</summary>
        static partial void RosterAssets()
        {
            foreach (string id in RosterIds.Append("deli-kangal").Append("coban-ahmet")) RosterRig(id);
            Asset("CamlitepeRoster/coban-ahmet/AhmetDegnek", "Değnek sapı");
            DogRig();
        }

        /// <summary>Places the placeholder's flat parts into their bone hierarchy: name → (parent, local position).</summary>
        static GameObject Rig(string path, (string Bone, string Parent, Vector3 At)[] bones, Vector3 size)
        {
            var model = Asset(path, bones.Select(b => b.Bone).ToArray()).transform;
            var found = bones.ToDictionary(b => b.Bone, b => model.Find(b.Bone));
            foreach (var (bone, parent, at) in bones)
            {
                if (parent != null) found[bone].SetParent(found[parent], false);
                found[bone].localPosition = at;
            }
            var skin = Child(model, "Gövde").AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = new Mesh { name = "Gövde", vertices = new[] { new Vector3(-size.x / 2, 0, -size.z / 2), new Vector3(size.x / 2, size.y, size.z / 2) } };
            skin.sharedMesh.RecalculateBounds();
            skin.bones = found.Values.ToArray();
            return model.gameObject;
        }

        /// <summary>A roster fighter: pelvis, spine, chest, neck, head with jaw, arms with five three-joint fingers, legs with toes.</summary>
        static void RosterRig(string id)
        {
            var bones = new List<(string, string, Vector3)>
            {
                ("Pelvis", null, new Vector3(0, .95f, 0)), ("Spine", "Pelvis", new Vector3(0, .12f, 0)), ("Chest", "Spine", new Vector3(0, .16f, 0)),
                ("Neck", "Chest", new Vector3(0, .22f, 0)), ("Head", "Neck", new Vector3(0, .1f, 0)), ("Jaw", "Head", new Vector3(0, .04f, .09f)),
            };
            foreach (var (s, x) in new[] { ("L", -1f), ("R", 1f) })
            {
                bones.AddRange(new[]
                {
                    ("Clavicle." + s, "Chest", new Vector3(.05f * x, .18f, 0)), ("UpperArm." + s, "Clavicle." + s, new Vector3(.15f * x, 0, 0)),
                    ("Forearm." + s, "UpperArm." + s, new Vector3(0, -.28f, 0)), ("Hand." + s, "Forearm." + s, new Vector3(0, -.26f, 0)),
                    ("Thigh." + s, "Pelvis", new Vector3(.1f * x, -.05f, 0)), ("Shin." + s, "Thigh." + s, new Vector3(0, -.42f, .01f)),
                    ("Foot." + s, "Shin." + s, new Vector3(0, -.4f, -.01f)), ("Toes." + s, "Foot." + s, new Vector3(0, -.06f, .12f)),
                });
                for (int k = 0; k < Digits.Length; k++)
                    for (int joint = 1; joint <= 3; joint++)
                        bones.Add(($"{Digits[k]}.{joint:00}.{s}", joint == 1 ? "Hand." + s : $"{Digits[k]}.{joint - 1:00}.{s}",
                            joint > 1 ? new Vector3(0, -.03f, 0) : k == 0 ? new Vector3(-.02f * x, -.03f, .03f) : new Vector3((.03f - .02f * k) * x, -.08f, .01f)));
            }
            Rig($"CamlitepeRoster/{id}/{id}", bones.ToArray(), new Vector3(.6f, 1.8f, .4f));
        }

        /// <summary>Ahmet's kangal: body, head with jaw, muzzle and tongue, tail, four legs (upper, lower, paw, sole).</summary>
        static void DogRig()
        {
            var bones = new List<(string, string, Vector3)>
            {
                ("Body", null, new Vector3(0, .62f, 0)), ("Head", "Body", new Vector3(0, .18f, .45f)), ("Jaw", "Head", new Vector3(0, -.05f, .08f)),
                ("Muzzle", "Head", new Vector3(0, -.02f, .2f)), ("Tongue", "Jaw", new Vector3(0, 0, .05f)), ("TongueTip", "Tongue", new Vector3(0, 0, .05f)),
                ("Tail", "Body", new Vector3(0, .05f, -.45f)), ("TailTip", "Tail", new Vector3(0, .1f, -.2f)),
            };
            foreach (var (leg, x, z) in new[] { ("Fore.L", -.12f, .33f), ("Fore.R", .12f, .33f), ("Hind.L", -.12f, -.33f), ("Hind.R", .12f, -.33f) })
                bones.AddRange(new[]
                {
                    ("Upper." + leg, "Body", new Vector3(x, -.05f, z)), ("Lower." + leg, "Upper." + leg, new Vector3(0, -.26f, .03f)),
                    ("Paw." + leg, "Lower." + leg, new Vector3(0, -.25f, -.03f)), ("Sole." + leg, "Paw." + leg, new Vector3(0, -.06f, .03f)),
                });
            Rig("CamlitepeRoster/ahmet-kangali/ahmet-kangali", bones.ToArray(), new Vector3(.4f, 1f, 1.2f));
        }
    }
}
