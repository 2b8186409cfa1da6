/*
 * Draws a diagnostic panel on each GUI pass while the DebugOverlay config entry is on. The panel
 * shows the host or client role, the round and run counters, real versus game elapsed time and
 * their difference, launcher state, the NetSync status line and the GameClock error. The ping is
 * refreshed at most every half second of real time and cached in between.
 */
using UCHTrapSync.Sync;
using UnityEngine;

namespace UCHTrapSync.Diagnostics
{
    /// <summary>Diagnoseanzeige, per Config (DebugOverlay) geschaltet.</summary>
    internal class DebugOverlay : MonoBehaviour
    {
        GUIStyle style;
        int ping = -1;
        float nextPingAt;

        void OnGUI()
        {
            if (!Plugin.DebugOverlay.Value) return;
            // The style is built lazily here because GUI.skin is only usable inside OnGUI.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label) { fontSize = 14 };
                style.normal.textColor = Color.white;
            }

            // Den Ping nie jedes Bild messen - der Overlay liest nur
            if (Time.realtimeSinceStartup >= nextPingAt)
            {
                // Example: a refresh at 10.2 s schedules the next one for 10.7 s, and frames in
                // between reuse the cached value. The cached value stays -1 until the first
                // refresh.
                nextPingAt = Time.realtimeSinceStartup + 0.5f;
                ping = RoundClock.Ping();
            }

            string text =
                $"{Plugin.Name} {Plugin.Version}  {(RoundClock.IsHost() ? "HOST" : "CLIENT")}  Ping {ping} ms\n" +
                $"Runde {RoundClock.Round}.{RoundClock.Run}  {(RoundClock.Running ? "läuft" : "wartet")}\n" +
                $"Echtzeit +{RoundClock.RealElapsed:F2}s  Spielzeit +{RoundClock.GameElapsed:F2}s  " +
                $"Lag {RoundClock.RealElapsed - RoundClock.GameElapsed:F3}s\n" +
                $"Launcher aktiv: {RoundClock.ActiveLaunchers}  Letzter Schuss: {RoundClock.LastShot}\n" +
                (NetSync.Instance != null ? NetSync.Instance.StatusLine : "Netz-Sync: -") + "\n" +
                (GameClock.Instance != null && GameClock.Instance.Running
                    ? $"Spieluhr: Fehler {GameClock.Instance.Error * 1000:F1} ms, timeScale {Time.timeScale:F3}"
                    : "Spieluhr: nicht gekoppelt");

            // A translucent black box is drawn first so the white text stays readable; GUI.color
            // is reset to white before the label is drawn.
            var rect = new Rect(10, 10, 560, 124);
            GUI.color = new Color(0, 0, 0, 0.6f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(rect.x + 6, rect.y + 4, rect.width - 12, rect.height - 8), text, style);
        }
    }
}
