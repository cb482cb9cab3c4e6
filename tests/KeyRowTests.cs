/*
 * Checks the Escape (QTE) row in the game's key-binding list. Clicking the row makes it listen for
 * a key. A free key is written to the config file and used by the very next grab. A taken key,
 * Escape or a 15 s wait ends listening without saving. A failed write is shown on the row and
 * logged, and listening goes on, so a later press can still save.
 */
using System;
using System.IO;
using Mimic.InputSystem;
using Xunit;

namespace Tests
{
    public class KeyRowTests
    {
        [Fact]
        public void AFreeKeyIsSavedAndUsedAtOnce()
        {
            using var game = new Behind();
            Assert.Contains("Row: Escape (QTE) | k_f6", game.Run("settings on"));
            var items = game.Game.Screen.UE_Contents.GetComponentsInChildren<UIPrefab_KeybindListItem>();
            // The mod's row must sit directly after the RightMenuButton row in the list.
            Assert.Equal(InputAction.RightMenuButton, items[Array.IndexOf(items, game.Game.Row()) - 1].mapping.action);
            Assert.Contains("Row: Press a key (Esc to cancel) | k_f6", game.Run("click"));
            string output = game.Run("press G");
            Assert.Contains("QTE key saved from settings: G. Applies immediately.", output);
            Assert.Contains("Row: Escape (QTE) | k_g", output);
            Assert.Contains("Key=G", File.ReadAllLines(game.ConfigPath));
            // After settings close, the new key counts at once: one G press shows 1/5.
            Assert.Contains("HUD: Escape  [G]   1/5", game.Run("settings off", "grab 30001", "press G"));
        }

        [Fact]
        public void ATakenKeyEscapeOrTheTimeoutSaveNothing()
        {
            using var game = new Behind();
            game.Run("settings on", "click");
            // E belongs to a game action, so the row asks again and keeps listening.
            Assert.Contains("Row: E is in use — choose another or Esc | k_f6", game.Run("press E"));
            Assert.Contains("Row: Escape (QTE) | k_f6", game.Run("press Escape"));
            game.Run("click");
            // Just over 15 s of waiting ends listening and puts the row back to its normal text.
            Assert.Contains("Row: Escape (QTE) | k_f6", game.Run("wait 15.1"));
            Assert.Contains("Key=F6", File.ReadAllLines(game.ConfigPath));
            // UIManager's isChangingKeyBind must be false again after every way out of listening.
            Assert.False(Hub.s.GetComponentInChildren<UIManager>().isChangingKeyBind);
        }

        [Fact]
        public void AFailedSaveKeepsListening()
        {
            using var game = new Behind();
            game.Run("settings on", "click");
            // With the config file deleted, the save of G fails.
            File.Delete(game.ConfigPath);
            string output = game.Run("press G");
            Assert.Contains("Row: Could not save — try again | k_f6", output);
            Assert.Contains("[MimesisEscape] [ERROR] Key binding was not saved: ", output);
            // Once the file is back, the row, still listening, saves the next key.
            File.WriteAllText(game.ConfigPath, "Key=F6\n");
            Assert.Contains("QTE key saved from settings: H.", game.Run("press H"));
        }
    }
}
