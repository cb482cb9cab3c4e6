using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Example;
using HarmonyLib;
using MimesisEscape;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The start's Game in a temporary program folder, its output captured. Unless gated is false,
    /// a prefix of the test's own skips EscapeMod.VerifyFile until Dispose, so the test runs behind
    /// the audit gate.
    /// </summary>
    internal sealed class Behind : IDisposable
    {
        private static readonly TextWriter Stdout = Console.Out;
        private readonly Harmony gate = new Harmony("tests.gate");
        private readonly StringWriter output = new StringWriter();
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly Game Game;

        public Behind(string mode = "HOST", string config = null, int? port = null, bool gated = true)
        {
            Application.dataPath = Path.Combine(folder, "Game_Data");
            if (config != null) { Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)); File.WriteAllText(ConfigPath, config); }
            if (gated) gate.Patch(AccessTools.Method(typeof(EscapeMod), "VerifyFile"), prefix: new HarmonyMethod(typeof(Behind), nameof(Skip)));
            Console.SetOut(output);
            Game = new Game(mode, port);
        }

        public string ConfigPath => Path.Combine(folder, "UserData", "MimesisEscape.cfg");
        public string Output => output.ToString();
        private static bool Skip() => false;

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            int start = output.GetStringBuilder().Length;
            foreach (var command in commands) Game.Run(command);
            return output.ToString().Substring(start);
        }

        public void Dispose()
        {
            Game.Quit();
            gate.UnpatchAll(gate.Id);
            Console.SetOut(Stdout);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>The other side of a loopback connection, one message a line.</summary>
    internal sealed class Peer : IDisposable
    {
        private readonly TcpClient client;
        private readonly StreamWriter writer;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public Peer(TcpClient client)
        {
            this.client = client;
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            new Thread(() =>
            {
                try { var reader = new StreamReader(client.GetStream()); for (string line; (line = reader.ReadLine()) != null;) lines.Add(line); }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Send(string line) => writer.WriteLine(line);
        public void Command(string args) => Send("AdminCommandReq\tmimesisescape_v2\t" + args);
        public string Next() { Assert.True(lines.TryTake(out var line, 3000), "no message arrived"); return line; }
        /// <summary>The next message's command arguments.</summary>
        public AdminCommandArgs NextArgs() => new AdminCommandArgs(Next().Split('\t')[2]);
        public bool Quiet() => !lines.TryTake(out _, 200);
        public void Dispose() => client.Close();
    }
}
