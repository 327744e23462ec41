/*
 * Drives a four-seat Okey table view. Each Tick pulls notices and moves from the session, reads
 * touch or mouse input, and pushes the resulting layout to the 3D board. The local rack is a
 * slot-to-tile array reconciled against the session's rack, so tiles keep the slots the player
 * gave them, drawn tiles land in free slots and removed ones leave gaps. Pointer handling is a
 * press, move and release sequence sharing the holding, pressed, dragged and selected fields. A
 * release either rearranges the rack, acts on a board zone or triggers a HUD control. Open must
 * run before Tick, and Close releases the board and restores the cursor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TorbeDor.Workshop
{
    /// <summary>Full-screen 4-player Okey surface with a wooden 3D table.</summary>
    internal sealed partial class CoffeeOkeyView
    {
        // Ivory labels on dark green meet the contrast requirement over the wooden rails.
        private static readonly Color Ink = new Color(0.980f, 0.910f, 0.760f);
        private static readonly Color Muted = new Color(0.860f, 0.830f, 0.710f);
        private static readonly Color Gold = new Color(1.0f, 0.780f, 0.370f);
        private static readonly Color Field = new Color(0.060f, 0.140f, 0.111f, 0.94f);
        private static readonly string[] Colors = { "kırmızı", "sarı", "mavi", "siyah" };
        /// <summary>
        /// Slot index to tile id, with -1 for an empty slot; the twenty slots form two runs of ten,
        /// and the order of occupied slots is what MoveTo reports back to the session.
        /// </summary>
        private readonly int[] rack = new int[20];
        /// <summary>
        /// Copy of rack taken just before a reconcile, so a move's starting slot can still be found
        /// after the tile has left or shifted.
        /// </summary>
        private readonly int[] previousSlots = new int[20];
        /// <summary>
        /// Tiles already given a slot; a session tile missing from this set is treated as newly
        /// arrived by ReconcileRack.
        /// </summary>
        private readonly HashSet<int> known = new HashSet<int>();
        private CoffeeOkeySession game;
        private CoffeeOkeyTable table;
        private Camera camera;
        private CoffeeOkeyBoard board;
        /// <summary>
        /// displayedSeat and round detect a seat or round change in Tick; lastMove is the highest
        /// move id already scheduled on the board; selected, pressed and dragged hold tile ids,
        /// with -1 meaning none.
        /// </summary>
        private int displayedSeat, round, lastMove, selected = -1, pressed = -1, dragged = -1;
        private CoffeeOkeyBoard.Spot down, over;
        private Vector2 pressAt;
        private Vector2 pointer;
        private bool holding, finger, pinching, pointerHand;
        private bool sortByNumber;
        private float pinchSpan;
        /// <summary>
        /// Kept within 0..1 by AddZoom.
        /// </summary>
        private float zoom;
        private float noticeTime;
        private string notice;
        private Texture2D handPointer;
        private GUIStyle strong, soft, small, control;
        private Control controlDown;

        internal float Zoom { get { return zoom; } }

        internal void Open(CoffeeOkeySession session, CoffeeOkeyTable at, Camera view)
        {
            // Closing first releases any board from an earlier Open before the new one is built.
            Close();
            game = session;
            table = at;
            camera = view;
            displayedSeat = game.LocalSeat;
            board = new CoffeeOkeyBoard(at, displayedSeat);
            round = game.Round;
            // Starting from the newest existing move id keeps moves made before opening from being
            // animated; an empty move list starts at 0.
            lastMove = game.Moves.Count == 0 ? 0 : game.Moves[game.Moves.Count - 1].id;
            zoom = 0;
            sortByNumber = false;
            ResetRack();
            SyncBoard();
        }

        internal void Close()
        {
            if (board != null) board.Release();
            board = null;
            game = null;
            selected = pressed = dragged = -1;
            holding = finger = pinching = false;
            controlDown = Control.None;
            down = over = default(CoffeeOkeyBoard.Spot);
            known.Clear();
            notice = null;
            noticeTime = 0;
            // The default cursor is restored before the hand texture it may be showing is
            // destroyed.
            ChangeCursor(false);
            if (handPointer != null) UnityEngine.Object.Destroy(handPointer);
            handPointer = null;
        }

        /// <summary>True when this frame's pointer input closed okey mode.</summary>
        internal bool Tick(float dt)
        {
            if (board == null) return false;
            // noticeTime only counts down here; ShowNotice sets it to 3.8 seconds.
            noticeTime -= dt;
            string incoming = game.TakeNotice();
            if (incoming != null) ShowNotice(incoming);
            // A new round or seat invalidates the slot layout, so pending motions, the selection
            // and any press are dropped and the rack is rebuilt from the session order.
            if (round != game.Round || displayedSeat != game.LocalSeat)
            {
                round = game.Round;
                displayedSeat = game.LocalSeat;
                board.SetSeat(displayedSeat);
                board.CancelMotions();
                selected = -1;
                CancelPointer();
                ResetRack();
            }
            ReadMoves();
            // Pointer handling may draw, discard or sort through the session, which is why moves
            // are read again afterward; when it reports a close, stepping and syncing are skipped
            // and the caller gets true.
            bool closed = ReadPointer();
            if (!closed)
            {
                // Apply moves observed during pointer reading in this same frame.
                ReadMoves();
                board.StepMotions(dt, game.Joker);
                SyncBoard();
            }
            return closed;
        }

        private void ReadMoves()
        {
            var moves = game.Moves;
            // Only a newest move id beyond lastMove counts as new activity; the snapshot must be
            // taken before ReconcileRack changes rack so that from and to describe the layout
            // before and after.
            bool started = moves.Count > 0 && moves[moves.Count - 1].id > lastMove;
            if (started) Array.Copy(rack, previousSlots, rack.Length);
            ReconcileRack();
            if (!started) return;
            foreach (CoffeeOkeyMove move in moves)
                if (move.id > lastMove)
                {
                    // Slots are resolved only for the local seat's tile moves: from is where the
                    // tile sat before reconciling and to is where it sits now, so a drawn tile has
                    // from -1 and a tile that left the rack has to -1.
                    int from = move.seat == displayedSeat && move.tile >= 0 ? Array.IndexOf(previousSlots, move.tile) : -1;
                    int to = move.seat == displayedSeat && move.tile >= 0 ? Array.IndexOf(rack, move.tile) : -1;
                    board.Schedule(move, from, to);
                    lastMove = move.id;
                }
        }

        private void ResetRack()
        {
            Array.Fill(rack, -1);
            known.Clear();
            // At most 15 tiles are placed: the first half, rounded up, fills slots from 0 and the
            // rest start at slot 10. With 15 tiles first is 8, giving slots 0-7 and 10-16; with 14
            // tiles, slots 0-6 and 10-16.
            int count = Mathf.Min(game.Rack.Count, 15), first = (count + 1) / 2;
            for (int i = 0; i < count; i++)
            {
                int slot = i < first ? i : 10 + i - first;
                int tile = game.Rack[i];
                rack[slot] = tile;
                known.Add(tile);
            }
        }

        private void ReconcileRack()
        {
            // Tiles that left the session rack free their slot, and a selection or press on them
            // is cleared so later input cannot act on a tile the player no longer has.
            for (int i = 0; i < rack.Length; i++)
            {
                int tile = rack[i];
                if (tile >= 0 && !Contains(game.Rack, tile))
                {
                    known.Remove(tile);
                    rack[i] = -1;
                    if (tile == selected) selected = -1;
                    if (tile == pressed) CancelPointer();
                }
            }
            // Each unknown tile takes the slot from NextSpace and becomes the selection; once no
            // slot is free, the remaining new tiles stay unplaced.
            foreach (int tile in game.Rack)
                if (!known.Contains(tile))
                {
                    int empty = NextSpace();
                    if (empty < 0) return;
                    rack[empty] = tile;
                    known.Add(tile);
                    selected = tile;
                }
        }

        private int NextSpace()
        {
            // Keep newly drawn tiles in the same continuous row they appeared in.
            int half = 10;
            // Scanning the second run down from slot 19 finds its last occupied slot and returns
            // the slot after it, e.g. 14 when slots 10-13 are filled, even if an earlier gap
            // exists; an empty second run yields 10 from the next loop.
            for (int i = rack.Length - 1; i >= half; i--)
                if (rack[i] >= 0)
                {
                    // When slot 19 itself is filled there is no slot after it, so the search falls
                    // back to the first gap from 10, then to the first gap anywhere, and -1 when
                    // the rack is full.
                    if (i + 1 >= rack.Length) break;
                    return i + 1;
                }
            for (int i = half; i < rack.Length; i++)
                if (rack[i] < 0) return i;
            return Array.IndexOf(rack, -1);
        }

        private static bool Contains(IReadOnlyList<int> tiles, int target)
        {
            for (int i = 0; i < tiles.Count; i++)
                if (tiles[i] == target) return true;
            return false;
        }

        private bool ReadPointer()
        {
            // Counts up to two pressed touches, keeping the first two positions found.
            int fingers = 0;
            Vector2 first = default(Vector2), second = default(Vector2);
            Touchscreen screen = Touchscreen.current;
            if (screen != null)
                foreach (UnityEngine.InputSystem.Controls.TouchControl touch in screen.touches)
                    if (!touch.press.isPressed) continue;
                    else if (fingers == 0) { first = touch.position.ReadValue(); fingers++; }
                    else { second = touch.position.ReadValue(); fingers = 2; break; }
            if (fingers >= 2)
            {
                // The first pinch frame cancels any press and passes the same span as start and
                // distance, so zoom only changes from the second frame on.
                if (!pinching) CancelPointer();
                float distance = Vector2.Distance(first, second);
                ApplyPinch(pinching ? pinchSpan : distance, distance);
                pinchSpan = distance;
                pinching = true;
                ChangeCursor(false);
                return false;
            }
            // After a pinch, touch input is ignored until every finger is lifted, so the remaining
            // finger cannot start a tap or drag.
            if (pinching) { if (fingers == 0) pinching = false; return false; }
            if (fingers == 1)
            {
                if (!finger) PointerDown(first, true);
                else PointerMove(first);
                return false;
            }
            if (finger)
            {
                // When the primary touch reports no release this frame, the last known pointer
                // position is used as the release point.
                Vector2 ended = screen != null && screen.primaryTouch.press.wasReleasedThisFrame ?
                    screen.primaryTouch.position.ReadValue() : pointer;
                return PointerUp(ended);
            }
            if (screen != null && screen.primaryTouch.press.wasPressedThisFrame &&
                screen.primaryTouch.press.wasReleasedThisFrame)
            {
                // Small screenshot/test automation clicks spend both edges inside one
                // rendering frame. Treat that complete sequence as a single pointer.
                Vector2 tap = screen.primaryTouch.position.ReadValue();
                PointerDown(tap, true);
                return PointerUp(tap);
            }
            Mouse mouse = Mouse.current;
            if (mouse == null) return false;
            Vector2 at = mouse.position.ReadValue();
            float scroll = mouse.scroll.ReadValue().y;
            // Wheel zoom is skipped while a press is held and capped per frame: a scroll of 120
            // gives 0.216, clamped to 0.18.
            if (Mathf.Abs(scroll) > 0.01f && !holding) AddZoom(Mathf.Clamp(scroll * 0.0018f, -0.18f, 0.18f));
            if (mouse.leftButton.wasPressedThisFrame) PointerDown(at, false);
            if (holding && mouse.leftButton.wasReleasedThisFrame) return PointerUp(at);
            // A button found up with no release edge drops the press without acting.
            if (holding && !mouse.leftButton.isPressed) CancelPointer();
            PointerMove(at);
            return false;
        }

        internal void ApplyPinch(float start, float distance)
        {
            // Spans of 6 pixels or less are ignored; otherwise zoom changes by 1.7 times the log
            // of the span ratio, so spreading from 100 to 110 pixels adds about 0.16 and pinching
            // back subtracts the same.
            if (start <= 6f || distance <= 6f) return;
            AddZoom(Mathf.Log(distance / start) * 1.7f);
        }

        private void AddZoom(float amount)
        {
            zoom = Mathf.Clamp01(zoom + amount);
        }

        internal void PointerDown(Vector2 at, bool touch)
        {
            pointer = pressAt = at;
            finger = touch;
            holding = true;
            // HUD controls take priority, so a press on one records no board spot; a slot press
            // records its tile only when the slot is usable.
            controlDown = HitControl(at);
            down = controlDown != Control.None ? default(CoffeeOkeyBoard.Spot) : HitBoard(at, false);
            pressed = down.Zone == CoffeeOkeyBoard.Zone.Slot && CanUse(down, selected) ? rack[down.Slot] : -1;
            over = down;
            ChangeCursor(!finger && CanUse(down, selected));
        }

        internal void PointerMove(Vector2 at)
        {
            pointer = at;
            // A drag starts once the pointer moves more than 12 pixels from the press point for
            // touch or 7 for mouse, and the dragged tile also becomes the selection.
            if (holding && pressed >= 0 && !game.Ended && Vector2.Distance(at, pressAt) > (finger ? 12f : 7f))
            {
                dragged = pressed;
                selected = pressed;
            }
            CoffeeOkeyBoard.Spot hit = HitControl(at) != Control.None ? default(CoffeeOkeyBoard.Spot) :
                HitBoard(at, dragged >= 0);
            // over is set only for spots usable with the dragged tile, or with the selection when
            // not dragging, so only valid targets are highlighted.
            over = CanUse(hit, dragged >= 0 ? dragged : selected) ? hit : default(CoffeeOkeyBoard.Spot);
            ChangeCursor(!finger && (dragged >= 0 || over.Zone != CoffeeOkeyBoard.Zone.None));
        }

        /// <returns>True when this click closed okey mode.</returns>
        internal bool PointerUp(Vector2 at)
        {
            pointer = at;
            bool wasFinger = finger;
            Control control = HitControl(at);
            // A control counts as clicked only when pressed and released on the same control.
            bool clicked = controlDown != Control.None && controlDown == control;
            CoffeeOkeyBoard.Spot hit = control != Control.None ? default(CoffeeOkeyBoard.Spot) :
                HitBoard(at, dragged >= 0);
            // A drag dropped on a slot rearranges the rack, one dropped on discard or finish plays
            // the tile, and any other drop leaves the tile where it was.
            if (dragged >= 0 && hit.Zone == CoffeeOkeyBoard.Zone.Slot) MoveTo(dragged, hit.Slot);
            else if (dragged >= 0)
            {
                if (hit.Zone == CoffeeOkeyBoard.Zone.Discard || hit.Zone == CoffeeOkeyBoard.Zone.Finish) Use(hit, dragged);
            }
            else if (holding && down.Same(hit) && hit.Zone != CoffeeOkeyBoard.Zone.None)
            {
                // Without a drag, press and release must land on the same spot; tapping a slot
                // toggles selection of its tile, and tapping another zone acts with the current
                // selection.
                if (hit.Zone == CoffeeOkeyBoard.Zone.Slot && pressed >= 0) selected = selected == pressed ? -1 : pressed;
                else Use(hit, selected);
            }
            bool closed = clicked && control == Control.Close;
            if (clicked && !closed) switch (control)
                {
                    case Control.ZoomIn: AddZoom(0.24f); break;
                    case Control.ZoomOut: AddZoom(-0.24f); break;
                    // Sort alternates the session between two orderings on each press, then
                    // rebuilds the slots from the new order and drops the selection.
                    case Control.Sort: game.SortPlayerRack(sortByNumber); sortByNumber = !sortByNumber; ResetRack(); selected = -1; break;
                    case Control.Advance: if (game.Advance()) selected = -1; break;
                }
            CancelPointer();
            // Touch resets the cursor; a mouse release re-runs hover at that point so the
            // highlight reflects the new state, unless the view is closing.
            if (wasFinger) ChangeCursor(false);
            else if (!closed) PointerMove(at);
            return closed;
        }

        private void CancelPointer()
        {
            holding = finger = false;
            pressed = dragged = -1;
            controlDown = Control.None;
            down = default(CoffeeOkeyBoard.Spot);
        }

        private void MoveTo(int tile, int slot)
        {
            // The tile swaps with whatever the target slot holds, possibly -1; every occupied slot
            // is then reported in slot order with compact positions, e.g. tiles in slots 0, 1 and
            // 10 get positions 0, 1 and 2.
            int from = Array.IndexOf(rack, tile);
            if (from < 0 || from == slot) return;
            rack[from] = rack[slot];
            rack[slot] = tile;
            int position = 0;
            for (int i = 0; i < rack.Length; i++) if (rack[i] >= 0) game.MoveTile(rack[i], position++);
        }

        private CoffeeOkeyBoard.Spot HitBoard(Vector2 at, bool dragging)
        {
            return board.Hit(camera.ScreenPointToRay(at), game, finger, dragging);
        }

        private bool CanUse(CoffeeOkeyBoard.Spot spot, int tile)
        {
            if (game.Ended) return false;
            bool mine = game.Turn == game.LocalSeat;
            switch (spot.Zone)
            {
                // A slot is usable when it holds a tile not still moving into the rack, or
                // whenever a drag is in progress, so any slot, empty ones included, accepts a
                // drop.
                case CoffeeOkeyBoard.Zone.Slot: return rack[spot.Slot] >= 0 && !board.ApproachingRack(rack[spot.Slot]) ||
                    dragged >= 0;
                case CoffeeOkeyBoard.Zone.Stock: return mine && game.MustDraw;
                // Taking the last discard needs one to exist and not still be moving from the seat
                // before the current turn, e.g. seat 3 when Turn is 0.
                case CoffeeOkeyBoard.Zone.Previous: return mine && game.MustDraw && game.AvailableDiscard >= 0 &&
                    !board.ApproachingDiscard((game.Turn + 3) % 4, game.AvailableDiscard);
                case CoffeeOkeyBoard.Zone.Indicator: return game.CanShowIndicator;
                case CoffeeOkeyBoard.Zone.Discard:
                case CoffeeOkeyBoard.Zone.Finish: return mine && game.MustDiscard && tile >= 0;
                default: return false;
            }
        }

        private void Use(CoffeeOkeyBoard.Spot hit, int tile)
        {
            if (!CanUse(hit, tile)) return;
            if (hit.Zone == CoffeeOkeyBoard.Zone.Stock) game.Draw(false);
            else if (hit.Zone == CoffeeOkeyBoard.Zone.Previous) game.Draw(true);
            else if (hit.Zone == CoffeeOkeyBoard.Zone.Indicator) game.ShowIndicator();
            else if (hit.Zone == CoffeeOkeyBoard.Zone.Discard || hit.Zone == CoffeeOkeyBoard.Zone.Finish)
            {
                // Finish passes close to the session; a successful play clears the selection and
                // any notice, while a rejected finishing play shows a notice instead.
                bool close = hit.Zone == CoffeeOkeyBoard.Zone.Finish;
                if (game.Discard(tile, close)) { selected = -1; notice = null; }
                else if (close) ShowNotice("Kalan 14 taş geçerli bir bitiş oluşturmuyor.");
            }
        }

        private void ShowNotice(string message)
        {
            notice = message;
            noticeTime = 3.8f;
        }

        private void SyncBoard()
        {
            // The board receives the whole layout each frame with a ray through the current
            // pointer position.
            board.Sync(game, rack, selected, over, dragged, camera.ScreenPointToRay(pointer));
        }

        private static void Icon(Rect rect, string icon)
        {
            Fill(rect, Field);
            WorkshopHudIcons.Draw(new Rect(rect.x + 5, rect.y + 5, rect.width - 10, rect.height - 10), icon);
        }

        private string Status()
        {
            // A negative Winner means no winner, with the message chosen by SetEnded; otherwise
            // suffixes mark a pairs finish and a joker as closing tile, and at set end every seat
            // tied on the best score is named.
            if (game.Ended)
            {
                if (game.Winner < 0) return game.SetEnded ?
                    "Göstergeyle maç sona erdi." : "Taş kalmadı. El berabere.";
                string result = game.Winner == game.LocalSeat ?
                    "Eli bitirdin" : game.Name(game.Winner) + " eli bitirdi";
                if (game.Finish == OkeyFinish.Pairs) result += " · yedi çift";
                if (CoffeeOkeyRules.IsJoker(game.ClosingTile, game.Joker)) result += " · okey atarak";
                if (game.SetEnded)
                {
                    int best = int.MinValue;
                    for (int i = 0; i < 4; i++) best = Mathf.Max(best, game.Score(i));
                    var leaders = new List<string>();
                    for (int i = 0; i < 4; i++) if (game.Score(i) == best) leaders.Add(game.Name(i));
                    result += " · Masa birincisi " + string.Join(" ve ", leaders.ToArray());
                }
                return result;
            }
            // Hints are chosen in order: another seat's turn, an available indicator, then after
            // drawing whether a tile is selected, else the prompt to draw.
            return game.Turn != game.LocalSeat ? game.Name(game.Turn) +
                " oynuyor. Taşlarını ıstakada dizebilirsin." :
                game.CanShowIndicator ? "Göstergeyi göstermek için açık taşa dokun." :
                !game.MustDraw ? selected >= 0 ? "Seçili taşı AT veya BİTİR alanına bırak." :
                    "Istakadan bir taş seç veya sürükle." : "Ortadaki desteye veya son atılan taşa dokun.";
        }

        private void PrepareStyles()
        {
            // Built once, on the first call, with strong as the marker for all four styles.
            if (strong != null) return;
            strong = Style(17, FontStyle.Bold, Ink);
            soft = Style(15, FontStyle.Normal, Muted);
            small = Style(12, FontStyle.Normal, Muted);
            control = Style(15, FontStyle.Bold, Ink, TextAnchor.MiddleCenter);
        }

        private static GUIStyle Style(int size, FontStyle weight, Color ink, TextAnchor align = TextAnchor.MiddleLeft)
        {
            return new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = weight, alignment = align,
                normal = { textColor = ink }, clipping = TextClipping.Clip };
        }

        private void Button(Rect rect, string label)
        {
            // Needs a current GUI event, since the hover highlight reads
            // Event.current.mousePosition.
            Fill(rect, rect.Contains(Event.current.mousePosition) ? new Color(0.19f, 0.31f, 0.23f, 0.97f) : Field);
            GUI.Label(rect, label, control);
        }

        private static void Fill(Rect rect, Color color)
        {
            // GUI.color tints the white texture and is restored so later GUI drawing keeps its
            // color.
            Color restore = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = restore;
        }

        private enum Control { None, Close, ZoomIn, ZoomOut, Sort, Advance }
        private readonly struct Hud
        {
            internal readonly float Width, Height;
            internal readonly Rect Header, Close, ZoomIn, ZoomOut, Sort, Advance, Status;
            /// <summary>
            /// Rects hang from the screen edges with 12-pixel margins; at a width of 1280, Close
            /// spans x 1198 to 1268 with the zoom buttons to its left.
            /// </summary>
            internal Hud(float w, float h)
            {
                Width = w; Height = h;
                Header = new Rect(12, 12, Mathf.Min(w - 218, 208), 52);
                Close = new Rect(w - 82, 12, 70, 45);
                ZoomIn = new Rect(w - 132, 12, 43, 45);
                ZoomOut = new Rect(w - 182, 12, 43, 45);
                Sort = new Rect(w - 111, h - 47, 99, 36);
                Advance = new Rect(w - 168, h - 100, 156, 42);
                Status = new Rect(12, h - 47, Mathf.Min(w - 133, 650), 36);
            }
        }

        private void ChangeCursor(bool hand)
        {
            // SetCursor runs only when the state changes; the hand texture is made once and
            // reused, with its hotspot at (12, 1).
            if (hand == pointerHand) return;
            pointerHand = hand;
            if (hand && handPointer == null) handPointer = CreateHand();
            UnityEngine.Cursor.SetCursor(hand ? handPointer : null, hand ? new Vector2(12, 1) : Vector2.zero, CursorMode.Auto);
        }

        /// <summary>Outlined glove with its index finger at the top-left hotspot.</summary>
        private static Texture2D CreateHand()
        {
            // Each character covers a 2x2 block of the 32x32 texture: '#' is the dark outline, '.'
            // the light fill and anything else transparent; row 15 - y/2 flips the rows because
            // pixel data starts at the bottom row.
            string[] rows = {
                "      ##        ", "     #..#       ", "     #..#       ", "     #..#       ","     #..#       ","     #..###     ",
                "     #..#..##   ", " ##  #..#..#.## ","#..# #..#..#..# ", "#...##........# "," #............# ","  #...........# ",
                "   #.........#  ", "    #........#  ","     #......#   ", "     ########   " };
            Texture2D hand = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Okey el imleci", filterMode = FilterMode.Point };
            var pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                pixels[y * 32 + x] = rows[15 - y / 2][x / 2] == '#' ? new Color32(29, 31, 23, 255) :
                    rows[15 - y / 2][x / 2] == '.' ? new Color32(254, 244, 222, 255) : new Color32(0, 0, 0, 0);
            hand.SetPixels32(pixels); hand.Apply();
            return hand;
        }
    }
}
