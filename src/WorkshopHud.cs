/*
 * Draws the workshop's immediate-mode HUD, maps tool and method names to glyphs in a texture
 * atlas, and runs the carried saw, rifle and launcher. WorkshopHud reads WorkshopPlayer and
 * WorkshopSaw state on each repaint and lays out panels in a virtual 1280x720 space.
 * WorkshopHudIcons builds its name table and atlas coordinates lazily on first use and keeps them
 * in static fields. WorkshopLoadout is ticked each frame by its owner: it advances cooldowns and
 * reloads, powers the saw only while the saw is equipped, poses the equipment, and fires last.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
    public sealed class WorkshopHud : MonoBehaviour
    {
        [SerializeField] private WorkshopPlayer player;
        [SerializeField] private WorkshopSaw saw;
        [SerializeField] private string title = "KUNDUZ ATÖLYESİ";
        [SerializeField] private Texture2D sawBody, blade, idleFace, jumpFace, workFace;
        private GUIStyle heading, label, hint;
        private static readonly Color Background = new Color(.051f, .076f, .072f, .94f), Text = new Color(.96f, .96f, .91f), Accent = new Color(1f, .76f, .3f), Active = new Color(.72f, .91f, .54f);
        /// <summary>
        /// Layout and drawing happen only on Repaint; the styles are built here because GUI.skin
        /// can only be read inside OnGUI. Scale is the smaller screen ratio against 1280x720,
        /// clamped to 0.55–2.4. At 1920x1080 it is 1.5, so the virtual width is 1280. At 3840x2160
        /// it clamps to 2.4, giving a virtual width of 1600. The saved matrix is restored on both
        /// exit paths.
        /// </summary>
        private void OnGUI()
        {
            if (Event.current.type != EventType.Repaint) return;
            if (heading == null) heading = Style(15, FontStyle.Bold, Accent);
            if (label == null) label = Style(22, FontStyle.Bold, Text);
            if (hint == null) hint = Style(14, FontStyle.Normal, Text);
            Matrix4x4 saved = GUI.matrix;
            float scale = Mathf.Clamp(Mathf.Min(Screen.width / 1280f, Screen.height / 720f), .55f, 2.4f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            float width = Screen.width / scale, height = Screen.height / scale;
            // The Dayi view replaces the whole normal HUD, so this branch returns early after
            // restoring the matrix.
            if (player.Dayi != null)
            {
                DrawDayi(width, height);
                GUI.matrix = saved;
                return;
            }
            // The comic overlay is drawn first, so the panels below paint over it.
            player.Loadout?.Comic.Draw(player.View, scale);
            DrawStatus(width);
            if (player.Loadout == null) DrawTool(width);
            if (!player.UsesRodinFace) DrawPortrait(height);
            DrawControls(height);
            if (player.HasControl) DrawAim(width / 2, height / 2); else DrawStart(width, height);
            GUI.matrix = saved;
        }
        /// <summary>
        /// The left panel grows from 73 to 136 units when a beaver exists, to fit the two extra
        /// health rows.
        /// </summary>
        private void DrawDayi(float width, float height)
        {
            WorkshopBeaverTarget beaver = player.Dayi.Beaver;
            float top = beaver == null ? 73 : 136;
            Fill(new Rect(24, 24, 224, top), Background); Fill(new Rect(24, 24, 3, top), Accent);
            GUI.Label(new Rect(38, 30, 200, 24), title, heading);
            GUI.Label(new Rect(38, 53, 200, 34), $"Kasalar  {player.Dayi.CratesCut} / {player.Dayi.Crates}", label);
            if (beaver != null)
            {
                string health = beaver.HitsRemaining == 0 ? "Kunduz öldü" : $"Kunduz  {beaver.HitsRemaining} / {WorkshopBeaverTarget.MaxHits}";
                GUI.Label(new Rect(38, 84, 200, 34), health, label);
                GUI.Label(new Rect(38, 115, 200, 34), $"Dayı  {player.Dayi.Health} / {WorkshopDayiView.MaxHealth}", label);
            }
            // A beaver attack takes priority over the swing and tea states, both for the heading
            // text and for the progress bar. Otherwise the bar shows SwingProgress, whichever
            // state is active.
            if (player.Dayi.IsSwinging || player.Dayi.IsTakingTea || beaver?.IsAttacking == true)
            {
                Fill(new Rect(width - 224, 24, 200, 41), Background);
                string status = beaver?.IsAttacking == true ? "KUNDUZ SALDIRIYOR" : player.Dayi.IsSwinging ? "DÖNER BIÇAĞI" : player.Dayi.IsPouringTea ? "ÇAY DOLDURUYOR" : player.Dayi.IsDrinkingTea ? "ÇAY İÇİYOR" : "ÇAY MOLASI";
                GUI.Label(new Rect(width - 212, 29, 182, 24), status, heading);
                float progress = beaver?.IsAttacking == true ? beaver.AttackProgress : player.Dayi.SwingProgress;
                Fill(new Rect(width - 212, 54, 176 * progress, 3), Active);
            }
            float y = height - 149;
            Fill(new Rect(24, y, 515, 126), Background);
            GUI.Label(new Rect(36, y + 6, 492, 24), "WASD  Yürü    Shift  Koş    Boşluk  Zıpla    Fare  Kamera", hint);
            GUI.Label(new Rect(36, y + 29, 492, 24), "Sol tuş  Bıçak salla    Tab  Yüz kamerası    Esc  Bırak", hint);
            GUI.Label(new Rect(36, y + 52, 492, 24), "I/J/K/L  Yukarı/Sol/Aşağı/Sağ    9/0  Tek göz kırp", hint);
            GUI.Label(new Rect(36, y + 75, 492, 24), "B  Gözleri kapat    N  Ağzı kapat    M  Ağzı aç", hint);
            GUI.Label(new Rect(36, y + 98, 492, 24), "Ctrl  Çömel    G  Çay molası    T  Hedefleri sıfırla", hint);
            if (!player.HasControl)
            {
                var box = new Rect(width / 2 - 150, height / 2 - 25, 300, 50);
                Fill(box, Background); GUI.Label(new Rect(box.x + 17, box.y + 8, 270, 33), "Başlamak için tıkla", label);
            }
        }
        /// <summary>
        /// Draws nothing while the motor is stopped. The body is 145 units wide and keeps the
        /// texture's aspect ratio. The blade centre (651, 471) and size 496 sit on a 940-unit-wide
        /// reference and are scaled by 145/940 ≈ 0.154. That puts the centre about (100, 73) from
        /// the body's corner and makes the blade about 76.5 square. The blade is drawn before the
        /// body, so the body covers it.
        /// </summary>
        private void DrawTool(float width)
        {
            if (saw.Motor <= 0) return;
            float bodyHeight = 145f * sawBody.height / sawBody.width;
            Rect body = new Rect(width - 145 - 29, 92, 145, bodyHeight);
            float ratio = body.width / 940f;
            Vector2 center = new Vector2(body.x + 651 * ratio, body.y + 471 * ratio);
            float size = 496f * ratio;
            DrawRotated(blade, new Rect(center.x - size / 2, center.y - size / 2, size, size), saw.BladeAngle);
            GUI.DrawTexture(body, sawBody);
        }
        private void DrawPortrait(float height)
        {
            // Jumping outranks cutting, which outranks idle.
            Texture face = player.IsJumping ? jumpFace : saw.Cutting ? workFace : idleFace;
            // Places the 109-high box 12 units above the controls panel. 209 = 65 + 23 + 12 + 109,
            // and 232 = 88 + 23 + 12 + 109; the armed rows add 48, as in DrawControls.
            float portraitHeight = (player.HasFacePoses ? 232f : 209f) + (player.Loadout != null ? 48f : 0f);
            Rect box = new Rect(24, height - portraitHeight, 115, 109);
            Fill(box, Background);
            if (player.IsJumping) Fill(new Rect(box.x, box.y, 3, box.height), Accent);
            GUI.DrawTexture(new Rect(box.x + 6, box.y + 4, box.width - 12, box.height - 8), face, ScaleMode.ScaleToFit);
        }
        /// <summary>
        /// Both bars are 173 units wide times a meter expected in 0–1. The meter is the saw motor,
        /// or the loadout's Charge when a gun is equipped.
        /// </summary>
        private void DrawStatus(float width)
        {
            Fill(new Rect(24, 24, 224, 75), Background); Fill(new Rect(24, 24, 3, 75), Accent);
            GUI.Label(new Rect(38, 32, 200, 24), title, heading);
            string objective = player.Loadout != null ? "Kasalar" : "Kesilen";
            GUI.Label(new Rect(38, 53, 200, 37), $"{objective}  {saw.CutCount} / {saw.TargetCount}", label);
            Fill(new Rect(width - 225, 24, 201, 56), Background);
            var loadout = player.Loadout;
            string mode = saw.Cutting ? "KESİLİYOR" : saw.Motor > 0f ? "HIZAR ÇALIŞIYOR" : "HIZAR HAZIR";
            float meter = saw.Motor;
            if (loadout != null)
            {
                // An equipped saw shows the cut side while running and its label while idle. A gun
                // shows the reload text, or its label with ammo and capacity.
                mode = loadout.IsSaw ? saw.Motor > 0f ? loadout.CutDirection : loadout.Label : loadout.IsReloading ? "DOLDURULUYOR" : $"{loadout.Label}  {loadout.Ammo}/{loadout.Capacity}";
                meter = loadout.IsSaw ? saw.Motor : loadout.Charge;
            }
            GUI.Label(new Rect(width - 211, 29, 172, 24), mode, heading);
            Fill(new Rect(width - 211, 59, 173, 5), new Color(.26f, .3f, .28f));
            Fill(new Rect(width - 211, 59, 173 * meter, 5), Active);
        }
        /// <summary>
        /// The panel sits 23 units above the bottom edge. Its height is 135, 88 or 65 depending on
        /// the face controls, plus 48 when armed. The two armed rows are anchored from the panel
        /// bottom (−53, −29), so they follow whichever face rows are shown. With the Rodin face and
        /// armed, the height is 183 and the rows land at y+130 and y+154.
        /// </summary>
        private void DrawControls(float height)
        {
            bool armed = player.Loadout != null;
            float controlsHeight = (player.UsesRodinFace ? 135f : player.HasFacePoses ? 88f : 65f) + (armed ? 48f : 0f);
            float y = height - controlsHeight - 23f;
            Fill(new Rect(24, y, 474, controlsHeight), Background);
            GUI.Label(new Rect(36, y + 5, 450, 24), "WASD  Yürü    Shift  Koş    Boşluk  Zıpla    Fare  Kamera", hint);
            string firstLine = armed ? "Sol tuş  Kullan    Sağ tuş  Nişan    R  Doldur    T  Hedefleri sıfırla" : "Sol tuş  Hızar    Tekerlek  Yakınlık    R  Sıfırla    Esc  Bırak";
            GUI.Label(new Rect(36, y + 32, 450, 24), firstLine, hint);
            if (player.UsesRodinFace)
            {
                GUI.Label(new Rect(36, y + 57, 450, 24), "Tab  Yüz kamerası    1  Otomatik    2  Gülümse    3  Gül    4  Şaşır", hint);
                GUI.Label(new Rect(36, y + 81, 450, 24), "5/6  Bakış    7/8  Tek gözle bakış    9/0  Tek göz kırp", hint);
                GUI.Label(new Rect(36, y + 105, 450, 24), "B  Gözleri kapat    N  Ağzı kapat    M  Ağzı aç", hint);
            }
            else if (player.HasFacePoses) GUI.Label(new Rect(36, y + 57, 450, 24), "1–9, 0, −, =  Yüz ifadeleri", hint);
            if (armed)
            {
                GUI.Label(new Rect(36, y + controlsHeight - 53, 450, 24), "Z  Testere    X  AK-47    C  Bazuka    Q/E  Kesim yönü", hint);
                GUI.Label(new Rect(36, y + controlsHeight - 29, 450, 24), "Ctrl  Eğil    G  Komik hareket", hint);
            }
        }
        /// <summary>
        /// Four 5x2 ticks leave a 3-unit gap around the centre. The crosshair turns green, and a
        /// progress bar for the aimed target appears, only when a target is aimed and either no
        /// loadout exists or the saw is equipped.
        /// </summary>
        private void DrawAim(float x, float y)
        {
            bool ready = saw.AimedTarget != null && (player.Loadout == null || player.Loadout.IsSaw);
            Color color = ready ? Active : Text;
            Fill(new Rect(x - 8, y - 1, 5, 2), color); Fill(new Rect(x + 3, y - 1, 5, 2), color);
            Fill(new Rect(x - 1, y - 8, 2, 5), color); Fill(new Rect(x - 1, y + 3, 2, 5), color);
            if (!ready) return;
            Fill(new Rect(x - 42, y + 16, 84, 5), Background);
            Fill(new Rect(x - 42, y + 16, 84 * saw.AimedTarget.Progress, 5), Active);
        }
        private void DrawStart(float width, float height)
        {
            var box = new Rect(width / 2 - 150, height / 2 - 38, 300, 76);
            Fill(box, Background); Fill(new Rect(box.x, box.y, 300, 3), Accent);
            GUI.Label(new Rect(box.x + 17, box.y + 10, 270, 31), "Başlamak için tıkla", label);
            GUI.Label(new Rect(box.x + 17, box.y + 45, 270, 25), player.Loadout != null ? "Z, X ve C ile ekipmanı değiştir." : "Ahşap kasalara yaklaş ve hızarı çalıştır.", hint);
        }
        /// <summary>
        /// Copies the skin's label style, so it inherits the skin's font and alignment.
        /// </summary>
        private static GUIStyle Style(int size, FontStyle weight, Color color) { var s = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = weight }; s.normal.textColor = color; return s; }
        /// <summary>
        /// Tints the white texture through GUI.color and then restores the colour, so later draws
        /// are unaffected.
        /// </summary>
        private static void Fill(Rect rect, Color color) { var old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }
        /// <summary>
        /// RotateAroundPivot multiplies into the current GUI.matrix, so the rotation composes with
        /// the HUD scale; restoring the old matrix undoes only the rotation.
        /// </summary>
        private static void DrawRotated(Texture texture, Rect destination, float angle) { var old = GUI.matrix; GUIUtility.RotateAroundPivot(angle, destination.center); GUI.DrawTexture(destination, texture, ScaleMode.ScaleToFit); GUI.matrix = old; }
    }

    /// <summary>
    /// The glyph table and atlas load once per domain and stay in statics. A failed load leaves an
    /// empty table and is not retried.
    /// </summary>
    internal static class WorkshopHudIcons
    {
        /// <summary>
        /// Indexed by ArmoryTool's numeric value in ForTool, and by position in ArmoryWeapon.All in
        /// ForMethod.
        /// </summary>
        private static readonly string[] ToolIcons = {
            "knife", "saw", "rifle", "launcher", "pistol", "carbine", "fists", "gear",
            "rollingpin", "slipper", "bag", "pitchfork", "hayfork", "shovel", "pickaxe",
            "sickle", "scythe", "slingshot", "hatchet", "hammer", "wrench", "breakaction",
            "overunder", "auto8", "pump8", "scope"
        };
        /// <summary>
        /// Paired by index with the SignatureStyle values cast from 0 upward.
        /// </summary>
        private static readonly string[] Personal =
            { "tea", "saw", "mallet", "tongs", "crowbar", "ladle", "spoon", "bead", "lug", "log", "branch", "mudshovel", "hoe", "pinecone", "quill", "perch", "bell", "staff" };
        private static Dictionary<string, Rect> coordinates;
        private static Texture2D atlas;
        private static Dictionary<string, string> methods;

        /// <summary>
        /// Signature and looted tools with a name resolve through the method table. Any other tool
        /// indexes ToolIcons, and values outside it fall back to "gear".
        /// </summary>
        internal static string ForTool(ArmoryTool tool, string name = null)
        {
            if ((tool == ArmoryTool.Signature || tool == ArmoryTool.Looted) && !string.IsNullOrEmpty(name))
                return ForMethod(name);
            int index = (int)tool;
            return index < 0 || index >= ToolIcons.Length ? "gear" : ToolIcons[index];
        }

        internal static string ForMethod(string name)
        {
            // Built on the first call. Later assignments overwrite earlier ones, so the four fixed
            // names at the end win over any identical weapon or signature names.
            if (methods == null)
            {
                methods = new Dictionary<string, string>(System.StringComparer.Ordinal);
                for (int i = 0; i < ArmoryWeapon.All.Length; i++) if (!string.IsNullOrEmpty(ArmoryWeapon.All[i].Name)) methods[ArmoryWeapon.All[i].Name] = ToolIcons[i];
                for (int i = 0; i < Personal.Length; i++)
                {
                    WorkshopSignature signature = WorkshopSignature.ForStyle((SignatureStyle)i);
                    if (!string.IsNullOrEmpty(signature.Gear.Name)) methods[signature.Gear.Name] = Personal[i];
                    // Both the signature's own name and its gear name map to the same personal
                    // glyph.
                    methods[signature.Name] = Personal[i];
                }
                methods["Cin Sal"] = "ghost";
                methods["Kangal ısırığı"] = "bite";
                methods["Kirpi dikenleri"] = "quill";
                methods["Yuvarlanan kütük"] = "log";
            }
            // A null or unknown name yields "knockout".
            return name != null && methods.TryGetValue(name, out string key) ? key : "knockout";
        }
        internal static bool Has(string key) { Load(); return coordinates.ContainsKey(key); }
        /// <summary>
        /// The glyph is drawn as a square of the rect's smaller side, centred in it. Nothing is
        /// drawn if the atlas is missing or the key is absent.
        /// </summary>
        internal static void Draw(Rect rect, string key)
        {
            Load();
            if (atlas == null || !coordinates.TryGetValue(key, out Rect uv)) return;
            float size = Mathf.Min(rect.width, rect.height);
            GUI.DrawTextureWithTexCoords(new Rect(rect.center - Vector2.one * (size * .5f), Vector2.one * size), atlas, uv, alphaBlend: true);
        }
        /// <summary>
        /// The index text starts with a "columns rows" line, followed by one key per line in
        /// row-major order from the top-left cell. Trim removes any trailing carriage returns. A
        /// repeated key keeps its last cell.
        /// </summary>
        private static void Load()
        {
            if (coordinates != null) return;
            coordinates = new Dictionary<string, Rect>(System.StringComparer.Ordinal);
            atlas = Resources.Load<Texture2D>("Hud/Glyphs");
            TextAsset index = Resources.Load<TextAsset>("Hud/GlyphIndex");
            if (index == null) return;
            string[] lines = index.text.Trim().Split('\n');
            string[] grid = lines[0].Split(' ');
            if (grid.Length != 2 || !int.TryParse(grid[0], out int columns) || !int.TryParse(grid[1], out int rows)) return;
            Vector2 size = new Vector2(1f / columns, 1f / rows);
            for (int i = 1; i < lines.Length; i++)
            {
                int cell = i - 1;
                // V is flipped because texture coordinates start at the bottom. With 8 columns and
                // 4 rows, cell 9 maps to x = 0.125 and y = 1 − 2·0.25 = 0.5.
                coordinates[lines[i].Trim()] = new Rect((cell % columns) * size.x, 1f - (cell / columns + 1) * size.y, size.x, size.y);
            }
        }
    }

    /// <summary>
    /// Holds per-tool ammo, cooldown, recoil and reload state. A projectile system, comic overlay
    /// and equipment pose are created in Awake and released in OnDestroy.
    /// </summary>
    public sealed class WorkshopLoadout : MonoBehaviour
    {
        internal enum Tool { Saw, Rifle, Launcher }
        private const int RifleCapacity = 12;
        private const float RifleCycle = 0.14f, RocketCycle = 0.71f;
        private const float RifleReload = 1.42f, RocketReload = 1.46f;
        [SerializeField] private Transform mount, electricSaw, rifle, launcher, disc, guard, axleDirection, rifleMuzzle, launcherMuzzle;
        [SerializeField] private Material effectMaterial;
        [SerializeField] private Mesh bulletModel, rocketModel;
        [SerializeField] private Material bulletMaterial, rocketMaterial, muzzleFire;
        private Quaternion discRest, guardRest;
        private Vector3 discAxis, guardAxis;
        private WorkshopProjectiles projectiles;
        private WorkshopEquipmentPose pose;
        private int rifleRounds = RifleCapacity, rockets = 1, cutSide = 1;
        private float cooldown, recoil, aimBlend, time, reloadTime;
        internal Tool Equipped { get; private set; }
        internal bool IsSaw => Equipped == Tool.Saw;
        internal bool Aiming { get; set; }
        internal float StanceAngle => Equipped == Tool.Rifle ? 40f : 47f;
        internal int Ammo => Equipped == Tool.Rifle ? rifleRounds : rockets;
        internal int Capacity => Equipped == Tool.Rifle ? RifleCapacity : 1;
        internal float ReloadProgress => reloadTime;
        internal bool IsReloading { get; private set; }
        internal WorkshopComic Comic { get; private set; }
        internal string Label => IsSaw ? "ELEKTRİKLİ TESTERE" : Equipped == Tool.Rifle ? "AK-47" : "BAZUKA";
        internal string CutDirection => cutSide >= 0 ? "SAĞ KESİM" : "SOL KESİM";
        /// <summary>
        /// While reloading this is the reload fraction. Otherwise it rises from 0 right after a
        /// shot to 1 when the cycle ends: a rifle shot sets cooldown to 0.14, so Charge starts at
        /// 0.
        /// </summary>
        internal float Charge => IsReloading ? reloadTime : 1f - Mathf.Clamp01(cooldown / Cycle);
        private float Cycle => Equipped == Tool.Rifle ? RifleCycle : RocketCycle;

        /// <summary>
        /// The axle direction is converted into each parent's local space, so the spin and guard
        /// rotations applied in SawAngles stay correct when the rig moves.
        /// </summary>
        private void Awake()
        {
            discRest = disc.localRotation; guardRest = guard.localRotation;
            Vector3 axis = (axleDirection.position - disc.position).normalized;
            discAxis = disc.parent.InverseTransformDirection(axis);
            guardAxis = guard.parent.InverseTransformDirection(axis);
            Comic = new WorkshopComic(gameObject);
            projectiles = new WorkshopProjectiles(transform, bulletModel, rocketModel, bulletMaterial, rocketMaterial, effectMaterial, muzzleFire, Comic);
            pose = new WorkshopEquipmentPose(transform, mount, rifle, launcher, launcherMuzzle, rocketModel, rocketMaterial);
            Select(Tool.Saw);
        }
        private void OnDestroy() { projectiles?.Release(); Comic?.Release(); }

        internal void Select(Tool choice)
        {
            // Reload and recoil reset only on an actual switch. Reselecting the same tool keeps an
            // ongoing reload.
            if (choice != Equipped) { IsReloading = false; reloadTime = 0; recoil = 0; }
            Equipped = choice;
            electricSaw.gameObject.SetActive(IsSaw); rifle.gameObject.SetActive(choice == Tool.Rifle); launcher.gameObject.SetActive(choice == Tool.Launcher);
        }
        internal void ChooseCutSide(int direction) { cutSide = direction < 0 ? -1 : 1; }
        internal void CancelEffects() { projectiles.Cancel(); cooldown = 0f; }
        /// <summary>
        /// Ignored for the saw, during a reload, or when already full. The reload starts at 0 with
        /// a click.
        /// </summary>
        internal void RequestReload() { if (IsSaw || IsReloading || Ammo >= Capacity) return; reloadTime = 0; IsReloading = true; projectiles.ReloadClick(); }

        /// <summary>
        /// Order matters here. Reload state is captured before UpdateReload, so a reload finishing
        /// this frame cannot also fire. Firing runs after pose.Apply, so the shot leaves from the
        /// muzzle's updated position.
        /// </summary>
        internal void Tick(bool held, Camera view, WorkshopSaw saw, float dt)
        {
            cooldown = Mathf.Max(0, cooldown - dt); recoil = Mathf.MoveTowards(recoil, 0, dt * (Equipped == Tool.Rifle ? 9.4f : 4.8f)); time += dt; Comic.Tick(dt);
            projectiles.Tick(saw, dt, null);
            // The saw runs only while it is equipped and the button is held.
            saw.Tick(IsSaw && held, dt);
            float previousReload = reloadTime; bool reloading = IsReloading;
            UpdateReload(dt);
            // A rocket shot sets cooldown to 0.71, so an empty launcher starts reloading by itself
            // about 0.25 s later.
            if (Equipped == Tool.Launcher && rockets == 0 && cooldown < .46f && !reloading) RequestReload();
            bool shoot = !IsSaw && held && cooldown <= 0 && !reloading;
            if (shoot && Ammo == 0) RequestReload();
            bool fire = shoot && !IsReloading && Ammo > 0;
            if (fire) recoil = 1;
            // Aim blends toward raised while a gun is held or aimed and not reloading, at 7 per
            // second, about 0.14 s for a full blend.
            float goal = !IsSaw && !IsReloading && (Aiming || held) ? 1 : 0;
            aimBlend = Mathf.MoveTowards(aimBlend, goal, dt * 7f);
            // Camera pitch is measured against the player's horizontal plane around the camera's
            // right axis, then clamped to −17..20 for the pose.
            float lookPitch = Vector3.SignedAngle(Vector3.ProjectOnPlane(view.transform.forward, transform.up), view.transform.forward, view.transform.right);
            Vector3 sawAngles = IsSaw ? SawAngles(saw) : Vector3.zero;
            // The magazine drops and clicks when the rifle reload crosses 46%, about 0.65 s into
            // its 1.42 s.
            if (reloading && Equipped == Tool.Rifle && previousReload < .46f && reloadTime >= .46f) { pose.DropMagazine(); projectiles.ReloadClick(); }
            Vector3 aimDirection = Vector3.ProjectOnPlane(view.transform.forward, Vector3.up);
            pose.Apply(Equipped, sawAngles, aimBlend, Mathf.Clamp(lookPitch, -17, 20), aimDirection, recoil, IsReloading ? reloadTime : 0, rockets > 0, dt);
            if (fire) Fire(view);
        }

        /// <summary>
        /// Sets the disc spin from the blade angle and opens the guard only while cutting, by up to
        /// −68° at full motor. Pitch follows contact height: a contact at local y 0.62 gives (0.92
        /// − 0.62)·32 = 9.6°. Sideways lean at full motor while cutting on the right side is 8 + 16
        /// = 24°, with a ±2.8° wobble.
        /// </summary>
        private Vector3 SawAngles(WorkshopSaw saw)
        {
            float pitch = 0, roll = 0, tilt = saw.Cutting ? 1 : 0;
            if (saw.Cutting)
            {
                Vector3 localContact = transform.InverseTransformPoint(saw.ContactPoint);
                Vector3 localNormal = transform.InverseTransformDirection(saw.ContactNormal);
                pitch = Mathf.Clamp((.92f - localContact.y) * 32f, -14, 14);
                roll = Mathf.Clamp(localNormal.x * 12f, -10, 10);
            }
            float sideways = cutSide * (saw.Motor * 8 + tilt * 16) + Mathf.Sin(time * 7) * tilt * 2.8f;
            disc.localRotation = Quaternion.AngleAxis(saw.BladeAngle, discAxis) * discRest;
            guard.localRotation = Quaternion.AngleAxis(-68 * tilt * saw.Motor, guardAxis) * guardRest;
            return new Vector3(pitch, roll, sideways);
        }

        /// <summary>
        /// Progress advances as a 0–1 fraction of the tool's reload time. Crossing 81% plays a
        /// click, and on the launcher also a comic pop. At 1 the tool refills and the reload ends.
        /// </summary>
        private void UpdateReload(float dt)
        {
            if (!IsReloading) return;
            float previous = reloadTime;
            reloadTime = Mathf.Clamp01(reloadTime + dt / (Equipped == Tool.Rifle ? RifleReload : RocketReload));
            if (previous < .81f && reloadTime >= .81f) { projectiles.ReloadClick(); if (Equipped == Tool.Launcher) Comic.Pop("ÇIT!", launcherMuzzle.position + Vector3.up * .32f, WorkshopComic.Mint); }
            if (reloadTime < 1) return;
            if (Equipped == Tool.Rifle) rifleRounds = RifleCapacity; else rockets = 1;
            IsReloading = false; reloadTime = 0;
        }
        /// <summary>
        /// Aims from the screen centre at the first non-trigger hit within 24 units, or the point
        /// 24 units along the ray. If that target is behind or barely ahead of the player (dot ≤
        /// 0.04) or nearly at the muzzle, the camera ray's direction is used instead.
        /// </summary>
        private void Fire(Camera view)
        {
            bool rocket = Equipped == Tool.Launcher; cooldown = Cycle;
            if (rocket) { rockets--; pose.ClearRocket(); } else rifleRounds--;
            Transform muzzle = rocket ? launcherMuzzle : rifleMuzzle;
            Ray aim = view.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));
            Vector3 target = aim.GetPoint(24); if (Physics.Raycast(aim, out RaycastHit viewHit, 24, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) target = viewHit.point;
            Vector3 direction = target - muzzle.position;
            if (Vector3.Dot(direction, transform.forward) <= 0.04f || direction.sqrMagnitude < 0.0001f) direction = aim.direction;
            projectiles.Fire(muzzle.position, direction.normalized, rocket);
        }
    }
}
