/*
 * Lets a grabbed player break free of grabs accepted by CaptureKinds.Supported by pressing a
 * configured key a set number of times inside a time window. Startup checks the game's files
 * against fixed SHA-256 digests, reads the config, builds the capture, network and keybind
 * helpers, and then installs Harmony postfixes that pass grab, command-registration, attach-packet
 * and dequeued-message events to those helpers. On the host a grab starts a QTE at once through
 * CaptureAdapter; on a client a QTE starts only when EscapeNetwork calls back with a granted
 * window. OnLateUpdate runs the QteSession each frame, checks that the capture is still valid, and
 * on success either releases the grab itself or asks the host to. Any exception from a hook or
 * from the frame loop goes to Disable, which clears ready so that every hook returns at once.
 */
using System;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using Mimic;
using Mimic.Actors;
using Mimic.InputSystem;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using UnityEngine;
using MelonLoader;
using HarmonyLib;

[assembly: MelonInfo(typeof(MimesisEscape.EscapeMod), "MimesisEscape", "2.0.0", "MimesisEscape")]

namespace MimesisEscape
{
    /// <summary>
    /// A single instance is kept in the static field so that the static Harmony postfixes can reach
    /// its helpers and state.
    /// </summary>
    public sealed class EscapeMod : MelonMod
    {
        private readonly QteSession qte = new QteSession();
        private readonly QteHud hud = new QteHud();
        /// <summary>
        /// These are defaults only; ReadConfig writes directly into these fields before any capture
        /// can start.
        /// </summary>
        private Key key = Key.F6;
        private int required = 5;
        private double seconds = 3;
        /// <summary>
        /// Set during loading and cleared on deinitialization; each postfix returns at once while
        /// this is null or ready is false.
        /// </summary>
        private static EscapeMod instance;
        private CaptureAdapter capture;
        private EscapeNetwork network;
        /// <summary>
        /// True while a client-side QTE is running on a host grant; it makes OnLateUpdate check
        /// EscapeNetwork instead of CaptureAdapter.
        /// </summary>
        private bool clientAttempt;
        private KeybindSettings keybindSettings;
        /// <summary>
        /// Incremented before each QteSession.Begin, so each attempt gets a new number; for
        /// example, the third capture in a session is number 3.
        /// </summary>
        private long captureNumber;
        /// <summary>
        /// ready gates all hooks and the frame loop, and the three reported flags stop each
        /// diagnostic line from being logged more than once per condition.
        /// </summary>
        private bool ready, reportedRole, reportedSteam, reportedBindings;
        private bool show;

        private void Log(string message) { LoggerInstance.Msg(message); }

