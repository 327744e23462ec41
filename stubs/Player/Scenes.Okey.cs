// Stand-in for the TorbeDorMisafirli coffee house: furnished okey tables (tabletop, four chairs, the table preview pieces) and the coffee house the guest routes start from.
using System.Linq;
using TorbeDor.Workshop;
using UnityEngine;

namespace TorbeDor.Player
{
    internal static partial class Scenes
    {
        /// <summary>Two tables in the reserved square x, z in [14, 34]. The coffee house's entrances (8.6 m in front of it,
        /// one a seat) lie south of the tables, so each guest walks a straight route to the spot behind its chair.</summary>
        static partial void CoffeeTables()
        {
            var house = Root("Kahvehane").transform;
            house.position = new Vector3(24, 0, 34);
            foreach (var (name, x) in new[] { ("Okey masası 1", 19f), ("Okey masası 2", 29f) })
            {
                var table = Child(house, name);
                table.transform.position = new Vector3(x, 0, 29.5f);
                Primitive(PrimitiveType.Cube, "Masa tablası", new Vector3(0, .77f, 0), new Vector3(.92f, .04f, .92f), table.transform);
                // Seat 0 faces north (the player comes from the village, south); each next seat is a further -90° of yaw.
                var chairs = Enumerable.Range(0, 4).Select(i =>
                {
                    var chair = Child(table.transform, "Sandalye " + (i + 1)).transform;
                    chair.localRotation = Quaternion.Euler(0, -90 * i, 0);
                    chair.localPosition = chair.localRotation * new Vector3(0, 0, -.72f);
                    return chair;
                }).ToArray();
                // The set laid out on an idle table; the live board hides these while it is open.
                foreach (string piece in new[] { "Ahşap okey ıstakası", "Kapalı okey taşı", "Taş sırtı", "Açık gösterge taşı", "6" })
                    Child(table.transform, piece, new Vector3(0, .8f, 0));
                Set(table.AddComponent<CoffeeOkeyTable>(), ("coffeehouse", house), ("chairs", chairs));
            }
        }
    }
}
