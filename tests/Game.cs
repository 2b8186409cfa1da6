using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Example;
using UCHTrapSync;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The plugin, loaded once for the test process as the example loads it, and the
    /// example's level played alone as host, its traps going live half a second into play.</summary>
    static class Game
    {
        internal static Plugin Plugin;
        internal static Level Level;
        internal static string StartLog;
        internal static readonly int Port = FreePort();
        internal static readonly string Lobby = "tests-" + Environment.ProcessId;

        static Game()
        {
            StartLog = Capture(() =>
            {
                Plugin = Program.LoadPlugin();
                Level = new Level("host");
                Level.Versus.WaitTime = 0.5f;
                Level.Host(Port, Lobby);
                Level.RunUntil(() => false, 0.2);
            });
        }

        /// <summary>What is printed while the action runs.</summary>
        internal static string Capture(Action action)
        {
            var previous = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(previous); }
            return log.ToString();
        }

        internal static int FreePort()
        {
            using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }
    }

    /// <summary>A phase of the in-process game, Play unless told otherwise, with what is printed
    /// meanwhile; disposing it starts the Score phase.</summary>
    sealed class Round : IDisposable
    {
        readonly TextWriter previous = Console.Out;
        readonly StringWriter log = new StringWriter();

        internal Round(GameControl.GamePhase phase = GameControl.GamePhase.Play)
        {
            Console.SetOut(log);
            Game.Level.Versus.CallRpcStartPhase(phase);
        }

        internal string Log => log.ToString();

        internal void Run(double seconds) => Level.RunUntil(() => false, seconds);

        /// <summary>Runs frames until the text has been printed; false when it is not within the
        /// time.</summary>
        internal bool RunUntil(string text, double seconds = 10) => Level.RunUntil(() => Log.Contains(text), seconds);

        public void Dispose()
        {
            Game.Level.Versus.CallRpcStartPhase(GameControl.GamePhase.Score);
            Engine.Frame();
            Console.SetOut(previous);
        }
    }

    /// <summary>The example run as a process of its own, in a folder of its own with this
    /// config.</summary>
    sealed class ExampleProcess : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        internal ExampleProcess(string role, int port, string lobby, string config = "")
        {
            var dir = Directory.CreateTempSubdirectory("trapsync-").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", Plugin.Guid + ".cfg"), config);
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            foreach (var arg in new[] { typeof(Program).Assembly.Location, role, "--port", port.ToString(), "--lobby", lobby })
                info.ArgumentList.Add(arg);
            process = Process.Start(info);
            StartTime = process.StartTime;
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        internal readonly DateTime StartTime;

        internal string Output { get { lock (output) return output.ToString(); } }

        internal bool WaitFor(string text, double seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Output.Contains(text) && DateTime.UtcNow < end) Thread.Sleep(50);
            return Output.Contains(text);
        }

        /// <summary>Waits that long for the process to end, then for the rest of its output.</summary>
        internal void WaitForExit(double seconds)
        {
            if (process.WaitForExit(TimeSpan.FromSeconds(seconds))) process.WaitForExit();
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }
}
