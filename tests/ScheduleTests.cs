/*
 * Runs game rounds frame by frame until a given log marker appears, then checks the "[Sync]" and
 * "[Shot]" lines collected in round.Log. Shots pulls crossbow 1's shot index and due offset out of
 * that log, and Due computes the offset the schedule should give. Tests that change static
 * settings (RealtimeSchedule, RateOfFire, Time.timeScale) set them back afterwards, since later
 * rounds read the same values.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UCHTrapSync;
using UCHTrapSync.Sync;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Crossbow 1 of the example: period 1 s, first trigger at 1.5 s, its shoot clip's
    /// event at 0.25 s, so shot n falls at 1.75 + (n - 1) s after the traps go live.</summary>
    public class ScheduleTests
    {
        /// <summary>
        /// Game.Level is evaluated before each test only for its side effect; the value is
        /// discarded.
        /// </summary>
        public ScheduleTests() => _ = Game.Level;

        static ProjectileLauncher Crossbow => Game.Level.Launchers[0];

        /// <summary>
        /// The due offset is kept as text, exactly as logged, so it is compared against Due's
        /// four-decimal string rather than as a number.
        /// </summary>
        static (int n, string due)[] Shots(string log) => Regex.Matches(log, @"\[Sync\] id=1 n=(\d+) soll=\+(\S+)")
            .Select(m => (int.Parse(m.Groups[1].Value), m.Groups[2].Value)).ToArray();

        /// <summary>
        /// Example: n = 3 gives 1.75 + 2 = 3.75, formatted as "3.7500".
        /// </summary>
        static string Due(int n) => (1.75 + (n - 1)).ToString("F4");

        [Fact]
        public void Alone_the_traps_fire_on_the_real_time_schedule()
        {
            using var round = new Round();
            Assert.True(round.RunUntil("[Sync] id=1 n=3 "));
            Assert.Contains("[Sync] id=1 modus=Local periode=1.0000 ersterSchuss=+1.7500 clip='Shoot'", round.Log);
            Assert.Equal(new[] { (1, Due(1)), (2, Due(2)), (3, Due(3)) }, Shots(round.Log));
            Assert.Equal(new[] { "1", "2", "3" },
                Regex.Matches(round.Log, @"\[Shot\] r=\S+ id=1 n=(\d+) ").Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void After_a_hitch_only_the_latest_due_shot_fires_with_its_own_index()
        {
            using var round = new Round();
            Assert.True(round.RunUntil("[Sync] id=1 n=1 "));
            // During 2.6 s without frames, shots 2 and 3 (due at 2.75 and 3.75) both pass, so one
            // 0.1 s frame must add only one more sync line, with n of 3 or more and that n's own
            // due time.
            Thread.Sleep(2600);
            round.Run(0.1);
            var shots = Shots(round.Log);
            Assert.Equal(2, shots.Length);
            Assert.True(shots[1].n >= 3, round.Log);
            Assert.Equal(Due(shots[1].n), shots[1].due);
        }

        [Fact]
        public void Controlled_a_trap_refuses_other_shots_and_left_to_the_game_it_gets_its_timer_back()
        {
            using (var round = new Round())
            {
                Assert.True(round.RunUntil("[Sync] id=1 modus=Local"));
                // Once id=1 is in Local mode, a direct shoot call must not produce a shot in the
                // following frame.
                Crossbow.ShootProjectile();
                round.Run(0.1);
                Assert.DoesNotContain("[Shot]", round.Log);
            }
            // With the real-time schedule off, the trap reports Off, logs no n= lines, and still
            // shoots on the game's own timer.
            Plugin.RealtimeSchedule.Value = false;
            try
            {
                using var round = new Round();
                Assert.True(round.RunUntil("[Shot] r=", 5));
                Assert.Contains("aktiv id=1 name='Crossbow 1' lastShot=-1000000.000", round.Log);
                Assert.Contains("[Sync] id=1 modus=Off", round.Log);
                Assert.DoesNotContain("[Sync] id=1 n=", round.Log);
            }
            finally { Plugin.RealtimeSchedule.Value = true; }
        }

        [Fact]
        public void A_period_of_ten_milliseconds_or_less_is_left_to_the_game()
        {
            // A rate of fire of 100 gives crossbow 1 a period of 0.0100 s, which falls on the 10
            // ms limit and so goes Off, while launcher 2's 0.0150 s stays Local.
            Modifiers.GetInstance().RateOfFire = 100f;
            try
            {
                using var round = new Round();
                Assert.True(round.RunUntil("[Sync] id=2 modus="));
                Assert.Contains("[Sync] id=1 modus=Off periode=0.0100", round.Log);
                Assert.Contains("[Sync] id=2 modus=Local periode=0.0150", round.Log);
            }
            finally { Modifiers.GetInstance().RateOfFire = 1f; }
        }

        [Fact]
        public void Paused_or_at_time_scale_zero_nothing_fires_and_the_clocks_hold()
        {
            using var round = new Round();
            Assert.True(round.RunUntil("[Sync] id=1 n=1 "));
            Crossbow.Paused = true;
            round.Run(1.5);
            Crossbow.Paused = false;
            // Shot 2 would be due at 2.75 s, but the crossbow was paused, so only shot 1 may be
            // logged, while launcher 2 still reaches n=1.
            Assert.Single(Shots(round.Log));
            Assert.Contains("[Sync] id=2 n=1 ", round.Log);

            int shots = Regex.Matches(round.Log, @"\[(Shot|Hockey)\]").Count;
            // At time scale zero, no shot or hockey line may appear; one later frame must bring
            // the clock error within 50 ms.
            Time.timeScale = 0f;
            round.Run(1.5);
            Time.timeScale = 1f;
            Assert.Equal(shots, Regex.Matches(round.Log, @"\[(Shot|Hockey)\]").Count);
            round.Run(0.1);
            Assert.InRange(GameClock.Instance.Error, -0.05, 0.05);
            Assert.True(round.RunUntil("[Sync] id=1 n=2 "));
        }
    }
}
