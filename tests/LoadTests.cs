/*
 * Checks the plugin's Harmony patches and components. Loaded, it patches exactly the listed game
 * methods under its own id and adds its components. Disabled by config, it patches nothing.
 * Destroyed, it removes only its own patches while the game methods keep working. PatchedBy turns
 * Harmony's global patch table into sorted Type.Method names for one owner so the lists can be
 * compared.
 */
using System.Linq;
using System.Threading;
using HarmonyLib;
using UCHTrapSync;
using UCHTrapSync.Diagnostics;
using UCHTrapSync.Sync;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Kept in sorted order, because Assert.Equal compares it element by element with the
        /// sorted output of PatchedBy.
        /// </summary>
        static readonly string[] GameMethods =
        {
            "GameControl.CallRpcStartPhase", "GameControl.RpcStartPhase", "GameControl.ToPlayMode",
            "HockeyShooter.ShootProjectile", "ProjectileLauncher.Activate", "ProjectileLauncher.FixedUpdate",
            "ProjectileLauncher.ShootProjectile", "ProjectileLauncher.Start", "VersusControl.DoPlayMode",
            "VersusControl.DoSuddenDeath",
        };

        static string[] PatchedBy(string owner) => Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(owner))
            .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();

        [Fact]
        public void Loaded_it_patches_the_ten_game_methods_and_adds_its_components()
        {
            Assert.Contains($"{Plugin.Name} {Plugin.Version} geladen, 10 Methode(n) gepatcht.", Game.StartLog);
            Assert.Equal(GameMethods, PatchedBy(Plugin.Guid));
            var go = Game.Plugin.gameObject;
            Assert.NotNull(go.GetComponent<DebugOverlay>());
            Assert.NotNull(go.GetComponent<NetSync>());
            Assert.NotNull(go.GetComponent<GameClock>());
            Assert.NotNull(go.GetComponent<CharacterSendRate>());
        }

        [Fact]
        public void Disabled_in_its_config_it_patches_nothing()
        {
            // A separate process gets its own folder and config file, so disabling the plugin
            // there leaves this process's plugin untouched.
            using var host = new ExampleProcess("host", Game.FreePort(), "tests-disabled", "[General]\nEnabled = false\n");
            Assert.True(host.WaitFor("geladen, aber per Config deaktiviert.", 30));
            // The extra two seconds give any later info line time to appear before exactly one is
            // required.
            Thread.Sleep(2000);
            Assert.Single(host.Output.Split('\n'), l => l.StartsWith($"[Info:{Plugin.Name}]"));
        }

        [Fact]
        public void Destroyed_it_removes_its_own_patches_and_no_others()
        {
            var other = new Harmony("tests.other");
            // A patch from another owner on a method the plugin also patches; it must survive the
            // plugin's removal.
            other.Patch(AccessTools.Method(typeof(ProjectileLauncher), "Activate"),
                postfix: new HarmonyMethod(typeof(LoadTests), nameof(Nothing)));
            try
            {
                // The round runs until launcher 1 reports its sync mode, so the plugin's patches
                // have run before it is destroyed.
                using (var round = new Round()) Assert.True(round.RunUntil("[Sync] id=1 modus=Local"));
                Object.Destroy(Game.Plugin);
                Assert.Empty(PatchedBy(Plugin.Guid));
                Assert.Equal(new[] { "ProjectileLauncher.Activate" }, PatchedBy("tests.other"));

                var counter = AccessTools.FieldRefAccess<ProjectileLauncher, int>("projectileCounter");
                var crossbow = Game.Level.Launchers[0];
                int before = counter(crossbow);
                // Calling the shot directly prints no shot line yet raises the counter by one, so
                // the game's own method still runs without the plugin.
                Assert.DoesNotContain("[Shot]", Game.Capture(crossbow.ShootProjectile));
                Assert.Equal(before + 1, counter(crossbow));
            }
            finally
            {
                other.UnpatchAll("tests.other");
                Object.Destroy(Game.Plugin.gameObject);
                // The plugin is loaded again so the tests after this one find it in place.
                Game.Plugin = Example.Program.LoadPlugin();
            }
        }

        /// <summary>
        /// Empty postfix that only marks the method as patched by tests.other.
        /// </summary>
        static void Nothing() { }
    }
}
