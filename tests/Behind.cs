/*
 * Builds the game in a throwaway folder with console output captured, and by default uses a
 * Harmony prefix so EscapeMod.VerifyFile never runs. Run slices out only the text its own commands
 * printed, and Dispose undoes the setup in reverse. Peer wraps a TcpClient in the game's
 * Connection to send attach signals and admin commands, then waits for what comes back. Parallel
 * tests are off because Console.Out and Application.dataPath are shared process-wide.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Example;
using HarmonyLib;
using MimesisEscape;
using ReluNetwork;
using ReluProtocol;
using ReluProtocol.Enum;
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
        /// <summary>
        /// Captured once when the type loads, so Dispose can put back the real stdout.
        /// </summary>
        private static readonly TextWriter Stdout = Console.Out;
        private readonly Harmony gate = new Harmony("tests.gate");
        private readonly StringWriter output = new StringWriter();
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly Game Game;

        public Behind(string mode = "HOST", string config = null, int? port = null, bool gated = true)
        {
            // Set before the config is written and the Game is built.
            Application.dataPath = Path.Combine(folder, "Game_Data");
            if (config != null) { Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)); File.WriteAllText(ConfigPath, config); }
            // A Harmony prefix that returns false makes Harmony skip the patched method.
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
            // If the output already holds 120 characters, only the text from index 120 onward is
            // returned.
            int start = output.GetStringBuilder().Length;
            foreach (var command in commands) Game.Run(command);
            return output.ToString().Substring(start);
        }

        public void Dispose()
        {
            // The game quits while output is still captured, before the patch and console are
            // restored.
            Game.Quit();
            gate.UnpatchAll(gate.Id);
            Console.SetOut(Stdout);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>The other side of a loopback connection, through the game's own connection.</summary>
    internal sealed class Peer : IDisposable
    {
        private readonly Connection connection;
        public Peer(TcpClient client) { connection = new Connection(client); }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read back before the listener
            // stops.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Sig(int actor, int target, AttachState state) =>
            connection.Send(new AttachActorSig { actorID = actor, targetID = target, state = state, grabMasterID = 30001 });
        public void Command(string args) => connection.Send(new AdminCommandReq { command = "mimesisescape_v2", args = args });

        public IMsg Next()
        {
            IMsg message = null;
            // SpinUntil gives up after 3000 ms, and the assertion then fails.
            Assert.True(SpinWait.SpinUntil(() => connection.Received.TryDequeue(out message), 3000), "no message arrived");
            return message;
        }
        /// <summary>The next message's state, for an attach signal, or its command arguments.</summary>
        public AttachState NextSig() => ((AttachActorSig)Next()).state;
        public AdminCommandArgs NextArgs() => new AdminCommandArgs(((AdminCommandReq)Next()).args);
        /// <summary>
        /// True when nothing arrives within 200 ms.
        /// </summary>
        public bool Quiet() => !SpinWait.SpinUntil(() => !connection.Received.IsEmpty, 200);
        public void Dispose() => connection.Close();
    }
}
