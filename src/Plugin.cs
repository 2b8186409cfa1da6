/*
 * Loads the mod's settings into static config entries that the other classes read through Plugin.
 * Unless the mod is disabled, it then applies every Harmony patch in this assembly and attaches
 * DebugOverlay, NetSync, GameClock and CharacterSendRate to the plugin's own game object. Awake
 * must run before any other class reads Log or a config entry, because both stay null until it
 * does. The two helpers at the end filter messages by the configured LogLevel.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UCHTrapSync.Diagnostics;
using UCHTrapSync.Sync;

namespace UCHTrapSync
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Guid also serves as the Harmony id, so changing it changes which patches
        /// UnpatchAll(Guid) removes.
        /// </summary>
        public const string Guid = "pelmevia.uch.trapsync";
        public const string Name = "UCH Trap Sync";
        public const string Version = "0.6.2";

        /// <summary>
        /// Set in Awake; null until the plugin has loaded.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Static so that patches and components can read the current values without a Plugin
        /// reference. Each is bound in Awake even when the mod is disabled.
        /// </summary>
        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<bool> DebugOverlay;
        internal static ConfigEntry<ModLogLevel> LogLevel;
        internal static ConfigEntry<bool> RealtimeSchedule;
        internal static ConfigEntry<bool> AllowOnlineUnsynced;
        internal static ConfigEntry<bool> NetworkSync;
        internal static ConfigEntry<bool> AlignStart;
        internal static ConfigEntry<bool> ClockDiscipline;
        internal static ConfigEntry<float> CatchUpMaxDeltaTime;
        internal static ConfigEntry<float> CharacterSendRate;

        Harmony harmony;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // Config.Bind returns the value already stored in the config file if one exists, so
            // each default only applies on first creation.
            ModEnabled = Config.Bind("General", "Enabled", true, "Mod an/aus. Aus = es wird nichts gepatcht.");
            DebugOverlay = Config.Bind("Debug", "Overlay", false, "Debug-Overlay (Rundenzeit, Ping) anzeigen.");
            LogLevel = Config.Bind("Debug", "LogLevel", ModLogLevel.Debug, "Wie viel der Mod ins BepInEx-Log schreibt.");
            RealtimeSchedule = Config.Bind("Sync", "RealtimeSchedule", true, "Armbrust schiesst nach Echtzeit-Uhr statt nach Timer und Animation.");
            AllowOnlineUnsynced = Config.Bind("Sync", "AllowOnlineUnsynced", false, "Taktsteuerung auch online ohne Abgleich mit dem Host erlauben. Nur fuer Tests: weicht dann von ungemoddeten Spielern ab.");
            NetworkSync = Config.Bind("Sync", "NetworkSync", true, "Zeitabgleich mit dem Host. Wird nur aktiv, wenn alle Spieler der Lobby dieselbe Mod-Version haben.");
            AlignStart = Config.Bind("Sync", "AlignStart", true, "Alle Rechner schalten die Fallen im selben Moment scharf (statt jeder nach eigenem Countdown).");
            ClockDiscipline = Config.Bind("Sync", "ClockDiscipline", true,
                "Spielzeit waehrend des Laufs an die gemeinsame Rundenzeit koppeln. Synchronisiert alle Bloecke, die nach Spielzeit laufen.");
            CatchUpMaxDeltaTime = Config.Bind("Sync", "CatchUpMaxDeltaTime", 0.3f,
                "Wie viel Zeit Unity nach einem Ruckler pro Bild nachholen darf (Sekunden). Das Spiel selbst nutzt 0.05.");
            CharacterSendRate = Config.Bind("Sync", "CharacterSendRate", 30f,
                "Wie oft pro Sekunde Spielfiguren ihre Position senden (das Spiel nutzt 1 / sendInterval, siehe [Char]-Zeilen im Log). Hoeher = fremde Figuren weniger verzoegert. 0 = nicht aendern. Greift nur, wenn alle Spieler den Mod haben.");

            // Returning here skips patching and component creation, so harmony stays null and no
            // sync behaviour runs, while the config entries stay readable.
            if (!ModEnabled.Value)
            {
                Log.LogInfo($"{Name} {Version} geladen, aber per Config deaktiviert.");
                return;
            }

            harmony = new Harmony(Guid);
            // PatchAll applies every Harmony patch class found in this plugin's assembly, under
            // the Guid as owner id.
            harmony.PatchAll(typeof(Plugin).Assembly);
            // The components live on the plugin's game object, so they exist exactly as long as it
            // does.
            gameObject.AddComponent<DebugOverlay>();
            gameObject.AddComponent<NetSync>();
            gameObject.AddComponent<GameClock>();
            gameObject.AddComponent<CharacterSendRate>();

            // The count is only used for the load message.
            int count = 0;
            foreach (var m in harmony.GetPatchedMethods()) count++;
            Log.LogInfo($"{Name} {Version} geladen, {count} Methode(n) gepatcht.");
        }

        /// <summary>
        /// UnpatchAll(Guid) removes only patches made under this Guid; harmony stays null when the mod
        /// was disabled, hence the null check.
        /// </summary>
        void OnDestroy() => harmony?.UnpatchAll(Guid);

        internal static void LogDebug(string msg)
        {
            // Both helpers write at Info level; the filtering compares the configured ModLogLevel
            // against the given threshold by enum order.
            if (LogLevel.Value >= ModLogLevel.Debug) Log.LogInfo(msg);
        }

        internal static void LogVerbose(string msg)
        {
            if (LogLevel.Value >= ModLogLevel.Verbose) Log.LogInfo(msg);
        }
    }
}
