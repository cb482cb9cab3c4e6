/*
 * Drives a game in the host role through text commands and checks the grab QTE from end to end.
 * Five F6 presses release a grab. The session ends on timeout, focus loss, the grabber's death or
 * a native release. Presses are not counted while the game menu is open or a text field has focus.
 * A key already bound to a game action is refused, and a changed Steam build disables the mod.
 * Presses builds repeated key commands, so a whole run of presses goes through one Run call.
 */
using Mimic.Actors;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        /// <summary>
        /// Builds count copies of "press &lt;key&gt;" and passes them to Run together, so the
        /// returned output covers every press; key F6 with count 5 gives five "press F6" commands.
        /// </summary>
        private static string Presses(Behind game, string key, int count)
        {
            var commands = new string[count];
            for (int i = 0; i < count; i++) commands[i] = "press " + key;
            return game.Run(commands);
        }

        [Fact]
        public void PressesReleaseTheHostsGrab()
        {
            using var game = new Behind();
            string output = game.Run("grab 30001") + Presses(game, "F6", 5);
            // The start line reports the default settings: a 3 s QTE window, the 8 s native figure
            // and the host role.
            Assert.Contains("Capture started: grab 30001; QTE window=3 s; native=8 s; role=host.", output);
            // The HUD counts presses against the goal of five; 4/5 shows before the fifth press
            // ends the session.
            Assert.Contains("HUD: Escape  [F6]   4/5", output);
            // Success followed by hiding the HUD must be the very last output, so nothing is
            // logged after the release.
            Assert.EndsWith("[MimesisEscape] QTE succeeded: native ActiveByVictim release completed on host.\nHUD hidden\n", output);
            // IsAttached(0) being false on actor 1 checks the release in the game's own attach
            // state, not only in the log.
            Assert.False(game.Game.Room.FindActorByObjectID(1).AttachControlUnit.IsAttached(0));
        }

        [Fact]
        public void TheQteEndsOnTimeoutFocusLossDeathOrNativeRelease()
        {
            // Seconds=0.3 shortens the window, so each 0.05 s wait stays inside it while the 0.4 s
            // wait at the end runs past it.
            using var game = new Behind(config: "Seconds=0.3");
            // Losing window focus mid-session cancels it; a new grab is then started for each of
            // the following cases.
            Assert.Contains("QTE cancelled: focus lost.", game.Run("grab 30001", "focus off", "focus on"));
            var monster = game.Game.Room.FindActorByObjectID(11);
            game.Run("grab 30001");
            // The grabber, object 11, dying is seen on the next tick, which the 0.05 s wait
            // supplies.
            monster.alive = false;
            Assert.Contains("QTE cancelled: grabber died.", game.Run("wait 0.05"));
            // Revived so that the next grab can start.
            monster.alive = true;
            game.Run("grab 30001");
            // A detach asked of the game's own attach unit, not made by the QTE, must also end the
            // session.
            monster.AttachControlUnit.DetachByRequest(11, 1, DetachReason.ByAttacker);
            Assert.Contains("QTE cancelled: native or external release.", game.Run("wait 0.05"));
            // With no presses, the 0.3 s window closes within the 0.4 s wait and the grab is left
            // as it was.
            Assert.Contains("QTE timed out; native grab continues unchanged.", game.Run("grab 30001", "wait 0.4"));
        }

        [Fact]
        public void BlockedInputIsNotCounted()
        {
            using var game = new Behind();
            var ui = Hub.s.GetComponentInChildren<UIManager>();
            // While the game menu is open, a press produces no HUD line at all.
            ui.isGameMenuOpen = true;
            Assert.DoesNotContain("HUD: ", game.Run("grab 30001", "press F6"));
            ui.isGameMenuOpen = false;
            // A focused TMP input field added under the same object blocks presses in the same
            // way.
            var field = new GameObject("Chat").AddComponent<TMP_InputField>();
            field.transform.SetParent(Hub.s.transform, false);
            field.isFocused = true;
            Assert.DoesNotContain("HUD: ", game.Run("press F6"));
            field.isFocused = false;
            // With both blocks lifted, a G press redraws the HUD at 0/5, showing that the F6
            // presses made while blocked were not counted.
            Assert.Contains("HUD: Escape  [F6]   0/5", game.Run("press G"));
        }

        [Fact]
        public void AKeyBoundToAGameActionIsRefused()
        {
            // The game binds E to Interact, so the session is refused before any HUD appears.
            using var game = new Behind(config: "Key=E");
            string output = game.Run("grab 30001");
            Assert.Contains("QTE skipped: key E conflicts with Interact. Set an unused key in UserData/MimesisEscape.cfg.", output);
            Assert.DoesNotContain("HUD: ", output);
        }

        [Fact]
        public void AnotherSteamBuildDisablesTheMod()
        {
            using var game = new Behind();
            // BuildId 1 differs from the build the mod expects; the finally block puts null back,
            // so later tests see the default.
            Steamworks.SteamApps.BuildId = 1;
            try
            {
                // The build check shows up after a short wait, which logs both the Steam identity
                // and the disabling error.
                string output = game.Run("wait 0.05");
                Assert.Contains("Steam identity: build=1; branch=public (no beta).", output);
                Assert.Contains("[ERROR] QTE disabled: NotSupportedException: Steam build changed; mod disabled pending audit.", output);
                Assert.DoesNotContain("Capture started", game.Run("grab 30001"));
            }
            finally { Steamworks.SteamApps.BuildId = null; }
        }
    }
}
