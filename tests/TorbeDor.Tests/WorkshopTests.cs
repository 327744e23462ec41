/*
 * Plays the workshop scene through PlayerHost, first as Kunduz and then with --dayi, checking HUD
 * text, sprite facing, crate cuts and the beaver's hits. Play runs script lines, ignores what each
 * returns, and hands back the screen. Find and BeaverHead look up live components. Two tests call
 * ApplyWork and ReceiveSlice directly, then press t to check that the crate and the beaver reset.
 */
using System;
using TorbeDor.Player;
using TorbeDor.Workshop;
using UnityEngine;
using Xunit;

namespace TorbeDor.Tests
{
    // The workshop prototype (TorbeDorWorkshop; `--dayi` for Dayı's workshop) run through the Player: job 17 and the rules under it.
    public class WorkshopTests : IDisposable
    {
        PlayerHost host;
        static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();

        public void Dispose() => Assert.Empty(Debug.Errors);

        string Play(params string[] script)
        {
            // Returned text is discarded here; the find queries below call host.Run directly
            // because they need its answer.
            foreach (string line in script) host.Run(line);
            return host.Screen();
        }

        [Fact]
        public void KunduzSawsShootsJumpsWalksAndDayiFellsTheBeaver()
        {
            host = PlayerHost.Start("TorbeDorWorkshop");
            var kunduz = Find<WorkshopPlayer>().transform;
            var sprite = Find<KunduzDirectionalSprite>().GetComponentInChildren<SpriteRenderer>();
            Assert.Contains("Başlamak için tıkla", Play("wait 1"));
            Assert.Equal("Kunduz yönü 4", sprite.sprite.name);
            // After the opening click, 90 frames of lmb must bring the crate count to 1 of 4.
            Assert.Contains("\"Kasalar  1 / 4\"", Play("lmb 1", "wait 1", "lmb 90"));
            Assert.Contains("\"AK-47  12/12\"", Play("press x"));
            // Sixty frames of fire take the AK-47 from 12 rounds to 5 and break a second crate.
            string shot = Play("lmb 60", "wait 10");
            Assert.Contains("\"Kasalar  2 / 4\"", shot);
            Assert.Contains("\"AK-47  5/12\"", shot);
            Assert.Contains("\"BAZUKA  1/1\"", Play("press c", "look 0 15 4"));
            Assert.Contains("FİŞŞ!", Play("lmb 2"));
            Assert.Contains("\"Kasalar  3 / 4\"", Play("wait 40"));
            Assert.Contains("BOİNG!", Play("press space", "wait 12"));
            Assert.True(kunduz.position.y > .3f);
            Play("wait 40", "hold d 20");
            // After landing and 20 frames of d, Kunduz is past x 1 on the ground. The sprite shows
            // direction 2, and the negative dot product means its forward points away from the
            // camera.
            Assert.True(kunduz.position.x > 1f && kunduz.position.y < .01f);
            Assert.Equal("Kunduz yönü 2", sprite.sprite.name);
            Assert.True(Vector3.Dot(sprite.transform.forward, Camera.main.transform.position - sprite.transform.position) < 0);

            // Restarting replaces host, so every Find call after this resolves in the new scene.
            host = PlayerHost.Start("TorbeDorWorkshop", false, "--dayi");
            Assert.Contains("\"Kasalar  1 / 2\"", Play("lmb 1", "wait 1", "lmb 1", "wait 50", "lmb 1", "wait 50", "lmb 1", "wait 50"));
            Assert.True(Find<WorkshopPlayer>().Dayi.Health < WorkshopDayiView.MaxHealth);
            Assert.Contains("\"Kunduz  1 / 2\"", Play("look -35 0 5", "lmb 1", "wait 50"));
            Assert.Contains("\"Kunduz öldü\"", Play("lmb 1", "wait 60"));
            // A find answers "none" when no object has the name, so this proves the dropped saw
            // exists once the beaver is dead.
            Assert.NotEqual("none", host.Run("find Kunduz · Düşen hızar"));
            Assert.True(BeaverHead().position.y < .5f);
        }

        /// <summary>
        /// Returns null when no child is named Head. A head above .9 counts as standing and one
        /// below .5 as fallen.
        /// </summary>
        static Transform BeaverHead() => Array.Find(Find<WorkshopBeaverTarget>().GetComponentsInChildren<Transform>(), bone => bone.name == "Head");

        [Fact]
        public void ACrateBreaksOnceWhenItsCutWorkIsDoneAndTComesBackWithIt()
        {
            host = PlayerHost.Start("TorbeDorWorkshop");
            var saw = Find<WorkshopSaw>();
            var crate = Find<WorkshopCutTarget>();
            // Work adds up: the first .5 leaves the crate standing, the second .5 completes it and
            // returns true, and further work on the broken crate returns false and adds no second
            // cut.
            Assert.False(saw.ApplyWork(crate, .5f));
            Assert.True(crate.gameObject.activeSelf);
            Assert.True(saw.ApplyWork(crate, .5f));
            Assert.False(saw.ApplyWork(crate, 1f));
            Assert.Equal(1, saw.CutCount);
            Assert.False(crate.gameObject.activeSelf);
            // The script clicks once, as at the start prompt, before t restores the crate with
            // zero progress and resets the counter to 0 of 4.
            Play("lmb 1", "wait 1", "press t");
            Assert.True(crate.gameObject.activeSelf);
            Assert.Equal(0f, crate.Progress);
            Assert.Contains("\"Kasalar  0 / 4\"", Play("wait 1"));
        }

        [Fact]
        public void TheBeaverFlinchesAtTheFirstHitFallsAtTheSecondAndTStandsItUp()
        {
            host = PlayerHost.Start("TorbeDorWorkshop", false, "--dayi");
            var beaver = Find<WorkshopBeaverTarget>();
            // Slices the beaver at a point .6 above its position, moving to the right.
            void Slice() => beaver.ReceiveSlice(beaver.transform.position + Vector3.up * .6f, Vector3.right);
            Slice();
            host.Frames(40);
            // After one slice and 40 frames, one hit remains, the hurtbox is still on, the head is
            // still up, and no saw has dropped.
            Assert.Equal(1, beaver.HitsRemaining);
            Assert.True(beaver.Hurtbox.enabled && BeaverHead().position.y > .9f);
            Assert.Equal("none", host.Run("find Kunduz · Düşen hızar"));
            Slice();
            host.Frames(60);
            Slice();
            // Three slices in all bring HitsRemaining to zero, turn off the hurtbox, drop the saw
            // and leave the head below .5.
            Assert.Equal(0, beaver.HitsRemaining);
            Assert.False(beaver.Hurtbox.enabled);
            Assert.NotEqual("none", host.Run("find Kunduz · Düşen hızar"));
            Assert.True(BeaverHead().position.y < .5f);
            Play("lmb 1", "wait 1", "press t", "wait 1");
            // Pressing t restores MaxHits, the hurtbox and the upright head, and removes the
            // dropped saw.
            Assert.Equal(WorkshopBeaverTarget.MaxHits, beaver.HitsRemaining);
            Assert.True(beaver.Hurtbox.enabled && BeaverHead().position.y > .9f);
            Assert.Equal("none", host.Run("find Kunduz · Düşen hızar"));
        }
    }
}
