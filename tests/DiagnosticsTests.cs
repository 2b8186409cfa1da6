/*
 * Checks what the plugin reports about itself: the debug overlay's text block, and the tagged log
 * lines for rounds, runs, launchers, triggers, shots and animation events, each gated by the
 * configured log level. Both tests set a config value, play a Round in the shared game and match
 * its captured output against regular expressions. They then put the value back.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UCHTrapSync;
using Xunit;

namespace Tests
{
    public class DiagnosticsTests
    {
        /// <summary>
        /// Touching Game.Level forces the one-time plugin load and hosting before the tests.
        /// </summary>
        public DiagnosticsTests() => _ = Game.Level;

        [Fact]
        public void The_overlay_shows_its_six_lines()
        {
            Plugin.DebugOverlay.Value = true;
            try
            {
                using var round = new Round();
                Assert.True(round.RunUntil("  läuft", 5));
                var lines = round.Log.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
                // The overlay is printed again and again, so the last header line is taken, and
                // the five lines under it, six with the header, are matched in order.
                int first = lines.FindLastIndex(l => l.StartsWith($"{Plugin.Name} {Plugin.Version}  HOST  Ping 0 ms"));
                var expected = new[]
                {
                    @"^Runde \d+\.1  läuft$",
                    @"^Echtzeit \+\d+\.\d\ds  Spielzeit \+\d+\.\d\ds  Lag -?\d\.\d{3}s$",
                    @"^Launcher aktiv: 2  Letzter Schuss: ",
                    @"^Netz-Sync: aus \(keine Mitspieler verbunden\)$",
                    @"^Spieluhr: Fehler -?\d+\.\d ms, timeScale \d\.\d{3}$",
                };
                for (int i = 0; i < expected.Length; i++) Assert.Matches(expected[i], lines[first + 1 + i]);
            }
            finally { Plugin.DebugOverlay.Value = false; }
        }

        [Fact]
        public void The_log_tells_rounds_runs_launchers_triggers_and_shots_as_much_as_its_level_says()
        {
            Plugin.LogLevel.Value = ModLogLevel.Verbose;
            try
            {
                using var round = new Round();
                // Waiting for a hockey line and then a shot line makes sure both kinds have been
                // printed before the patterns are checked.
                Assert.True(round.RunUntil("[Hockey] r=", 5));
                Assert.True(round.RunUntil("[Shot] r=", 5));
                var log = round.Log;
                Assert.Matches(@"\[Round\] r=\d+ PLAY-Phase \(VersusControl\) host=True ping=0ms lobby=MatchmakingLobby ", log);
                // The host player's character line must appear exactly once in this round.
                Assert.Single(Regex.Matches(log, @"\[Char\] 'Player host' eigene=True sendInterval=0\.\d{3}s"));
                Assert.Matches(@"\[Run\] r=\d+\.1 Fallen aktiviert", log);
                Assert.Matches(@"\[Launcher\] r=\d+\.1 aktiv id=2 ", log);
                Assert.Matches(@"\[Trig\] r=\d+\.1 id=1 real=\+", log);
                Assert.Matches(@"\[Shot\] r=\d+\.1 id=1 n=1 real=\+\d\.\d{3} game=\+\d\.\d{3} lag=-?\d\.\d{3} animDelay=0\.2", log);
                Assert.Matches(@"\[Hockey\] r=\d+\.1 id=3 ", log);
                // Animation lines are printed at load, so they are looked for in the start log
                // rather than the round's log; the crossbow controller must be reported once.
                Assert.Single(Regex.Matches(Game.StartLog, @"\[Anim\] controller='Crossbow'"));
                Assert.Contains("[Anim]     event t=0.2500 fn='ShootProjectile'", Game.StartLog);
            }
            finally { Plugin.LogLevel.Value = ModLogLevel.Debug; }

            Plugin.LogLevel.Value = ModLogLevel.Info;
            try
            {
                using var round = new Round();
                round.Run(2.5);
                // At Info level, 2.5 s of play must produce no info-tagged line.
                Assert.DoesNotContain("[Info:", round.Log);
            }
            finally { Plugin.LogLevel.Value = ModLogLevel.Debug; }
        }
    }
}
