/*
 * Checks behaviour that spans a whole session. HUD and key-row texts follow the game language,
 * fall back to English for an unknown code and turn right-to-left for Arabic. The log reports the
 * load, the input audit and the role, for a host and for a client. Unloading a Standalone game
 * removes the mod's pre-dispatch hook, its admin command and every Harmony patch under the
 * MimesisEscape id.
 */
using HarmonyLib;
using ReluNetwork;
using ReluProtocol.Enum;
using Xunit;

namespace Tests
{
    public class SessionTests
    {
        [Fact]
        public void TextsFollowTheGameLanguage()
        {
            using var game = new Behind();
            game.Run("settings on", "grab 30001");
            // Settings and a grab were opened first, so a language switch has to rewrite the
            // visible HUD and row in place.
            string output = game.Run("lang ko");
            Assert.Contains("HUD: 탈출  [F6]", output);
            Assert.Contains("Row: 탈출 (QTE) | k_f6", output);
            output = game.Run("lang de");
            Assert.Contains("HUD: Befreiung  [F6]", output);
            Assert.Contains("Row: Befreiung (QTE) | k_f6", output);
            // An unknown code such as xx falls back to the English texts.
            output = game.Run("lang xx");
            Assert.Contains("HUD: Escape  [F6]", output);
            Assert.Contains("Row: Escape (QTE) | k_f6", output);
            // Arabic marks both the HUD label and the row text right-to-left.
            game.Run("lang ar");
            Assert.True(game.Game.Label().isRightToLeftText);
            Assert.True(game.Game.Row().UE_InfoText.isRightToLeftText);
        }

        [Fact]
        public void TheLogNamesTheLoadTheInputAndTheRole()
        {
            using (var host = new Behind())
            {
                // The load lines are read from host.Output because they are logged when the game
                // is built, before this wait.
                string output = host.Run("wait 0.05");
                Assert.Contains("[MimesisEscape] Loaded for Steam build 26558062 / ", host.Output);
                Assert.Contains("; 5 separate F6 presses / 3 s. Hashes verified.", host.Output);
                // The audit names E as bound to Interact and F6 as unbound before giving the
                // configured key.
                Assert.Contains("Input audit: E=Interact; F6=; configured=F6.", output);
                Assert.Contains("Role=host. QTE enabled for supported local grabs.", output);
            }
            using var client = new Behind("CLIENT");
            Assert.Contains("Role=client. QTE requires a per-capture grant from a host running the same mod; unmodded players are unaffected.",
                client.Run("wait 0.05"));
        }

        [Fact]
        public void UnloadingRestoresTheHostWorldAndUnpatches()
        {
            using var game = new Behind("Standalone");
            var world = game.Game.World;
            // While the mod is loaded, the GsAdminCommandReq dispatcher carries its pre-dispatch
            // hook and the world holds the mimesisescape_v2 admin command.
            var dispatcher = (MsgDispatcher)world._serverDispatchers._messageDispatcherMap[MsgType.GsAdminCommandReq];
            Assert.NotNull(dispatcher.PreDispatchEventHandler);
            Assert.True(world.AdminCommandFuncs.ContainsKey("mimesisescape_v2"));
            // After OnDeinitializeMelon, the hook is null, the admin command table is empty and no
            // MimesisEscape patch remains.
            game.Game.Mod.OnDeinitializeMelon();
            Assert.Null(dispatcher.PreDispatchEventHandler);
            Assert.Empty(world.AdminCommandFuncs);
            Assert.False(Harmony.HasAnyPatches("MimesisEscape"));
        }
    }
}
