using UnityEngine;

namespace UCHTrapSync.Sync
{
    /// <summary>
    /// Die gemeinsame Rundenzeit und die Entscheidung je Schützen.
    ///
    /// "Shared" nur mit gemessenem, frischem Zeitabgleich - jede andere Lage
    /// entscheidet das Original oder die lokale Uhr.
    /// </summary>
    internal static class SyncClock
    {
        internal static int Seed { get; private set; }

        static readonly System.Random rng = new System.Random();

        // Gemeinsamer Rundenursprung in EIGENER Zeit (Host-Zeit durch Offset gerechnet)
        // - jede Uhr ist lokal, kein Zeitstempel geht am Lag kaputt
        static double phaseRefLocal = -1;
        const double PhaseRefMaxAge = 15.0; // Obergrenze, älter als das taugt die Referenz nicht

        /// <summary>
        /// Real time, unaffected by timeScale or pauses, so offsets and ages stay comparable across
        /// machines.
        /// </summary>
        internal static double Now => Time.realtimeSinceStartupAsDouble;

        // ------------------------------------------------------------- Entscheidung

        internal static bool NetworkSynced =>
            NetSync.Instance != null && NetSync.Instance.Synced;

        internal static bool PlayingAlone
        {
            get
            {
                var lm = LobbyManager.instance;
                // A host with at most one active connection counts as playing alone, so it
                // schedules locally without a handshake.
                return lm == null || (lm.IsHost && lm.NumActiveConnections <= 1);
            }
        }

        internal static bool TryGetSharedZero(out double zero)
        {
            // Shared zero lies WaitTime after the reference: reference 102.46 s with WaitTime 1.5
            // s gives 103.96 s.
            zero = phaseRefLocal + WaitTime;
            return phaseRefLocal > 0 && Now - phaseRefLocal <= PhaseRefMaxAge;
        }

        /// <summary>Alter der Runden-Referenz auf MEINER Uhr - jede Uhr ist lokal, kein
        /// Laufzeitwert geht am Netz kaputt.</summary>
        internal static bool TryGetPhaseAge(out double age)
        {
            age = Now - phaseRefLocal;
            // Clamped so a reference slightly in the future (offset error) never yields a negative
            // age.
            if (age < 0) age = 0;
            return Plugin.RealtimeSchedule.Value && phaseRefLocal > 0 && age <= PhaseRefMaxAge;
        }

        /// <summary>Host mit Mitspielern und gültigem Zeitabgleich, aber noch ohne
        /// Runden-Referenz: der Rundenstart wartet auf sie.</summary>
        internal static bool HostMustWaitForPhaseRef =>
            Plugin.RealtimeSchedule.Value
            && LobbyManager.instance != null && LobbyManager.instance.IsHost && !PlayingAlone
            && NetSync.Instance != null && NetSync.Instance.HostSynced
            && phaseRefLocal <= 0;

        /// <summary>Tempo der Runde: timeScale 0 heißt nichts abfeuern, sonst GameSpeed
        /// (1, wenn nicht gesetzt).</summary>
        internal static double RunScale
        {
            get
            {
                // A paused game returns 0 so nothing fires; a missing GameSpeed falls back to 1.
                if (Time.timeScale <= 0f) return 0;
                var ts = Modifiers.GetInstance().GameSpeed;
                return ts > 0f ? ts : 1.0;
            }
        }

        internal static TrapControl DecideControl()
        {
            if (!Plugin.RealtimeSchedule.Value) return TrapControl.Off;
            if (PlayingAlone)  return TrapControl.Local;
            if (TryGetSharedZero(out _)) return TrapControl.Shared;
            // Online without a valid shared zero, the config decides between running on the local
            // clock and leaving the original behaviour.
            return Plugin.AllowOnlineUnsynced.Value ? TrapControl.Local : TrapControl.Off;
        }

        // ------------------------------------------------------------- Rundenstart

        internal static void SetPhaseRef(double localTime, int seed, string source)
        {
            phaseRefLocal = localTime;
            Seed = seed;
            Plugin.LogDebug($"[Net] Runden-Referenz gesetzt ({source}), vor {(Now - localTime) * 1000:F1} ms, seed={seed}");
        }

        internal static void ClearPhaseRef() { phaseRefLocal = -1; }

        /// <summary>
        /// Overwritten from VersusControl.WaitTime when play mode starts; 1.5 s is used until then.
        /// </summary>
        internal static float WaitTime = 1.5f;

        /// <summary>Host: erster Schritt eines Spielabschnitts - mit Messung wird die
        /// Runden-Referenz an die Clients gesendet.</summary>
        internal static void HostPhaseStarted(GameControl.GamePhase phase)
        {
            // Only Play and End_Game carry a shared round start; every other phase clears it and
            // stops the game clock.
            if (phase != GameControl.GamePhase.Play && phase != GameControl.GamePhase.End_Game)
            {
                ClearPhaseRef();
                // Andere Abschnitte: Spieluhr anhalten, bis die nächste Runde startet
                GameClock.Instance?.StopRun($"Phase {phase}");
                return;
            }

            var net = NetSync.Instance;
            // Nur mit FRISCHEM Zeitabgleich: sonst setzt SetPhaseRef den ALTEN Wert neu,
            // das Gate am Spielstart hält für immer fest
            if (net == null || !net.HostSynced)
            {
                ClearPhaseRef();
                // Einzelspieler ist keine Meldung wert
                if (!PlayingAlone)
                    Plugin.LogDebug($"[Net] Phase {phase}: kein Sync in dieser Runde ({(net != null ? net.StatusLine : "NetSync fehlt")})");
                return;
            }

            double hostNow = Now;
            // The seed travels with the reference so host and clients use the same value for this
            // round.
            int seed = rng.Next();
            // Sent before setting locally so clients receive the same hostNow the host stores.
            net.SendPhaseRef((int)phase, hostNow, seed);
            SetPhaseRef(hostNow, seed, $"Host, Phase {phase}");
        }

        /// <summary>Client: derselbe Schritt - außerhalb des Spielabschnitts Referenz und Uhr aus.</summary>
        internal static void ClientPhaseReceived(GameControl.GamePhase phase)
        {
            if (phase == GameControl.GamePhase.Play || phase == GameControl.GamePhase.End_Game)
                return;
            ClearPhaseRef();
            GameClock.Instance?.StopRun($"Phase {phase}");
        }
    }
}