        public override void OnInitializeMelon()
        {
            // A hash mismatch or a bad config throws into Disable, so ready never becomes true;
            // patches installed before the failure stay in place but do nothing.
            try
            {
                // BitConverter output is stripped of dashes and lowercased before the comparison,
                // so the digests below must be lowercase hex with no separators.
                VerifyFile("Managed/Assembly-CSharp.dll",
                    "5a1c9b77719b9282d4b91a070f5db2a127adbe74a95346eb8f1a45872a795759");
                VerifyFile("StreamingAssets/masterdata/GrabData.json",
                    "f4ec14e623f6ee6ade39a36430049b6e9ad898ec836c0fbfd78887c1955b29cf");
                VerifyFile("StreamingAssets/masterdata/AbnormalData.json",
                    "5ab6f6c0c3927e014a44949ee2d707534aaf0b18460b63004f68d8a7659f755b");

                VerifyFile("StreamingAssets/masterdata/MonsterSkillSequenceData.json",
                    "477d83cc9336dad97deacdc29c8b3bb4c657f3a2fe1e7762dcf3ce44533ae206");
                VerifyFile("StreamingAssets/masterdata/MonsterData.json",
                    "733a7cbc74ac13a3fe90cd179318e454b461098b701d3becb0b7be919b45e788");
                VerifyFile("StreamingAssets/masterdata/MonsterSkillData.json",
                    "8fca4c756d0e41ec0d4009c7d25e16bea6303a996ce89804a5e9e95bfb218a28");
                // Throws FormatException on any unknown entry, malformed line or out-of-range
                // value, which aborts loading.
                ReadConfig();
                capture = new CaptureAdapter(Log);
                // The lambda reads seconds at call time, so the network always sees the current
                // window; the two method groups let the network start and end a client QTE.
                network = new EscapeNetwork(Log, BeginClientCapture, EndCapture, () => seconds);
                keybindSettings = new KeybindSettings(() => key, SaveKey);
                // The instance is published before patching, but the postfixes stay inert until
                // ready is set at the end of this block.
                instance = this;
                // The (int, int) overload is selected explicitly; the postfix receives the grab
                // id, the attached actor id and whether the attach succeeded.
                HarmonyInstance.Patch(AccessTools.Method(typeof(AttachController), nameof(AttachController.AttachBySkill),
                    new[] { typeof(int), typeof(int) }),
                    postfix: new HarmonyMethod(typeof(EscapeMod), nameof(AfterAttach)));
                HarmonyInstance.Patch(AccessTools.Method(typeof(UIPrefab_ControlSetting), nameof(UIPrefab_ControlSetting.RefreshKeybindItems)),
                    postfix: new HarmonyMethod(typeof(EscapeMod), nameof(AfterKeybindRefresh)));
                HarmonyInstance.Patch(AccessTools.Method(typeof(VWorld), nameof(VWorld.RegisterCommand)),
                    postfix: new HarmonyMethod(typeof(EscapeMod), nameof(AfterRegisterCommands)));
                HarmonyInstance.Patch(AccessTools.Method(typeof(VWorld), nameof(VWorld.RegisterAdminProtocol)),
                    postfix: new HarmonyMethod(typeof(EscapeMod), nameof(AfterRegisterAdminProtocol)));
                HarmonyInstance.Patch(AccessTools.Method(typeof(ProtoActor), nameof(ProtoActor.OnPacket),
                    new[] { typeof(AttachActorSig) }),
                    postfix: new HarmonyMethod(typeof(EscapeMod), nameof(AfterAttachPacket)));
                // Looked up by string name rather than nameof; the postfix sees each message that
                // this method dequeues successfully.
                HarmonyInstance.Patch(AccessTools.Method(typeof(NetworkManagerV2), "TryDequeueMsg"),
                    postfix: new HarmonyMethod(typeof(EscapeMod), nameof(AfterDequeue)));
                ready = true;
                // Losing focus ends a capture through the event as well as through the per-frame
                // focus check.
                Application.focusChanged += OnFocusChanged;
                Log("Loaded for Steam build 26558062 / game " + Application.version + " / Unity " + Application.unityVersion + "; "
                    + string.Format(
                        "Mimesis, Mama Monkey and Quokka Glider grabs; host + opt-in clients (same mod required on host); {0} separate {1} presses / {2} s. Hashes verified.",
                        required, key, seconds.ToString(CultureInfo.InvariantCulture)));
            }
            catch (Exception ex) { Disable(ex); }
        }

        /// <summary>
        /// Runs each time the game refreshes its Controls list, so the extra row is attached again
        /// after every rebuild. A failure here is only logged and does not disable the mod.
        /// </summary>
        private static void AfterKeybindRefresh(UIPrefab_ControlSetting __instance)
        {
            if (instance?.ready != true) return;
            try { instance.keybindSettings.Attach(__instance); }
            catch (Exception ex) { instance.LoggerInstance.Error("Key settings UI: " + ex.Message); }
        }

        /// <summary>
        /// Host-side entry point: only successful attaches of supported grab kinds continue. The
        /// network is told about the attach first, and then a local capture is attempted.
        /// </summary>
        private static void AfterAttach(AttachController __instance, int grabMasterID, int attachedActorID, bool __result)
        {
            if (!__result || !CaptureKinds.Supported(grabMasterID) || instance?.ready != true) return;
            try
            {
                instance.network.ObserveHostAttach(__instance, attachedActorID);
                instance.BeginCapture(__instance, attachedActorID);
            }
            catch (Exception ex) { instance.Disable(ex); }
        }

        private static void AfterRegisterCommands(VWorld __instance)
        {
            if (instance?.ready != true) return;
            try { instance.network.Register(__instance); }
            catch (Exception ex) { instance.Disable(ex); }
        }

        private static void AfterRegisterAdminProtocol(VWorld __instance)
        {
            if (instance?.ready != true) return;
            try { instance.network.ProtectDispatcher(__instance); }
            catch (Exception ex) { instance.Disable(ex); }
        }

