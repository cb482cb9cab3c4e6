using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace MimesisEscape {
 internal static class QteWire {
  /// <summary>
  /// The names each op carries after op itself: begin and release go to the host, grant and result to the client.
  /// </summary>
  static readonly Dictionary<(bool,string),string[]> Ops=new Dictionary<(bool,string),string[]>{[(true,"begin")]=new[]{"request","caster"},[(true,"release")]=new[]{"token"},[(false,"grant")]=new[]{"request","token","ms"},[(false,"result")]=new[]{"token","ok"}};
  /// <summary>
  /// True only for at most 256 characters of `^`-separated name=value pairs, op first, no name twice, exactly the names of that op on this side, each value well formed.
  /// </summary>
  internal static bool Valid(string args,bool host) { if(args==null||args.Length>256)return false;var pairs=args.Split('^').Select(p=>p.Split(new[]{'='},2)).ToArray();if(pairs.Any(p=>p.Length!=2)||pairs[0][0]!="op"||pairs.Select(p=>p[0]).Distinct().Count()!=pairs.Length||!Ops.TryGetValue((host,pairs[0][1]),out string[] names)||pairs.Length!=names.Length+1)return false;var values=pairs.ToDictionary(p=>p[0],p=>p[1]);return names.All(n=>values.TryGetValue(n,out string v)&&ValueValid(n,v)); }
  static bool ValueValid(string name,string value){switch(name){case "request":case "token":return Guid.TryParseExact(value,"N",out _);case "caster":return int.TryParse(value,NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out _);case "ms":return int.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out int ms)&&ms>=1&&ms<=30000;default:return value=="0"||value=="1";}}
 }
 /// <summary>
 /// A one-use release ticket for one grab of one player, in host milliseconds.
 /// </summary>
 internal sealed class ReleaseTicket {
  readonly int player,caster; readonly long expires; bool used;
  internal readonly Guid Token=Guid.NewGuid(); internal readonly long NativeStart;
  internal ReleaseTicket(int player,int caster,long nativeStart,long expires){this.player=player;this.caster=caster;NativeStart=nativeStart;this.expires=expires;}
  internal long Remaining(long now)=>used||now>=expires?0:expires-now;
  /// <summary>
  /// True once: the token, player, caster and native start must all match, time must be left and the capture valid.
  /// </summary>
  internal bool TryConsume(Guid token,int player,int caster,long nativeStart,long now,bool captureValid){if(token!=Token||player!=this.player||caster!=this.caster||nativeStart!=NativeStart||Remaining(now)<=0||!captureValid)return false;used=true;return true;}
  /// <summary>
  /// The host's remaining time less the round trip since the request: 2.5 s granted for a request sent at 10.0 s and answered at 10.4 s leaves 2.1 s.
  /// </summary>
  internal static double ClientWindow(double grantedSeconds,double requestedAt,double now)=>Math.Max(0,grantedSeconds-(now-requestedAt));
 }
 /// <summary>
 /// A bucket of 4 requests that gets one back every 250 ms.
 /// </summary>
 internal sealed class RequestBudget {
  const int Capacity=4; const long RefillMs=250; int tokens=Capacity; long refilledAt;
  internal bool Take(long nowMs){long earned=(nowMs-refilledAt)/RefillMs;tokens=(int)Math.Min(Capacity,tokens+earned);refilledAt=tokens==Capacity?nowMs:refilledAt+earned*RefillMs;if(tokens==0)return false;tokens--;return true;}
 }
}
