/*
 * Logs timing diagnostics for each round and for each run of trap shots within it. OnPlayPhase
 * starts a round: it increments Round, resets Run, clears Running and any stored trigger times,
 * and records the real time of the PLAY phase. OnLauncherActivated goes through
 * BeginRunIfNewFrame, which opens at most one run per frame and records its real and game start
 * times. OnTrigger stores a real timestamp for each launcher ID, which OnShot later subtracts to
 * report animDelay next to elapsed real and game time and their difference. All state is static
 * and shared by these calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace UCHTrapSync.Diagnostics
{
    /// <summary>
    /// Misst das Timing der eigenen Schussserie relativ zur PLAY-Phase
    /// (r{Runde}.{Lauf}).
    ///
    /// Die Laufzeiten zählen über Time.realtimeSinceStartup (unskaliert).
    /// Time.time wird zusätzlich ab dem Start des Laufs miterfasst, um den
    /// Lag zur mit Time.timeScale skalierten Spielzeit zu sehen.
    /// </summary>
    internal static class RoundClock
    {
        /// <summary>
        /// Real time of the last OnPlayPhase call. It stays 0 until that first call, so a run's
        /// offset is then measured from startup.
        /// </summary>
        private static float playPhaseReal;
        private static float runStartReal;
        private static float runStartGame;

        /// <summary>
        /// Starts at 0 and is incremented per PLAY phase, so the first round logs as r=1.
        /// </summary>
        internal static int Round { get; private set; }
        /// <summary>
        /// Reset to 0 per round and incremented per new run, so the first run of round 3 logs as
        /// r=3.1.
        /// </summary>
        internal static int Run { get; private set; }
        /// <summary>
        /// Set only by BeginRunIfNewFrame and cleared only by OnPlayPhase, so it stays true across
        /// the runs of a round.
        /// </summary>
        internal static bool Running { get; private set; }
        internal static int ActiveLaunchers { get; private set; }
        /// <summary>
        /// Keeps "-" until the first OnShot call.
        /// </summary>
        internal static string LastShot { get; private set; } = "-";

        /// <summary>
        /// Unscaled seconds since the run started, or 0 outside a run. A run started at 100.0 and
        /// read at 101.25 gives 1.25.
        /// </summary>
        internal static float RealElapsed =>
            Running ? Time.realtimeSinceStartup - runStartReal : 0f;

        /// <summary>
        /// Follows Time.timeScale. At a timeScale of 0.5, two real seconds give about 1.0 here,
        /// which OnShot reports as lag=1.000.
        /// </summary>
        internal static float GameElapsed =>
            Running ? Time.time - runStartGame : 0f;

        /// <summary>
        /// Wall-clock UTC with milliseconds, independent of Unity's clocks.
        /// </summary>
        private static string Utc => DateTime.UtcNow.ToString("HH:mm:ss.fff");

        /// <summary>
        /// Clearing Running makes both elapsed values read 0 until the next run. Clearing
        /// triggerReal keeps animDelay from spanning two rounds.
        /// </summary>
        internal static void OnPlayPhase(string source)
        {
            Round++;
            Run = 0;
            Running = false;
            playPhaseReal = Time.realtimeSinceStartup;
            triggerReal.Clear();

            Plugin.LogDebug("[Round] r=" + Round
                + " PLAY-Phase (" + source + ")"
                + " host=" + IsHost() + " ping=" + Ping() + "ms"
                + " lobby=" + LobbyType() + " "
                + string.Format(
                      "fixedDt={0:F4} maxDt={1:F3} timeScale={2:F2} ",
                      Time.fixedDeltaTime, Time.maximumDeltaTime, Time.timeScale)
                + "frame=" + Time.frameCount + " utc=" + Utc);

            // Character-Sync-Parameter pro Runde protokollieren.
            LogCharacterSync();
        }

        /// <summary>
        /// Characters without a NetworkTransform are skipped. Any exception ends the loop and logs
        /// only its message, so the remaining characters are not logged.
        /// </summary>
        private static void LogCharacterSync()
        {
            try
            {
                Character[] chars = UnityEngine.Object.FindObjectsOfType<Character>();
                foreach (Character ch in chars)
                {
                    NetworkTransform nt = ch.GetComponent<NetworkTransform>();
                    if (nt == null) continue;
                    Plugin.LogDebug("[Char] '" + ch.name + "'"
                        + " eigene=" + ch.hasAuthority
                        + " sendInterval=" + nt.sendInterval.ToString("F3") + "s"
                        + " modus=" + nt.transformSyncMode + " "
                        + string.Format(
                              "interpolation={0:F2} bewegungsSchwelle={1:F3} ",
                              nt.interpolateMovement, nt.movementTheshold)
                        + string.Format(
                              "snapSchwelle={0:F2} geschwSchwelle={1:F4}",
                              nt.snapThreshold, nt.velocityThreshold));
                }
            }
            catch (Exception e)
            {
                Plugin.LogDebug("[Char] Auslesen fehlgeschlagen: " + e.Message);
            }
        }

        /// <summary>
        /// Only logs and changes no round or run state.
        /// </summary>
        internal static void OnRpcStartPhase(string phase)
        {
            Plugin.LogDebug("[Round] RpcStartPhase empfangen phase=" + phase
                + " ping=" + Ping() + "ms frame=" + Time.frameCount + " utc=" + Utc);
        }

        /// <summary>
        /// Set to -1 because Time.frameCount is never negative, so the first call always starts a
        /// run.
        /// </summary>
        private static int lastActivationFrame = -1;

        /// <summary>
        /// Startet einen neuen Lauf, wenn der erste Shot dieses Frames kommt.
        /// </summary>
        internal static void BeginRunIfNewFrame()
        {
            // Several launchers activated in the same frame share one run.
            if (Time.frameCount == lastActivationFrame)
            {
                return;
            }
            lastActivationFrame = Time.frameCount;
            Run++;
            Running = true;
            // Resetting here means ActiveLaunchers counts only activations in the frame that
            // opened the run.
            ActiveLaunchers = 0;
            runStartReal = Time.realtimeSinceStartup;
            runStartGame = Time.time;
            triggerReal.Clear();
            // Logs the delay between the PLAY phase and this run.
            Plugin.LogDebug("[Run] r=" + Round + "." + Run + " Fallen aktiviert,"
                + string.Format(
                    " {0:F3}s nach PLAY-Phase ", runStartReal - playPhaseReal)
                + "frame=" + Time.frameCount + " utc=" + Utc);
        }

        internal static void OnLauncherActivated(ProjectileLauncher launcher)
        {
            // Runs first so that the increment below belongs to the run of the current frame.
            BeginRunIfNewFrame();

            ActiveLaunchers++;
            Plugin.LogDebug("[Launcher] r=" + Round + "." + Run + " aktiv"
                + " id=" + launcher.ID + " name='" + launcher.name + "'"
                + " lastShot=" + launcher.lastShot.ToString("F3")
                + " interval=" + launcher.interval.ToString("F3"));
        }

        // Zeitpunkt des Auslösers einer Falle (real), von der dort den Schuss
        // mit animDelay bestimmt.
        private static readonly Dictionary<int, float> triggerReal = new Dictionary<int, float>();

        internal static void OnTrigger(ProjectileLauncher launcher)
        {
            // A repeated trigger for the same ID overwrites the earlier time.
            triggerReal[launcher.ID] = Time.realtimeSinceStartup;
            Plugin.LogVerbose("[Trig] r=" + Round + "." + Run + " id=" + launcher.ID
                + " real=+" + RealElapsed.ToString("F3")
                + " game=+" + GameElapsed.ToString("F3"));
        }

        internal static void OnShot(ProjectileLauncher launcher, int shotNumber)
        {
            float real = RealElapsed;
            float game = GameElapsed;
            // Shows "?" when this ID has no trigger since the last clear. A trigger at 50.100 and
            // a shot at 50.350 give "0.250". The entry is not removed, so later shots measure from
            // the same trigger until it fires again.
            string animDelay = triggerReal.TryGetValue(launcher.ID, out float trig)
                ? (Time.realtimeSinceStartup - trig).ToString("F3")
                : "?";

            LastShot = "id=" + launcher.ID + " n=" + shotNumber + " +" + real.ToString("F3") + "s";

            Plugin.LogDebug("[Shot] r=" + Round + "." + Run + " id=" + launcher.ID
                + " n=" + shotNumber
                + " real=+" + real.ToString("F3")
                + " game=+" + game.ToString("F3") + " "
                + "lag=" + (real - game).ToString("F3")
                + " animDelay=" + animDelay
                + " frame=" + Time.frameCount + " utc=" + Utc);
        }

        /// <summary>Typname der aktuellen Lobby: Matchmaker.CurrentMatchmakingLobby.</summary>
        internal static string LobbyType()
        {
            try
            {
                MatchmakingLobby lobby = Matchmaker.CurrentMatchmakingLobby;
                // Returns "keine" without a lobby and "?" if reading it throws.
                return lobby != null ? lobby.GetType().Name : "keine";
            }
            catch (Exception) { return "?"; }
        }

        /// <summary>
        /// The kind string becomes the log tag. This changes no state.
        /// </summary>
        internal static void OnOtherShot(string kind, int id)
        {
            Plugin.LogDebug("[" + kind + "] r=" + Round + "." + Run + " id=" + id
                + " real=+" + RealElapsed.ToString("F3")
                + " game=+" + GameElapsed.ToString("F3") + " "
                + "lag=" + (RealElapsed - GameElapsed).ToString("F3")
                + " frame=" + Time.frameCount + " utc=" + Utc);
        }

        internal static bool IsHost()
        {
            LobbyManager lm = LobbyManager.instance;
            // Returns false when no LobbyManager instance exists.
            return lm != null && lm.IsHost;
        }

        internal static int Ping()
        {
            try
            {
                LobbyManager lm = LobbyManager.instance;
                // Returns -1 when there is no instance or reading the ping throws.
                return lm != null ? lm.CurrentPing : -1;
            }
            catch (Exception) { return -1; }
        }

    }
}
