/*
 * Runs a host-checked escape quick-time event over the game's admin-command channel, with every
 * message sent as a '^'-separated list of key=value pairs under one command name. On the host,
 * each observed attach of a non-host player gets a ticket tied to the native attach start time. A
 * client "begin" gets a grant carrying a one-use token and the remaining milliseconds, and a
 * matching "release" consumes that token and asks the attach controller to detach. On the client,
 * an attach signal creates one ClientCapture; Tick sends a single begin request once the grab is
 * visible, Receive starts the QTE on a matching grant, and RequestRelease sends the token back
 * once. Register must run before ProtectDispatcher, because Register calls Unregister, which puts
 * back the original pre-dispatch handler.
 */
using HarmonyLib;
using Mimic.Actors;
using ReluNetwork;
using ReluProtocol;
using ReluProtocol.Enum;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Object = UnityEngine.Object;
namespace MimesisEscape {
 internal sealed class EscapeNetwork {
  /// <summary>
  /// Used in both directions: the host handler is registered under this name, and the client drops
  /// any AdminCommandReq carrying another name.
  /// </summary>
  internal const string Command = "mimesisescape_v2";
  /// <summary>
  /// GrabTarget and GrabId are looked up on GrabHelper's declared field type, so they rely on
  /// GrabHelper being initialized earlier in this same declaration.
  /// </summary>
  static readonly FieldInfo Commands = AccessTools.Field(typeof(VWorld),"AdminCommandFuncs"), Slots = AccessTools.Field(typeof(AttachController),"_attachingActorIDs"), Creature = AccessTools.Field(typeof(AttachController),"_creature"), Info = AccessTools.Field(typeof(AttachController),"_attachInfo"), GrabHelper = AccessTools.Field(typeof(ProtoActor),"grabHelper"), GrabTarget = AccessTools.Field(GrabHelper.FieldType,"target"), GrabId = AccessTools.Field(GrabHelper.FieldType,"grabMasterID"); static readonly MethodInfo TimeGetter = AccessTools.PropertyGetter(typeof(Hub),"timeutil");
  /// <summary>
  /// hostSeconds caps the host ticket length in seconds; startQte receives the client window in
  /// seconds, and endQte receives a reason string.
  /// </summary>
  readonly Action<string> log; readonly Action<double> startQte; readonly Action<string> endQte; readonly Func<double> hostSeconds;
  /// <summary>
  /// ticketWorld is the world the tickets belong to, and tickets are cleared whenever
  /// CaptureAdapter.World differs from it. The registered and dispatcher fields record what was
  /// installed, so Unregister removes only its own hooks.
  /// </summary>
  VWorld ticketWorld, registeredWorld; VWorld.AdminCommandFunc registeredHandler; object protectedDispatcher; FieldInfo preDispatchField; OnPreDispatchEventHandler originalPreDispatch, guardedPreDispatch;
  /// <summary>
  /// Tickets are keyed by the victim player's ObjectID, so each player has at most one. Budgets
  /// hold one RequestBudget per connection context, weakly keyed, and ingressClock supplies them
  /// with monotonic milliseconds.
  /// </summary>
  readonly Dictionary<int,HostCapture> tickets = new Dictionary<int,HostCapture>(); readonly ConditionalWeakTable<object,RequestBudget> budgets = new ConditionalWeakTable<object,RequestBudget>(); readonly System.Diagnostics.Stopwatch ingressClock = System.Diagnostics.Stopwatch.StartNew(); ClientCapture client;
  /// <summary>
  /// A host snapshot taken at attach time; Valid compares the live game state against every field
  /// of it.
  /// </summary>
  sealed class HostCapture { internal VPlayer Player; internal VCreature Caster; internal AttachController Controller; internal AttachMasterInfo Info; internal VCreature Owner; internal VActor Attached; internal ReleaseTicket Ticket; }
  /// <summary>
  /// Request is a fresh Guid for each capture that the grant must echo back, and Ticket is the
  /// token from that grant. The flags advance from Requested to Started, then to ReleaseSent or
  /// Finished.
  /// </summary>
  sealed class ClientCapture { internal GameMainBase Main; internal ProtoActor Avatar,Caster,Owner,Attached; internal int GrabId; internal Guid Request=Guid.NewGuid(),Ticket; internal double ObservedAt,RequestedAt; internal bool Requested,Started,Finished,ReleaseSent,Detached; }
  internal EscapeNetwork(Action<string> log,Action<double> startQte,Action<string> endQte,Func<double> hostSeconds){ this.log=log;this.startQte=startQte;this.endQte=endQte;this.hostSeconds=hostSeconds; }
  /// <summary>
  /// True only between an accepted grant and the point the capture finishes.
  /// </summary>
  internal bool HasClientCapture=>client?.Started==true&&!client.Finished;
  /// <summary>
  /// Only messages carrying this command are checked here. They are dropped when there is no
  /// context, when the context's budget refuses at the current millisecond, or when QteWire rejects
  /// the args in host mode. Every other message goes to the previous handler, which defaults to
  /// true when there is none.
  /// </summary>
  internal void ProtectDispatcher(VWorld world) { object dispatchers=AccessTools.Field(typeof(VWorld),"_serverDispatchers").GetValue(world);Dictionary<MsgType,IDispatcher> map=(Dictionary<MsgType,IDispatcher>)AccessTools.Field(typeof(ServerDispatchManager),"_messageDispatcherMap").GetValue(dispatchers);protectedDispatcher=map[MsgType.GsAdminCommandReq];preDispatchField=AccessTools.Field(protectedDispatcher.GetType(),"PreDispatchEventHandler");originalPreDispatch=(OnPreDispatchEventHandler)preDispatchField.GetValue(protectedDispatcher);OnPreDispatchEventHandler previous=originalPreDispatch;guardedPreDispatch=(IMsg message,IContext context)=>{ if(message is AdminCommandReq request&&request.command==Command&&(context==null||!budgets.GetValue(context,_=>new RequestBudget()).Take(ingressClock.ElapsedMilliseconds)||!QteWire.Valid(request.args,true))) return false; return previous?.Invoke(message,context)??true; };preDispatchField.SetValue(protectedDispatcher,guardedPreDispatch); }
  /// <summary>
  /// A second Register on a world that still holds the command throws before anything changes. The
  /// handler captures the world so HandleHost can reject requests once that world is replaced.
  /// </summary>
  internal void Register(VWorld world) { Dictionary<string,VWorld.AdminCommandFunc> functions=(Dictionary<string,VWorld.AdminCommandFunc>)Commands.GetValue(world);if(functions.ContainsKey(Command)) throw new InvalidOperationException("QTE network command already registered.");Unregister();registeredWorld=world;registeredHandler=(VPlayer player,AdminCommandArgs args)=>HandleHost(world,player,args);functions.Add(Command,registeredHandler);log("Host QTE network handler registered (protocol 2)."); }
  /// <summary>
  /// Works only in Standalone mode, that is, on the host. In a reverse grab the owner is the player
  /// and the attached actor is the creature; otherwise the roles are swapped. The player's old
  /// ticket is dropped before any check, so a failed check leaves no stale ticket. For example,
  /// Duration 8000 with hostSeconds 5 gives 5000 ms, so the ticket runs from start to start+5000.
  /// </summary>
  internal void ObserveHostAttach(AttachController controller,int victimId) { VWorld world=CaptureAdapter.World;if(world==null||CaptureAdapter.Pdata?.ClientMode!=ConstEnum.NetworkClientMode.Standalone)return;if(ticketWorld!=world){tickets.Clear();ticketWorld=world;} VCreature owner=Creature.GetValue(controller)as VCreature;AttachMasterInfo info=Info.GetValue(controller)as AttachMasterInfo;VActor attached=owner?.VRoom.FindActorByObjectID(victimId);VPlayer player=(info!=null&&info.IsReverseGrab?owner:attached)as VPlayer;VCreature caster=(info!=null&&info.IsReverseGrab?attached:owner)as VCreature;if(player!=null) tickets.Remove(player.ObjectID);if(owner==null||attached==null||caster==null||player==null||player.IsHost||info==null||!CaptureKinds.Matches(info.MasterID,info.IsReverseGrab,caster.MasterID,caster.GetCreatureAIData()?.IsMimic()??false)||info.Duration<=0||!TryStart(controller,attached.ObjectID,out long start)) return;long duration=(long)Math.Min(info.Duration,hostSeconds()*1000);if(duration<=0)return;tickets[player.ObjectID]=new HostCapture{Player=player,Caster=caster,Owner=owner,Attached=attached,Controller=controller,Info=info,Ticket=new ReleaseTicket(player.ObjectID,caster.ObjectID,start,start+duration)}; }
  /// <summary>
  /// The slots hold nullable (actorId, startedAt) tuples, and the first start found for the victim
  /// is returned. The method returns false if the field is not that dictionary type.
  /// </summary>
  static bool TryStart(AttachController controller,int victim,out long start) { start=0;if(!(Slots.GetValue(controller) is Dictionary<int,(int,long)?> slots))return false;foreach((int actorId,long startedAt)? slot in slots.Values)if(slot.HasValue&&slot.Value.actorId==victim){start=slot.Value.startedAt;return true;} return false; }
  /// <summary>
  /// The final start-time comparison means a re-grab, which has a new native start, voids the old
  /// ticket even when every other check passes.
  /// </summary>
  bool Valid(HostCapture state,out long nativeStart){nativeStart=0;if(CaptureAdapter.World!=ticketWorld||CaptureAdapter.Pdata?.SessionJoined!=true||CaptureAdapter.Pdata.ClientMode!=ConstEnum.NetworkClientMode.Standalone||state.Caster.VRoom.IsSessionEnding||state.Caster.VRoom.FindActorByObjectID(state.Player.ObjectID)!=state.Player||!state.Player.IsAliveStatus()||!state.Caster.IsAliveStatus()||Info.GetValue(state.Controller)!=state.Info||!state.Controller.IsAttaching()||state.Owner.AttachControlUnit!=state.Controller||state.Attached.AttachControlUnit?.IsAttached(0)!=true||state.Attached.AttachControlUnit.AttachedActorID!=state.Owner.ObjectID||!TryStart(state.Controller,state.Attached.ObjectID,out nativeStart))return false;return nativeStart==state.Ticket.NativeStart;}
  /// <summary>
  /// A "begin" consumes nothing, so a repeat returns the same token with fewer ms. A "release" must
  /// pass TryConsume with the token, the sender, the caster, the native start and the current time.
  /// It succeeds only if the detach is accepted and the attached actor is no longer attached. The
  /// ticket is removed after any consumed release, so there is no retry. A failed begin falls
  /// through to Reject, and exceptions are logged by type name only.
  /// </summary>
  MsgErrorCode HandleHost(VWorld world,VPlayer sender,AdminCommandArgs args)
  { try { if(world!=CaptureAdapter.World||!tickets.TryGetValue(sender.ObjectID,out var state)||sender!=state.Player||!Valid(state,out long nativeStart))return Reject(sender,args);long now=Now();string op=args["op"];if(op=="begin"&&Guid.TryParseExact(args["request"],"N",out Guid request)&&int.TryParse(args["caster"],out int caster)&&caster==state.Caster.ObjectID&&state.Ticket.Remaining(now)>0){sender.SendToMe(Message("op=grant^request="+request.ToString("N")+"^token="+state.Ticket.Token.ToString("N")+"^ms="+state.Ticket.Remaining(now).ToString(System.Globalization.CultureInfo.InvariantCulture)));return MsgErrorCode.Success;}if(op!="release"||!Guid.TryParseExact(args["token"],"N",out Guid token)||!state.Ticket.TryConsume(token,sender.ObjectID,state.Caster.ObjectID,nativeStart,now,true))return Reject(sender,args);bool detached=state.Controller.DetachByRequest(sender.ObjectID,state.Attached.ObjectID,state.Info.IsReverseGrab?DetachReason.ByAttacked:DetachReason.ByAttacker)&&!state.Attached.AttachControlUnit.IsAttached(0);tickets.Remove(sender.ObjectID);sender.SendToMe(Message("op=result^token="+token.ToString("N")+"^ok="+(detached?"1":"0")));log(detached?"Client QTE: native ActiveByVictim release completed on host.":"Client QTE: native release rejected; no retry.");return detached?MsgErrorCode.Success:MsgErrorCode.UnknownMessage;
  } catch(Exception exception){ log("Client QTE request rejected: "+exception.GetType().Name+"."); return MsgErrorCode.UnknownMessage; } }
  /// <summary>
  /// The args string is '^'-separated key=value pairs, parsed on receipt through AdminCommandArgs.
  /// </summary>
  static AdminCommandReq Message(string args)=>new AdminCommandReq{command=Command,args=args};
  /// <summary>
  /// A failed release with a parsable token is answered with ok=0 so the client learns the outcome;
  /// other failed ops get no reply.
  /// </summary>
  static MsgErrorCode Reject(VPlayer sender,AdminCommandArgs args){if(args["op"]=="release"&&Guid.TryParseExact(args["token"],"N",out Guid token))sender.SendToMe(Message("op=result^token="+token.ToString("N")+"^ok=0"));return MsgErrorCode.UnknownMessage;}
  /// <summary>
  /// Client side only: the local avatar must not be the host, and the signal's actor must be the
  /// caster passed in.
  /// </summary>
  internal void ObserveClientAttach(ProtoActor caster,AttachActorSig sig) { GameMainBase main=Hub.Main;ProtoActor avatar=main?.GetMyAvatar();if(avatar==null||avatar.IsHost||!avatar.AmIAvatar()||sig.actorID!=caster.ActorID)return;
   // Only a detach of the current capture is recorded, and ReleaseSent affects only logging.
   if(sig.state==AttachState.Detached){ if(client?.Owner==caster&&client.Attached.ActorID==sig.targetID){client.Detached=true;if(client.ReleaseSent)log("Client QTE: native detach observed after release request.");}return; }
   // In a reverse grab the avatar must be the signal's actor, otherwise its target. A repeated
   // Attached signal for the same undetached capture is ignored, so request state is not reset. A
   // new capture ends any running QTE first.
   if(sig.state!=AttachState.Attached||!CaptureKinds.Supported(sig.grabMasterID))return;bool reverse=CaptureKinds.Reverse(sig.grabMasterID);if((reverse?sig.actorID:sig.targetID)!=avatar.ActorID)return;ProtoActor attached=main.GetActorByActorID(sig.targetID),monster=reverse?attached:caster;if(attached==null||monster==null||!CaptureKinds.Matches(sig.grabMasterID,reverse,monster.monsterMasterID,monster.IsMimic()))return;if(client!=null&&client.Main==main&&client.Owner==caster&&client.Attached==attached&&!client.Detached)return;endQte("new client capture");client=new ClientCapture{Main=main,Avatar=avatar,Caster=monster,Owner=caster,Attached=attached,GrabId=sig.grabMasterID,ObservedAt=UnityEngine.Time.realtimeSinceStartupAsDouble}; }
  /// <summary>
  /// Checks that the owner's grab helper still targets the attached actor with the same grab id.
  /// </summary>
  static bool VisualMatches(ClientCapture state) { if(state.Avatar==null||state.Caster==null||state.Owner==null||state.Attached==null||state.Avatar.dead||state.Caster.dead||!state.Attached.IsGrabbedByOther)return false;object helper=GrabHelper.GetValue(state.Owner);return helper!=null&&GrabTarget.GetValue(helper)==state.Attached&&(int)GrabId.GetValue(helper)==state.GrabId; }
  /// <summary>
  /// An empty string means the capture is still valid; otherwise it returns a short reason.
  /// </summary>
  internal string InvalidClientReason() { if(client==null||client.Detached)return"native or external release";if(Hub.Main!=client.Main||CaptureAdapter.Pdata?.SessionJoined!=true||CaptureAdapter.Pdata.ClientMode==ConstEnum.NetworkClientMode.Standalone||client.Main.GetMyAvatar()!=client.Avatar||!client.Avatar.AmIAvatar())return"scene/session/role changed";if(!VisualMatches(client))return"native release or death";return "";}
  /// <summary>
  /// The host part runs on every client too: tickets are cleared on a world change and pruned when
  /// invalid or expired. The client part then finishes the capture on a scene or session change, or
  /// when the avatar is dead.
  /// </summary>
  internal void Tick(UnityEngine.InputSystem.Key key)
  { if(ticketWorld!=CaptureAdapter.World){tickets.Clear();ticketWorld=CaptureAdapter.World;}foreach(int actor in tickets.Where(x=>!Valid(x.Value,out _)||x.Value.Ticket.Remaining(Now())==0).Select(x=>x.Key).ToArray())tickets.Remove(actor);ClientCapture state=client;if(state==null||state.Finished)return;double now=UnityEngine.Time.realtimeSinceStartupAsDouble;if(Hub.Main!=state.Main||CaptureAdapter.Pdata?.SessionJoined!=true||state.Avatar==null||state.Avatar.dead){ state.Finished=true;return; }
   // Times are realtimeSinceStartup seconds, so no grant within 30 s of the attach ends the
   // capture for good.
   if(now-state.ObservedAt>=30&&!state.Started){state.Finished=true;log("Client QTE unavailable: no valid grant from host before native capture expired. Host needs the same mod version.");return;}
   // Only one begin is ever sent, and it waits until the grab is visible. A key conflict or an
   // unfocused window finishes the capture without a retry.
   if(state.Requested||!VisualMatches(state))return;string conflict=CaptureAdapter.CurrentBindingConflict(key);if(conflict.Length>0||!UnityEngine.Application.isFocused){state.Finished=true;log("Client QTE skipped: input unavailable or key conflict: "+conflict+".");return;}
   // RequestedAt is kept so that ClientWindow can account for the round trip when the grant
   // arrives.
   state.Requested=true;state.RequestedAt=now;state.Main.SendPacket(Message("op=begin^request="+state.Request.ToString("N")+"^caster="+state.Caster.ActorID)); }
  /// <summary>
  /// A grant is accepted once, only for this capture's request, with a non-empty token, ms between
  /// 1 and 30000, and a capture that is still valid. ClientWindow turns ms into local seconds using
  /// RequestedAt and now; a result of zero or less finishes the capture without a QTE.
  /// </summary>
  internal void Receive(IMsg packet) { if(!(packet is AdminCommandReq req)||req.command!=Command||!QteWire.Valid(req.args,false)||client==null||Hub.Main!=client.Main||client.Avatar==null||client.Avatar.IsHost)return;AdminCommandArgs args=new AdminCommandArgs(req.args);ClientCapture state=client;if(args["op"]=="grant"&&!state.Finished&&state.Requested&&!state.Started&&Guid.TryParseExact(args["request"],"N",out Guid request)&&request==state.Request&&Guid.TryParseExact(args["token"],"N",out Guid token)&&token!=Guid.Empty&&long.TryParse(args["ms"],out long ms)&&ms>0&&ms<=30000&&InvalidClientReason().Length==0){double seconds=ReleaseTicket.ClientWindow(ms/1000d,state.RequestedAt,UnityEngine.Time.realtimeSinceStartupAsDouble);if(seconds<=0){state.Finished=true;return;}state.Ticket=token;state.Started=true;startQte(seconds);log("Capture started: grab "+state.GrabId+"; role=client; host granted a one-use release ticket.");return; }
   // The result is only logged, and only when it echoes the token already sent.
   if(args["op"]=="result"&&state.ReleaseSent&&Guid.TryParseExact(args["token"],"N",out Guid result)&&result==state.Ticket)log(args["ok"]=="1"?"Client QTE: host confirmed native release.":"Client QTE: host rejected release; no retry."); }
  /// <summary>
  /// ReleaseSent and Finished are set before sending, so a second call returns false; no reply is
  /// awaited here.
  /// </summary>
  internal bool RequestRelease() { ClientCapture state=client;if(state==null||!HasClientCapture||state.ReleaseSent||InvalidClientReason().Length>0)return false;state.ReleaseSent=true;state.Finished=true;state.Main.SendPacket(Message("op=release^token="+state.Ticket.ToString("N")));return true; }
  /// <summary>
  /// Keeps the capture object, so repeated attach signals for the same grab still do not restart
  /// it.
  /// </summary>
  internal void CancelLocal() { if(client!=null)client.Finished=true; }
  /// <summary>
  /// Clears both client and host state but leaves the registration and the dispatcher hook in
  /// place.
  /// </summary>
  internal void Reset() { client=null;tickets.Clear(); }
  internal void Dispose() { Reset();Unregister(); }
  /// <summary>
  /// Each hook is restored only if it is still the one this instance installed; the stored
  /// references are cleared either way.
  /// </summary>
  void Unregister() { if(protectedDispatcher!=null&&object.Equals(preDispatchField.GetValue(protectedDispatcher),guardedPreDispatch))preDispatchField.SetValue(protectedDispatcher,originalPreDispatch);protectedDispatcher=null;originalPreDispatch=null;guardedPreDispatch=null;preDispatchField=null;if(registeredWorld!=null){Dictionary<string,VWorld.AdminCommandFunc> functions=(Dictionary<string,VWorld.AdminCommandFunc>)Commands.GetValue(registeredWorld);if(functions.TryGetValue(Command,out VWorld.AdminCommandFunc current)&&current==registeredHandler)functions.Remove(Command);}registeredWorld=null;registeredHandler=null; }
  /// <summary>
  /// Host tick milliseconds from Hub's timeutil, compared against ticket times in Remaining and
  /// TryConsume.
  /// </summary>
  static long Now()=>((TimeUtil)TimeGetter.Invoke(Hub.s,null)).GetCurrentTickMilliSec();
 }
}
