/*
 * Measures the clock offset between host and each client over UnityEngine.Networking connections,
 * and relays the host's phase start so clients can place it on their own clock. Once per second
 * Update runs Tick, which publishes this player's version in Steam lobby member data. On the host,
 * Tick only goes on to ping when the Steam member count matches the connections and every member
 * carries the same version. Clients answer pings at once; the host turns each pong into an RTT and
 * an offset, keeps a short window per connection and returns the lowest-RTT offset. Both sides
 * count as synced only while this data is fresh.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;

namespace UCHTrapSync.Sync
{
    /// <summary>
    /// Einigt Host und Client auf EINEN Zeitursprung der Runde - ohne Messung werden die
    /// zwei getrennten Uhren durch Lag gegeneinander verschoben.
    ///
    /// Steam: Vollständigkeit wird gegen die Verbindungsliste von LobbyManager geprüft,
    /// nie gegen den Rückgabewert von GetLobbyMemberData allein.
    /// </summary>
    internal class NetSync : MonoBehaviour
    {
        internal static NetSync Instance;

        /// <summary>
        /// Steam lobby member-data key under which each player publishes Plugin.Version; an empty
        /// value is reported as a member without the mod.
        /// </summary>
        const string PresenceKey = "uchtrapsync";
        const double TickInterval = 1.0;
        const double FreshSeconds = 5.0; // älter als das => Peer/Host gilt als nicht da

        /// <summary>
        /// A peer's offset counts only after MinSamples pongs, and only the newest MaxSamples are
        /// kept for choosing the best one.
        /// </summary>
        const int MinSamples = 3;
        const int MaxSamples = 8;

        struct Sample { public double Rtt; public double Offset; }

        class Peer
        {
            public readonly List<Sample> Samples = new List<Sample>();
            public double BestRtt = double.MaxValue;
            public double BestOffset;
            public double LastPong = -1;
            public string Version = "";
        }

        /// <summary>
        /// Keyed by connectionId; PrunePeers removes entries whose connection is gone.
        /// </summary>
        readonly Dictionary<int, Peer> peers = new Dictionary<int, Peer>();
        /// <summary>
        /// Separate buffer so ids can be collected while iterating the dictionary's keys and
        /// removed afterwards.
        /// </summary>
        readonly List<int> staleIds = new List<int>();

        /// <summary>
        /// Result of the last presence check on the host; forced false on non-hosts, without a
        /// lobby and after any Tick exception.
        /// </summary>
        bool allModded;
        string presenceReason = "";
        int seq;

        // Client-Seite
        double clientOffset;
        double clientRtt;
        /// <summary>
        /// Local time of the last accepted state message; -1 means none, and ClientSynced requires
        /// it to be positive.
        /// </summary>
        double lastState = -1;
        string hostVersion = "";
        string lastError = "";
        double nextTick;
        bool lastLoggedSynced;

        /// <summary>
        /// The host is its own time reference, so its offset is 0.
        /// </summary>
        internal double OffsetToHost => IsHost ? 0.0 : clientOffset;

        static bool IsHost
        {
            get
            {
                var lm = LobbyManager.instance;
                return lm != null && lm.IsHost;
            }
        }

        // ------------------------------------------------------------- Zustand

        /// <summary>Host: Sync ist nur aktiv, wenn JEDER gerade verbundene Client Presence + gültigen Offset hat.
        /// Ein alter Eintrag aus einer früheren Lobby darf die Gegenprobe nicht ersetzen.</summary>
        internal bool HostSynced
        {
            get
            {
                if (!allModded || !NetworkServer.active) return false;
                int n = 0;
                double now = SyncClock.Now;
                foreach (var conn in NetworkServer.connections)
                {
                    // Connections with hostId -1 are skipped and not counted.
                    if (conn == null || conn.hostId == -1) continue;
                    n++;
                    Peer p;
                    // Each counted connection needs a peer with at least 3 samples, the same
                    // version and a pong within 5 s. For example, a last pong at 100 s fails at
                    // 106 s.
                    if (!peers.TryGetValue(conn.connectionId, out p)
                        || p.Samples.Count < MinSamples
                        || p.Version != Plugin.Version
                        || now - p.LastPong > FreshSeconds) return false;
                }
                // Requiring n > 0 means a host without any real client connection is never synced.
                return n > 0;
            }
        }

        /// <summary>
        /// Example: a state accepted at 50.0 s keeps the client synced until 55.0 s, as long as the
        /// host version matches.
        /// </summary>
        internal bool ClientSynced =>
            lastState > 0 && SyncClock.Now - lastState <= FreshSeconds
            && hostVersion == Plugin.Version;

        internal bool Synced => IsHost ? HostSynced : ClientSynced;

        internal string StatusLine
        {
            get
            {
                if (!Plugin.NetworkSync.Value) return "Netz-Sync: per Config aus";
                if (LobbyManager.instance == null) return "Netz-Sync: keine Lobby";

                if (IsHost)
                {
                    if (!Synced)
                        return "Netz-Sync: aus (" + (allModded ? "Messung läuft" : presenceReason) + ")";
                    return "Netz-Sync: AKTIV (Host, " + peers.Count + " Client(s))";
                }

                if (!Synced) return "Netz-Sync: aus (kein Signal vom Host)";
                return string.Format("Netz-Sync: AKTIV (Offset {0:F0} ms, RTT {1:F0} ms)",
                                     clientOffset * 1000, clientRtt * 1000);
            }
        }

        // ------------------------------------------------------------- Puls

        void Awake() { Instance = this; }

        void Update()
        {
            if (!Plugin.NetworkSync.Value) return;
            double now = SyncClock.Now;
            // nextTick starts at 0, so the first enabled Update ticks at once. After that Tick
            // runs at most once per TickInterval, e.g. a tick at 12.3 s blocks until 13.3 s.
            if (now < nextTick) return;
            nextTick = now + TickInterval;
            try { Tick(); }
            catch (Exception e)
            {
                // Einmal melden, dann still arbeiten - kein Log-Strom pro Sekunde
                if (e.Message != lastError) { lastError = e.Message; Plugin.Log.LogWarning("[Net] Fehler im Sync-Tick, Sync bleibt aus: " + e); }
                // Any exception turns host presence off until a later Tick succeeds.
                allModded = false;
            }
        }

        void Tick()
        {
            var lm = LobbyManager.instance;
            if (lm == null)
            {
                // Without a lobby all per-connection samples and the client state are dropped, so
                // a later lobby starts measuring from scratch.
                peers.Clear();
                allModded = false;
                presenceReason = "keine Lobby";
                lastState = -1;
                return;
            }

            var lobby = FindSteamLobby();

            // Eigene Präsenz setzen - jeder Spieler ist nur am eigenen Eintrag zu erkennen
            PublishPresence(lobby);

            // Handler jede Runde erneut registrieren, der Client kann neu erzeugt werden
            if (lm.client != null)
            {
                lm.client.RegisterHandler(MsgTsPing.MsgType, OnPing);
                lm.client.RegisterHandler(MsgTsState.MsgType, OnState);
                lm.client.RegisterHandler(MsgTsPhaseRef.MsgType, OnPhaseRef);
            }

            if (lm.IsHost && NetworkServer.active)
            {
                NetworkServer.RegisterHandler(MsgTsPong.MsgType, OnPong);

                bool ok = EvaluatePresence(lm, lobby, out string reason);
                // Logs only when the result or the reason changes, not on every tick.
                if (ok != allModded || reason != presenceReason)
                    Plugin.LogDebug("[Net] Handshake: " + (ok ? "alle Spieler haben " + Plugin.Version :
                                                                "Sync aus - " + reason));
                allModded = ok;
                presenceReason = reason;
                // Peers with vanished connections are dropped first; pings go out only while the
                // presence check passes.
                PrunePeers();
                if (allModded) SendPings();
            }
            else
            {
                allModded = false;
                presenceReason = "kein Host";
            }

            // Statuswechsel loggen
            bool synced = Synced;
            if (synced != lastLoggedSynced)
            {
                lastLoggedSynced = synced;
                Plugin.LogDebug("[Net] " + StatusLine);
            }
        }

        // ------------------------------------------------------------- Präsenz

        /// <summary>Lobby-ID aus dem SteamMatchmaker des Spiels.</summary>
        static CSteamID FindSteamLobby()
        {
            var sm = UnityEngine.Object.FindObjectOfType<SteamMatchmaker>();
            // Nil when there is no SteamMatchmaker or valid lobby; PublishPresence and
            // EvaluatePresence both return early on an invalid id.
            return sm != null && sm.SteamLobby != null && sm.SteamLobby.IsValid()
                ? sm.SteamLobby.LobbyID : CSteamID.Nil;
        }

        static void PublishPresence(CSteamID lobby)
        {
            if (!lobby.IsValid()) return;
            var self = SteamUser.GetSteamID();
            // Writes only when the stored value differs, so the per-second tick does not rewrite
            // member data each time.
            if (SteamMatchmaking.GetLobbyMemberData(lobby, self, PresenceKey) != Plugin.Version)
            {
                SteamMatchmaking.SetLobbyMemberData(lobby, PresenceKey, Plugin.Version);
                Plugin.LogDebug($"[Net] Version {Plugin.Version} in Steam-Lobby {lobby.m_SteamID} eingetragen");
            }
        }

        /// <summary>Jeder verbundene Client hat die Version, und die Gegenprobe der Steam-Lobby
        /// stimmt mit der Verbindungsliste überein.</summary>
        static bool EvaluatePresence(LobbyManager lm, CSteamID lobby, out string reason)
        {
            int nClients = lm.CountClients();
            // No clients means nothing to sync, so the check fails before touching Steam.
            if (nClients == 0) { reason = "keine Mitspieler verbunden"; return false; }
            if (!lobby.IsValid()) { reason = "keine Steam-Lobby"; return false; }

            int members = SteamMatchmaking.GetNumLobbyMembers(lobby);
            // Example: 2 connected clients need exactly 3 Steam members. An extra member without a
            // connection, or a connection without a member, both fail here.
            if (members != nClients + 1) // +1 für den Host
            {
                reason = $"Steam-Lobby hat {members} Mitglied(er), verbunden sind {nClients + 1}";
                return false;
            }

            // Every member is checked, the host included; the host's own entry was published
            // earlier in the same Tick.
            for (int i = 0; i < members; i++)
            {
                var m = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
                var v = SteamMatchmaking.GetLobbyMemberData(lobby, m, PresenceKey);
                if (v != Plugin.Version)
                {
                    var name = SteamFriends.GetFriendPersonaName(m);
                    reason = string.IsNullOrEmpty(v)
                        ? $"'{name}' hat den Mod nicht"
                        : $"'{name}' hat Version {v} statt {Plugin.Version}";
                    return false;
                }
            }
            reason = "";
            return true;
        }

        // ------------------------------------------------------------- Messen (Host)

        void SendPings()
        {
            var ping = new MsgTsPing();
            // One message object is reused, and Seq rises once per tick, so all receivers in one
            // tick share the same number.
            ping.Seq = ++seq;
            foreach (var conn in NetworkServer.connections)
            {
                if (conn == null || conn.hostId == -1) continue;
                ping.HostTime = SyncClock.Now; // pro Empfänger neu, sonst misst die Antwortzeit mit
                conn.Send(MsgTsPing.MsgType, ping);
            }
        }

        void PrunePeers()
        {
            staleIds.Clear();
            foreach (var id in peers.Keys)
            {
                bool found = false;
                foreach (var conn in NetworkServer.connections)
                    if (conn != null && conn.connectionId == id) { found = true; break; }
                if (!found) staleIds.Add(id);
            }
            foreach (var id in staleIds) peers.Remove(id);
        }

        /// <summary>Wertet einen Pong aus: Rundlaufzeit und Offset je Client, der Versuch mit der
        /// kleinsten Rundlaufzeit liefert den Offset, der dem Client zurückgemeldet wird.</summary>
        void OnPong(NetworkMessage netMsg)
        {
            var msg = netMsg.ReadMessage<MsgTsPong>();
            double now = SyncClock.Now;
            double rtt = now - msg.HostTime;
            // Example: sent at 100.000 s and answered at 100.040 s gives an RTT of 0.040 s;
            // negative values or values over 5 s are dropped without touching the peer.
            if (rtt < 0 || rtt > 5) return; // unplausible Werte verwerfen

            int id = netMsg.conn.connectionId;
            Peer p;
            if (!peers.TryGetValue(id, out p)) { p = new Peer(); peers[id] = p; }

            // The client stamp is compared with the host time halfway through the round trip. With
            // the numbers above and a client time of 250.030, the offset is 250.030 − 100.020 =
            // 150.010, meaning client time ≈ host time + offset.
            p.Samples.Add(new Sample { Rtt = rtt, Offset = msg.ClientTime - (msg.HostTime + rtt / 2.0) });
            // The oldest sample is removed once more than 8 are held.
            if (p.Samples.Count > MaxSamples) p.Samples.RemoveAt(0);

            // Der beste Versuch liefert den Offset - der freieste von Paketverzögerung
            p.BestRtt = double.MaxValue;
            foreach (var s in p.Samples)
                if (s.Rtt < p.BestRtt) { p.BestRtt = s.Rtt; p.BestOffset = s.Offset; }

            p.LastPong = now;
            // The version reported in the pong is what HostSynced compares against Plugin.Version.
            p.Version = msg.Version ?? "";
            Plugin.LogVerbose(string.Format("[Net] Pong conn={0} seq={1} rtt={2:F1}ms best={3:F1}ms ",
                netMsg.conn.connectionId, msg.Seq, rtt * 1000, p.BestRtt * 1000) +
                string.Format("offset={0:F4}s n={1}", p.BestOffset, p.Samples.Count));

            // The state is answered per pong, so each client gets its current best offset after
            // every ping it answers.
            netMsg.conn.Send(MsgTsState.MsgType, new MsgTsState
            {
                Version = Plugin.Version,
                Offset = p.BestOffset,
                Rtt = p.BestRtt,
                Samples = p.Samples.Count,
            });
        }

        // ------------------------------------------------------------- Rundenstart

        internal void SendPhaseRef(int phase, double hostTime, int seed)
        {
            // The same message, with the phase as an int, goes to every counted connection.
            var msg = new MsgTsPhaseRef { Phase = phase, HostTime = hostTime, Seed = seed };
            foreach (var conn in NetworkServer.connections)
                if (conn != null && conn.hostId != -1) conn.Send(MsgTsPhaseRef.MsgType, msg);
        }

        void OnPing(NetworkMessage netMsg)
        {
            var msg = netMsg.ReadMessage<MsgTsPing>();
            // Sofort beantworten - über dieselbe Verbindung
            netMsg.conn.Send(MsgTsPong.MsgType, new MsgTsPong
            {
                Seq = msg.Seq,
                HostTime = msg.HostTime,
                ClientTime = SyncClock.Now,
                Version = Plugin.Version,
            });
        }

        void OnState(NetworkMessage netMsg)
        {
            var msg = netMsg.ReadMessage<MsgTsState>();
            hostVersion = msg.Version ?? "";
            // Below MinSamples only the host version is taken. The offset and lastState keep their
            // previous values, so a client without an accepted state stays unsynced.
            if (msg.Samples < MinSamples) return;
            clientOffset = msg.Offset;
            clientRtt = msg.Rtt;
            lastState = SyncClock.Now;
            Plugin.LogVerbose(string.Format("[Net] State offset={0:F4}s rtt={1:F1}ms n={2}",
                                            clientOffset, clientRtt * 1000, msg.Samples));
        }

        void OnPhaseRef(NetworkMessage netMsg)
        {
            var msg = netMsg.ReadMessage<MsgTsPhaseRef>();
            // The host sets its own reference directly in SyncClock and ignores the echo.
            if (IsHost) return;
            if (!ClientSynced)
            {
                Plugin.LogDebug("[Net] PhaseRef erhalten, aber kein gültiger Zeitabgleich - Runde läuft im Original");
                return;
            }
            // Host time plus offset is the same instant on this client's clock. For example, with
            // an offset of 150.010, a host start at 200.000 becomes 350.010 locally.
            SyncClock.SetPhaseRef(msg.HostTime + clientOffset, msg.Seed,
                string.Format("vom Host, Offset {0:F1} ms, RTT {1:F1} ms", clientOffset * 1000, clientRtt * 1000));
        }
    }
}
