/*
 * Harmony patches that connect the game's phase changes, round start and trap launchers to the
 * sync layer. The host's CallRpcStartPhase creates and broadcasts the shared phase reference,
 * while RpcStartPhase lets clients clear it outside play phases. Launchers are attached to
 * LauncherScheduler in Start. Afterwards the Activate, FixedUpdate and ShootProjectile patches
 * look that scheduler up, and ShootProjectile is suppressed for controlled launchers unless the
 * scheduler is firing. At DoPlayMode and DoSuddenDeath the ready timer is set from the reference's
 * age, and the first call that flips runStarted starts the RoundClock run and GameClock.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UCHTrapSync.Diagnostics;
using UCHTrapSync.Sync;

namespace UCHTrapSync.Patches
{
    [HarmonyPatch(typeof(GameControl), "ToPlayMode")]
    static class GameControl_ToPlayMode_Patch
    {
        static void Postfix(GameControl __instance)
        {
            // Breite des Startfensters aus dem Spiel holen
            var vc = __instance as VersusControl;
            // Only a VersusControl with a positive WaitTime overrides SyncClock.WaitTime. Other
            // modes, and a zero wait, keep the previous value (1.5 s by default), which
            // TryGetSharedZero adds to the phase reference.
            if (vc != null && vc.WaitTime > 0f) SyncClock.WaitTime = vc.WaitTime;
            RoundClock.OnPlayPhase(__instance.GetType().Name);
        }
    }

    // Gemeinsamer Ursprung: der Host schickt den EIGENEN Schritt los
    [HarmonyPatch(typeof(GameControl), "CallRpcStartPhase")]
    static class GameControl_CallRpcStartPhase_Patch
    {
        static void Postfix(GameControl.GamePhase phase)
        {
            // Only the host creates and broadcasts the phase reference; the guard stops any
            // non-host call from doing so.
            if (RoundClock.IsHost()) SyncClock.HostPhaseStarted(phase);
        }
    }

    [HarmonyPatch(typeof(GameControl), "RpcStartPhase")]
    static class GameControl_RpcStartPhase_Patch
    {
        static void Postfix(GameControl.GamePhase phase)
        {
            RoundClock.OnRpcStartPhase(phase.ToString());
            // Der Host tickt nicht über RpcStartPhase - sein Schritt kam normal oben an
            if (!RoundClock.IsHost()) SyncClock.ClientPhaseReceived(phase);
        }
    }

    /// <summary>Hockey-Schüsse werden nur protokolliert.</summary>
    [HarmonyPatch(typeof(HockeyShooter), "ShootProjectile")]
    static class HockeyShooter_ShootProjectile_Patch
    {
        static void Postfix(HockeyShooter __instance)
        {
            RoundClock.OnOtherShot("Hockey", __instance.ID);
        }
    }

    /// <summary>Jeder Launcher-Start wird protokolliert und an den Takt gehängt.</summary>
    [HarmonyPatch(typeof(ProjectileLauncher), "Start")]
    static class ProjectileLauncher_Start_Patch
    {
        static void Postfix(ProjectileLauncher __instance)
        {
            Plugin.LogDebug($"[Launcher] Start name='{__instance.name}' id={__instance.ID} " +
                $"interval={__instance.interval:F3} firstShotDelay={__instance.firstShotDelay:F3} " +
                $"initialDelay={__instance.initialDelay:F3} lastShot={__instance.lastShot:F3} " +
                $"animator={__instance.ShootAnimator != null} ammo='{(__instance.Ammo != null ? __instance.Ammo.name : "null")}'");
            // AnimatorDump logs each controller once. Attach must run here so that the later
            // For(__instance) lookups in the Activate, FixedUpdate and ShootProjectile patches
            // find this launcher's scheduler.
            AnimatorDump.Dump(__instance);
            LauncherScheduler.Attach(__instance);
        }
    }

    [HarmonyPatch(typeof(ProjectileLauncher), "Activate")]
    static class ProjectileLauncher_Activate_Patch
    {
        static void Postfix(ProjectileLauncher __instance)
        {
            RoundClock.OnLauncherActivated(__instance);
            // For yields null for launchers without a scheduler, and the null-conditional call
            // skips them.
            LauncherScheduler.For(__instance)?.OnActivated();
        }
    }

    [HarmonyPatch(typeof(ProjectileLauncher), "FixedUpdate")]
    static class ProjectileLauncher_FixedUpdate_Patch
    {
        static void Prefix(ProjectileLauncher __instance, out bool __state)
        {
            // __state carries the shooting flag from before FixedUpdate to the postfix, so
            // OnTrigger is reported only on a false-to-true change within one call.
            __state = __instance.shooting;
            // ParkOriginalTimer is called before the game's own FixedUpdate body runs, on every
            // physics step.
            LauncherScheduler.For(__instance)?.ParkOriginalTimer();
        }

        static void Postfix(ProjectileLauncher __instance, bool __state)
        {
            if (!__state && __instance.shooting) RoundClock.OnTrigger(__instance);
        }
    }

    /// <summary>Einzige Zählquelle für Schüsse: ShootProjectile selbst.</summary>
    [HarmonyPatch(typeof(ProjectileLauncher), "ShootProjectile")]
    static class ProjectileLauncher_ShootProjectile_Patch
    {
        /// <summary>
        /// A reusable accessor for the private projectileCounter field, read before and after each
        /// shot.
        /// </summary>
        static readonly AccessTools.FieldRef<ProjectileLauncher, int> projectileCounter =
            AccessTools.FieldRefAccess<ProjectileLauncher, int>("projectileCounter");

        // Vom Takt gesteuerte Launcher schießen nur, wenn der Takt gerade feuert
        static bool Prefix(ProjectileLauncher __instance, out int __state)
        {
            // The counter is captured before the call so the postfix can tell whether a projectile
            // was actually launched.
            __state = projectileCounter(__instance);
            var sched = LauncherScheduler.For(__instance);
            // The original runs if there is no scheduler, the scheduler is not controlling the
            // launcher, or it is firing right now. Returning false skips ShootProjectile, so the
            // counter stays unchanged and no shot is reported.
            return sched == null || !sched.Controlled || sched.FiringNow;
        }

        static void Postfix(ProjectileLauncher __instance, int __state)
        {
            int numNow = projectileCounter(__instance);
            // Example: a counter of 4 before and 5 after reports shot number 5; a skipped or empty
            // call leaves the two equal and reports nothing.
            if (numNow != __state) RoundClock.OnShot(__instance, numNow);
        }
    }

    /// <summary>Rundenstart: die Wartezeit vor dem Lauf wird an der gemeinsamen
    /// Runden-Referenz ausgerichtet; beim Start läuft die Spieluhr an.</summary>
    [HarmonyPatch]
    static class VersusControl_RunStart_Patch
    {
        static readonly AccessTools.FieldRef<VersusControl, float> readyTimer =
            AccessTools.FieldRefAccess<VersusControl, float>("readyTimer");

        static readonly AccessTools.FieldRef<VersusControl, bool> runStarted =
            AccessTools.FieldRefAccess<VersusControl, bool>("runStarted");

        /// <summary>
        /// Normal runs and sudden death share the same ready-timer handling.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(VersusControl), "DoPlayMode");
            yield return AccessTools.Method(typeof(VersusControl), "DoSuddenDeath");
        }

        static void Prefix(VersusControl __instance, out bool __state)
        {
            __state = runStarted(__instance);
            // Once the run has started, or with AlignStart off, readyTimer is left alone.
            if (__state || !Plugin.AlignStart.Value) return;

            double age;
            if (SyncClock.TryGetPhaseAge(out age))
            {
                // readyTimer becomes the reference's age on this peer's clock. For example, a
                // reference set 0.4 s ago gives 0.4; a reference set in the future counts as 0.
                readyTimer(__instance) = (float)age;
                return;
            }
            // Host wartet, bis seine eigene Referenz gesetzt ist
            if (SyncClock.HostMustWaitForPhaseRef)
                readyTimer(__instance) = 0f;
        }

        static void Postfix(VersusControl __instance, bool __state)
        {
            // The run start is detected as runStarted flipping from false to true during this
            // call, so RoundClock and GameClock are started once per run.
            if (!__state && runStarted(__instance))
            {
                RoundClock.BeginRunIfNewFrame();
                GameClock.Instance?.StartRun();
            }
        }
    }
}

namespace UCHTrapSync.Diagnostics
{
    /// <summary>Einmal je Controller: Clips und Events des Schuss-Animators protokollieren.</summary>
    static class AnimatorDump
    {
        /// <summary>
        /// Controller names already logged; kept for the lifetime of the static class, so a shared
        /// controller is dumped only by the first launcher using it.
        /// </summary>
        static readonly HashSet<string> dumped = new HashSet<string>();

        internal static void Dump(ProjectileLauncher launcher)
        {
            var anim = launcher.ShootAnimator;
            if (anim == null || anim.runtimeAnimatorController == null) return;
            var ctrl = anim.runtimeAnimatorController;
            // HashSet.Add returns false for a name already present, which ends the dump.
            if (!dumped.Add(ctrl.name)) return;

            Plugin.LogDebug($"[Anim] controller='{ctrl.name}' updateMode={anim.updateMode} speed={anim.speed:F2} " +
                $"layers={anim.layerCount} params={anim.parameterCount}");
            foreach (var clip in ctrl.animationClips)
            {
                Plugin.LogDebug($"[Anim]   clip='{clip.name}' length={clip.length:F4} loop={clip.isLooping} " +
                    $"fps={clip.frameRate:F0} events={clip.events.Length}");
                foreach (var ev in clip.events)
                    Plugin.LogDebug($"[Anim]     event t={ev.time:F4} fn='{ev.functionName}'");
            }
        }
    }
}
