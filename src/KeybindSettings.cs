/*
 * Keeps one extra row on the game's Controls screen for the QTE key and lets the player pick a new
 * key from it. Attach runs from the Controls refresh postfix to create or reuse and reposition the
 * row; Tick runs every frame from the mod's late update to redraw on language changes and watch
 * for a key press while listening. Listening claims the game's UIManager.isChangingKeyBind flag,
 * and Cancel returns it. An accepted key goes to the saveKey delegate, and the shown key always
 * comes from the currentKey delegate.
 */
using System;
using System.Linq;
using Mimic.InputSystem;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace MimesisEscape
{
    /// <summary>
    /// Adds a Keyboard and Mouse row to the game's Controls screen.
    /// It reuses the game's UIPrefab_KeybindListItem presentation and shows one bind.
    /// The row's keyboard toggle is removed from its toggle group; switching it on
    /// listens for one key. Escape, the timeout, leaving the screen or focus loss
    /// cancel listening without altering the saved setting.
    /// </summary>
    internal sealed class KeybindSettings
    {
        private readonly Func<Key> currentKey;
        private readonly Action<Key> saveKey;
        private UIPrefab_ControlSetting screen;
        private UIPrefab_KeybindListItem row;
        private UIManager ui;
        /// <summary>
        /// waiting is true between Listen and Cancel; released becomes true only once every key is
        /// up, so that a press already in progress is ignored.
        /// </summary>
        private bool waiting;
        private bool released;
        private double deadline;
        /// <summary>
        /// Records the language of the last text written, so that Tick can redraw the row after a
        /// language change.
        /// </summary>
        private string displayedLanguage;

        internal KeybindSettings(Func<Key> currentKey, Action<Key> saveKey)
        {
            this.currentKey = currentKey;
            this.saveKey = saveKey;
        }

        /// <summary>
        /// Creates the row on the Controls screen after the game has
        /// instantiated and populated its keybind items.
        /// </summary>
        internal void Attach(UIPrefab_ControlSetting target)
        {
            // The row is rebuilt when the screen object differs or the row has been destroyed;
            // Dispose runs first so an old row is never left behind.
            if (screen != target || row == null)
            {
                Dispose();
                screen = target;
                row = UnityEngine.Object.Instantiate(target.UE_UIPrefab_KeybindListItem.gameObject,
                    target.UE_Contents).GetComponent<UIPrefab_KeybindListItem>();
                row.name = "MimesisEscapeKeybind";

                var toggle = row.UE_UI_Toggle_IconBox_KeyboardMouse;
                toggle.group = null;
                // A new event replaces the listeners copied from the prefab, so switching this
                // toggle on only starts listening for this mod.
                toggle.onValueChanged = new Toggle.ToggleEvent();
                toggle.onValueChanged.AddListener(on => { if (on) Listen(); });
                row.SetGamepadKey("", false);
                row.Show(true);
                if (!row.gameObject.activeSelf) row.gameObject.SetActive(true);
            }

            // The row goes directly after the RightMenuButton item; setting it as the last sibling
            // first serves as the fallback when that item is missing.
            var insertAfter = target.UE_Contents.GetComponentsInChildren<UIPrefab_KeybindListItem>()
                .FirstOrDefault(item => item != row
                    && item.mapping?.action == InputAction.RightMenuButton);
            row.transform.SetAsLastSibling();
            if (insertAfter != null)
                row.transform.SetSiblingIndex(insertAfter.transform.GetSiblingIndex() + 1);
            // A refresh during listening would overwrite the prompt, so it is skipped.
            if (!waiting)
                Refresh();
        }

        private void Refresh()
        {
            if (row == null) return;
            row.ResetToggleState();
            SetInfoText(GameLocalization.Text.Title);
            // Without a keyboard the enum name is shown instead of the control's name.
            var keyName = Keyboard.current == null ? currentKey().ToString() : Keyboard.current[currentKey()].name;
            row.SetKeyboardMouseKey("k_" + keyName, true);
        }

        private void Listen()
        {
            if (screen == null || row == null || Hub.s == null || Keyboard.current == null) return;
            ui = Hub.s.GetComponentInChildren<UIManager>();
            // Another rebind is in progress or no UIManager was found, so the toggle is turned
            // back off and nothing starts.
            if (ui == null || ui.isChangingKeyBind)
            {
                row.ResetToggleState();
                return;
            }
            ui.isChangingKeyBind = true;
            waiting = true;
            released = false;
            // Listening stops on its own after 15 seconds of real time.
            deadline = Time.realtimeSinceStartupAsDouble + 15;
            row.SetWaitingForInput(false, true);
            SetInfoText(GameLocalization.Text.Prompt);
        }

        internal void Tick()
        {
            if (screen != null && row != null && screen.gameObject.activeInHierarchy
                && displayedLanguage != GameLocalization.Language)
            {
                if (waiting) SetInfoText(GameLocalization.Text.Prompt);
                else Refresh();
            }
            if (!waiting) return;
            if (screen == null || !screen.gameObject.activeInHierarchy || !Application.isFocused
                || Keyboard.current == null || Time.realtimeSinceStartupAsDouble >= deadline)
            { Cancel(); return; }
            var keyboard = Keyboard.current;
            // A stale release from opening Settings must not become the bind.
            if (!released) { released = !keyboard.allKeys.Any(button => button.isPressed); return; }
            if (keyboard.escapeKey.wasPressedThisFrame) { Cancel(); return; }
            // The first key in allKeys order that was pressed this frame is taken.
            var captured = keyboard.allKeys.FirstOrDefault(button => button.wasPressedThisFrame);
            if (captured == null) return;
            // A non-empty conflict text means a game binding already uses this key; the player is
            // told and must release every key before trying again.
            if (CaptureAdapter.BindingConflict(Hub.s == null ? null : Hub.s.GetComponentInChildren<InputManager>(), captured.keyCode).Length > 0)
            {
                SetInfoText(string.Format(GameLocalization.Text.Conflict, captured.keyCode));
                released = false;
                return;
            }
            // If saving fails, the error is shown, a full release is required again, and the
            // exception is rethrown so the mod logs it; listening continues until the deadline.
            try { saveKey(captured.keyCode); Cancel(); }
            catch (Exception)
            { SetInfoText(GameLocalization.Text.Error); released = false; throw; }
        }

        private void SetInfoText(string text)
        {
            if (row == null) return;
            row.SetInfoText(text);
            GameLocalization.ApplyDirection(row.UE_InfoText);
            displayedLanguage = GameLocalization.Language;
        }

        /// <summary>
        /// Does nothing unless listening. Clearing the selected object stops the toggle from
        /// keeping UI focus.
        /// </summary>
        internal void Cancel()
        {
            if (!waiting) return;
            waiting = false;
            if (ui != null) ui.isChangingKeyBind = false;
            Refresh();
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);
        }

        internal void Dispose()
        {
            Cancel();
            if (row != null) UnityEngine.Object.Destroy(row.gameObject);
            row = null;
            screen = null;
        }
    }
}
