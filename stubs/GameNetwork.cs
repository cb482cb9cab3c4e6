// Stand-in for the game's network (ReluProtocol, ReluProtocol.Enum, ReluNetwork): the two messages that cross, one a line over a loopback TCP socket.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using ReluProtocol;
using ReluProtocol.Enum;

namespace ReluProtocol
{
    public interface IMsg { }
    public sealed class AdminCommandReq : IMsg { public string command, args; }
}

namespace ReluProtocol.Enum
{
    public enum MsgType { GsAdminCommandReq }
    public enum MsgErrorCode { Success, UnknownMessage }
    public enum AttachState { Attached, Detached }
}

public sealed class AttachActorSig : IMsg
{
    public int actorID, targetID, grabMasterID;
    public AttachState state;
}

namespace ReluNetwork
{
    public static class ConstEnum { public enum NetworkClientMode { Standalone, HOST, CLIENT } }
    public interface IContext { }
    public interface IDispatcher { }
    public delegate bool OnPreDispatchEventHandler(IMsg message, IContext context);

    /// <summary>Hands a message to its handler unless PreDispatchEventHandler answers false.</summary>
    public sealed class MsgDispatcher : IDispatcher
    {
        public OnPreDispatchEventHandler PreDispatchEventHandler;
        private readonly Action<IMsg, IContext> handler;
        public MsgDispatcher(Action<IMsg, IContext> handler) { this.handler = handler; }
        public void Dispatch(IMsg message, IContext context)
        {
            if (PreDispatchEventHandler?.Invoke(message, context) == false) return;
            handler(message, context);
        }
    }

    public sealed class ServerDispatchManager
    {
        internal readonly Dictionary<MsgType, IDispatcher> _messageDispatcherMap = new Dictionary<MsgType, IDispatcher>();
        public void Dispatch(MsgType type, IMsg message, IContext context)
        {
            if (_messageDispatcherMap.TryGetValue(type, out var dispatcher)) ((MsgDispatcher)dispatcher).Dispatch(message, context);
        }
    }

    /// <summary>
    /// One connection: each message is a line of tab-separated fields, its kind first. What arrives
    /// is queued by a reader thread and taken in the frame loop.
    /// </summary>
    public sealed class Connection : IContext
    {
        private readonly TcpClient client;
        private readonly StreamWriter writer;
        public readonly ConcurrentQueue<IMsg> Received = new ConcurrentQueue<IMsg>();

        public Connection(TcpClient client)
        {
            this.client = client;
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            new Thread(Read) { IsBackground = true }.Start();
        }

        private void Read()
        {
            try
            {
                var reader = new StreamReader(client.GetStream());
                for (string line; (line = reader.ReadLine()) != null;)
                    if (Parse(line) is IMsg message) Received.Enqueue(message);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
        }

        public void Send(IMsg message) => writer.WriteLine(message switch
        {
            AdminCommandReq r => "AdminCommandReq\t" + r.command + "\t" + r.args,
            AttachActorSig s => $"AttachActorSig\t{s.actorID}\t{s.targetID}\t{s.state}\t{s.grabMasterID}",
            _ => throw new NotSupportedException(message.GetType().Name)
        });

        public void Close() => client.Close();

        private static IMsg Parse(string line)
        {
            var f = line.Split('\t');
            if (f[0] == "AdminCommandReq" && f.Length == 3) return new AdminCommandReq { command = f[1], args = f[2] };
            if (f[0] == "AttachActorSig" && f.Length == 5 && int.TryParse(f[1], out int actor) && int.TryParse(f[2], out int target)
                && Enum.TryParse(f[3], out AttachState state) && int.TryParse(f[4], out int grab))
                return new AttachActorSig { actorID = actor, targetID = target, state = state, grabMasterID = grab };
            return null;
        }
    }
}
