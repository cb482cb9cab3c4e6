/*
 * Unit-tests the mod's rules without network traffic. QteSession's press counting, timeout and
 * cancel are covered. QteWire's per-side command check, ReleaseTicket's matching and expiry, and
 * RequestBudget's burst limit and refill are tested directly. Full games then cover config
 * handling: the default file written on first run, bad entries that disable the mod, and the audit
 * gate that refuses to start.
 */
using System;
using System.IO;
using MimesisEscape;
using Xunit;

namespace Tests
{
    public class RuleTests
    {
        [Fact]
        public void QteSessionCountsSeparateAllowedPressesAndSucceedsOnce()
        {
            var qte = new QteSession();
            // Start time 0, goal 2 presses, a 3 s window and the key held at start, as the ticks
            // below bear out.
            qte.Begin(1, 0, 2, 3, true);
            Assert.False(qte.Tick(0.1, true, false, true)); // held since Begin
            Assert.False(qte.Tick(0.2, false, false, true)); // released
            Assert.False(qte.Tick(0.3, true, true, false)); // input blocked
            Assert.Equal(0, qte.Progress);
            // Two separate allowed key-downs reach the goal of 2; the second returns true.
            Assert.False(qte.Tick(0.4, true, true, true));
            Assert.True(qte.Tick(0.5, true, true, true));
            Assert.Equal(QteState.Succeeded, qte.State);
            // A tick after success returns false and leaves progress at 2, so success is reported
            // only once.
            Assert.False(qte.Tick(0.6, true, true, true));
            Assert.Equal(2, qte.Progress);
        }

        [Fact]
        public void QteSessionTimesOutAndCancels()
        {
            var qte = new QteSession();
            qte.Begin(1, 10, 5, 2, false);
            // Begin at 10 with a 2 s window gives Remaining(11) = 10 + 2 - 11 = 1.
            Assert.Equal(1, qte.Remaining(11), 6);
            // At 12 the window has closed, so even an allowed key-down fails the session instead
            // of counting.
            Assert.False(qte.Tick(12, true, true, true));
            Assert.Equal(QteState.Failed, qte.State);
            // Once failed, Remaining gives 0 even for a time inside the old window.
            Assert.Equal(0, qte.Remaining(11));
            // Begin starts over after a failure; Cancel then ends the session, and later ticks
            // return false.
            qte.Begin(2, 20, 5, 2, false);
            qte.Cancel();
            Assert.Equal(QteState.Cancelled, qte.State);
            Assert.False(qte.Tick(20.5, true, true, true));
        }

        [Fact]
        public void QteWireTakesExactlyEachSidesOps()
        {
            string id = Guid.NewGuid().ToString("N");
            // The second argument picks the receiver: true accepts only begin and release, the
            // client's ops, and false accepts only grant and result, the host's.
            Assert.True(QteWire.Valid($"op=begin^request={id}^caster=11", true));
            Assert.True(QteWire.Valid($"op=release^token={id}", true));
            Assert.True(QteWire.Valid($"op=grant^request={id}^token={id}^ms=30000", false));
            Assert.True(QteWire.Valid($"op=result^token={id}^ok=1", false));
            Assert.False(QteWire.Valid($"op=grant^request={id}^token={id}^ms=100", true)); // the other side's op
            Assert.False(QteWire.Valid($"op=release^token={id}", false));
            Assert.False(QteWire.Valid("op=release", true)); // missing
            Assert.False(QteWire.Valid($"op=release^token={id}^caster=11", true)); // extra
            Assert.False(QteWire.Valid($"op=release^token={id}^token={id}", true)); // repeated
            Assert.False(QteWire.Valid($"token={id}^op=release", true)); // op not first
            Assert.False(QteWire.Valid($"op=begin^request=abc^caster=11", true)); // bad values
            // ms must be above zero, and ok may only be 0 or 1.
            Assert.False(QteWire.Valid($"op=grant^request={id}^token={id}^ms=0", false));
            Assert.False(QteWire.Valid($"op=result^token={id}^ok=2", false));
            Assert.False(QteWire.Valid($"op=begin^request={id}^caster=" + new string('0', 200) + "11", true)); // over 256
        }

