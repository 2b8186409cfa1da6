/*
 * Checks the network time sync in two ways. PairRun starts the example as a host process and, half
 * a second later, a client process on the same port and lobby, and lets both play to the end once
 * for the whole NetTests class. NetTests reads the two logs for the handshake, the measured
 * offset, run starts and shots matched by their utc stamps within 40 ms, and the raised character
 * send rate. NetRuleTests works on the plugin in this process. It calls NetSync's non-public
 * handlers by reflection with messages serialised as if from connection 99, and at times has a
 * real client process join the shared game's lobby.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Example;
using Steamworks;
using UCHTrapSync;
using UCHTrapSync.Sync;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Tests
{
    /// <summary>The example's host and a client beside it, run once as two processes.</summary>
    public sealed class PairRun
    {
        internal readonly string Host, Client;
        /// <summary>
        /// Seconds between the two processes' start times; the client's measured offset is expected
        /// near minus this value, in milliseconds.
        /// </summary>
        internal readonly double ClientStartedLater;

        public PairRun()
        {
            int port = Game.FreePort();
            string lobby = "tests-pair-" + Environment.ProcessId;
            using var host = new ExampleProcess("host", port, lobby);
            // Gives the host half a second's head start before the client is launched.
            Thread.Sleep(500);
            using var client = new ExampleProcess("client", port, lobby);
            // The host's run sets the length; the client then gets up to 10 s more to finish and
            // flush its output.
            host.WaitForExit(90);
            client.WaitForExit(10);
            ClientStartedLater = (client.StartTime - host.StartTime).TotalSeconds;
            Host = host.Output;
            Client = client.Output;
        }
    }

    public class NetTests : IClassFixture<PairRun>
    {
        readonly PairRun pair;

        public NetTests(PairRun pair)
        {
            this.pair = pair;
            // Forces the one-time plugin load and hosting in this process as well.
            _ = Game.Level;
        }

        /// <summary>"r=N.1" of the last run in the log.</summary>
        static string LastRun(string log) => Regex.Matches(log, @"\[Run\] (r=\d+\.1) ").Last().Groups[1].Value;

        /// <summary>
        /// Gives the utc value of the last line matching the pattern, so a later line of the same
        /// kind wins over an earlier one.
        /// </summary>
        static string Utc(string log, string pattern) => Regex.Matches(log, pattern + @".* utc=(\S+)").Last().Groups[1].Value;

        /// <summary>
        /// Parses both stamps as TimeSpan and returns their gap in milliseconds, whichever comes
        /// first.
        /// </summary>
        static double Apart(string utcA, string utcB) =>
            Math.Abs((TimeSpan.Parse(utcA) - TimeSpan.Parse(utcB)).TotalMilliseconds);

        [Fact]
        public void Host_and_client_measure_the_clients_offset_from_the_host()
        {
            Assert.Contains($"[Net] Handshake: alle Spieler haben {Plugin.Version}", pair.Host);
            Assert.Contains("[Net] Netz-Sync: AKTIV (Host, 1 Client(s))", pair.Host);
            var active = Regex.Match(pair.Client, @"\[Net\] Netz-Sync: AKTIV \(Offset (-?\d+) ms, RTT \d+ ms\)");
            Assert.True(active.Success, pair.Client);
            // For example, a client started 0.52 s later must report an offset between -550 and
            // -490 ms.
            Assert.InRange(int.Parse(active.Groups[1].Value), -pair.ClientStartedLater * 1000 - 30, -pair.ClientStartedLater * 1000 + 30);
        }

        [Fact]
        public void Both_start_the_run_at_the_same_real_moment_from_the_hosts_reference()
        {
            Assert.Contains("[Net] Runden-Referenz gesetzt (Host, Phase Play)", pair.Host);
            Assert.Contains("[Net] Runden-Referenz gesetzt (vom Host, Offset ", pair.Client);
            // The run starts on host and client may be at most 40 ms apart by their utc stamps.
            Assert.InRange(Apart(Utc(pair.Host, @"\[Run\] "), Utc(pair.Client, @"\[Run\] ")), 0, 40);
            Assert.Contains("[Clock] Lauf beendet (Phase Score)", pair.Host);
            Assert.Contains("[Clock] Lauf beendet (Phase Score)", pair.Client);
        }

        [Fact]
        public void Both_fire_each_shot_at_the_same_real_moment()
        {
            Assert.Contains("[Sync] id=1 modus=Shared", pair.Host);
            Assert.Contains("[Sync] id=1 modus=Shared", pair.Client);
            // Each side's last run label is looked up separately, because their round numbers need
            // not agree.
            string host = LastRun(pair.Host), client = LastRun(pair.Client);
            // Every shot of the host's last run, named by launcher id and shot count, must have a
            // client line with the same id and count.
            var shots = Regex.Matches(pair.Host, $@"\[Shot\] {host} (id=\d n=\d+) ").Select(m => m.Groups[1].Value).ToArray();
            Assert.True(shots.Length >= 6, pair.Host);
            foreach (var shot in shots)
                Assert.InRange(Apart(Utc(pair.Host, $@"\[Shot\] {host} {shot} "), Utc(pair.Client, $@"\[Shot\] {client} {shot} ")), 0, 40);
        }

        [Fact]
        public void While_synced_both_send_their_characters_thirty_times_a_second()
        {
            Assert.Contains("[Char] 'Player host' eigene=True sendInterval 0.100s -> 0.030s", pair.Host);
            Assert.Contains("[Char] 'Player client' eigene=True sendInterval 0.100s -> 0.030s", pair.Client);
        }
    }

    /// <summary>The rules of the time sync, run on the plugin in this process.</summary>
    public class NetRuleTests
    {
        public NetRuleTests() => _ = Game.Level;

        /// <summary>
        /// The presence key is a private constant, read from its field's raw constant value.
        /// </summary>
        static readonly string PresenceKey = (string)typeof(NetSync)
            .GetField("PresenceKey", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();

        /// <summary>
        /// Finds a non-public method, static or instance, and invokes it on the live NetSync
        /// instance; for a static method the instance is ignored.
        /// </summary>
        static object Call(string method, params object[] args) => typeof(NetSync)
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .Invoke(NetSync.Instance, args);

        /// <summary>
        /// Wraps the message's serialised bytes in a NetworkMessage from connection 99, the id the
        /// handlers then print.
        /// </summary>
        static NetworkMessage Message(MessageBase msg)
        {
            var writer = new NetworkWriter();
            msg.Serialize(writer);
            return new NetworkMessage { conn = new NetworkConnection { connectionId = 99 }, reader = new NetworkReader(writer.ToArray()) };
        }

        /// <summary>Plays until the host has no client left and has said so.</summary>
        static bool Alone() => Level.RunUntil(() => NetSync.Instance.StatusLine == "Netz-Sync: aus (keine Mitspieler verbunden)", 5);

        /// <summary>
        /// EvaluatePresence returns its reason through an out parameter, which reflection writes
        /// back into args[2].
        /// </summary>
        static (bool, string) Presence(CSteamID lobby)
        {
            var args = new object[] { LobbyManager.instance, lobby, null };
            return ((bool)Call("EvaluatePresence", args), (string)args[2]);
        }

        [Fact]
        public void The_messages_fields_survive_serialisation_in_order()
        {
            var ping = Message(new MsgTsPing { Seq = 3, HostTime = 1.5 }).ReadMessage<MsgTsPing>();
            Assert.Equal((3, 1.5), (ping.Seq, ping.HostTime));
            var pong = Message(new MsgTsPong { Seq = 4, HostTime = 2.25, ClientTime = 7.125, Version = "v" }).ReadMessage<MsgTsPong>();
            Assert.Equal((4, 2.25, 7.125, "v"), (pong.Seq, pong.HostTime, pong.ClientTime, pong.Version));
            var state = Message(new MsgTsState { Version = "w", Offset = -0.5, Rtt = 0.03, Samples = 8 }).ReadMessage<MsgTsState>();
            Assert.Equal(("w", -0.5, 0.03, 8), (state.Version, state.Offset, state.Rtt, state.Samples));
            var phase = Message(new MsgTsPhaseRef { Phase = 2, HostTime = 9.75, Seed = 42 }).ReadMessage<MsgTsPhaseRef>();
            Assert.Equal((2, 9.75, 42), (phase.Phase, phase.HostTime, phase.Seed));
        }

        [Fact]
        public void The_offset_comes_from_the_fastest_of_the_last_eight_round_trips()
        {
            // Builds a pong whose round trip took rtt and whose client clock runs offset ahead:
            // HostTime is rtt ago, and ClientTime is the midpoint plus the offset.
            void Pong(double rtt, double offset)
            {
                double sent = SyncClock.Now - rtt;
                Call("OnPong", Message(new MsgTsPong { HostTime = sent, ClientTime = sent + rtt / 2 + offset, Version = Plugin.Version }));
            }

            Plugin.LogLevel.Value = ModLogLevel.Verbose;
            try
            {
                var log = Game.Capture(() =>
                {
                    Pong(0.010, 1.0);
                    Pong(0.020, 2.0);
                    // Worked example: the 10 ms trip gives offset 1.0 and stays fastest through
                    // the eighth pong. The ninth pong pushes it out of the eight-sample window, so
                    // the 20 ms trip's offset 2.0 wins.
                    for (int i = 0; i < 7; i++) Pong(0.050 + i * 0.001, 10.0 + i);
                });
                var best = Regex.Matches(log, @"\[Net\] Pong conn=99 .* offset=(\S+)s n=(\d+)")
                    .Select(m => (Math.Round(double.Parse(m.Groups[1].Value), 2), int.Parse(m.Groups[2].Value))).ToArray();
                Assert.Equal(new[] { (1.0, 1), (1.0, 2), (1.0, 3), (1.0, 4), (1.0, 5), (1.0, 6), (1.0, 7), (1.0, 8), (2.0, 8) }, best);
            }
            finally { Plugin.LogLevel.Value = ModLogLevel.Debug; }
        }

        [Fact]
        public void A_client_takes_the_hosts_reference_only_while_a_state_of_three_samples_is_fresh()
        {
            void State(int samples) =>
                Call("OnState", Message(new MsgTsState { Version = Plugin.Version, Offset = 0.25, Rtt = 0.012, Samples = samples }));
            void PhaseRef() => Call("OnPhaseRef", Message(new MsgTsPhaseRef { Phase = 1, HostTime = SyncClock.Now - 1.25, Seed = 5 }));

            // Puts this process in the client role so the state and phase messages are handled as
            // coming from a host.
            LobbyManager.instance.IsHost = false;
            try
            {
                // A state with only two samples is not enough, so the phase reference that follows
                // is refused and no phase age exists.
                var log = Game.Capture(() => { State(2); PhaseRef(); });
                Assert.False(NetSync.Instance.ClientSynced);
                Assert.Contains("[Net] PhaseRef erhalten, aber kein gültiger Zeitabgleich", log);
                Assert.False(SyncClock.TryGetPhaseAge(out _));

                log = Game.Capture(() => { State(3); PhaseRef(); });
                Assert.True(NetSync.Instance.ClientSynced);
                Assert.Contains("[Net] Runden-Referenz gesetzt (vom Host, Offset 250.0 ms, RTT 12.0 ms)", log);
                Assert.True(SyncClock.TryGetPhaseAge(out double age));
                // The reference is 1.25 s old on the host's clock; with the 0.25 s offset, the
                // local age comes out at about 1.0 s.
                Assert.InRange(age, 1.0, 1.1);

                // More than five seconds after the last state, the client no longer counts as
                // synced.
                Thread.Sleep(5100);
                Assert.False(NetSync.Instance.ClientSynced);
            }
            finally
            {
                LobbyManager.instance.IsHost = true;
                // Clears the reference so later tests do not run from it.
                SyncClock.ClearPhaseRef();
            }
        }

        [Fact]
        public void The_host_tells_why_the_lobby_is_not_synced()
        {
            // Each Presence call reads the lobby member data as it stands, so the key is edited in
            // place below and set back to the plugin's version at the end.
            var lobby = Game.Level.Steam.SteamLobby.LobbyID;
            Assert.True(Alone());
            Assert.Equal((false, "keine Mitspieler verbunden"), Presence(lobby));
            using (new ExampleProcess("client", Game.Port, Game.Lobby))
            {
                // Waits up to 15 s for the client process to join and publish matching data.
                Assert.True(Level.RunUntil(() => Presence(lobby) == (true, ""), 15));
                Assert.Equal((false, "keine Steam-Lobby"), Presence(CSteamID.Nil));
                SteamMatchmaking.SetLobbyMemberData(lobby, PresenceKey, "");
                Assert.Equal((false, "'host' hat den Mod nicht"), Presence(lobby));
                SteamMatchmaking.SetLobbyMemberData(lobby, PresenceKey, "0.0.1");
                Assert.Equal((false, $"'host' hat Version 0.0.1 statt {Plugin.Version}"), Presence(lobby));
                SteamMatchmaking.SetLobbyMemberData(lobby, PresenceKey, Plugin.Version);
            }
            // Right after the client process is killed, the Steam lobby already counts one member
            // while two connections are still open; Alone then waits for the host to drop the
            // second.
            Assert.Equal((false, "Steam-Lobby hat 1 Mitglied(er), verbunden sind 2"), Presence(lobby));
            Assert.True(Alone());
        }

        [Fact]
        public void A_synced_host_waits_for_its_own_reference_and_gives_the_send_rate_back_when_the_client_leaves()
        {
            var transform = UnityEngine.Object.FindObjectOfType<Character>().GetComponent<NetworkTransform>();
            using (new ExampleProcess("client", Game.Port, Game.Lobby))
            {
                Assert.True(Level.RunUntil(() => NetSync.Instance.HostSynced, 20));
                // A further 1.1 s lets the raised send rate take effect: 1/30 s less 3 ms, about
                // 0.0303 s.
                Level.RunUntil(() => false, 1.1);
                Assert.Equal(1f / 30 - 0.003f, transform.sendInterval);

                using var round = new Round();
                Assert.Contains("[Net] Runden-Referenz gesetzt (Host, Phase Play)", round.Log);
                // With the host's reference cleared, the run must be held back: no run line
                // appears within a second.
                SyncClock.ClearPhaseRef();
                round.Run(1.0);
                Assert.DoesNotContain("[Run]", round.Log);
                // A fresh reference lets the run start within two seconds, in the shared sync
                // mode.
                SyncClock.SetPhaseRef(SyncClock.Now, 0, "Test");
                Assert.True(round.RunUntil("[Run]", 2));
                Assert.Contains("[Sync] id=1 modus=Shared", round.Log);
            }
            Assert.True(Alone());
            Level.RunUntil(() => false, 1.1);
            // After the client leaves and 1.1 s more of play, the send interval is back at 0.1 s.
            Assert.Equal(0.1f, transform.sendInterval);
        }
    }
}
