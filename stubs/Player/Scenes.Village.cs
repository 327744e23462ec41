// Stand-in for the TorbeDorVillage and TorbeDorMisafirli scenes' content: the village ground with its navigation, the arena component's village fields, pickups, tactical points, ladder, vault and cover walls, wet ground, the Toros parking grounds and placeholder assets.
using TorbeDor.Workshop;
using UnityEngine;
using UnityEngine.AI;

namespace TorbeDor.Player
{
    internal static partial class Scenes
    {
        /// <summary>The village: ground top at y = 0 over x, z in [-40, 40]; x, z in [14, 34] stays free for the coffee tables.</summary>
        static partial void VillageParts(bool misafirli)
        {
            var village = Root(misafirli ? "Misafirli" : "Çamlıtepe").transform;
            Primitive(PrimitiveType.Cube, "Köy zemini", new Vector3(0, -.5f, 0), new Vector3(80, 1, 80), village);
            Transform Mark(string name, float x, float z) => Child(village, name, new Vector3(x, 0, z)).transform;
            var arrival = Mark("Köye varış", -10, -20);
            var rivalAt = Mark("Köy rakibi", -6, 14);
            var view = MainCamera(arrival.position + new Vector3(0, 1.65f, -3));
            var arena = ArmoryArena(view, arrival.position, rivalAt.position);
            Set(arena, ("villageArrival", arrival), ("villageRival", rivalAt), ("villageTeamForest", Mark("Orman", -4, 30)),
                ("villageNavigation", new NavMeshData { name = "Köy gezinti ağı" }), ("villageName", misafirli ? "Misafirli" : "Çamlıtepe"),
                ("villagePatrol", new[] { new Vector3(-6, 0, 14), new Vector3(-24, 0, 8), new Vector3(-26, 0, -14), new Vector3(0, 0, -14) }));

            // Scene pickups: a rifle, a Dürbün and a pickaxe by the arrival, a sickle by the rival, more loot further out.
            var loot = Root("Köy ganimeti").transform;
            foreach (var (tool, x, z) in new[] { (ArmoryTool.TekKirma, -12f, -18f), (ArmoryTool.Durbun, -8f, -18f), (ArmoryTool.Kazma, -10f, -22f),
                (ArmoryTool.Orak, -4f, 12f), (ArmoryTool.Sapan, 30f, -36f), (ArmoryTool.Otomatik8, 36f, -36f), (ArmoryTool.Pompali8, 36f, -30f), (ArmoryTool.Durbun, 6f, -28f) })
                Set(Child(loot, "Ganimet " + tool, new Vector3(x, .88f, z)).AddComponent<WorkshopArmoryPickup>(), ("tool", tool));

            // Tactical points of the team plan: hold, transit and regroup points in the three lanes.
            var points = Root("Taktik noktalar").transform;
            foreach (var (name, kind, lane, x, z) in new[] {
                ("Batı tutuş", WorkshopVillagePointKind.Hold, WorkshopVillageLane.West, -28f, -6f), ("Batı geçiş", WorkshopVillagePointKind.Transit, WorkshopVillageLane.West, -28f, 12f),
                ("Orta tutuş", WorkshopVillagePointKind.Hold, WorkshopVillageLane.Center, -4f, -2f), ("Orta geçiş", WorkshopVillagePointKind.Transit, WorkshopVillageLane.Center, -2f, 16f),
                ("Doğu tutuş", WorkshopVillagePointKind.Hold, WorkshopVillageLane.East, 8f, -6f), ("Doğu geçiş", WorkshopVillagePointKind.Transit, WorkshopVillageLane.East, 10f, 10f),
                ("Köy toplanma", WorkshopVillagePointKind.Regroup, WorkshopVillageLane.Center, -8f, -27f), ("Orman toplanma", WorkshopVillagePointKind.Regroup, WorkshopVillageLane.Center, -4f, 36f) })
                Child(points, name, new Vector3(x, 0, z)).AddComponent<WorkshopVillageTacticalPoint>().Configure(kind, lane);

            // South of the arrival a house with a roof ladder on its north face; west a low garden wall to vault;
            // east a tall stone wall for cover; south-east a wet patch.
            Primitive(PrimitiveType.Cube, "Ev", new Vector3(-10, 1.5f, -30), new Vector3(4, 3, 4), village);
            var ladder = Child(village, "Dam merdiveni", new Vector3(-10, 0, -27.6f)).AddComponent<WorkshopRoofLadder>();
            ladder.transform.rotation = Quaternion.Euler(0, 180, 0);
            ladder.Configure(new Vector3(-10, 0, -27.6f), new Vector3(-10, 3, -29.4f), new Vector3(-10, 3, -28));
            Primitive(PrimitiveType.Cube, "Alçak bahçe duvarı", new Vector3(-16, .45f, -20), new Vector3(.4f, .9f, 4), village).AddComponent<WorkshopVaultSurface>();
            Primitive(PrimitiveType.Cube, "Taş duvar", new Vector3(-6.5f, 1.1f, -20), new Vector3(.4f, 2.2f, 6), village);
            Child(village, "Islak zemin", new Vector3(0, 0, -24)).AddComponent<WorkshopWetGround>().Configure(new Vector2(3, 2));

            if (!misafirli) return;
            var toros = Asset("SuppliedModels/Toros/WhiteToros", "TorosFront", "WheelFL", "WheelFR", "WheelRL", "WheelRR").transform;
            toros.GetChild(0).localPosition = new Vector3(0, .8f, 2.1f);
            for (int i = 0; i < 4; i++) toros.GetChild(i + 1).localPosition = new Vector3(i % 2 == 0 ? -.72f : .72f, .33f, i < 2 ? 1.3f : -1.3f);
            // The other two parking sites lie outside the village ground: each gets its own patch.
            foreach (var (x, z) in new[] { (108f, 31.9f), (-80f, -110f) })
                Primitive(PrimitiveType.Cube, "Toros park yeri", new Vector3(x, -.5f, z), new Vector3(16, 1, 16), village);
            // Misti's coffee house faces the coffee tables (x, z in [14, 34]).
            Child(village, "MISTI'NIN YERİ", new Vector3(6, 0, 24)).transform.rotation = Quaternion.Euler(0, 90, 0);
        }
    }
}