        private static void AfterAttachPacket(ProtoActor __instance, AttachActorSig sig)
        {
            if (instance?.ready != true) return;
            try { instance.network.ObserveClientAttach(__instance, sig); }
            catch (Exception ex) { instance.Disable(ex); }
        }

        /// <summary>
        /// Harmony binds msgPair to the patched method's parameter of the same name; a message is
        /// passed on only when the dequeue reported success.
        /// </summary>
        private static void AfterDequeue(bool __result, (bool Success, ReluProtocol.IMsg msg) msgPair)
        {
            if (!__result || instance?.ready != true) return;
            try { instance.network.Receive(msgPair.msg); }
            catch (Exception ex) { instance.Disable(ex); }
        }

        /// <summary>
        /// Any running QTE is cancelled first, so a new grant restarts the count. The window is the
        /// smaller of the local and granted seconds; for example, a 3 s config with a 2.5 s grant
        /// gives 2.5 s. The last argument is true when there is no keyboard or the key is already
        /// held.
        /// </summary>
        private void BeginClientCapture(double grantedSeconds)
        {
            qte.Cancel(); clientAttempt = true;
            qte.Begin(++captureNumber, Time.realtimeSinceStartupAsDouble, required,
                Math.Min(seconds, grantedSeconds), Keyboard.current == null || Keyboard.current[key].isPressed);
        }

