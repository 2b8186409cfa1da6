/*
 * Drives the plugin's game clock through whole Play phases in the shared in-process game. It
 * checks how the clock stretches Time.maximumDeltaTime and steers Time.timeScale, and that it
 * hands both back. Each test opens a Round, waits for a clock log line, then makes frames or
 * real-time stalls and reads the clock's Error beside Unity's time values. Any game speed or
 * config value a test changes is put back in a finally block so the next test starts from the
 * usual values.
 */
using System.Collections.Generic;
using System.Threading;
using UCHTrapSync;
using UCHTrapSync.Sync;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    public class ClockTests
    {
        /// <summary>
        /// Reading Game.Level runs Game's static constructor once, so the plugin is loaded and the
        /// level hosted before any test body runs.
        /// </summary>
        public ClockTests() => _ = Game.Level;

        [Fact]
        public void During_a_run_game_time_follows_the_round_clock()
        {
            // No using here, because the test checks the time values after Dispose has started the
            // Score phase.
            var round = new Round();
            Assert.True(round.RunUntil("[Clock] fehler=", 8));
            Assert.Contains("[Clock] Lauf gestartet modus=Local startfehler=", round.Log);
            Assert.Contains("maxDt 0.050->0.300", round.Log);
            Assert.Equal(0.3f, Time.maximumDeltaTime);
            round.Dispose();
            Assert.Contains("[Clock] Lauf beendet (Phase Score)", round.Log);
            Assert.False(GameClock.Instance.Running);
            Assert.Equal(0.05f, Time.maximumDeltaTime);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void The_speed_is_corrected_by_at_most_five_percent_up_and_three_down_outside_a_dead_band()
        {
            using var round = new Round();
            Assert.True(round.RunUntil("[Clock] Lauf gestartet"));
            var dead = new List<float>();
            for (int i = 0; i < 20; i++)
            {
                Engine.Frame();
                // Only frames whose error lies inside the 1 ms dead band are collected, and each
                // of them must leave timeScale at exactly 1.
                if (System.Math.Abs(GameClock.Instance.Error) <= 0.001) dead.Add(Time.timeScale);
            }
            Assert.NotEmpty(dead);
            Assert.All(dead, scale => Assert.Equal(1f, scale));

            // Sleeping half a second lets real time run ahead of game time, so the next frame sees
            // an error of about that size and the speed-up is clamped at 1.05.
            Thread.Sleep(500);
            Engine.Frame();
            Assert.InRange(GameClock.Instance.Error, 0.1, 0.6);
            Assert.Equal((float)1.05, Time.timeScale);

            // With the game speed halved, the correction is applied on top of it: 0.5 × 0.97 =
            // 0.485.
            Modifiers.GetInstance().GameSpeed = 0.5f;
            try
            {
                Engine.Frame();
                Assert.True(GameClock.Instance.Error < -0.03);
                Assert.Equal(0.5f * (float)0.97, Time.timeScale);
            }
            finally { Modifiers.GetInstance().GameSpeed = 1f; }
        }

        [Fact]
        public void Past_three_seconds_of_error_the_run_gives_up_and_restores_the_game_values()
        {
            using var round = new Round();
            Assert.True(round.RunUntil("[Clock] Lauf gestartet"));
            round.Run(1.0);
            Modifiers.GetInstance().GameSpeed = 5f;
            try
            {
                // After a second of play, a game speed of 5 makes this one frame end the run;
                // timeScale then keeps the game's own 5 rather than a corrected value.
                Engine.Frame();
                Assert.Contains("Zeitkorrektur fuer diesen Lauf abgeschaltet", round.Log);
                Assert.Contains("[Clock] Lauf beendet (Fehler zu gross)", round.Log);
                Assert.Equal(0.05f, Time.maximumDeltaTime);
                Assert.Equal(5f, Time.timeScale);
            }
            finally
            {
                Modifiers.GetInstance().GameSpeed = 1f;
                // Both values are reset so the next test starts at normal speed.
                Time.timeScale = 1f;
            }
        }

        [Fact]
        public void A_scene_change_stops_the_run_and_without_discipline_none_starts()
        {
            using (var round = new Round())
            {
                Assert.True(round.RunUntil("[Clock] Lauf gestartet"));
                // Loading another scene must end the run within this same call and put
                // maximumDeltaTime back.
                SceneManager.LoadScene("Other");
                Assert.Contains("[Clock] Lauf beendet (Szenenwechsel)", round.Log);
                Assert.Equal(0.05f, Time.maximumDeltaTime);
            }
            Plugin.ClockDiscipline.Value = false;
            try
            {
                using var round = new Round();
                // With clock discipline off, launcher 2's sync line shows the round is under way;
                // 0.2 s more of play must still print no clock line.
                Assert.True(round.RunUntil("[Sync] id=2 modus="));
                round.Run(0.2);
                Assert.DoesNotContain("[Clock]", round.Log);
            }
            finally { Plugin.ClockDiscipline.Value = true; }
        }
    }
}
