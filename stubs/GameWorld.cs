// Stand-in for the game's server world (VWorld, Mimic.Actors): one room of actors, grabs by master data, admin commands from loopback clients.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Mimic.Actors;
using ReluNetwork;
using ReluProtocol;
using ReluProtocol.Enum;

namespace Mimic.Actors
{
    public enum DetachReason { ByAttacker, ByAttacked, MASTER_VICTIM_OVER_TIME, SLAVE_VICTIM_OVER_TIME }

    public sealed class AttachMasterInfo { public int MasterID, Duration; public bool IsReverseGrab; }

    public sealed class CreatureAIData
    {
        private readonly bool mimic;
        public CreatureAIData(bool mimic) { this.mimic = mimic; }
        public bool IsMimic() => mimic;
    }

    public class VActor
    {
        internal bool alive = true;
        public VActor(int objectID) { ObjectID = objectID; }
        public int ObjectID { get; }
        public bool IsAliveStatus() => alive;
        public VRoom VRoom { get; internal set; }
        public AttachController AttachControlUnit { get; protected set; }
    }

    public class VCreature : VActor
    {
        private readonly CreatureAIData aiData;
        public VCreature(int objectID, int masterID, bool mimic) : base(objectID)
        {
            MasterID = masterID; aiData = new CreatureAIData(mimic); AttachControlUnit = new AttachController(this);
        }
        public int MasterID { get; }
        public CreatureAIData GetCreatureAIData() => aiData;
    }

    public sealed class VPlayer : VCreature
    {
        internal Connection connection;
        public VPlayer(int objectID, bool isHost) : base(objectID, 0, false) { IsHost = isHost; }
        public bool IsHost { get; }
        public void SendToMe(IMsg message) => connection?.Send(message);
    }

    public sealed class VRoom
    {
        internal readonly List<VActor> actors = new List<VActor>();
        internal readonly VWorld world;
        public bool IsSessionEnding;
        public VRoom(VWorld world) { this.world = world; world.rooms.Add(this); }
        public void Add(VActor actor) { actor.VRoom = this; actors.Add(actor); }
        public VActor FindActorByObjectID(int objectID) => actors.FirstOrDefault(a => a.ObjectID == objectID);
    }

    /// <summary>
    /// An actor's grab unit. The owner's unit holds the grab (its master data and a slot with the
    /// attached actor and the host tick it began); the attached actor's unit names the owner.
    /// </summary>
    public sealed class AttachController
    {
        internal static readonly Dictionary<int, AttachMasterInfo> GrabData = new[]
        {
            new AttachMasterInfo { MasterID = 30001, Duration = 8000 },
            new AttachMasterInfo { MasterID = 50001, Duration = 6000 },
            new AttachMasterInfo { MasterID = 60001, Duration = 2500, IsReverseGrab = true },
            new AttachMasterInfo { MasterID = 40001, Duration = 4000 },
        }.ToDictionary(i => i.MasterID);

        internal readonly VCreature _creature;
        internal AttachMasterInfo _attachInfo;
        internal readonly Dictionary<int, (int, long)?> _attachingActorIDs = new Dictionary<int, (int, long)?>();

        public AttachController(VCreature creature) { _creature = creature; }
        public int AttachedActorID { get; private set; }
        public bool IsAttached(int ownerID) => AttachedActorID != 0 && (ownerID == 0 || ownerID == AttachedActorID);
        public bool IsAttaching() => _attachingActorIDs.Values.Any(slot => slot.HasValue);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AttachBySkill(int grabMasterID, int attachedActorID)
        {
            var target = _creature.VRoom.FindActorByObjectID(attachedActorID);
            if (!GrabData.TryGetValue(grabMasterID, out var info) || target == null) return false;
            _attachInfo = info;
            _attachingActorIDs[0] = (attachedActorID, Hub.s.timeutil.GetCurrentTickMilliSec());
            target.AttachControlUnit.AttachedActorID = _creature.ObjectID;
            Tell(attachedActorID, AttachState.Attached);
            return true;
        }

        public bool DetachByRequest(int requesterID, int attachedActorID, DetachReason reason)
        {
            if (!_attachingActorIDs.Values.Any(slot => slot?.Item1 == attachedActorID)
                || (requesterID != _creature.ObjectID && requesterID != attachedActorID)) return false;
            Detach();
            return true;
        }