        /// <summary>
        /// CaptureAdapter.Begin decides whether this grab can be captured and reports the game's
        /// own timeout. The QTE never outlasts that timeout; for example, a 3 s config with a 1.8 s
        /// native timeout gives a 1.8 s window.
        /// </summary>
        private void BeginCapture(AttachController controller, int victim)
        {
            if (!capture.Begin(controller, victim, key, out double nativeTimeout)) return;
            double effectiveSeconds = Math.Min(seconds, nativeTimeout);
            qte.Begin(++captureNumber, Time.realtimeSinceStartupAsDouble, required, effectiveSeconds,
                Keyboard.current == null || Keyboard.current[key].isPressed);
            Log(string.Format(
                "Capture started: grab {0}; QTE window={1} s; native={2:0.###} s; role=host.",
                capture.CurrentGrabId, effectiveSeconds.ToString("0.###", CultureInfo.InvariantCulture), nativeTimeout));
        }
        /// <summary>
        /// Frame order: keybind listening, one-time diagnostics, network tick, validity and focus
        /// checks, QTE tick, result handling, then the HUD.
        /// </summary>
        public override void OnLateUpdate()
        {
            if (!ready) return;
            try
            {
                // A failed key save is only logged, so the QTE feature itself keeps running.
                try { keybindSettings.Tick(); }
                catch (Exception ex) { LoggerInstance.Error("Key binding was not saved: " + ex.Message); }
                // SteamApps is queried every frame until it stops throwing
                // InvalidOperationException. After the first successful log, any build id other
                // than the expected one throws NotSupportedException, and the outer catch turns
                // that into Disable.
                if (!reportedSteam)
                    try { int build = Steamworks.SteamApps.GetAppBuildId();
                        bool hasBranch = Steamworks.SteamApps.GetCurrentBetaName(out string branch, 128);
                        Log(string.Format("Steam identity: build={0}; branch={1}.", build, hasBranch ? branch : "public (no beta)"));
                        reportedSteam = true;
                        if (build != 26558062) throw new NotSupportedException("Steam build changed; mod disabled pending audit.");
                    }
                    catch (InvalidOperationException) { /* retry; Steam may initialize after this mod */ }
                var avatar = Hub.Main?.GetMyAvatar();
                // The binding audit waits until the InputManager has loaded bindings and a
                // keyboard exists, and then logs once which game actions use E, F6 and the
                // configured key.
                if (!reportedBindings && Hub.s != null)
                {
                    var input = Hub.s.GetComponentInChildren<InputManager>();
                    var bindings = input?.data?.data?.Count;
                    if (bindings > 0 && Keyboard.current != null)
                    {
                        Log(string.Format("Input audit: E={0}; F6={1}; configured={2}.",
                            CaptureAdapter.BindingConflict(input, Key.E), CaptureAdapter.BindingConflict(input, Key.F6), key));
                        reportedBindings = true;
                    }
                }
                // The network is ticked every frame, even when no capture is active.
                network.Tick(key);
                // Losing the avatar clears the flag, so the role is logged again after the next
                // session join.
                if (avatar == null) reportedRole = false;
                else if (!reportedRole)
                {
                    if (CaptureAdapter.Pdata?.SessionJoined ?? false)
                    {
                        reportedRole = true;
                        Log(avatar.IsHost ? "Role=host. QTE enabled for supported local grabs."
                            : "Role=client. QTE requires a per-capture grant from a host running the same mod; unmodded players are unaffected.");
                    }
                }
                // Nothing to run: the HUD is hidden and all QTE checks are skipped.
                if (!clientAttempt && !capture.HasCapture) { show = false; hud.Hide(); return; }
                // An empty string means the capture is still valid; any other text ends the
                // capture and becomes the logged reason.
                string invalidReason = clientAttempt ? network.InvalidClientReason() : capture.InvalidReason();
                if (invalidReason.Length > 0) { EndCapture(invalidReason); return; }
                if (!Application.isFocused) { EndCapture("focus lost"); return; }
                bool inputAllowed = CaptureAdapter.AllowsPlayerInput(key);
                var current = Keyboard.current?[key];
                // This snapshot lets the code detect an Active-to-Failed change within this single
                // tick, so the timeout is logged only once.
                QteState stateBeforeTick = qte.State;
                bool released = qte.Tick(Time.realtimeSinceStartupAsDouble,
                    current?.isPressed ?? false, current?.wasPressedThisFrame ?? false, inputAllowed);
                // The prompt is drawn only while the QTE is active and the game currently accepts
                // player input.
                show = qte.State == QteState.Active && inputAllowed;
                if (released)
                {
                    if (clientAttempt)
                    {
                        // On a client, clientAttempt is cleared whether or not the request went
                        // out, so a success never retries.
                        bool requestSent = network.RequestRelease();
                        Log(requestSent
                            ? "QTE succeeded: release requested from host; awaiting native confirmation."
                            : "QTE succeeded but capture is no longer valid; no release request or retry.");
                        clientAttempt = false;
                    }
                    else
                    {
                        // On the host the capture is cleared even if the native release is
                        // rejected, so the grab then continues normally.
                        bool nativeSucceeded = capture.Release();
                        Log(nativeSucceeded
                            ? "QTE succeeded: native ActiveByVictim release completed on host."
                            : "QTE succeeded but native release was rejected; no retry or fallback mutations.");
                        capture.Clear();
                    }
                    show = false;
                }
                else if (stateBeforeTick == QteState.Active && qte.State == QteState.Failed)
                    Log("QTE timed out; native grab continues unchanged.");
                // Shows the localized HUD text, the key, progress over required and remaining
                // seconds; for example, 2 of 5 presses with 1.43 s left shows 2/5 and 1.4.
                if (show) hud.Show(Hub.Main, string.Format("{0}  [{1}]   {2}/{3}   {4:0.0} {5}", GameLocalization.Text.Hud,
                    key, qte.Progress, qte.Required, qte.Remaining(Time.realtimeSinceStartupAsDouble), GameLocalization.Text.Seconds));
                else hud.Hide();
            }
            catch (Exception ex) { Disable(ex); }
        }

