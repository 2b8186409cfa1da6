/*
 * Takes over the firing of a ProjectileLauncher. Attach adds one scheduler per launcher,
 * registered by instance ID. OnActivated picks shared or local timing through SyncClock. Each
 * Update computes elapsed run time, starts the shoot animation at trigger times and calls
 * ShootProjectile at shot times. A shot time is the trigger time plus the clip's shoot-event
 * delay, and projectileCounter is set to the shot index before each shot. ParkOriginalTimer moves
 * the launcher's own lastShot far into the past, and FiringNow is true only during a scheduled
 * ShootProjectile call.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UCHTrapSync.Diagnostics;

namespace UCHTrapSync.Sync
{
    // Laesst die ProjectileLauncher nach der gemeinsamen Zeit schiessen
    // statt nach ihrem eigenen Timer. Der Zaehler projectileCounter wird
    // vor jedem Schuss auf den Index des faelligen Schusses gesetzt.
    internal class LauncherScheduler : MonoBehaviour
    {
        const string ShootEventName = "ShootProjectile";
        /// <summary>
        /// OnActivated treats any lastShot at or below −500000 as still parked by this value.
        /// </summary>
        const float ParkedLastShot = -1000000f;

        /// <summary>
        /// A static registry shared by all launchers; entries are removed in OnDestroy.
        /// </summary>
        static readonly Dictionary<int, LauncherScheduler> byLauncher = new Dictionary<int, LauncherScheduler>();
        // Zustands-Hash fuer Animator.Play, einmal je Controller gelernt.
        static readonly Dictionary<string, int> shootStateHashes = new Dictionary<string, int>();
        /// <summary>
        /// Gives read and write access to the launcher's private counter field.
        /// </summary>
        static readonly AccessTools.FieldRef<ProjectileLauncher, int> projectileCounter =
            AccessTools.FieldRefAccess<ProjectileLauncher, int>("projectileCounter");

        ProjectileLauncher launcher;
        int launcherKey;
        AnimationClip shootClip;
        float shootEventTime;

        TrapControl mode;
        double sharedZero;
        double lastNow;
        double elapsed;
        int nextTrigger;                   // Index des naechsten Animationsstarts
        int nextShot;                      // Index des naechsten Schusses

        internal bool Controlled => mode != TrapControl.Off;
        internal bool FiringNow { get; private set; }

        internal static LauncherScheduler For(ProjectileLauncher l)
        {
            byLauncher.TryGetValue(l.GetInstanceID(), out LauncherScheduler s);
            return s;
        }

        internal static void Attach(ProjectileLauncher l)
        {
            // Attaching twice to the same launcher adds nothing.
            if (For(l) != null) return;
            var s = l.gameObject.AddComponent<LauncherScheduler>();
            s.launcher = l;
            s.launcherKey = l.GetInstanceID();
            s.FindShootClip();
            byLauncher[s.launcherKey] = s;
        }

        void OnDestroy() => byLauncher.Remove(launcherKey);

        void FindShootClip()
        {
            var animator = launcher.ShootAnimator;
            if (animator == null || animator.runtimeAnimatorController == null) return;

            // Mehrere Clips koennen das Ereignis haben. Genommen wird der,
            // dessen Dauer am dichtesten an launcher.interval liegt.
            var best = float.MaxValue;
            // Ties keep the first clip found. If no clip carries the event, shootClip stays null
            // and EventDelay is 0.
            foreach (var clip in animator.runtimeAnimatorController.animationClips)
            {
                foreach (var ev in clip.events)
                {
                    float gap = Mathf.Abs(clip.length - launcher.interval);
                    if (ev.functionName == ShootEventName && gap < best)
                    {
                        best = gap;
                        shootClip = clip;
                        shootEventTime = ev.time;
                    }
                }
            }
        }

        /// <summary>
        /// A non-positive rate-of-fire modifier is treated as 1.
        /// </summary>
        static float RateOfFire
        {
            get
            {
                float f = Modifiers.GetInstance().RateOfFire;
                return f > 0f ? f : 1f;
            }
        }

        // Effektive Periode.
        double Period => launcher.interval / RateOfFire;

        /// <summary>
        /// Example: interval 2, rate 1, initialDelay 0.5, firstShotDelay 0 gives start −0.5, so the
        /// first trigger is at 2 + 0.5 = 2.5 s.
        /// </summary>
        double FirstTrigger
        {
            get
            {
                double start = -launcher.initialDelay - launcher.firstShotDelay;
                double over = Period - start;
                return over > 0 ? over : 0;
            }
        }

        /// <summary>
        /// The event time inside the clip, divided by the rate of fire.
        /// </summary>
        double EventDelay => shootClip != null ? shootEventTime / RateOfFire : 0;

        // --- Ablauf ---------------------------------------------------

        // Die Falle wurde eingeschaltet.
        internal void OnActivated()
        {
            // Periods of 0.01 s or less stay uncontrolled, as does shared mode when there is no
            // zero point.
            mode = Period > 0.01 ? SyncClock.DecideControl() : TrapControl.Off;
            if (mode == TrapControl.Shared && !SyncClock.TryGetSharedZero(out sharedZero))
                mode = TrapControl.Off;

            lastNow = SyncClock.Now;
            elapsed = 0;
            nextTrigger = 0;
            nextShot = 0;

            // An uncontrolled launcher whose timer is still parked gets its normal starting value
            // back, so its own timer can fire.
            if (!Controlled && launcher.lastShot <= -500000f)
                launcher.lastShot = -launcher.initialDelay - launcher.firstShotDelay;

            string anchor = mode == TrapControl.Shared ? $"{(sharedZero - lastNow) * 1000:F1}ms" : "-";
            Plugin.LogDebug($"[Sync] id={launcher.ID} modus={mode} periode={Period:F4} " +
                            $"ersterSchuss=+{FirstTrigger + EventDelay:F4} clip='{(shootClip != null ? shootClip.name : "-")}' eventT={shootEventTime:F3} " +
                            $"nullpunkt={anchor} allein={SyncClock.PlayingAlone} netzSync={SyncClock.NetworkSynced}");
        }

        internal void ParkOriginalTimer()
        {
            // Parks only while this scheduler is in control and the launcher is active.
            if (Controlled && launcher.Active) launcher.lastShot = ParkedLastShot;
        }

        void Update()
        {
            double now = SyncClock.Now;
            // lastNow advances before the early return, so time spent inactive or paused is not
            // added to local elapsed time.
            double step = now - lastNow;
            lastNow = now;

            if (!Controlled || launcher == null || !launcher.Active || launcher.Paused) return;

            // Shared elapsed time is computed from the zero point, so it does not depend on frame
            // history; local elapsed time accumulates step by step.
            if (mode == TrapControl.Shared) elapsed = (now - sharedZero) * SyncClock.RunScale;
            else elapsed += step * SyncClock.RunScale;

            LearnShootState();

            double period = Period;
            double first = FirstTrigger;
            double shot = first + EventDelay;

            // Missed triggers collapse into a single animation start. With first 2.5, period 2 and
            // elapsed 7.0, nextTrigger jumps from 0 to int(4.5/2) + 1 = 3.
            if (elapsed >= first + nextTrigger * period)
            {
                nextTrigger = (int)((elapsed - first) / period) + 1;
                StartShootAnimation();
            }

            // Only the latest due shot fires. With shot 2.8, period 2 and elapsed 7.0, due is
            // int(4.2/2) = 2, dueTime is 6.8 and nextShot becomes 3.
            if (elapsed >= shot + nextShot * period)
            {
                int due = (int)((elapsed - shot) / period);
                double dueTime = shot + due * period;
                nextShot = due + 1;
                Fire(due, dueTime);
            }
        }

        const string TriggerParameter = "Shoot";

        void StartShootAnimation()
        {
            launcher.shooting = true;
            RoundClock.OnTrigger(launcher);

            var animator = launcher.ShootAnimator;
            if (animator == null) return;

            // Once the state hash is known, Play restarts the state at normalized time 0 on every
            // trigger. Until then, the trigger parameter is used.
            if (shootStateHashes.TryGetValue(animator.runtimeAnimatorController.name, out int hash))
            {
                // ResetTrigger vor Play, sonst steht der Parameter noch und
                // loest die Transition zusaetzlich aus.
                animator.ResetTrigger(TriggerParameter);
                animator.Play(hash, 0, 0);
            }
            else
            {
                animator.SetTrigger(TriggerParameter);
            }
        }

        // Hash des Schuss-Zustands einmal je Controller lernen, sobald der
        // Schuss-Clip allein laeuft.
        void LearnShootState()
        {
            var animator = launcher.ShootAnimator;
            if (animator == null || shootClip == null || animator.runtimeAnimatorController == null) return;
            string controller = animator.runtimeAnimatorController.name;
            if (shootStateHashes.ContainsKey(controller)) return;
            // Clip info read during a transition can mix two states, so learning waits until the
            // transition ends.
            if (animator.IsInTransition(0)) return;

            var info = animator.GetCurrentAnimatorClipInfo(0);
            if (info.Length == 1 && info[0].clip == shootClip)
            {
                int hash = animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
                shootStateHashes[controller] = hash;
                Plugin.LogDebug($"[Sync] Schuss-Zustand gelernt controller='{controller}' hash={hash}");
            }
        }

        void Fire(int index, double due)
        {
            // The counter then equals the scheduled index, which after catch-up differs from the
            // number of shots actually fired.
            projectileCounter(launcher) = index;

            Plugin.LogDebug($"[Sync] id={launcher.ID} n={index + 1} soll=+{due:F4} ist=+{elapsed:F4} spaet={elapsed - due:F4}");
            FiringNow = true;
            // The finally block clears FiringNow even if ShootProjectile throws.
            try { launcher.ShootProjectile(); }
            finally { FiringNow = false; }
        }
    }
}
