/*
 * Defines a fixed table of signature profiles, each with a style, display name, description,
 * duration, cooldown, tint and an optional character-specific melee weapon, and hands them out by
 * style or by roster name. ForStyle indexes the table directly by the style's integer value.
 * Resolve maps known roster names to hard-coded table positions and falls back to one of the first
 * two profiles. The constructor derives the tint and the weapon from raw values, so entries stay
 * one line of literal data each.
 */
using UnityEngine;

namespace TorbeDor.Workshop
{
    internal readonly struct WorkshopSignature
    {
        /// <summary>
        /// ForStyle indexes this array by (int)style and Resolve by literal positions, so entry
        /// order must follow the SignatureStyle enum order and match those indices. The first two
        /// entries pass a null gear name and so carry no weapon.
        /// </summary>
        private static readonly WorkshopSignature[] Profiles =
        {
            new WorkshopSignature(SignatureStyle.Tea, "Demlik Gümbürtüsü",
                "Çay buharıyla önündeki rakipleri dağıtır.", 0, 24, 15574606u, null, 0, 0, 0),
            new WorkshopSignature(SignatureStyle.Saw, "Talaş Yayı",
                "Hızarın kesim menzili ve hasarı kısa süre artar.", 5, 19, 16762447u, null, 0, 0, 0),
            new WorkshopSignature(SignatureStyle.PanelGuard, "Kaporta Zırhı",
                "Gelen hasarın %45'ini emer.", 4.5f, 18, 8240088u,
                "Lastik Tokmağı", 0.55f, 34, 0.77f),
            new WorkshopSignature(SignatureStyle.Chili, "Acı Sos",
                "Yakın dövüşü ve silah doldurmayı hızlandırır.", 4.2f, 17, 15489085u,
                "Izgara Maşası", 0.62f, 31, 0.65f),
            new WorkshopSignature(SignatureStyle.Alley, "Ara Sokak",
                "Kısa süre hızlı koşar ve daha az fark edilir.", 3.8f, 17, 11054061u,
                "Teneke Levye", 0.52f, 28, 0.57f),
            new WorkshopSignature(SignatureStyle.PotLid, "Cin Sal",
                "Üç cin yakındaki rakiplere doğru hücum eder.", 0, 22, 12223743u,
                "Bakır Kepçe", 0.47f, 28, 0.61f),
            new WorkshopSignature(SignatureStyle.Soup, "Bir Tas Çorba",
                "Kendine ve yakındaki takım arkadaşlarına 16 can verir.", 0, 24, 9952417u,
                "Tahta Kaşık", 0.54f, 27, 0.62f),
            new WorkshopSignature(SignatureStyle.EvilEye, "Nazar Boncuğu",
                "Yakındaki rakiplerin hareketini yavaşlatır.", 0, 19, 7522303u,
                "Boncuklu Baston", 0.70f, 32, 0.75f),
            new WorkshopSignature(SignatureStyle.LowGear, "Ağır Vites",
                "Bir sonraki isabetli yakın saldırı %65 daha güçlü olur.", 6, 17, 16764533u,
                "Bijon Anahtarı", 0.61f, 36, 0.79f),
            new WorkshopSignature(SignatureStyle.Log, "Yer Gümbürtüsü",
                "Çevresindeki rakiplere bir kez hasar verir.", 0, 22, 13669220u,
                "Kütük Topuz", 0.58f, 39, 0.87f),
            new WorkshopSignature(SignatureStyle.Feint, "Kuyruk Oyunu",
                "Daha zor fark edilir ve yan adımları hızlanır.", 4.8f, 20, 14653799u,
                "Çatal Dal", 0.63f, 28, 0.59f),
            new WorkshopSignature(SignatureStyle.Mud, "Çamur Sürüşü",
                "İleri hızlanır ve o sırada daha az hasar alır.", 2.7f, 17, 12887402u,
                "Çamur Küreği", 0.66f, 35, 0.77f),
            new WorkshopSignature(SignatureStyle.Burrow, "Porsuk Geçidi",
                "Çömelerek veya sürünerek daha hızlı ilerler.", 6, 18, 12372332u,
                "Kök Çapası", 0.57f, 32, 0.69f),
            new WorkshopSignature(SignatureStyle.Canopy, "Dal Atlama",
                "Kısa süre daha yükseğe sıçrar.", 5.2f, 16, 15774564u,
                "Kozalak Çıngırağı", 0.41f, 25, 0.49f),
            new WorkshopSignature(SignatureStyle.Quills, "Diken Kabuğu",
                "Yakın vuruşlardan gelen hasarı azaltır ve bir kısmını geri verir.", 4.2f, 21, 11520900u,
                "Diken Yumruğu", 0.30f, 26, 0.47f),
            new WorkshopSignature(SignatureStyle.Watch, "Gece Gözü",
                "Görüş hattındaki rakipleri daha uzaktan fark eder.", 6, 21, 12034798u,
                "Tüneme Asası", 0.70f, 32, 0.70f),
            new WorkshopSignature(SignatureStyle.Bark, "Sürü Hırlaması",
                "Kalkan kazanır ve yakındaki rakipleri yavaşlatır.", 0, 22, 14793585u,
                "Çanlı Halat", 0.55f, 34, 0.70f),
            new WorkshopSignature(SignatureStyle.Shepherd, "Islık",
                "Yoldaşı en fazla 6 m uzaklaşıp bir kez ısırır ve geri döner.", 0, 13, 14263914u,
                "Çoban değneği", 0.97f, 34, 0.75f)
        };

        /// <summary>
        /// Same text as the gear name given to the Shepherd entry, so code comparing weapon names
        /// can match that staff.
        /// </summary>
        internal const string ShepherdStaff = "Çoban değneği";
        internal readonly SignatureStyle Style;
        internal readonly string Name;
        internal readonly string Description;
        internal readonly float Duration;
        internal readonly float Cooldown;
        /// <summary>
        /// Holds the default struct value when the profile was built with a null gear name, as the
        /// Tea and Saw entries are.
        /// </summary>
        internal readonly ArmoryWeapon Gear;
        /// <summary>
        /// Alpha is always fully opaque, whatever the packed colour value.
        /// </summary>
        internal readonly Color Tint;

        private WorkshopSignature(
            SignatureStyle style, string name, string description, float duration, float cooldown, uint color,
            string gear, float length, float damage, float cycle)
        {
            Style = style;
            Name = name;
            Description = description;
            Duration = duration;
            Cooldown = cooldown;
            // Unpacks a 0xRRGGBB integer, and the byte casts keep only the low eight bits of each
            // shift: 0x112233 gives red 0x11, green 0x22 and blue 0x33. Any bits above bit 23 are
            // discarded.
            Tint = new Color32(
                (byte)(color >> 16), (byte)(color >> 8), (byte)color, 255);
            // Builds the weapon from the row's damage and cycle values. The fifth argument is 0.75
            // + length × 0.78, so a length of 0.55 gives 1.179. The last vector points length
            // units along +Z, and the equipment builder later reads Gear.Muzzle.z as the weapon
            // length.
            Gear = gear == null ? default : new ArmoryWeapon(
                gear, "Karaktere özel · tek el", damage, cycle, 0.75f + (length * 0.78f), 0,
                0, 0, 1f, Vector3.zero, Vector3.zero, Vector3.forward * length);
        }

        /// <summary>
        /// Throws IndexOutOfRangeException for a style whose integer value is outside the table.
        /// </summary>
        internal static WorkshopSignature ForStyle(SignatureStyle style)
        {
            return Profiles[(int)style];
        }

        /// <summary>
        /// Matches exact roster names to fixed table positions, with two names sharing the same
        /// profile. Any other name, including null, falls to the default case.
        /// </summary>
        internal static WorkshopSignature Resolve(string rosterName, bool human)
        {
            switch (rosterName)
            {
                case "Kaportacı Neco": return Profiles[2];
                case "Kebapçı Fiko": return Profiles[3];
                case "Mahalle Serserisi Cino": return Profiles[4];
                case "Ev Hanımı Mürüvvet": return Profiles[5];
                case "Fikriye Teyze": return Profiles[6];
                case "Hacer Nine": return Profiles[7];
                case "Traktörcü Şaban": return Profiles[8];
                case "Kütük Ayı": return Profiles[9];
                case "Kuyruklu Tilki": return Profiles[10];
                case "Çamur Domuz": return Profiles[11];
                case "Tünelci Porsuk": return Profiles[12];
                case "Kozalak Sincap": return Profiles[13];
                case "Çıtırtı Kirpi": return Profiles[14];
                case "Bekçi Baykuş": return Profiles[15];
                case "Mutant Kangal":
                case "Deli Kangal": return Profiles[16];
                case "Çoban Ahmet": return Profiles[17];
                // Unknown roster entries get the first profile when human is true and the second
                // when false. Neither has gear.
                default: return Profiles[human ? 0 : 1];
            }
        }
    }
}
