/*
 * xUnit builds a new instance per test, so the constructor resets the engine, sets up a four-chair
 * table, an overhead camera and a seeded session, opens the view and draws one GUI frame; tests
 * then press at the screen pixels of named scene objects or HUD labels and check the session and
 * the HUD.
 */
using System.Linq;
using TorbeDor.Workshop;
using UnityEngine;
using Xunit;

namespace TorbeDor.Tests
{
    // The okey table's input as CoffeeOkeyView handles it: pointer presses on the 3D board and the HUD.
    public class CoffeeOkeyTableTests
    {
        sealed class TableHud : MonoBehaviour
        {
            internal CoffeeOkeyView View;
            void OnGUI() => View.Draw(Screen.width, Screen.height);
        }

        readonly CoffeeOkeySession game;
        readonly CoffeeOkeyView view = new CoffeeOkeyView();
        readonly Camera camera;
        readonly TableHud hud;

        public CoffeeOkeyTableTests()
        {
            EngineLoop.Reset();
            var table = new GameObject("Okey masası").AddComponent<CoffeeOkeyTable>();
            var chairs = Enumerable.Range(0, 4).Select(i => new GameObject("Sandalye").transform).ToArray();
            for (int i = 0; i < 4; i++) chairs[i].rotation = Quaternion.Euler(0, -90 * i, 0);
            table.Configure(table.transform, chairs);
            camera = new GameObject("Kamera").AddComponent<Camera>();
            // At 1.9 units up and pitched 90 degrees, the camera looks straight down on the table.
            camera.transform.SetPositionAndRotation(new Vector3(0, 1.9f, -.05f), Quaternion.Euler(90, 0, 0));
            game = new CoffeeOkeySession(new CoffeeOkeyMatch(new System.Random(3)), "Ali");
            view.Open(game, table, camera);
            hud = new GameObject("Okey HUD").AddComponent<TableHud>();
            hud.View = view;
            GUIHost.Frame(new MonoBehaviour[] { hud });
        }

        Vector2 Pixel(Vector3 world)
        {
            // The depth is dropped; x and y are pixels from the bottom-left, the same origin
            // ClickLabel converts to before pressing.
            Vector3 point = camera.WorldToScreenPoint(world);
            return new Vector2(point.x, point.y);
        }

        Vector2 Pixel(string name) => Pixel(GameObject.Find(name).transform.position);

        void Click(Vector2 at)
        {
            view.PointerDown(at, false);
            view.PointerUp(at);
        }

        void ClickLabel(string text)
        {
            Vector2 center = GUIHost.Screen.First(e => e.Text == text).Rect.center;
            // GUI rects count y from the top, so the centre is flipped before the press; the next
            // frame redraws the HUD.
            Click(new Vector2(center.x, Screen.height - center.y));
            GUIHost.Frame(new MonoBehaviour[] { hud });
        }

        [Fact]
        public void StockClickDrawsOnlyWhenTheSeatMustDraw()
        {
            // Seat 0 starts with 15 tiles and must discard, so this press draws nothing; after a
            // discard and three ticks for the other seats, the same press draws one.
            Click(Pixel("Taş çekme alanı"));
            Assert.True(game.Count(0) == 15 && game.StockCount == 48);

            game.Discard(game.Rack[0], false);
            for (int i = 0; i < 3; i++) game.Tick(1f);
            int stock = game.StockCount;
            Click(Pixel("Taş çekme alanı"));
            Assert.Equal(15, game.Count(0));
            Assert.Equal(stock - 1, game.StockCount);
        }

        [Fact]
        public void DroppingAnOpenHandOnFinishKeepsTheTileAndSaysWhy()
        {
            Transform first = Object.FindObjectsByType<Transform>().First(t => t.name == "Istaka taşı");
            Vector2 finish = Pixel("Bitiş alanı");
            view.PointerDown(Pixel(first.position), false);
            view.PointerMove(finish);
            view.PointerUp(finish);
            GUIHost.Frame(new MonoBehaviour[] { hud });

            // Dropping one of the 15 tiles on the finish area would leave 14 that do not close, so
            // the tile stays in the rack and the HUD gives the reason.
            Assert.Equal(15, game.Count(0));
            Assert.False(game.Ended);
            Assert.Contains(GUIHost.Screen, e => e.Text == "Kalan 14 taş geçerli bir bitiş oluşturmuyor.");
        }

        [Fact]
        public void SortAlternatesColourAndNumberOrder()
        {
            ClickLabel("Renge diz");
            ClickLabel("Sayıya diz");
            var numbers = game.Rack.Where(t => !CoffeeOkeyRules.IsJoker(t, game.Joker))
                .Select(t => CoffeeOkeyRules.Number(CoffeeOkeyRules.Face(t, game.Joker))).ToArray();
            // After colour and then number sorting, the non-joker faces are in ascending order and
            // the button offers colour order again.
            Assert.Equal(numbers.OrderBy(n => n), numbers);
            Assert.Contains(GUIHost.Screen, e => e.Text == "Renge diz");
        }
    }
}
