/*
 * Holds one immutable description per weapon: display text, combat numbers, ammunition counts, a
 * size factor and four attachment points in the weapon's own space. The static constructor fills
 * the shared table All once, and the Tool and Shotgun helpers supply the values that hand tools
 * and the four shotguns have in common. Melee and Shouldered are not stored; they are worked out
 * from Capacity and Stock, so the constructor arguments decide both.
 */
using UnityEngine;

namespace TorbeDor.Workshop
{
  internal readonly struct ArmoryWeapon
  {
    internal readonly string Name;
    internal readonly string GripNote;
    internal readonly float Damage;
    internal readonly float Cycle;
    internal readonly float Range;
    internal readonly float Reload;
    internal readonly float Scale;
    /// <summary>
    /// A value of zero marks a weapon without a magazine. Melee reads only this field.
    /// </summary>
    internal readonly int Capacity;
    internal readonly int Reserve;
    /// <summary>
    /// Grip, Support, Muzzle and Stock are points in the weapon's own space. Shouldered reads a
    /// zero Stock as "no stock", so a stock placed exactly at the origin would not count.
    /// </summary>
    internal readonly Vector3 Grip;
    internal readonly Vector3 Support;
    internal readonly Vector3 Muzzle;
    internal readonly Vector3 Stock;

    /// <summary>
    /// True for indexes 0, 1, 6 and 8 and for every entry built by Tool, including index 25,
    /// because Tool fixes capacity at 0.
    /// </summary>
    internal bool Melee => this.Capacity == 0;

    /// <summary>
    /// Only indexes 2, 3 and 5 and the four Shotgun entries pass a stock point; the constructor
    /// default leaves Stock at zero.
    /// </summary>
    internal bool Shouldered => this.Stock != Vector3.zero;

    /// <summary>
    /// Has 26 slots. Slots 7 and 10 are never written, so they keep the default value: a null Name
    /// and a Capacity of zero, which reads as Melee.
    /// </summary>
    internal static readonly ArmoryWeapon[] All;

        /// <summary>
        /// Stores each argument as given, with no checks. Capacity and reserve come before reload
        /// and scale here, which is not the order of the fields.
        /// </summary>
        internal ArmoryWeapon(
      string name,
      string gripNote,
      float damage,
      float cycle,
      float range,
      int capacity,
      int reserve,
      float reload,
      float scale,
      Vector3 grip,
      Vector3 support,
      Vector3 muzzle,
      Vector3 stock = default (Vector3))
    {
      this.Name = name;
      this.GripNote = gripNote;
      this.Damage = damage;
      this.Cycle = cycle;
      this.Range = range;
      this.Capacity = capacity;
      this.Reserve = reserve;
      this.Reload = reload;
      this.Scale = scale;
      this.Grip = grip;
      this.Support = support;
      this.Muzzle = muzzle;
      this.Stock = stock;
    }

    /// <summary>
    /// Builds a weapon with no ammunition, no reload and a scale of 1. The tip becomes Muzzle.
    /// Support and grip come in the reverse of the constructor's order and default to zero, as in
    /// entries 15 and 18 to 20.
    /// </summary>
    private static ArmoryWeapon Tool(
      string name,
      string note,
      float damage,
      float cycle,
      float range,
      Vector3 tip,
      Vector3 support = default (Vector3),
      Vector3 grip = default (Vector3))
    {
      return new ArmoryWeapon(name, note, damage, cycle, range, 0, 0, 0.0f, 1f, grip, support, tip, new Vector3());
    }

    /// <summary>
    /// All four shotguns share range 26, scale 0.68 and the same four points, so they differ only
    /// in text, ammunition, timing and damage. The fixed stock makes each one Shouldered.
    /// </summary>
    private static ArmoryWeapon Shotgun(
      string name,
      string note,
      int capacity,
      int reserve,
      float cycle,
      float reload,
      float damage)
    {
      return new ArmoryWeapon(name, note, damage, cycle, 26f, capacity, reserve, reload, 0.68f, new Vector3(0.0f, 0.015f, -0.06f), new Vector3(-0.018f, 0.041f, 0.374f), new Vector3(0.0f, 0.132f, 0.85f), new Vector3(0.0f, 0.065f, -0.48f));
    }

    static ArmoryWeapon()
    {
      // The size of 26 must be at least the highest index written below plus one; a larger index
      // would make type initialization throw.
      ArmoryWeapon[] armoryWeaponArray = new ArmoryWeapon[26];
      armoryWeaponArray[0] = new ArmoryWeapon("Döner bıçağı", "Tek el · omuzdan savuruş", 42f, 0.78f, 1.22f, 0, 0, 0.0f, 1f, Vector3.zero, Vector3.zero, new Vector3(0.0f, 0.0f, 0.536f));
      armoryWeaponArray[1] = new ArmoryWeapon("Elektrikli testere", "İki el · yönü Q ile değiştir", 13f, 0.18f, 1.24f, 0, 0, 0.0f, 0.83f, new Vector3(0.0f, 0.025f, -0.051f), new Vector3(-0.043f, 0.13f, 0.258f), new Vector3(0.118f, -0.083f, 0.535f));
      armoryWeaponArray[2] = new ArmoryWeapon("AK-47", "Dipçik omuz boşluğunda · iki el", 19f, 0.145f, 24f, 12, 48, 1.4f, 0.75f, new Vector3(0.005f, -0.036f, -0.071f), new Vector3(-0.062f, 0.117f, 0.112f), new Vector3(0.0f, 0.173f, 0.754f), new Vector3(0.0f, 0.184f, -0.493f));
      armoryWeaponArray[3] = new ArmoryWeapon("Bazuka", "Omuz üstü · önden roket takma", 66f, 0.76f, 25f, 1, 5, 1.5f, 0.76f, new Vector3(0.004f, -0.064f, 0.016f), new Vector3(-0.081f, -0.025f, 0.267f), new Vector3(0.0f, 0.139f, 0.756f), new Vector3(0.0f, 0.048f, -0.267f));
      armoryWeaponArray[4] = new ArmoryWeapon("Blaster tabanca", "Tek el · kısa geri tepme", 21f, 0.32f, 18f, 8, 32, 0.97f, 0.79f, new Vector3(0.0f, -0.085f, -0.151f), Vector3.zero, new Vector3(0.0f, 0.047f, 0.237f));
      armoryWeaponArray[5] = new ArmoryWeapon("Blaster karabina", "Omuz desteği · iki el", 14f, 0.115f, 24f, 18, 72, 1.18f, 0.73f, new Vector3(0.0f, -0.065f, -0.168f), new Vector3(-0.042f, -0.035f, 0.065f), new Vector3(0.0f, 0.032f, 0.451f), new Vector3(0.0f, 0.072f, -0.431f));
      armoryWeaponArray[6] = new ArmoryWeapon("Yumruk", "Yakın mesafe", 15f, 0.55f, 0.94f, 0, 0, 0.0f, 1f, Vector3.zero, Vector3.zero, Vector3.zero);
      armoryWeaponArray[8] = new ArmoryWeapon("Oklava", "Yakın mesafe · tek el", 33f, 0.66f, 1.32f, 0, 0, 0.0f, 1f, Vector3.zero, Vector3.zero, new Vector3(0.0f, 0.0f, 0.65f));
      // With a Capacity of 2 this entry is not Melee, even though its grip and support are zero
      // like the melee entries.
      armoryWeaponArray[9] = new ArmoryWeapon("Uçan terlik", "Uzak mesafe · alan etkisi", 66f, 0.85f, 25f, 2, 6, 1.55f, 1f, Vector3.zero, Vector3.zero, new Vector3(0.0f, 0.055f, 0.29f));
      armoryWeaponArray[11] = ArmoryWeapon.Tool("Dirgen", "İki el · ileri hamle", 31f, 0.72f, 1.65f, new Vector3(0.0f, 0.0f, 0.91f), new Vector3(0.0f, 0.0f, 0.055f), new Vector3(0.0f, 0.0f, -0.285f));
      armoryWeaponArray[12] = ArmoryWeapon.Tool("Yaba", "İki el · ileri hamle", 26f, 0.69f, 1.6f, new Vector3(0.0f, 0.09f, 0.92f), new Vector3(0.0f, 0.0f, 0.06f), new Vector3(0.0f, 0.0f, -0.255f));
      armoryWeaponArray[13] = ArmoryWeapon.Tool("Kürek", "İki el · ağır savuruş", 32f, 0.99f, 1.58f, new Vector3(0.0f, 0.0f, 0.75f), new Vector3(0.0f, 0.0f, 0.055f), new Vector3(0.0f, 0.0f, -0.225f));
      armoryWeaponArray[14] = ArmoryWeapon.Tool("Kazma", "İki el · ağır darbe", 40f, 1.15f, 1.53f, new Vector3(0.0f, 0.0f, 0.58f), new Vector3(0.0f, 0.0f, 0.055f), new Vector3(0.0f, 0.0f, -0.23f));
      armoryWeaponArray[15] = ArmoryWeapon.Tool("Orak", "Tek el · kısa kesiş", 29f, 0.66f, 1.22f, new Vector3(0.26f, 0.0f, 0.28f));
      armoryWeaponArray[16] = ArmoryWeapon.Tool("Tırpan", "İki el · yönlü kesiş", 37f, 0.87f, 1.65f, new Vector3(0.49f, 0.02f, 0.77f), new Vector3(0.022f, 0.0f, 0.082f), new Vector3(-0.014f, 0.0f, -0.29f));
      armoryWeaponArray[17] = new ArmoryWeapon("Sapan", "Taş atar", 21f, 0.73f, 15f, 1, 13, 0.73f, 0.84f, new Vector3(0.0f, 0.0f, -0.035f), new Vector3(0.0f, 0.073f, 0.218f), new Vector3(0.0f, 0.065f, 0.27f));
      armoryWeaponArray[18] = ArmoryWeapon.Tool("Keser", "Tek el · hızlı darbe", 31f, 0.56f, 1.17f, new Vector3(0.0f, -0.153f, 0.36f));
      armoryWeaponArray[19] = ArmoryWeapon.Tool("Çekiç", "Tek el · hızlı darbe", 27f, 0.48f, 1.12f, new Vector3(0.0f, -0.13f, 0.35f));
      armoryWeaponArray[20] = ArmoryWeapon.Tool("İngiliz anahtarı", "Tek el · hızlı darbe", 24f, 0.44f, 1.11f, new Vector3(-0.04f, 0.0f, 0.31f));
      armoryWeaponArray[21] = ArmoryWeapon.Shotgun("Tek kırma tüfek", "Tek atış · kırma dolum", 1, 13, 0.78f, 1.5f, 48f);
      armoryWeaponArray[22] = ArmoryWeapon.Shotgun("Süper poze tüfek", "İki atış · kırma dolum", 2, 16, 0.58f, 1.67f, 47f);
      armoryWeaponArray[23] = ArmoryWeapon.Shotgun("8’li otomatik av tüfeği", "Seri atış · dürbün uyumlu", 8, 24, 0.29f, 2.05f, 35f);
      armoryWeaponArray[24] = ArmoryWeapon.Shotgun("8’li pompalı tüfek", "Hareketli kundak · dürbün uyumlu", 8, 24, 0.62f, 2.2f, 46f);
      // Built through Tool, so it reads as Melee, with zero damage, zero range and every point at
      // zero.
      armoryWeaponArray[25] = ArmoryWeapon.Tool("Dürbün", "Av tüfeklerine takılır", 0.0f, 1f, 0.0f, Vector3.zero);
      All = armoryWeaponArray;
    }
  }
}
