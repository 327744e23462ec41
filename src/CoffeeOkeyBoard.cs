/*
 * Builds a 3D Okey table view in Unity out of primitives parented under one root, which is turned
 * to the viewer's seat so that relative side 0 is always the viewer. The scene holds the viewer's
 * two-tier rack, three opponent racks of face-down tiles, four discard spots, the stock stacks,
 * the indicator and the finish plate. Sync is called every frame to mirror the session into these
 * objects. Hit turns a pointer ray into a Spot. Schedule queues Motion animations that StepMotions
 * plays one at a time, and Sync asks ApproachingRack, ApproachingDiscard and HasFinish so that
 * tiles still in flight stay hidden. Release cancels motions, restores the hidden preview objects
 * and destroys everything the board created.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
    /// <summary>
    /// Owns every object it creates; rack slot indices run from 0 to Slots - 1, and sides are
    /// counted relative to ownSeat.
    /// </summary>
    internal sealed class CoffeeOkeyBoard
    {
        /// <summary>
        /// Kinds of place that Hit can report. None only comes back as the default value of a
        /// missed Spot.
        /// </summary>
        internal enum Zone
        {
            None,
            Slot,
            Stock,
            Previous,
            Discard,
            Finish,
            Indicator
        }

        /// <summary>
        /// A hit target. Slot is a rack index for Zone.Slot and -1 for other zones built through
        /// the constructor.
        /// </summary>
        internal readonly struct Spot
        {
            internal readonly Zone Zone;
            internal readonly int Slot;

            internal Spot(Zone zone, int slot = -1)
            {
                Zone = zone;
                Slot = slot;
            }

            /// <summary>
            /// Both fields must match. A missed hit is default(Spot), which has Slot 0, so it is
            /// not Same as new Spot(Zone.None), which has Slot -1.
            /// </summary>
            internal bool Same(Spot other)
            {
                return Zone == other.Zone && Slot == other.Slot;
            }
        }

        /// <summary>
        /// One visible tile: a rounded shell, a face plate and two text meshes, all under its own
        /// root. It remembers the last face it drew so that repeated per-frame calls cost nothing.
        /// </summary>
        private sealed class Tile
        {
            private readonly CoffeeOkeyBoard board;
            private readonly Transform root;
            private readonly MeshRenderer shell;
            private readonly MeshRenderer face;
            private readonly TextMesh number;
            private readonly TextMesh mark;
            private bool lit;
            /// <summary>
            /// Starts at int.MinValue so that the first Face call never matches the cache, even for
            /// a face-down tile (-1).
            /// </summary>
            private int last = int.MinValue;
            private int lastJoker = -1;
            /// <summary>
            /// Index = number - 1, so a face number from 1 to 13 maps to its label without building
            /// a string each update.
            /// </summary>
            private static readonly string[] Numbers = {"1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12", "13"};

            /// <summary>
            /// Reads the board's materials, rounded mesh and font, so the board must assign those
            /// before it builds any Tile. Its constructor does this before the first tile is
            /// created.
            /// </summary>
            internal Tile(CoffeeOkeyBoard board, Transform parent, string label)
            {
                this.board = board;
                root = new GameObject(label).transform;
                root.SetParent(parent, false);
                shell = Block(root, "Taş gövdesi", Vector3.zero, new Vector3(.060f, .017f, .087f), board.ivory, board.rounded);
                face = Block(root, "Taş yüzü", new Vector3(0, .0095f, 0), new Vector3(.056f, .003f, .083f), board.ivory, board.rounded);
                number = board.Text(root, string.Empty, new Vector3(0, .0122f, .008f), .00615f, Color.black);
                mark = board.Text(root, string.Empty, new Vector3(0, .0122f, -.025f), .0027f, Color.black);
            }

            /// <summary>
            /// Position and rotation are local to the parent passed at construction, and the scale
            /// is uniform.
            /// </summary>
            internal void Place(Vector3 position, Quaternion rotation, float scale)
            {
                root.SetLocalPositionAndRotation(position, rotation);
                root.localScale = Vector3.one * scale;
            }

            /// <summary>
            /// tile &lt; 0 draws the green back with both labels blank. highlighted swaps the shell
            /// to the selected material. joker is passed to the rules to work out the shown face
            /// and whether the tile is wild.
            /// </summary>
            internal void Face(int tile, int joker, bool highlighted)
            {
                // All three inputs are unchanged, so materials and text already match. This lets
                // Sync call Face every frame without reassigning anything.
                if (tile == last && joker == lastJoker && highlighted == lit)
                {
                    return;
                }

                last = tile;
                lastJoker = joker;
                lit = highlighted;
                shell.sharedMaterial = highlighted ? board.selected : board.ivory;
                face.sharedMaterial = tile < 0 ? board.back : board.ivory;
                if (tile < 0)
                {
                    number.text = mark.text = string.Empty;
                    return;
                }

                int value = CoffeeOkeyRules.Face(tile, joker);
                bool falseOkey = CoffeeOkeyRules.Kind(tile) == CoffeeOkeyRules.FalseOkey;
                bool wild = CoffeeOkeyRules.IsJoker(tile, joker);
                // ColorOf must return 0 to 3, since Inks holds four colours.
                Color ink = Inks[CoffeeOkeyRules.ColorOf(value)];
                number.color = ink;
                // Except for the false Okey, Number must return 1 to 13, or the Numbers lookup goes
                // out of range.
                number.text = falseOkey ? "★" : Numbers[CoffeeOkeyRules.Number(value) - 1];
                mark.color = ink;
                // The small mark reads OKEY for a wild tile, SAHTE for the false Okey, and a dot
                // otherwise.
                mark.text = wild ? "OKEY" : falseOkey ? "SAHTE" : "•";
            }

            /// <summary>
            /// Checks activeSelf first, so calling this every frame does not toggle the object when
            /// nothing has changed.
            /// </summary>
            internal void Active(bool active)
            {
                if (root.gameObject.activeSelf != active)
                {
                    root.gameObject.SetActive(active);
                }
            }
        }

        /// <summary>
        /// Gives the seat rotations (through Seat) and receives hand targets during motions.
        /// </summary>
        private readonly CoffeeOkeyTable table;
        /// <summary>
        /// Parent of every created object. Turned to the viewer's seat, so all positions below are
        /// in viewer-relative space.
        /// </summary>
        private readonly Transform root;
        private readonly Material ivory;
        private readonly Material back;
        private readonly Material wood;
        private readonly Material ledge;
        private readonly Material brass;
        private readonly Material felt;
        private readonly Material hovered;
        private readonly Material selected;
        /// <summary>
        /// The built-in legacy runtime font, shared by all text meshes. Release does not destroy
        /// it.
        /// </summary>
        private readonly Font lettering;
        /// <summary>
        /// indicator shows the open indicator tile, carried follows the pointer during a drag, and
        /// flight is the single tile that StepMotions animates.
        /// </summary>
        private readonly Tile indicator;
        private readonly Tile carried;
        private readonly Tile flight;
        /// <summary>
        /// discardArea is the same renderer as discardRims[0]. stockArea, finishArea and
        /// indicatorArea are felt pads that Sync repaints on hover.
        /// </summary>
        private readonly MeshRenderer stockArea;
        private readonly MeshRenderer finishArea;
        private readonly MeshRenderer discardArea;
        private readonly MeshRenderer indicatorArea;
        private readonly Transform stockShell;
        private readonly Transform finishShell;
        private readonly TextMesh stockNumber;
        private readonly TextMesh takeMarker;
        /// <summary>
        /// Pending animations in Schedule order. Only currentMotion plays while inFlight is true.
        /// </summary>
        private readonly Queue<Motion> motions = new Queue<Motion>();
        /// <summary>
        /// Table children hidden at construction, each with its earlier active state so Release can
        /// restore it.
        /// </summary>
        private readonly List<(GameObject item, bool active)> preview = new List<(GameObject, bool)>();
        private readonly Tile[] hand = new Tile[Slots];
        /// <summary>
        /// Indexed by relative side 1 to 3. Index 0 is never filled, because the viewer's own tiles
        /// live in hand.
        /// </summary>
        private readonly Tile[][] concealed = new Tile[4][];
        private readonly Tile[] discards = new Tile[4];
        /// <summary>
        /// Enough for a 14-tile winning hand. Reveal fills them in meld order.
        /// </summary>
        private readonly Tile[] reveal = new Tile[14];
        private readonly MeshRenderer[] discardRims = new MeshRenderer[4];
        private readonly GameObject[] stacks = new GameObject[4];
        /// <summary>
        /// A world-space horizontal plane .991 above the root's position at construction. Dragged
        /// tiles sit where the pointer ray crosses it.
        /// </summary>
        private readonly Plane dragPlane;
        private readonly Mesh rounded;
        private readonly Transform contactCue;
        private readonly Material contactPaint;
        private readonly AudioSource contactSound;
        private readonly AudioClip[] contactClips;
        /// <summary>
        /// Labels for stock counts 0 to 48, built once, so StockCount must stay in that range.
        /// </summary>
        private static readonly string[] StockLabels = CreateStockLabels();
        private Motion currentMotion;
        private float motionTime;
        private bool inFlight;
        /// <summary>
        /// contactPlayed makes the landing sound and cue fire once per motion. contactAge drives
        /// the cue fade.
        /// </summary>
        private bool contactPlayed;
        private float contactAge;
        private int ownSeat;
        /// <summary>
        /// Slots 0 to 9 form the far, higher tier and slots 10 to 19 the near, lower tier.
        /// </summary>
        internal const int Columns = 10;
        internal const int Slots = 20;
        /// <summary>
        /// Horizontal slot spacing. Column 0 sits at (0 - 4.5) * .073 = -.3285 and column 9 at
        /// +.3285.
        /// </summary>
        private const float Step = .073f;
        private const float NearRow = -.381f;
        private const float FarRow = -.282f;
        /// <summary>
        /// Tile ink colours indexed by CoffeeOkeyRules.ColorOf.
        /// </summary>
        private static readonly Color[] Inks =
        {
            new Color(.63f, .13f, .10f),
            new Color(.56f, .33f, .01f),
            new Color(.09f, .28f, .56f),
            new Color(.12f, .13f, .12f)
        };
        private static readonly Quaternion Flat = Quaternion.identity;
        /// <summary>
        /// Rack tiles and the rack face lean back 23 degrees about the x axis.
        /// </summary>
        private static readonly Quaternion Tilt = Quaternion.Euler(-23, 0, 0);
        /// <summary>
        /// Centres, in root space, of the stock pile, the finish plate and the indicator tile.
        /// </summary>
        private static readonly Vector3 Deck = new Vector3(-.159f, .797f, .072f);
        private static readonly Vector3 Cap = new Vector3(.159f, .797f, .072f);
        private static readonly Vector3 OpenTile = new Vector3(0, .800f, .072f);

        /// <summary>
        /// The order of steps matters. The font, mesh and materials come first because every Tile
        /// and Text reads them. SetSeat then fixes ownSeat before any seat-relative layout or Sync.
        /// </summary>
        internal CoffeeOkeyBoard(CoffeeOkeyTable table, int seat)
        {
            this.table = table;
            root = new GameObject("Okey · canlı masa").transform;
            root.SetParent(table.transform, false);
            lettering = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            rounded = RoundedBlock();
            ivory = Material("Krem taş", new Color(.98f, .91f, .75f), .23f);
            back = Material("Taş sırtı", new Color(.15f, .29f, .23f), .28f);
            wood = Material("Koyu ceviz", new Color(.26f, .135f, .081f), .32f);
            ledge = Material("Istaka iç yüzü", new Color(.47f, .29f, .163f), .31f);
            brass = Material("Pirinç şerit", new Color(.66f, .46f, .25f), .34f);
            felt = Material("Taş bırakma yüzeyi", new Color(.15f, .31f, .23f), .14f);
            hovered = Material("Erişilebilir taş alanı", new Color(.26f, .40f, .23f), .21f);
            selected = Material("Seçili taş", new Color(1, .71f, .26f), .27f);
            // Only direct children of the table are scanned, and the board's own root is skipped.
            foreach (Transform item in table.transform)
            {
                if (item != root && IsPreview(item.name))
                {
                    preview.Add((item.gameObject, item.gameObject.activeSelf));
                    item.gameObject.SetActive(false);
                }
            }
            dragPlane = new Plane(Vector3.up, root.position + Vector3.up * .991f);
            SetSeat(seat);
            Rack();
            for (int slot = 0; slot < Slots; slot++)
            {
                hand[slot] = new Tile(this, root, "Istaka taşı");
            }
            // Opponent sides 1 to 3. Each rack shell is turned -90 degrees per side, so all share
            // one local layout.
            for (int side = 1; side < 4; side++)
            {
                var shell = new GameObject("Rakip ıstakası").transform;
                shell.SetParent(root, false);
                shell.localRotation = SeatRotation(side);
                Block(shell, "Rakip ıstakası ahşabı", new Vector3(0, .795f, -.343f), new Vector3(.478f, .029f, .081f), wood, rounded);
                Block(shell, "Rakip ıstakası koruması", new Vector3(0, .825f, -.315f), new Vector3(.474f, .053f, .021f), ledge, rounded);
                Block(shell, "Istaka kenar kaplaması", new Vector3(0, .841f, -.304f), new Vector3(.450f, .003f, .0025f), brass, rounded);
                concealed[side] = new Tile[15];
                for (int item = 0; item < 15; item++)
                {
                    var tile = new Tile(this, shell, "Kapalı rakip taşı");
                    // Fifteen tiles centred on item 7: item 0 sits at x = -.1995 and item 14 at
                    // +.1995.
                    float x = (item - 7) * .0285f;
                    tile.Place(new Vector3(x, .835f, -.345f), Quaternion.Euler(-64, 0, 0), .52f);
                    // Face-down: these tiles never show a face. Sync only toggles how many are
                    // active.
                    tile.Face(-1, -1, false);
                    concealed[side][item] = tile;
                }
            }
            // One felt rim and one last-discard tile per relative side. Side 0 is the viewer's own
            // drop spot.
            for (int side = 0; side < 4; side++)
            {
                Vector3 point = DropPosition(side);
                var area = Block(root, "Atılan taş yeri", point + Vector3.down * .016f, new Vector3(.064f, .006f, .080f), felt, null);
                area.transform.localRotation = SeatRotation(side);
                discardRims[side] = area;
                discards[side] = new Tile(this, root, "Son atılan taş");
                discards[side].Place(point, Flat, .84f);
            }
            // Aliases the viewer's rim, so the Paint of discardArea in Sync runs after the rim
            // loop and decides that rim's final material.
            discardArea = discardRims[0];
            stockArea = Block(root, "Taş çekme alanı", Deck + Vector3.down * .018f, new Vector3(.127f, .0075f, .089f), felt, null);
            indicatorArea = Block(root, "Gösterge alanı", OpenTile + Vector3.down * .018f, new Vector3(.072f, .006f, .091f), felt, null);
            finishArea = Block(root, "Bitiş alanı", Cap + Vector3.down * .016f, new Vector3(.118f, .009f, .090f), felt, null);
            Block(root, "Bitiş plakasının pirinç önü", Cap + new Vector3(0, -.011f, -.043f), new Vector3(.114f, .004f, .004f), brass, null)
                .shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            stockShell = new GameObject("Ortadaki taşlar").transform;
            stockShell.SetParent(root, false);
            finishShell = new GameObject("Bitiş yazısı").transform;
            finishShell.SetParent(root, false);
            Text(finishShell, "BİTİR", Cap + new Vector3(0, -.004f, .005f), .0043f, new Color(.99f, .88f, .62f));
            Text(root, "AT", DropPosition(0) + new Vector3(.061f, -.002f, 0), .0035f, new Color(.91f, .81f, .58f));
            Text(root, "GÖSTERGE", OpenTile + new Vector3(0, 0, .059f), .0028f, new Color(.91f, .81f, .58f));
            // Four stacks laid out as a 2x2 grid around Deck. Item 0 sits at offset (-.5, -.5) and
            // item 3 at (.5, .5), scaled by .055 across and .038 deep.
            for (int item = 0; item < stacks.Length; item++)
            {
                Transform stack = new GameObject("Kapalı taş yığını").transform;
                stack.SetParent(stockShell, false);
                Vector2 position = new Vector2(item % 2 - .5f, item / 2 - .5f);
                stack.localPosition = Deck + new Vector3(position.x * .055f, 0, position.y * .038f);
                // Three ivory layers, each topped with a green back strip .0037 above it, so the
                // stack reads as face-down tiles.
                for (int layer = 0; layer < 3; layer++)
                {
                    Block(stack, "Kapalı taş katı", new Vector3(0, layer * .007f, 0), new Vector3(.049f, .0063f, .032f), ivory, null);
                    Block(stack, "Yeşil taş sırtı", new Vector3(0, layer * .007f + .0037f, 0), new Vector3(.044f, .0015f, .027f), back, null);
                }
                stacks[item] = stack.gameObject;
            }
            stockNumber = Text(stockShell, string.Empty, Deck + new Vector3(0, .033f, -.003f), .0047f, new Color(.99f, .88f, .64f));
            Block(stockShell, "Taş sayacı plakası", Deck + new Vector3(0, .030f, -.002f), new Vector3(.052f, .002f, .027f), felt, null);
            Text(stockShell, "ÇEK", Deck + new Vector3(0, .003f, -.058f), .0032f, new Color(.99f, .88f, .64f));
            // The AL marker is only positioned and shown by Sync, beside the previous player's
            // discard.
            takeMarker = Text(root, "AL", Vector3.zero, .0033f, new Color(1, .82f, .40f));
            indicator = new Tile(this, root, "Açık gösterge");
            indicator.Place(OpenTile, Flat, .88f);
            carried = new Tile(this, root, "Sürüklenen taş");
            carried.Active(false);
            flight = new Tile(this, root, "Hareket eden okey taşı");
            flight.Active(false);
            (contactCue, contactPaint, contactSound, contactClips) = CreateContactCue();
            for (int item = 0; item < reveal.Length; item++)
            {
                reveal[item] = new Tile(this, root, "Açılan elin taşı");
                reveal[item].Active(false);
            }
        }

        /// <summary>
        /// Later calls also turn the whole scene, because every part is a child of root. Relative
        /// side s then means seat (ownSeat + s) % 4.
        /// </summary>
        internal void SetSeat(int seat)
        {
            ownSeat = seat;
            root.rotation = table.Seat(seat).rotation;
        }

        /// <summary>
        /// Exact name matches against the table's children.
        /// </summary>
        private static bool IsPreview(string name)
        {
            return name == "Ahşap okey ıstakası" || name == "Kapalı okey taşı" || name == "Taş sırtı" ||
                   name == "Açık gösterge taşı" || name == "6";
        }

        /// <summary>
        /// Builds two tiers, each a tilted face, a walnut lip, a brass strip and two legs at x =
        /// ±.362.
        /// </summary>
        private void Rack()
        {
            for (int tier = 0; tier < 2; tier++)
            {
                // Takes only the tier's height and depth, and x is zeroed so each tier is centred.
                Vector3 point = RackPosition(tier * Columns);
                point.x = 0;
                Block(root, "Eğimli ahşap ıstaka yüzü", point - Vector3.up * .015f, new Vector3(.758f, .023f, .100f), ledge, rounded)
                    .transform.localRotation = Tilt;
                Block(root, "Ceviz ıstaka dudağı", point + new Vector3(0, -.016f, -.047f), new Vector3(.766f, .022f, .017f), wood, rounded);
                Block(root, "Istaka pirinç kenarı", point + new Vector3(0, -.004f, -.054f), new Vector3(.752f, .003f, .004f), brass, null);
                for (int side = -1; side <= 1; side += 2)
                {
                    Block(root, "Istaka yan ayağı", point + new Vector3(side * .362f, -.038f, .013f), new Vector3(.053f, .053f, .104f), wood, rounded);
                }
            }
        }

        /// <summary>
        /// Lays the table out from the game each frame. The dragged tile and tiles still flying
        /// are left to the carried and flight tiles.
        /// </summary>
        internal void Sync(CoffeeOkeySession game, int[] rack, int selected, Spot over, int dragged, Ray pointerRay)
        {
            // rack must hold at least Slots entries, and a negative entry means an empty slot.
            int joker = game.Joker;
            for (int slot = 0; slot < Slots; slot++)
            {
                int tile = rack[slot];
                // A tile is hidden while it is being dragged or while a draw motion is still
                // bringing it to the rack, so it never appears twice.
                bool shown = tile >= 0 && tile != dragged && !ApproachingRack(tile);
                hand[slot].Active(shown);
                if (shown)
                {
                    // The selected or hovered tile stands a little proud of the rack.
                    bool raised = tile == selected || over.Zone == Zone.Slot && over.Slot == slot;
                    hand[slot].Place(RackPosition(slot) + Vector3.up * (raised ? .012f : 0), Tilt, 1);
                    hand[slot].Face(tile, joker, tile == selected);
                }
            }
            float distance = 0;
            // No carried tile when nothing is dragged or the ray does not reach the drag plane,
            // for example when it runs parallel to it.
            bool carrying = dragged >= 0 && dragPlane.Raycast(pointerRay, out distance);
            carried.Active(carrying);
            if (carrying)
            {
                // The hit point is in world space but Place sets a local position, so it is
                // converted into root space.
                carried.Place(root.InverseTransformPoint(pointerRay.GetPoint(distance)), Flat, 1);
                carried.Face(dragged, joker, true);
            }
            for (int side = 1; side < 4; side++)
            {
                // Opponent seat for relative side s. With ownSeat 2, side 1 is seat 3. Counts
                // above 15 show all 15 tiles, and zero or less hides them all.
                int count = game.Count((ownSeat + side) % 4);
                for (int item = 0; item < concealed[side].Length; item++)
                {
                    concealed[side][item].Active(item < count);
                }
            }
            // Relative side of the player before the current turn. With Turn 1 and ownSeat 0: (1 -
            // 0 + 3) % 4 = 0, the viewer.
            int prior = RelativePrior(game);
            for (int side = 0; side < 4; side++)
            {
                int seat = (ownSeat + side) % 4;
                int tile = game.LastDiscard(seat);
                // A discard still on its way shows only once its motion has landed.
                bool shown = tile >= 0 && !ApproachingDiscard(seat, tile);
                discards[side].Active(shown);
                if (shown)
                {
                    discards[side].Face(tile, joker, false);
                }
                // Only the previous player's rim lights up, and only when the pointer is over the
                // Previous zone.
                Paint(discardRims[side], side == prior && over.Zone == Zone.Previous);
            }
            Paint(discardArea, over.Zone == Zone.Discard);
            Paint(stockArea, over.Zone == Zone.Stock);
            Paint(finishArea, over.Zone == Zone.Finish);
            Paint(indicatorArea, over.Zone == Zone.Indicator);
            // AL marks the previous discard while the viewer may take it.
            bool take = game.Turn == ownSeat && game.AvailableDiscard >= 0 &&
                !ApproachingDiscard((game.Turn + 3) % 4, game.AvailableDiscard);
            takeMarker.gameObject.SetActive(take);
            if (take)
            {
                // Uses the same offset as the AT label on the viewer's spot, placed beside the
                // previous player's drop spot.
                takeMarker.transform.localPosition = DropPosition(prior) + new Vector3(.061f, -.002f, 0);
            }
            // True while a Finish motion is queued or flying.
            bool finishing = HasFinish;
            // Once the hand is over, the centre clears for the winner's tiles.
            bool open = !game.Ended || finishing;
            indicator.Active(open);
            // Face is updated even while the indicator is hidden, which keeps its cache current.
            indicator.Face(game.Indicator, joker, false);
            stockShell.gameObject.SetActive(open);
            finishShell.gameObject.SetActive(open);
            stockNumber.text = StockLabels[game.StockCount];
            for (int item = 0; item < stacks.Length; item++)
            {
                // Each stack stands for twelve of the 48 tiles left after the deal.
                stacks[item].SetActive(game.StockCount > item * 12);
            }
            Reveal(game, finishing);

            // Hovered pads use the hovered material and all others the plain felt.
            void Paint(MeshRenderer area, bool lit)
            {
                area.sharedMaterial = lit ? hovered : felt;
            }
        }

        /// <summary>
        /// Lays the winner's melds in a row in the centre once the hand has ended and no Finish
        /// motion is pending. Every other reveal tile is hidden.
        /// </summary>
        private void Reveal(CoffeeOkeySession game, bool finishing)
        {
            int count = 0;
            if (game.Ended && game.Winner >= 0 && !finishing && game.ShownHand != null)
            {
                int[][] melds = game.ShownHand;
                // Centres the row. With 3 melds the width is .546 + 2 * .011 = .568, so the first
                // tile starts at -.284 + .0195 = -.2645.
                float x = -(.546f + Mathf.Max(0, melds.Length - 1) * .011f) * .5f + .0195f;
                foreach (int[] meld in melds)
                {
                    foreach (int tile in meld)
                    {
                        // reveal holds 14 tiles, so the melds together must not hold more than 14.
                        Tile shown = reveal[count++];
                        shown.Active(true);
                        shown.Place(new Vector3(x, .802f, .077f), Flat, .625f);
                        shown.Face(tile, game.Joker, false);
                        x += .039f;
                    }
                    // Adds an extra .011 gap between melds on top of the .039 tile pitch.
                    x += .011f;
                }
            }
            while (count < reveal.Length)
            {
                reveal[count].Active(false);
                count++;
            }
        }

        /// <summary>
        /// Returns the nearest zone the pointer ray crosses, or default(Spot) when it misses
        /// everything.
        /// </summary>
        internal Spot Hit(Ray world, CoffeeOkeySession game, bool touch, bool dragging)
        {
            // Works in root space because every test box below is axis-aligned there.
            Ray ray = new Ray(root.InverseTransformPoint(world.origin), root.InverseTransformDirection(world.direction));
            Spot hit = default;
            float nearest = float.PositiveInfinity;
            // Touch input grows every box by .016 on each axis, so fingers can hit more easily.
            float allowance = touch ? .016f : 0;
            void Test(Zone zone, int slot, Vector3 center, Vector3 size)
            {
                // Keeps the closest intersection, so overlapping boxes resolve to whichever is
                // nearer the pointer.
                if (new Bounds(center, size).IntersectRay(ray, out float distance) && distance < nearest)
                {
                    nearest = distance;
                    hit = new Spot(zone, slot);
                }
            }
            for (int slot = 0; slot < Slots; slot++)
            {
                // Rack slots are tested even after the game ends, so rearranging stays possible.
                Test(Zone.Slot, slot, RackPosition(slot) + Vector3.up * .015f, new Vector3(Step, .079f, .103f) + Vector3.one * allowance);
            }
            if (!game.Ended)
            {
                // During a drag only drop targets remain: rack slots, Finish and Discard.
                if (!dragging)
                {
                    Test(Zone.Stock, -1, Deck + Vector3.up * .012f, new Vector3(.133f, .071f, .105f) + Vector3.one * allowance);
                    Test(Zone.Indicator, -1, OpenTile, new Vector3(.075f, .058f, .095f) + Vector3.one * allowance);
                    if (game.AvailableDiscard >= 0)
                    {
                        // The previous discard is only a target when one is available, and it uses
                        // a .085 cube at the previous player's spot.
                        Test(Zone.Previous, -1, DropPosition(RelativePrior(game)), Vector3.one * (.085f + allowance));
                    }
                }
                Test(Zone.Finish, -1, Cap, new Vector3(.124f, .062f, .099f) + Vector3.one * allowance);
                Test(Zone.Discard, -1, DropPosition(0) + Vector3.right * .021f, new Vector3(.115f, .058f, .099f) + Vector3.one * allowance);
            }
            return hit;
        }

        private int RelativePrior(CoffeeOkeySession game)
        {
            // The +3 keeps the operand non-negative for C#'s % operator. Turn 0 with ownSeat 0
            // gives 3.
            return (game.Turn - ownSeat + 3) % 4;
        }

        /// <summary>
        /// Converts a move into a Motion and queues it. Draw and Take fly from the table to the
        /// hand, and all other kinds fly from the hand to the table.
        /// </summary>
        internal void Schedule(CoffeeOkeyMove move, int oldSlot, int newSlot)
        {
            // Relative side of the moving seat, with +4 keeping the value non-negative.
            int side = (move.seat - ownSeat + 4) % 4;
            Quaternion tableAngle = SeatRotation(side);
            Quaternion handAngle = side == 0 ? Tilt : tableAngle * Quaternion.Euler(-64, 0, 0);
            // For the viewer, the tile flies to or from newSlot, then oldSlot, and falls back to
            // slot 4. For opponents it uses a fixed point on their rack, turned to their side.
            Vector3 handPoint = side == 0
                ? RackPosition(newSlot >= 0 ? newSlot : (oldSlot >= 0 ? oldSlot : 4))
                : tableAngle * new Vector3(.081f, .851f, -.351f);
            float handScale = side == 0 ? 1 : .62f;
            bool draw = move.kind == CoffeeOkeyMoveKind.Draw || move.kind == CoffeeOkeyMoveKind.Take;
            // Finish lands above the cap, Show lands beside the indicator, and everything else
            // lands on the mover's drop spot.
            Vector3 tablePoint = move.kind == CoffeeOkeyMoveKind.Finish
                ? Cap + Vector3.up * .025f
                : move.kind == CoffeeOkeyMoveKind.Show
                    ? OpenTile + new Vector3(.058f, .032f, -.006f)
                    : DropPosition(side);
            if (draw)
            {
                // A Take starts on the spot of the seat given in move.from. A Draw starts just
                // above the stock.
                Vector3 source = move.kind == CoffeeOkeyMoveKind.Take
                    ? DropPosition((move.from - ownSeat + 4) % 4)
                    : Deck + new Vector3(0, .029f, .011f);
                // The .84 table scale matches the scale of the discard tiles.
                motions.Enqueue(new Motion(move, source, handPoint, Flat, handAngle, .84f, handScale, true));
            }
            else
            {
                motions.Enqueue(new Motion(move, handPoint, tablePoint, handAngle, Flat, handScale, .84f, false));
            }
        }

        /// <summary>
        /// Call once per frame. It fades the contact cue, starts the next queued motion when idle,
        /// and poses the flight tile and the player's hand.
        /// </summary>
        internal void StepMotions(float dt, int joker)
        {
            FadeContact(dt);
            if (!inFlight)
            {
                if (motions.Count == 0)
                {
                    return;
                }
                currentMotion = motions.Dequeue();
                motionTime = 0;
                contactPlayed = false;
                inFlight = true;
            }
            Motion motion = currentMotion;
            motionTime += dt;
            // Draws take .385 s and other motions .350 s. time is the 0 to 1 progress through the
            // motion.
            float duration = motion.Draw ? .385f : .350f;
            float time = Mathf.Clamp01(motionTime / duration);
            // Plays the landing sound and cue once, at 88% progress.
            if (!contactPlayed && time >= .88f)
            {
                contactPlayed = true;
                SettleContact(motion);
            }
            // On completion the flight tile is hidden and the hand target cleared. Sync then shows
            // the real tile because the motion is no longer in flight.
            if (time >= 1)
            {
                flight.Active(false);
                table.SetHandTarget(motion.Move.seat, null, 0);
                inFlight = false;
                return;
            }
            // Phases: the lift runs over 0 to .23, the travel over .23 to .91, and the settle bump
            // over .88 to .98.
            float raised = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0, .23f, time));
            float moved = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.23f, .91f, time));
            // The arc peaks at mid-travel. At time .57, moved = .5 and a draw rises .14.
            float arc = Mathf.Sin(moved * Mathf.PI) * (motion.Draw ? .14f : .115f);
            float settle = Mathf.InverseLerp(.88f, .98f, time);
            float bump = Mathf.Sin(settle * Mathf.PI) * (1 - settle);
            Vector3 point = Vector3.Lerp(motion.From, motion.To, moved) + Vector3.up * (arc + bump * .017f);
            // Faces shown: the own draw after .56, and a Take from the start. Hidden: an
            // opponent's Draw throughout, an opponent's Take in its last stretch, and an
            // opponent's outgoing tile until moved reaches .32.
            bool knowsFace = motion.Move.kind != CoffeeOkeyMoveKind.Draw || time > .56f;
            if (motion.Move.kind == CoffeeOkeyMoveKind.Draw && motion.Move.seat != ownSeat)
            {
                knowsFace = false;
            }
            if (motion.Draw && motion.Move.seat != ownSeat && moved > .76f)
            {
                knowsFace = false;
            }
            if (!motion.Draw && motion.Move.seat != ownSeat && moved < .32f)
            {
                knowsFace = false;
            }
            flight.Face(knowsFace ? motion.Move.tile : -1, joker, false);
            float tilt = bump * 11;
            // Adds a tilt of bump * 11 degrees and a roll of arc * 113 degrees, about 15.8 degrees
            // at the peak of a draw.
            Quaternion angle = Quaternion.Slerp(motion.FromAngle, motion.ToAngle, moved) *
                Quaternion.Euler(tilt, 0, arc * 113);
            flight.Place(point, angle, Mathf.Lerp(motion.FromScale, motion.ToScale, moved));
            // The tile stays hidden for the first 17%, while the hand is still reaching for it.
            flight.Active(time >= .17f);
            // The hand point drops from .10 to .03 above the tile as the lift completes, and its
            // weight fades out over .87 to 1.
            Vector3 raisedPoint = point + Vector3.up * (.030f + .070f * (1 - raised));
            float handAmount = raised * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.87f, 1, time)));
            table.SetHandTarget(motion.Move.seat, root.TransformPoint(raisedPoint), handAmount);
        }

        /// <summary>
        /// Drops every pending and current motion at once. Afterwards the Approaching checks return
        /// false, so Sync shows the real tiles straight away.
        /// </summary>
        internal void CancelMotions()
        {
            if (inFlight)
            {
                table.SetHandTarget(currentMotion.Move.seat, null, 0);
            }
            inFlight = false;
            motions.Clear();
            flight.Active(false);
            contactCue.gameObject.SetActive(false);
            contactSound.Stop();
        }

        /// <summary>
        /// Builds the landing highlight (four L-shaped corner marks on an unlit material) and a
        /// mostly 3D audio source with three synthesised clips.
        /// </summary>
        private (Transform area, Material paint, AudioSource source, AudioClip[] clips) CreateContactCue()
        {
            var area = new GameObject("Okey · taş temas vurgusu").transform;
            area.SetParent(root, false);
            var material = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color"))
            {
                name = "Keçe üzerinde taş teması",
                color = new Color(.67f, .54f, .29f)
            };
            // Item i goes to corner (±.035, ±.043). Each corner gets one short bar along x and one
            // along z, both shifted inward.
            for (int item = 0; item < 4; item++)
            {
                int horizontalSide = item % 2 == 0 ? -1 : 1;
                int verticalSide = item < 2 ? -1 : 1;
                Vector3 glow = new Vector3(horizontalSide * .035f, 0, verticalSide * .043f);
                MeshRenderer horizontal = Block(area, "Kısa ışık izi", glow + Vector3.left * (horizontalSide * .006f), new Vector3(.016f, .0009f, .0022f), material);
                MeshRenderer vertical = Block(area, "Kısa ışık izi", glow + Vector3.back * (verticalSide * .007f), new Vector3(.0022f, .0009f, .017f), material);
                horizontal.shadowCastingMode = vertical.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            area.gameObject.SetActive(false);
            var source = new GameObject("Okey · taş temas sesi").AddComponent<AudioSource>();
            source.transform.SetParent(root, false);
            source.playOnAwake = false;
            source.spatialBlend = .88f;
            source.dopplerLevel = 0;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = .65f;
            source.maxDistance = 4.25f;
            source.priority = 118;
            // Clip order matters: SettleContact uses index 0 for draws, 1 for ordinary placements
            // and 2 for Finish.
            var clips = new[] { CeramicTap("Istakaya taş koyma", .75f, .105f),
                CeramicTap("Keçeye taş bırakma", 1, .088f), CeramicTap("Bitirme taşı", 1.12f, .16f) };
            return (area, material, source, clips);
        }

        private void SettleContact(Motion motion)
        {
            // Draws (including Take) use clip 0, Finish uses clip 2, and other moves use clip 1.
            int sound = motion.Draw ? 0 : motion.Move.kind == CoffeeOkeyMoveKind.Finish ? 2 : 1;
            contactSound.transform.localPosition = motion.To;
            // Pitch varies with move id modulo 7, from .94 up to 1.06, so repeated moves sound
            // slightly different.
            contactSound.pitch = .94f + motion.Move.id % 7 * .02f;
            contactSound.PlayOneShot(contactClips[sound], motion.Draw ? .19f : .27f);
            // Draws and Show moves make only a sound. The corner cue marks tiles landing on the
            // table.
            if (motion.Draw || motion.Move.kind == CoffeeOkeyMoveKind.Show)
            {
                return;
            }
            contactAge = 0;
            contactCue.SetLocalPositionAndRotation(motion.To + Vector3.down * .012f, SeatRotation((motion.Move.seat - ownSeat + 4) % 4));
            contactCue.localScale = Vector3.one;
            contactCue.gameObject.SetActive(true);
            // Applies the starting colour and scale now, before the next frame.
            FadeContact(0);
        }

        /// <summary>
        /// Over .19 s the cue grows from 1 to 1.22 and fades from gold towards felt green. At full
        /// progress it is deactivated, and that stops further updates.
        /// </summary>
        private void FadeContact(float dt)
        {
            if (!contactCue.gameObject.activeSelf)
            {
                return;
            }
            contactAge += dt;
            float progress = Mathf.Clamp01(contactAge / .19f);
            contactCue.gameObject.SetActive(progress < 1);
            contactCue.localScale = Vector3.one * Mathf.Lerp(1, 1.22f, progress);
            contactPaint.color = Color.Lerp(new Color(.65f, .51f, .275f), new Color(.15f, .27f, .19f), progress);
        }

        /// <summary>
        /// Synthesises a mono clip at 24 kHz: two decaying sines scaled by tone plus decaying
        /// noise. A .105 s clip has roughly 2520 samples.
        /// </summary>
        private static AudioClip CeramicTap(string label, float tone, float duration)
        {
            const int rate = 24000;
            var samples = new float[Mathf.CeilToInt(duration * rate)];
            // The fixed seed gives every clip, on every run, the same noise pattern.
            var random = new System.Random(6169);
            // Sample 0 stays silent. The loop starts at 1 and ramps in over the first 19 samples.
            for (int item = 1; item < samples.Length; item++)
            {
                float time = item / (float)rate;
                float clack = Mathf.Exp(-time * 88) * Mathf.Sin(time * Mathf.PI * 2 * 278 * tone) * .23f;
                float glaze = Mathf.Exp(-time * 138) * Mathf.Sin(time * Mathf.PI * 2 * 1360 * tone) * .25f;
                float dust = (float)(random.NextDouble() * 2 - 1) * Mathf.Exp(-time * 298) * .14f;
                // The last clamp fades the final 20 ms down to silence, so the clip ends without a
                // click.
                samples[item] = (clack + glaze + dust) * Mathf.Min(1, item / 19f) *
                    Mathf.Clamp01((duration - time) / .020f);
            }
            var clip = AudioClip.Create(label, samples.Length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// True if a Discard of this tile by this seat is flying or queued. &amp;&amp; binds
        /// tighter than ||.
        /// </summary>
        internal bool ApproachingDiscard(int seat, int tile)
        {
            return inFlight && Drops(currentMotion, seat, tile) || QueuedDiscard(seat, tile);
        }

        private bool QueuedDiscard(int seat, int tile)
        {
            foreach (Motion motion in motions)
            {
                if (Drops(motion, seat, tile))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches only Discard moves. Finish or Show moves of the same tile do not count.
        /// </summary>
        private static bool Drops(Motion motion, int seat, int tile)
        {
            return motion.Move.kind == CoffeeOkeyMoveKind.Discard && motion.Move.seat == seat && motion.Move.tile == tile;
        }

        /// <summary>
        /// True while a Draw or Take for the viewer's seat is bringing this tile to the rack. Sync
        /// uses this to keep the slot empty until the tile lands.
        /// </summary>
        internal bool ApproachingRack(int tile)
        {
            bool Arrives(Motion motion)
            {
                return motion.Draw && motion.Move.seat == ownSeat && motion.Move.tile == tile;
            }
            if (inFlight && Arrives(currentMotion))
            {
                return true;
            }
            foreach (Motion motion in motions)
            {
                if (Arrives(motion))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True while any Finish motion is flying or queued. Sync and Reveal use it to hold back
        /// the winner's hand until the finishing tile lands.
        /// </summary>
        private bool HasFinish
        {
            get
            {
                if (inFlight && currentMotion.Move.kind == CoffeeOkeyMoveKind.Finish)
                {
                    return true;
                }
                foreach (Motion motion in motions)
                {
                    if (motion.Move.kind == CoffeeOkeyMoveKind.Finish)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// One scheduled animation. Draw is true for Draw and Take, meaning the tile travels
        /// towards the hand.
        /// </summary>
        private readonly struct Motion
        {
            internal readonly CoffeeOkeyMove Move;
            internal readonly Vector3 From;
            internal readonly Vector3 To;
            internal readonly Quaternion FromAngle;
            internal readonly Quaternion ToAngle;
            internal readonly float FromScale;
            internal readonly float ToScale;
            internal readonly bool Draw;

            internal Motion(CoffeeOkeyMove move, Vector3 from, Vector3 to, Quaternion fromAngle, Quaternion toAngle,
                float fromScale, float toScale, bool draw)
            {
                Move = move;
                From = from;
                To = to;
                FromAngle = fromAngle;
                ToAngle = toAngle;
                FromScale = fromScale;
                ToScale = toScale;
                Draw = draw;
            }
        }

        /// <summary>
        /// Built once for the static StockLabels table, covering counts 0 to 48.
        /// </summary>
        private static string[] CreateStockLabels()
        {
            var result = new string[49];
            for (int item = 0; item < result.Length; item++)
            {
                result[item] = item.ToString();
            }
            return result;
        }

        /// <summary>
        /// Cancels motions first, so the table's hand target is cleared and audio stops. It then
        /// restores the previews and destroys the root, the mesh, the materials and the clips this
        /// board created.
        /// </summary>
        internal void Release()
        {
            CancelMotions();
            foreach ((GameObject item, bool active) in preview)
            {
                // The null check skips preview objects that have already been destroyed.
                if (item != null)
                {
                    item.SetActive(active);
                }
            }
            if (root != null)
            {
                root.gameObject.SetActive(false);
                Object.Destroy(root.gameObject);
            }
            Object.Destroy(rounded);
            Object.Destroy(contactPaint);
            foreach (AudioClip clip in contactClips)
            {
                Object.Destroy(clip);
            }
            foreach (Material material in new[] { ivory, back, wood, ledge, brass, felt, hovered, selected })
            {
                Object.Destroy(material);
            }
        }

        /// <summary>
        /// Example: slot 12 is column 2 of the near tier, at x = -2.5 * .073 = -.1825, y .810 and z
        /// -.381.
        /// </summary>
        private static Vector3 RackPosition(int index)
        {
            return new Vector3((index % Columns - 4.5f) * Step, index < Columns ? .839f : .810f,
                index < Columns ? FarRow : NearRow);
        }

        private static Quaternion SeatRotation(int side)
        {
            // Each relative side is a further -90 degrees about the y axis.
            return Quaternion.Euler(0, -90 * side, 0);
        }

        private static Vector3 DropPosition(int side)
        {
            // Any side other than 0, 1 or 2 gets side 3's position.
            return side switch
            {
                0 => new Vector3(.245f, .812f, -.103f),
                1 => new Vector3(.273f, .812f, .021f),
                2 => new Vector3(.015f, .812f, .224f),
                _ => new Vector3(-.263f, .812f, -.098f)
            };
        }

        private static Material Material(string label, Color color, float gloss)
        {
            // Uses the URP Lit shader when it exists and falls back to Standard. _Smoothness sets
            // the gloss.
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
            material.name = label;
            material.color = color;
            material.SetFloat("_Smoothness", gloss);
            return material;
        }

        /// <summary>
        /// Builds a cube with no collider. Hit tests use Bounds maths instead.
        /// </summary>
        private static MeshRenderer Block(Transform parent, string label, Vector3 at, Vector3 size, Material material, Mesh shape = null)
        {
            var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.name = label;
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            block.layer = 2;
            Collider collider = block.GetComponent<Collider>();
            // The collider is disabled before the deferred Destroy, so it plays no part for the
            // rest of this frame.
            collider.enabled = false;
            Object.Destroy(collider);
            Transform transform = block.transform;
            transform.SetParent(parent, false);
            transform.localPosition = at;
            transform.localScale = size;
            var renderer = block.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            if (shape != null)
            {
                block.GetComponent<MeshFilter>().sharedMesh = shape;
            }
            return renderer;
        }

        /// <summary>
        /// An octagonal prism with cut corners. Its sides run from y -.43 to .33, a bevel rises to
        /// a 92% ring at .5, and fans close the top and bottom.
        /// </summary>
        private static Mesh RoundedBlock()
        {
            Vector2[] corners = {
                new Vector2(-.5f, -.42f), new Vector2(-.42f, -.5f), new Vector2(.42f, -.5f),
                new Vector2(.5f, -.42f), new Vector2(.5f, .42f), new Vector2(.42f, .5f),
                new Vector2(-.42f, .5f), new Vector2(-.5f, .42f)
            };
            var points = new List<Vector3>();
            var faces = new List<int>();
            Vector3 At(int index, float height, float scale = 1)
            {
                return new Vector3(corners[index].x * scale, height, corners[index].y * scale);
            }
            void Triangle(Vector3 a, Vector3 b, Vector3 c)
            {
                // Every triangle gets its own three vertices, so RecalculateNormals gives flat
                // facets.
                int first = points.Count;
                points.Add(a);
                points.Add(b);
                points.Add(c);
                faces.Add(first);
                faces.Add(first + 1);
                faces.Add(first + 2);
            }
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                Triangle(a, b, c);
                Triangle(a, c, d);
            }
            for (int item = 0; item < corners.Length; item++)
            {
                int next = (item + 1) % corners.Length;
                Vector3 lowerA = At(item, .33f);
                Vector3 lowerB = At(next, .33f);
                Vector3 bottomA = At(item, -.43f);
                Vector3 bottomB = At(next, -.43f);
                Vector3 upperA = At(item, .5f, .92f);
                Vector3 upperB = At(next, .5f, .92f);
                Quad(bottomA, lowerA, lowerB, bottomB);
                Quad(lowerA, upperA, upperB, lowerB);
                Triangle(Vector3.up * .5f, upperB, upperA);
                Triangle(Vector3.down * .43f, bottomA, bottomB);
            }
            var mesh = new Mesh();
            mesh.name = "Pahlı Okey taşı ve ıstaka";
            mesh.SetVertices(points);
            mesh.SetTriangles(faces, 0);
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// Lays the text flat facing up by turning it 90 degrees about x. fontSize 94 with a tiny
        /// characterSize keeps the glyphs sharp at this scale.
        /// </summary>
        private TextMesh Text(Transform parent, string text, Vector3 at, float size, Color color)
        {
            var part = new GameObject("Okey yazısı");
            part.layer = 2;
            part.transform.SetParent(parent, false);
            part.transform.SetLocalPositionAndRotation(at, Quaternion.Euler(90, 0, 0));
            var renderer = part.AddComponent<TextMesh>();
            renderer.font = lettering;
            renderer.alignment = TextAlignment.Center;
            renderer.anchor = TextAnchor.MiddleCenter;
            renderer.fontStyle = FontStyle.Bold;
            renderer.fontSize = 94;
            renderer.characterSize = size;
            renderer.text = text;
            renderer.color = color;
            Renderer meshRenderer = part.GetComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = lettering.material;
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return renderer;
        }
    }
}
