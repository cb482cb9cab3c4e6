/*
 * Runs the host and client sides of the networked QTE over loopback TCP, with Peer playing the
 * other machine. As host, the game sends an Attached signal for a grab and answers a client's
 * begin with a grant that holds a token and a time in ms. It releases the grab when that token
 * comes back in a release. Unknown, reused, stale, malformed and over-budget requests get ok=0 or
 * no reply. As client, the game asks for a grant when grabbed and sends the release after five
 * presses. It ignores grants for other requests and grants that arrive after a scene change.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Mimic.Actors;
using ReluProtocol.Enum;
using Xunit;

namespace Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Opens a TCP connection to the given loopback port and wraps it in a Peer.
        /// </summary>
        private static Peer Connect(int port)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return new Peer(client);
        }

        [Fact]
        public void HostGrantsATicketAndReleasesTheClient()
        {
            int port = Peer.FreePort();
            using var game = new Behind("Standalone", port: port);
            using var client = Connect(port);
            // The first wait lets the host take the connection before grab 30001 2 attaches actor
            // 11 to actor 2, as the signal's fields show.
            game.Run("wait 0.05", "grab 30001 2");
            var attached = (AttachActorSig)client.Next();
            Assert.Equal((11, 2, AttachState.Attached, 30001), (attached.actorID, attached.targetID, attached.state, attached.grabMasterID));
            // Request ids use the 32-hex-digit "N" form, the only form the wire check accepts;
            // "abc" is refused in RuleTests.
            string request = Guid.NewGuid().ToString("N");
            client.Command($"op=begin^request={request}^caster=11");
            game.Run("wait 0.05");
            var grant = client.NextArgs();
            Assert.Equal(("grant", request), (grant["op"], grant["request"]));
            // The granted ms must lie between 1 and 3000.
            Assert.InRange(long.Parse(grant["ms"]), 1, 3000);
            client.Command("op=release^token=" + grant["token"]);
            game.Run("wait 0.05");
            // The host sends the Detached signal before the ok=1 result, and the test reads them
            // in that order.
            Assert.Equal(AttachState.Detached, client.NextSig());
            Assert.Equal("1", client.NextArgs()["ok"]);
            Assert.Contains("Client QTE: native ActiveByVictim release completed on host.", game.Output);
            Assert.False(game.Game.Room.FindActorByObjectID(2).AttachControlUnit.IsAttached(0));
        }

        [Fact]
        public void HostDropsBadRequestsAndRefusesUnknownUsedOrStaleTokens()
        {
            int port = Peer.FreePort();
            using var game = new Behind("Standalone", port: port);
            using var client = Connect(port);
            game.Run("wait 0.05", "grab 30001 2");
            client.Next();
            // Five unknown tokens sent at once exceed the per-client budget of four seen in
            // RequestBudgetEmptiesAndRefills.
            for (int i = 0; i < 5; i++) client.Command("op=release^token=" + Guid.NewGuid().ToString("N"));
            game.Run("wait 0.05");
            for (int i = 0; i < 4; i++) Assert.Equal("0", client.NextArgs()["ok"]); // unknown tokens
            Assert.True(client.Quiet()); // the fifth is past the budget
            // One second refills the budget, which gains back a request every 250 ms.
            game.Run("wait 1");
            // The extra field breaks the exact field list that QteWire demands.
            client.Command($"op=release^token={Guid.NewGuid():N}^extra=1");
            game.Run("wait 0.3");
            Assert.True(client.Quiet()); // malformed: a handled release is always answered
            client.Command($"op=begin^request={Guid.NewGuid():N}^caster=11");
            game.Run("wait 0.3");
            // A real begin for caster 11 yields a token bound to the current grab.
            string token = client.NextArgs()["token"];
            client.Command("op=release^token=" + token);
            game.Run("wait 0.3");
            // Skips the Detached signal, which comes before the result.
            client.Next();
            Assert.Equal("1", client.NextArgs()["ok"]);
            client.Command("op=release^token=" + token);
            game.Run("wait 0.3");
            Assert.Equal("0", client.NextArgs()["ok"]); // already used
            // A fresh grab and grant give a new token, which a detach through the game's own
            // attach unit then outlives.
            game.Run("grab 30001 2");
            client.Next();
            client.Command($"op=begin^request={Guid.NewGuid():N}^caster=11");
            game.Run("wait 0.3");
            token = client.NextArgs()["token"];
            game.Game.Room.FindActorByObjectID(11).AttachControlUnit.DetachByRequest(11, 2, DetachReason.ByAttacker);
            // Skips the Detached signal caused by that detach.
            client.Next();
            client.Command("op=release^token=" + token);
            game.Run("wait 0.3");
            Assert.Equal("0", client.NextArgs()["ok"]); // the grab ended natively
        }

        /// <summary>
        /// Starts the game as CLIENT against a listener on an OS-chosen loopback port, accepts its
        /// one connection and stops listening. It then acts as host by sending an Attached signal
        /// for 11 grabbing 2. The wait lets the client react, and its first command, the begin, is
        /// returned with the pair.
        /// </summary>
        private static (Behind, Peer, AdminCommandArgs) GrabbedClient()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var game = new Behind("CLIENT", port: ((IPEndPoint)listener.LocalEndpoint).Port);
            var host = new Peer(listener.AcceptTcpClient());
            listener.Stop();
            host.Sig(11, 2, AttachState.Attached);
            game.Run("wait 0.05");
            return (game, host, host.NextArgs());
        }

        [Fact]
        public void ClientAsksForATicketAndRequestsTheRelease()
        {
            var (game, host, begin) = GrabbedClient();
            using (game) using (host)
            {
                Assert.Equal(("begin", "11"), (begin["op"], begin["caster"]));
                string token = Guid.NewGuid().ToString("N");
                // Echoing the begin's request id is what makes the client accept this grant.
                host.Command($"op=grant^request={begin["request"]}^token={token}^ms=3000");
                Assert.Contains("Capture started: grab 30001; role=client; host granted a one-use release ticket.", game.Run("wait 0.05"));
                // Five presses of the default key send the release with the granted token.
                game.Run("press F6", "press F6", "press F6", "press F6", "press F6");
                Assert.Equal("op=release^token=" + token, ((ReluProtocol.AdminCommandReq)host.Next()).args);
                host.Sig(11, 2, AttachState.Detached);
                host.Command($"op=result^token={token}^ok=1");
                string output = game.Run("wait 0.05");
                // The success line is read from game.Output because it was written during the
                // presses, not during this last wait.
                Assert.Contains("QTE succeeded: release requested from host; awaiting native confirmation.", game.Output);
                Assert.Contains("Client QTE: native detach observed after release request.", output);
                Assert.Contains("Client QTE: host confirmed native release.", output);
            }
        }

        [Fact]
        public void ClientIgnoresAnotherRequestsGrantAndEndsOnASceneChange()
        {
            var (game, host, begin) = GrabbedClient();
            using (game) using (host)
            {
                string token = Guid.NewGuid().ToString("N");
                // A grant that names a different request id is ignored even though the token is
                // well formed.
                host.Command($"op=grant^request={Guid.NewGuid():N}^token={token}^ms=3000");
                Assert.DoesNotContain("Capture started", game.Run("wait 0.05"));
                host.Command($"op=grant^request={begin["request"]}^token={token}^ms=3000");
                Assert.Contains("Capture started", game.Run("wait 0.05"));
                // Changing the scene to Lobby cancels the session, and a press afterwards draws no
                // HUD.
                Assert.Contains("QTE cancelled: scene unloaded.", game.Run("scene Lobby"));
                Assert.DoesNotContain("HUD: ", game.Run("press F6"));
                // The grant that was accepted before is now refused.
                host.Command($"op=grant^request={begin["request"]}^token={token}^ms=3000");
                Assert.DoesNotContain("Capture started", game.Run("wait 0.05")); // the network was reset
            }
        }
    }
}
