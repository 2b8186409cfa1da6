/*
 * Steers Time.timeScale during a run so that game time (Time.time) follows the shared round time,
 * or the local clock, multiplied by the game-speed modifier. StartRun chooses the mode and zero
 * point through SyncClock, then raises Time.maximumDeltaTime. Each Update measures the error and
 * applies a bounded proportional speed correction. StopRun restores maximumDeltaTime and the base
 * time scale. A scene change, an error over three seconds, or a new StartRun ends the current run.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UCHTrapSync.Sync
{
    // Spielzeit laeuft waehrend eines Laufs an der gemeinsamen Rundenzeit.
    //
    // Der Fehler wird als Zeitskalierung abgetragen, nach oben und unten
    // gedeckelt. Tote Zone: unter 1 ms wird nichts nachgeregelt.
    internal class GameClock : MonoBehaviour
    {
        internal static GameClock Instance;

        /// <summary>
        /// With a gain of 1, an error of 0.02 s becomes a 2% speed-up, capped at +5% and −3%.
        /// </summary>
        const double Gain = 1.0;
        const double MaxSpeedUp = 0.05;
        const double MaxSlowDown = 0.03;
        const double DeadBand = 0.001;
        const double GiveUpError = 3.0;
        const double LogInterval = 5.0;

        internal bool Running => running;
        internal double Error { get; private set; }

        bool running;
        TrapControl mode;
        double zero;                       // gemeinsame Rundenzeit bei Spielzeit 0
        float gameZero;                    // Time.time in dem Moment, in dem der Nullpunkt stand
        double lastNow;
        float savedMaxDeltaTime;
        bool touchedTimeScale;
        double nextLog;
        double worstError;

        /// <summary>
        /// A non-positive game speed is treated as 1.
        /// </summary>
        static float BaseScale
        {
            get
            {
                float f = Modifiers.GetInstance().GameSpeed;
                return f > 0f ? f : 1f;
            }
        }

        void Awake()
        {
            Instance = this;
            // Any change of active scene ends a running run.
            SceneManager.activeSceneChanged += (_, __) => StopRun("Szenenwechsel");
        }

        internal void StartRun()
        {
            // Stopping first restores the previous maximumDeltaTime before it is saved again;
            // otherwise the raised cap would be saved and later "restored".
            StopRun(null);

            if (!Plugin.ClockDiscipline.Value) return;

            mode = SyncClock.DecideControl();
            double now = SyncClock.Now;

            if (mode == TrapControl.Shared)
            {
                // Without a shared zero point, no run starts and the time scale is left alone.
                if (!SyncClock.TryGetSharedZero(out zero)) return;
            }
            else if (mode == TrapControl.Local)
            {
                zero = now;
            }
            else
            {
                // Any other mode leaves the clock untouched.
                return;
            }

            gameZero = Time.time;
            lastNow = now;
            savedMaxDeltaTime = Time.maximumDeltaTime;

            float cap = Plugin.CatchUpMaxDeltaTime.Value;
            // The cap is only raised, never lowered, so a larger game setting stays as it is.
            if (cap > savedMaxDeltaTime) Time.maximumDeltaTime = cap;

            running = true;
            touchedTimeScale = false;
            worstError = 0;
            nextLog = now + LogInterval;
            Plugin.LogDebug($"[Clock] Lauf gestartet modus={mode} " +
                            $"startfehler={(now - zero) * 1000:F1}ms " +
                            $"maxDt {savedMaxDeltaTime:F3}->{Time.maximumDeltaTime:F3}");
        }

        internal void StopRun(string reason)
        {
            if (!running) return;
            running = false;
            Error = 0;

            Time.maximumDeltaTime = savedMaxDeltaTime;
            // The time scale is reset only if this class changed it, and not while paused, so a
            // timeScale of 0 is preserved.
            if (touchedTimeScale && Time.timeScale > 0f) Time.timeScale = BaseScale;

            if (reason != null)
                Plugin.LogDebug($"[Clock] Lauf beendet ({reason}), groesster Fehler {worstError * 1000:F1}ms");
        }

        // --- Steuerung --------------------------------------------------

        void Update()
        {
            if (!running) return;

            double now = SyncClock.Now;
            double step = now - lastNow;
            lastNow = now;

            // Pause: die Spielzeit bleibt stehen, also laeuft der Nullpunkt
            // mit, sonst meldet die Regelung dauerhaft einen Fehler.
            if (Time.timeScale <= 0f)
            {
                // Example: 0.5 s of pause moves zero forward by 0.5 s, so wanted game time is
                // unchanged when play resumes.
                zero += step;
                return;
            }

            float baseScale = BaseScale;
            // Example: now − zero = 10 s at speed 1 while Time.time − gameZero = 9.98 s gives an
            // error of 0.02 s, and therefore a timeScale of 1.02.
            double wanted = (now - zero) * baseScale;
            double current = Time.time - gameZero;
            double error = wanted - current;
            Error = error;
            if (Math.Abs(error) > worstError) worstError = Math.Abs(error);

            if (Math.Abs(error) > GiveUpError)
            {
                Plugin.Log.LogWarning($"[Clock] Fehler {error:F2}s zu gross, " +
                                      $"Zeitkorrektur fuer diesen Lauf abgeschaltet");
                StopRun("Fehler zu gross");
                return;
            }

            double applied = 0;
            // Errors of 1 ms or less leave applied at 0, which sets the time scale back to exactly
            // baseScale.
            if (Math.Abs(error) > DeadBand)
            {
                applied = error * Gain;
                if (applied > MaxSpeedUp) applied = MaxSpeedUp;
                else if (applied < -MaxSlowDown) applied = -MaxSlowDown;
            }

            Time.timeScale = baseScale * (float)(1.0 + applied);
            touchedTimeScale = true;

            if (now >= nextLog)
            {
                nextLog = now + LogInterval;
                Plugin.LogDebug($"[Clock] fehler={error * 1000:F1}ms " +
                                $"korrektur={applied * 100:F2}% " +
                                $"lauf=+{now - zero:F1}s");
            }
        }
    }
}