        /// <summary>
        /// Ends whatever capture is active. It can run from Disable before the helpers exist, which
        /// is why they are null-checked. The network cancel, flag reset and HUD hide run even when
        /// no capture is active.
        /// </summary>
        private void EndCapture(string reason)
        {
            if ((capture?.HasCapture ?? false) || clientAttempt)
            {
                if (qte.State == QteState.Active) Log("QTE cancelled: " + reason + ".");
                qte.Cancel(); capture?.Clear();
            }
            network?.CancelLocal();
            clientAttempt = false;
            show = false; hud.Hide();
        }
        /// <summary>
        /// Also destroys the HUD label, so the next Show builds a new one on the current scene's
        /// canvas.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            keybindSettings?.Cancel();
            EndCapture("scene loaded"); network?.Reset(); hud.Dispose();
        }
        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            keybindSettings?.Cancel();
            EndCapture("scene unloaded"); network?.Reset(); hud.Dispose(); }
        public override void OnApplicationQuit() { EndCapture("application quit"); }
        private void OnFocusChanged(bool focused)
        {
            if (focused) return;
            keybindSettings?.Cancel();
            EndCapture("focus lost");
        }
        /// <summary>
        /// ready is cleared first so the hooks stop acting before the helpers are disposed and the
        /// patches are removed.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            ready = false;
            Application.focusChanged -= OnFocusChanged;
            keybindSettings?.Dispose();
            EndCapture("mod unloaded");
            network?.Dispose();
            hud.Dispose();
            HarmonyInstance.UnpatchSelf();
            instance = null;
        }
        /// <summary>
        /// Unlike deinitialization, this keeps the Harmony patches installed; they stay harmless
        /// because ready is false. The keybind row is only cancelled, not removed.
        /// </summary>
        private void Disable(Exception ex)
        {
            ready = false;
            keybindSettings?.Cancel();
            EndCapture("error");
            network?.Dispose();
            LoggerInstance.Error("QTE disabled: " + ex.GetType().Name + ": " + ex.Message);
        }
        private static void VerifyFile(string relative, string expected)
        {
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(Path.Combine(Application.dataPath, relative)))
                if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != expected)
                    throw new NotSupportedException("Unaudited game file: " + relative);
        }
        /// <summary>
        /// Points to UserData/MimesisEscape.cfg under the parent folder of Application.dataPath.
        /// </summary>
        private static string ConfigPath { get {
            string root = Path.GetDirectoryName(Application.dataPath);
            return Path.Combine(root, "UserData", "MimesisEscape.cfg"); } }
        /// <summary>
        /// Every uncommented Key line is rewritten, so duplicate entries all change; one is
        /// appended if none exists. The file is written to a .tmp copy and then swapped in with
        /// File.Replace. Any running capture ends before the key changes, so an attempt never
        /// switches keys midway.
        /// </summary>
        private void SaveKey(Key selected)
        {
            string path = ConfigPath;
            var lines = File.ReadAllLines(path).ToList();
            bool found = false;
            for (int i = 0; i < lines.Count; i++)
                if (!lines[i].TrimStart().StartsWith("#") && lines[i].Split('=')[0].Trim() == "Key")
                { lines[i] = "Key=" + selected; found = true; }
            if (!found) lines.Add("Key=" + selected);
            File.WriteAllLines(path + ".tmp", lines); File.Replace(path + ".tmp", path, null);
            EndCapture("key binding changed"); key = selected;
            Log("QTE key saved from settings: " + selected + ". Applies immediately.");
        }

        /// <summary>
        /// Creates a default file if none exists. Lines are split at the first '=' only, a later
        /// duplicate overrides an earlier one, and error messages never echo the value.
        /// </summary>
        private void ReadConfig()
        {
            string path = ConfigPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path)) File.WriteAllText(path,
                "# Restart game after editing. Unity Input System Key enum.\nKey=F6\nPresses=5\nSeconds=3\n");
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim(); if (line.Length == 0 || line.StartsWith("#")) continue;
                var parts = line.Split(new[] { '=' }, 2); if (parts.Length != 2) throw new FormatException("Expected Name=Value in MimesisEscape.cfg.");
                string value = parts[1].Trim();
                switch (parts[0].Trim())
                {
                    case "Key":
                        // Enum.TryParse also accepts numbers, so IsDefined rejects undefined
                        // numeric values, and Key.None is refused as well.
                        if (!Enum.TryParse(value, true, out key) || !Enum.IsDefined(typeof(Key), key) || key == Key.None)
                            throw new FormatException("Unknown Unity Input System key in config; value omitted.");
                        break;
                    case "Presses":
                        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out required))
                            throw new FormatException("Invalid Presses in config; value omitted."); break;
                    case "Seconds":
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                            throw new FormatException("Invalid Seconds in config; value omitted."); break;
                    default: throw new FormatException("Unknown config entry; name and value omitted.");
                }
            }
            // The range check runs after all lines are read, so entry order does not matter; for
            // example, Presses=101 or Seconds=0 fails here.
            if (required < 1 || required > 100 || double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0 || seconds > 30)
                throw new FormatException("Presses must be 1..100 and Seconds must be >0..30.");
        }
    }
}
