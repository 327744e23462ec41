/*
 * Paints the okey table's HUD with IMGUI in GUI units and maps pointer presses back onto its
 * buttons. Draw builds a fresh Hud layout for the given size and keeps it in the hud field. It
 * then draws the header, seat list, buttons, an optional notice and the status line from the
 * game's state. HitControl converts a screen pixel into the same units and tests it against those
 * stored rects, so Draw must have run before HitControl is used.
 */
using UnityEngine;

namespace TorbeDor.Workshop
{
    internal sealed partial class CoffeeOkeyView
    {
        /// <summary>Last laid-out HUD; HitControl tests pointer input against the same rects.</summary>
        private Hud hud;

        /// <summary>Table HUD in GUI units: header, seats, notice, status line and controls.</summary>
        internal void Draw(float width, float height)
        {
            PrepareStyles();
            hud = new Hud(width, height);
            Rect header = hud.Header;
            Fill(header, Field);
            Icon(new Rect(header.x + 4, header.y + 8, 36, 36), "tile");
            int shown = CoffeeOkeyRules.Kind(game.Indicator);
            GUI.Label(new Rect(header.x + 44, header.y + 4, header.width - 48, 24), "Okey · " + game.Round + ". el", strong);
            GUI.Label(new Rect(header.x + 44, header.y + 28, header.width - 48, 20), "Gösterge " +
                Colors[CoffeeOkeyRules.ColorOf(shown)] + " " + CoffeeOkeyRules.Number(shown) + " · " + game.StockCount + " taş", small);
            // Seats in playing order from the viewer; the seat to move is in the brighter style.
            int by = game.ShownIndicatorBy, rows = by >= 0 ? 5 : 4;
            // Four rows of 22 plus 8 of padding give a 96-unit panel, or 118 when a fifth row
            // names who showed the indicator; the width is capped at 250.
            Rect seats = new Rect(header.x, header.yMax + 6, Mathf.Min(hud.Width - 24, 250), rows * 22 + 8);
            Fill(seats, Field);
            for (int i = 0; i < 4; i++)
            {
                // Counting from LocalSeat keeps the viewer on the first row: with LocalSeat 2 the
                // rows read seats 2, 3, 0, 1.
                int seat = (game.LocalSeat + i) % 4;
                GUI.Label(new Rect(seats.x + 8, seats.y + 4 + i * 22, seats.width - 16, 22), game.Name(seat) + " · " +
                    game.Score(seat) + " puan · " + game.Count(seat) + " taş", seat == game.Turn && !game.Ended ? soft : small);
            }
            // The offset 92 is 4 + 4 × 22, which places this label on the fifth row that rows
            // already reserved.
            if (by >= 0) GUI.Label(new Rect(seats.x + 8, seats.y + 92, seats.width - 16, 22), by == game.LocalSeat ?
                "Göstergeyi gösterdin." : game.Name(by) + " göstergeyi gösterdi.", small);
            Button(hud.Close, "Kalk");
            Button(hud.ZoomIn, "+");
            Button(hud.ZoomOut, "−");
            // The label names the order the next press applies.
            Button(hud.Sort, sortByNumber ? "Sayıya diz" : "Renge diz");
            if (game.Ended) Button(hud.Advance, game.SetEnded ? "Yeni maç" : "Sonraki el");
            if (notice != null && noticeTime > 0)
            {
                // The notice box sits 44 above the status line and is 36 tall, which leaves an
                // 8-unit gap above the status line.
                Rect box = new Rect(hud.Status.x, hud.Status.y - 44, hud.Status.width, 36);
                Fill(box, Field);
                Fill(new Rect(box.x, box.y, 4, box.height), Gold);
                GUI.Label(new Rect(box.x + 12, box.y, box.width - 16, box.height), notice, strong);
            }
            Fill(hud.Status, Field);
            GUI.Label(new Rect(hud.Status.x + 10, hud.Status.y, hud.Status.width - 14, hud.Status.height), Status(), soft);
        }

        /// <summary>Maps a pointer pixel (origin bottom left) onto the control drawn there.</summary>
        private Control HitControl(Vector2 at)
        {
            // Pointer pixels count up from the bottom while GUI rects count down, so y is flipped
            // and then scaled by hud.Width / Screen.width: with a 960-unit HUD on a 1920 × 1080
            // screen, pixel (100, 1000) becomes (50, 40).
            Vector2 point = new Vector2(at.x, Screen.height - at.y) * (hud.Width / Screen.width);
            if (hud.Close.Contains(point)) return Control.Close;
            if (hud.ZoomIn.Contains(point)) return Control.ZoomIn;
            if (hud.ZoomOut.Contains(point)) return Control.ZoomOut;
            if (hud.Sort.Contains(point)) return Control.Sort;
            // Advance is tested only after the hand ends, matching Draw, which only draws that
            // button then.
            return game.Ended && hud.Advance.Contains(point) ? Control.Advance : Control.None;
        }
    }
}