        /// <summary>A grab whose Duration has passed ends by itself.</summary>
        internal void Update(long now)
        {
            if (_attachInfo != null && _attachingActorIDs.Values.Any(slot => slot.HasValue && now - slot.Value.Item2 >= _attachInfo.Duration)) Detach();
        }

        private void Detach()
        {
            foreach (var slot in _attachingActorIDs.Values.Where(s => s.HasValue).ToList())
            {
                _creature.VRoom.FindActorByObjectID(slot.Value.Item1).AttachControlUnit.AttachedActorID = 0;
                Tell(slot.Value.Item1, AttachState.Detached);
            }
            _attachingActorIDs.Clear();
            _attachInfo = null;
        }

        private void Tell(int attachedActorID, AttachState state) => _creature.VRoom.world.Broadcast(new AttachActorSig
            { actorID = _creature.ObjectID, targetID = attachedActorID, state = state, grabMasterID = _attachInfo.MasterID });
    }
}

/// <summary>An admin command's `^`-separated name=value pairs; an absent name reads as null.</summary>
public sealed class AdminCommandArgs
{
    private readonly Dictionary<string, string> values = new Dictionary<string, string>();
    public AdminCommandArgs(string args)
    {
        foreach (var pair in (args ?? "").Split('^'))
            if (pair.IndexOf('=') is int eq && eq > 0) values.TryAdd(pair.Substring(0, eq), pair.Substring(eq + 1));
    }
    public string this[string name] => values.TryGetValue(name, out var value) ? value : null;
}

/// <summary>
/// The server world. With a port it serves clients on loopback: the first connection plays the
/// first player who is not the host. Each frame it takes what the connections sent, then ends
/// grabs whose time has passed.
/// </summary>
public sealed class VWorld
{
    public delegate MsgErrorCode AdminCommandFunc(VPlayer player, AdminCommandArgs args);
    internal Dictionary<string, AdminCommandFunc> AdminCommandFuncs;
    internal readonly ServerDispatchManager _serverDispatchers = new ServerDispatchManager();
    internal readonly List<VRoom> rooms = new List<VRoom>();
    private readonly List<Connection> connections = new List<Connection>();
    private TcpListener listener;

    public void Start(int? port)
    {
        if (port != null) { listener = new TcpListener(IPAddress.Loopback, port.Value); listener.Start(); }
        RegisterCommand();
        RegisterAdminProtocol();
    }

    /// <summary>The stand-in game has no admin commands of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterCommand() => AdminCommandFuncs = new Dictionary<string, AdminCommandFunc>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterAdminProtocol() =>
        _serverDispatchers._messageDispatcherMap[MsgType.GsAdminCommandReq] = new MsgDispatcher(OnAdminCommand);

    private void OnAdminCommand(IMsg message, IContext context)
    {
        var request = (AdminCommandReq)message;
        var player = Players.FirstOrDefault(p => p.connection == context);
        if (player != null && AdminCommandFuncs.TryGetValue(request.command ?? "", out var function)) function(player, new AdminCommandArgs(request.args));
    }

    private IEnumerable<VActor> Actors => rooms.SelectMany(r => r.actors);
    private IEnumerable<VPlayer> Players => Actors.OfType<VPlayer>();

    public void Update()
    {
        if (listener?.Pending() == true)
        {
            var connection = new Connection(listener.AcceptTcpClient());
            connections.Add(connection);
            var player = Players.FirstOrDefault(p => !p.IsHost && p.connection == null);
            if (player != null) player.connection = connection;
        }
        foreach (var connection in connections)
            while (connection.Received.TryDequeue(out var message))
                if (message is AdminCommandReq) _serverDispatchers.Dispatch(MsgType.GsAdminCommandReq, message, connection);
        long now = Hub.s.timeutil.GetCurrentTickMilliSec();
        foreach (var actor in Actors.ToList()) actor.AttachControlUnit.Update(now);
    }

    internal void Broadcast(IMsg message) { foreach (var connection in connections) connection.Send(message); }

    public void Stop()
    {
        listener?.Stop();
        foreach (var connection in connections) connection.Close();
    }
}
