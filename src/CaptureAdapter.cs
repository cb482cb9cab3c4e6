/*
 * Lets the local host player break out of a supported monster grab. Begin checks that the avatar
 * is the grabbed victim of a matching grab kind and stores the participants. InvalidReason
 * rechecks that stored snapshot on each call, and Release asks the grab controller to detach with
 * an over-time reason. Private game state is read through reflection handles. Binding checks keep
 * the escape key off any game action and away from menus, the console and focused text fields.
 */
using System;
using HarmonyLib;
using Mimic.Actors;
using ReluNetwork;
using System.Linq;
using System.Reflection;
using TMPro;
using Mimic.InputSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace MimesisEscape
{
    /// <summary>
    /// Holds at most one capture snapshot: the fields stay null until Begin succeeds and return to
    /// null after Clear.
    /// </summary>
    internal sealed class CaptureAdapter(Action<string> log)
    {
        private GameMainBase main;
        private VWorld world;
        private VCreature caster;
        private VActor victim;
        private ProtoActor avatar;
        private AttachController controller;
        private AttachMasterInfo info;
        private VCreature owner;
        private VActor attached;

        internal bool HasCapture => controller != null;
        /// <summary>
        /// Yields 0 while no capture is stored.
        /// </summary>
        internal int CurrentGrabId => info?.MasterID ?? 0;
        internal static Hub.PersistentData Pdata => Hub.s == null ? null : PdataField.GetValue(Hub.s) as Hub.PersistentData;
        internal static VWorld World => Hub.s == null ? null : WorldGetter.Invoke(Hub.s, null) as VWorld;

        internal bool Begin(AttachController source, int targetId, Key key, out double duration)
        {
            duration = 0;
            // Fails unless this client hosts a joined session with a world, and refuses a second
            // Begin while a capture is held.
            if (HasCapture || Pdata?.ClientMode != ReluNetwork.ConstEnum.NetworkClientMode.HOST || !Pdata.SessionJoined || World == null) return false;
            var main = Hub.Main;
            var avatar = main?.GetMyAvatar();
            var owner = CreatureField.GetValue(source) as VCreature;
            var info = InfoField.GetValue(source) as AttachMasterInfo;
            if (avatar == null || !avatar.IsHost || !avatar.AmIAvatar() || avatar.dead ||
                owner == null || info == null || !CaptureKinds.Supported(info.MasterID)) return false;
            var attached = owner.VRoom.FindActorByObjectID(targetId);
            // On a reverse grab the roles swap: the controller's owner is the victim and the
            // attached actor is the grabber. Otherwise the owner grabs the attached actor.
            var victim = (info.IsReverseGrab ? owner : attached) as VPlayer;
            var caster = (info.IsReverseGrab ? attached : owner) as VCreature;
            var monster = caster == null ? null : main.GetActorByActorID(caster.ObjectID);
            // The victim must be the local avatar, the grabber must fit the grab kind, both must
            // be alive, the attached actor must still be linked to the owner in slot 0, and the
            // duration must be positive.
            if (victim == null || caster == null || monster == null || victim.ObjectID != avatar.ActorID ||
                !CaptureKinds.Matches(info.MasterID, info.IsReverseGrab, caster.MasterID, monster.IsMimic()) ||
                !victim.IsAliveStatus() || !caster.IsAliveStatus() || attached?.AttachControlUnit == null ||
                attached.AttachControlUnit.AttachedActorID != owner.ObjectID || !attached.AttachControlUnit.IsAttached(0) ||
                !source.IsAttaching() || info.Duration <= 0) return false;
            // An empty string means no conflict; any other text aborts, including "unavailable
            // input bindings".
            var binding = BindingConflict(Hub.s.GetComponentInChildren<InputManager>(), key);
            if (binding.Length > 0)
            {
                log($"QTE skipped: key {key} conflicts with {binding}. Set an unused key in UserData/MimesisEscape.cfg.");
                return false;
            }
            (this.main, world, this.caster, this.victim, this.avatar, controller, this.info, this.owner, this.attached) =
                (main, World, caster, victim, avatar, source, info, owner, attached);
            // Duration is in milliseconds, so 2500 becomes 2.5 seconds.
            duration = info.Duration / 1000.0;
            return true;
        }

        /// <summary>
        /// Returns an empty string while the snapshot still holds, otherwise a short reason.
        /// HasCapture is checked first so later checks can dereference the stored fields.
        /// </summary>
        internal string InvalidReason()
        {
            if (!HasCapture) return "no capture";
            if (Hub.Main != main || World != world || Pdata?.SessionJoined != true ||
                Pdata.ClientMode != ReluNetwork.ConstEnum.NetworkClientMode.HOST) return "scene/session/role changed";
            if (avatar == null || Hub.Main.GetMyAvatar() != avatar || !avatar.IsHost || !avatar.AmIAvatar()) return "local player changed";
            if (avatar.dead || !victim.IsAliveStatus()) return "player died";
            if (!caster.IsAliveStatus()) return "grabber died";
            if (caster.VRoom.IsSessionEnding || caster.VRoom.FindActorByObjectID(victim.ObjectID) != victim) return "room ended or player removed";
            // Catches a release that did not come through Release: the attach info was swapped,
            // the controller stopped attaching, the slot was freed, or the owner has a different
            // controller.
            if (InfoField.GetValue(controller) != info || !controller.IsAttaching() ||
                attached?.AttachControlUnit?.IsAttached(0) != true ||
                attached.AttachControlUnit.AttachedActorID != owner.ObjectID || owner.AttachControlUnit != controller) return "native or external release";
            return "";
        }

        internal static string CurrentBindingConflict(Key key) =>
            BindingConflict(Hub.s == null ? null : Hub.s.GetComponentInChildren<InputManager>(), key);

        /// <summary>
        /// True only when the window has focus, the input manager is capturing, no game menu, key
        /// rebinding or console is active, the key is unbound and no text field has focus.
        /// </summary>
        internal static bool AllowsPlayerInput(Key key)
        {
            var manager = Hub.s == null ? null : Hub.s.GetComponentInChildren<InputManager>();
            var ui = Hub.s == null ? null : Hub.s.GetComponentInChildren<UIManager>();
            var console = Hub.s == null ? null : Hub.s.GetComponentInChildren<DebugConsole>();
            if (!Application.isFocused || Keyboard.current == null || manager == null || ui == null || console == null ||
                !manager.IsCapturing() || ui.isGameMenuOpen || ui.isChangingKeyBind || console.IsConsoleActive() ||
                BindingConflict(manager, key).Length > 0) return false;
            var selected = EventSystem.current?.currentSelectedGameObject;
            if (selected != null && (selected.GetComponentInParent<TMP_InputField>() != null ||
                selected.GetComponentInParent<InputField>() != null)) return false;
            // Every text field is scanned, because a focused field need not be the selected
            // object.
            return !UnityEngine.Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None).Any(x => x.isFocused) &&
                !UnityEngine.Object.FindObjectsByType<InputField>(FindObjectsSortMode.None).Any(x => x.isFocused);
        }

        /// <summary>
        /// Detach is only requested while the snapshot is valid. Success needs both an accepted
        /// request and slot 0 being free afterwards. The reason names which side was the victim.
        /// </summary>
        internal bool Release() =>
            InvalidReason().Length == 0 &&
            controller.DetachByRequest(victim.ObjectID, attached.ObjectID,
                info.IsReverseGrab ? DetachReason.SLAVE_VICTIM_OVER_TIME : DetachReason.MASTER_VICTIM_OVER_TIME) &&
            !attached.AttachControlUnit.IsAttached(0);

        internal void Clear() => (main, world, caster, victim, avatar, controller, info, owner, attached) =
            (null, null, null, null, null, null, null, null, null);

        /// <summary>
        /// Returns the distinct action names, joined by commas, whose assigned keys include the
        /// keyboard control for key. Returns an empty string when there are none.
        /// </summary>
        internal static string BindingConflict(InputManager manager, Key key)
        {
            if (manager == null || Keyboard.current == null || StatesField.GetValue(manager) is not
                System.Collections.Generic.Dictionary<Mimic.InputSystem.InputAction, InputManager.ActionState> states || states.Count == 0)
                return "unavailable input bindings";
            var control = Keyboard.current[key];
            return string.Join(", ", states.Where(entry => entry.Value.assignedKeys.Contains(control))
                .Select(entry => entry.Key.ToString()).Distinct());
        }

        /// <summary>
        /// Handles to private game members, resolved once when the type initialises.
        /// </summary>
        private static readonly FieldInfo CreatureField = AccessTools.Field(typeof(AttachController), "_creature");
        private static readonly FieldInfo InfoField = AccessTools.Field(typeof(AttachController), "_attachInfo");
        private static readonly FieldInfo PdataField = AccessTools.Field(typeof(Hub), "pdata");
        private static readonly MethodInfo WorldGetter = AccessTools.PropertyGetter(typeof(Hub), "vworld");
        private static readonly FieldInfo StatesField = AccessTools.Field(typeof(InputManager), "states");
    }

    /// <summary>
    /// Grab master IDs this adapter handles.
    /// </summary>
    internal static class CaptureKinds
    {
        internal const int Mimesis = 30001;
        internal const int MamaMonkey = 50001;
        internal const int QuokkaGlider = 60001;
        internal static bool Supported(int grab)
        { return grab is Mimesis or MamaMonkey or QuokkaGlider; }
        /// <summary>
        /// Only the glider grab counts as reverse.
        /// </summary>
        internal static bool Reverse(int grab) => grab == QuokkaGlider;
        /// <summary>
        /// For example, Matches(50001, false, 20000005, false) is true. Matches(60001, false,
        /// 20000007, false) is false, because the glider grab must be reverse.
        /// </summary>
        internal static bool Matches(int grab, bool reverse, int monsterMasterId, bool isMimic) =>
            grab == MamaMonkey ? !reverse && monsterMasterId == 20000005 :
            grab == Mimesis ? !reverse && isMimic :
            grab == QuokkaGlider && reverse && monsterMasterId == 20000007;
    }
}