        [Fact]
        public void ReleaseTicketIsConsumedOnceAndOnlyByItsGrab()
        {
            // The ticket binds target 2, caster 11 and the value 1000, and lasts until 4000;
            // Remaining(2000) is 4000 - 2000 = 2000.
            var ticket = new ReleaseTicket(2, 11, 1000, 4000);
            Assert.Equal(2000, ticket.Remaining(2000));
            // Each of the next six calls changes one thing from the call that succeeds: token,
            // target, caster, the 1000 value, the time (4000 is past the end) and the final flag.
            // None of them uses the ticket up.
            Assert.False(ticket.TryConsume(Guid.NewGuid(), 2, 11, 1000, 2000, true));
            Assert.False(ticket.TryConsume(ticket.Token, 1, 11, 1000, 2000, true));
            Assert.False(ticket.TryConsume(ticket.Token, 2, 12, 1000, 2000, true));
            Assert.False(ticket.TryConsume(ticket.Token, 2, 11, 999, 2000, true));
            Assert.False(ticket.TryConsume(ticket.Token, 2, 11, 1000, 4000, true)); // expired
            Assert.False(ticket.TryConsume(ticket.Token, 2, 11, 1000, 2000, false));
            Assert.True(ticket.TryConsume(ticket.Token, 2, 11, 1000, 2000, true));
            // A second use of the token fails, and once consumed the ticket has 0 remaining.
            Assert.False(ticket.TryConsume(ticket.Token, 2, 11, 1000, 2000, true));
            Assert.Equal(0, ticket.Remaining(2000));
            // ClientWindow takes the time passed since the second argument from the first: 2.5 -
            // (10.4 - 10.0) = 2.1, while 1 - (12 - 10) is held at 0.
            Assert.Equal(2.1, ReleaseTicket.ClientWindow(2.5, 10.0, 10.4), 6);
            Assert.Equal(0, ReleaseTicket.ClientWindow(1, 10, 12));
        }

        [Fact]
        public void RequestBudgetEmptiesAndRefills()
        {
            // Four takes at 1000 empty the budget; 1249 is too soon, 1250 gives back one request,
            // and a second take at 1250 fails.
            var budget = new RequestBudget();
            for (int i = 0; i < 4; i++) Assert.True(budget.Take(1000));
            Assert.False(budget.Take(1249));
            Assert.True(budget.Take(1250));
            Assert.False(budget.Take(1250));
        }

        [Fact]
        public void FirstRunWritesTheDefaultConfig()
        {
            using var game = new Behind();
            // Past the first line, the file must hold exactly these three defaults, in this order.
            Assert.Equal(new[] { "Key=F6", "Presses=5", "Seconds=3" }, File.ReadAllLines(game.ConfigPath)[1..]);
        }

        [Theory]
        [InlineData("Key=Nope", "Unknown Unity Input System key in config; value omitted.")]
        [InlineData("Presses=0", "Presses must be 1..100 and Seconds must be >0..30.")]
        [InlineData("Seconds=31", "Presses must be 1..100 and Seconds must be >0..30.")]
        [InlineData("Volume=3", "Unknown config entry; name and value omitted.")]
        [InlineData("Key", "Expected Name=Value in MimesisEscape.cfg.")]
        public void ABadConfigDisablesTheMod(string config, string message)
        {
            // Each bad line keeps the mod off and no grab starts; the key and entry messages leave
            // out the offending text.
            using var game = new Behind(config: config);
            Assert.Contains("[MimesisEscape] [ERROR] QTE disabled: FormatException: " + message, game.Output);
            Assert.DoesNotContain("Capture started", game.Run("grab 30001"));
        }

        [Fact]
        public void TheStartIsRefusedByTheAuditGate()
        {
            // With gated false, the start fails with FileNotFoundException naming the game's
            // Assembly-CSharp.dll, and grabs start no session.
            using var game = new Behind(gated: false);
            Assert.Contains("[MimesisEscape] [ERROR] QTE disabled: FileNotFoundException: ", game.Output);
            Assert.Contains("Game_Data/Managed/Assembly-CSharp.dll", game.Output);
            Assert.DoesNotContain("Capture started", game.Run("grab 30001"));
        }
    }
}
