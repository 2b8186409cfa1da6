/*
 * Once per second by SyncClock.Now, it scans every Character and its NetworkTransform. It
 * remembers the first sendInterval it sees for each transform, lowers it toward the configured
 * rate while SyncClock.NetworkSynced holds, and otherwise writes the remembered value back.
 * Entries for destroyed transforms are dropped on each pass.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace UCHTrapSync.Sync
{
    // Setzt das sendInterval der NetworkTransform-Komponenten der Spielfiguren
    // auf die eingestellte Senderate, solange der Zeitabgleich mit allen
    // Spielern aktiv ist; sonst wird der Originalwert wiederhergestellt.
    internal class CharacterSendRate : MonoBehaviour
    {
        const double CheckInterval = 1.0;
        /// <summary>
        /// The margin makes the interval slightly shorter than 1/rate; for example, 30 per second
        /// gives 0.0333 − 0.003 = 0.0303 s, with 0.005 s as the floor.
        /// </summary>
        const float IntervalMargin = 0.003f;

        readonly Dictionary<NetworkTransform, float> originals = new Dictionary<NetworkTransform, float>();
        readonly List<NetworkTransform> dead = new List<NetworkTransform>();
        double nextCheck;
        bool lastApplied;

        void Update()
        {
            double now = SyncClock.Now;
            if (now < nextCheck) return;
            nextCheck = now + CheckInterval;
            // Exceptions are logged at verbose level only, and the next check still runs one
            // second later.
            try { Check(); }
            catch (System.Exception e) { Plugin.LogVerbose("[Char] Fehler beim Setzen der Senderate: " + e.Message); }
        }

        void Check()
        {
            float target = Plugin.CharacterSendRate.Value;
            bool apply = target > 0f && SyncClock.NetworkSynced;
            float wanted = apply ? Mathf.Max(1f / target - IntervalMargin, 0.005f) : 0f;

            foreach (var ch in Object.FindObjectsOfType<Character>())
            {
                var nt = ch.GetComponent<NetworkTransform>();
                if (nt == null) continue;

                // Only the first value seen is stored, so later restores return to that value and
                // not to one this class wrote.
                if (!originals.TryGetValue(nt, out float original))
                {
                    original = nt.sendInterval;
                    originals[nt] = original;
                }

                // The interval is never raised above the original. With an original of 0.1 s and a
                // rate of 30, 0.0303 s is used; with an original of 0.02 s, 0.02 s is kept.
                float value = apply && wanted < original ? wanted : original;
                // Skipping unchanged values avoids rewriting the field and logging on every check.
                if (Mathf.Approximately(nt.sendInterval, value)) continue;

                Plugin.LogDebug($"[Char] '{ch.name}' eigene={ch.hasAuthority} "
                    + $"sendInterval {nt.sendInterval:F3}s -> {value:F3}s "
                    + $"(Original {original:F3}s, interpolation={nt.interpolateMovement:F2})");
                nt.sendInterval = value;
            }

            if (apply != lastApplied)
            {
                lastApplied = apply;
                Plugin.LogDebug(apply
                    ? $"[Char] Senderate der Spielfiguren: {target:F0} pro Sekunde"
                    : "[Char] Senderate der Spielfiguren: Original");
            }

            // Destroyed Unity objects compare equal to null. They are collected first because the
            // dictionary cannot be modified while its keys are being enumerated.
            dead.Clear();
            foreach (var key in originals.Keys)
                if (key == null) dead.Add(key);
            foreach (var key in dead) originals.Remove(key);
        }
    }
}
