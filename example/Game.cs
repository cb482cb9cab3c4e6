// The start: lays out the stand-in scene for MODE, loads the mod as MelonLoader does, and runs the game's frames and commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MelonLoader;
using Mimic;
using Mimic.Actors;
using Mimic.InputSystem;
using ReluNetwork;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// args[0] must name a ConstEnum.NetworkClientMode member exactly (Standalone, HOST or
        /// CLIENT), and the optional args[1] is the loopback port. Each line of standard input is
        /// then run as one command until input ends, and Quit runs once after that.
        /// </summary>
        public static void Main(string[] args)
        {
            var game = new Game(args[0], args.Length > 1 ? int.Parse(args[1]) : null);
            for (string line; (line = Console.ReadLine()) != null;) game.Run(line);
            game.Quit();
        }
    }

    public sealed class Game
    {
        /// <summary>Actor ids and monster master ids, the same on every side: players 1 (the host) and 2, monsters 11 (the mimic), 12 and 13.</summary>
        private static readonly (int Id, int Master)[] Actors = { (1, 0), (2, 0), (11, 0), (12, 20000005), (13, 20000007) };
        /// <summary>
        /// Maps a grab master id to the object id of the monster that performs it. Grab falls back
        /// to 11, the mimic, for any id that is not listed here.
        /// </summary>
        private static readonly Dictionary<int, int> Grabber = new Dictionary<int, int> { [30001] = 11, [50001] = 12, [60001] = 13, [40001] = 12 };
        public readonly MelonMod Mod;
        public readonly Hub Hub;
        public readonly GameMainBase Main;
        public readonly VWorld World;
        public readonly VRoom Room;
        public readonly UIPrefab_ControlSetting Screen;
        private readonly NetworkManagerV2 network;
        private readonly GameObject canvas;
        /// <summary>
        /// Only objects made by Root are listed here for Quit to destroy. Objects made by Child
        /// hang under one of these roots.
        /// </summary>
        private readonly List<GameObject> roots = new List<GameObject>();
        /// <summary>
        /// These keys are fed to Keyboard.current on every Frame. A press command holds its key for
        /// exactly one frame.
        /// </summary>
        private readonly HashSet<Key> down = new HashSet<Key>();
        /// <summary>
        /// hud and row keep the last printed text, so Report prints only changes; row starts as
        /// null. scene is the name the next scene command unloads.
        /// </summary>
        private string hud = "HUD hidden", row, scene = "Game";

        public Game(string mode, int? port)
        {
            // The folder is created before the mod is constructed and initialized.
            Directory.CreateDirectory(Path.Combine(Application.dataPath, "Managed"));
            Application.SetFocus(true);
            var info = Assembly.Load("MimesisEscape").GetCustomAttribute<MelonInfoAttribute>();
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            // The mod initializes before any Hub, actor or UI object exists.
            Mod.OnInitializeMelon();

            var clientMode = Enum.Parse<ConstEnum.NetworkClientMode>(mode);
            bool client = clientMode == ConstEnum.NetworkClientMode.CLIENT;
            // This must come before the Bind calls, because Bind looks up Keyboard.current[key].
            Keyboard.current = new Keyboard();
            Hub = Hub.s = Root("Hub").AddComponent<Hub>();
            var input = Child(Hub.gameObject, "InputManager").AddComponent<InputManager>();
            // These three bindings, in this order, are the rows RefreshKeybindItems builds.
            // Key.None marks a mouse-button binding, which gets an empty key text.
            input.Bind(InputAction.Interact, Key.E);
            input.Bind(InputAction.RightMenuButton, Key.None);
            input.Bind(InputAction.Jump, Key.Space);
            Child(Hub.gameObject, "UIManager").AddComponent<UIManager>();
            Child(Hub.gameObject, "DebugConsole").AddComponent<DebugConsole>();
            Hub.pdata = new Hub.PersistentData { ClientMode = clientMode, SessionJoined = true };
            Hub.lcman = new L10NManager();
            Hub.timeutil = new TimeUtil();

            Main = Hub.Main = new GameMainBase();
            // The ids are the same on every side, and only the avatar flag depends on the mode.
            // With CLIENT, GetMyAvatar returns actor 2; otherwise it returns actor 1.
            foreach (var (id, master) in Actors)
                Main.actors.Add(new ProtoActor { ActorID = id, monsterMasterID = master, main = Main, IsHost = id == 1, avatar = id == (client ? 2 : 1), mimic = id == 11 });
            canvas = Root("Canvas", typeof(RectTransform), typeof(Canvas));
            // The crosshair's text sits on a grandchild of the canvas, so Label, which looks only
            // at direct children, never takes it for the HUD.
            Main.crosshairui = Child(canvas, "Crosshair").AddComponent<UIPrefab_crosshair>();
            Main.crosshairui.UE_UI_Text = Child(Main.crosshairui.gameObject, "Text").AddComponent<TextMeshProUGUI>();
            Main.crosshairui.UE_UI_Text.font = new TMP_FontAsset();
            EventSystem.current = Root("EventSystem").AddComponent<EventSystem>();

            var screen = Root("ControlSetting");
            // The screen stays hidden until "settings on".
            screen.SetActive(false);
            Screen = screen.AddComponent<UIPrefab_ControlSetting>();
            Screen.UE_Contents = Child(screen, "Contents").transform;
            // The template lives under the screen, not under Contents, so Row never sees it. It is
            // inactive, and RefreshKeybindItems activates each copy.
            var template = Child(screen, "KeybindListItem");
            template.SetActive(false);
            Screen.UE_UIPrefab_KeybindListItem = template.AddComponent<UIPrefab_KeybindListItem>();
            Screen.UE_UIPrefab_KeybindListItem.UE_UI_Toggle_IconBox_KeyboardMouse = Child(template, "Toggle").AddComponent<Toggle>();
            Screen.UE_UIPrefab_KeybindListItem.UE_UI_Toggle_IconBox_KeyboardMouse.group = Child(screen, "ToggleGroup").AddComponent<ToggleGroup>();
            Screen.UE_UIPrefab_KeybindListItem.UE_InfoText = Child(template, "InfoText").AddComponent<TextMeshProUGUI>();

            // A client has no world or room, so World and Room stay null: Frame skips the world
            // update, and Grab refuses to run. Without a port, a client has no network either.
            if (client)
            {
                if (port != null) network = Main.network = new NetworkManagerV2(Main, port.Value);
                return;
            }
            World = Hub.vworld = new VWorld();
            Room = new VRoom(World);
            // Ids below 10 become players, with 1 as the host. The rest become creatures with
            // their master ids, and 11 is the mimic.
            foreach (var (id, master) in Actors) Room.Add(id < 10 ? new VPlayer(id, id == 1) : new VCreature(id, master, id == 11));
            // A null port starts the world without a listener, so no client can join.
            World.Start(port);
        }

        private GameObject Root(string name, params Type[] components)
        {
            var root = new GameObject(name, components);
            roots.Add(root);
            return root;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name, typeof(RectTransform));
            // The false argument keeps the child's local layout instead of its world position.
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        /// <summary>One frame: key states, network, the world's update, then the mod's OnLateUpdate.</summary>
        private void Frame()
        {
            // Keys first, so the mod's OnLateUpdate sees this frame's key states. The client
            // network then delivers attach signals, and the world accepts connections and ends
            // expired grabs before the mod runs.
            Keyboard.current.Update(down);
            network?.Update();
            World?.Update();
            Mod.OnLateUpdate();
            // The pause paces frames in real time, which is the clock that wait and the grab
            // durations are measured on.
            Thread.Sleep(16);
        }

        /// <summary>Runs one command, then prints the HUD and the key row where they changed.</summary>
        public void Run(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines that start with # run no frame and print nothing.
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            string argument = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "wait":
                    double until = Time.realtimeSinceStartupAsDouble + double.Parse(argument, CultureInfo.InvariantCulture);
                    // At least one frame runs, even for "wait 0". For "wait 0.5", frames repeat
                    // until half a second of real time has passed, and one more frame follows
                    // after the switch.
                    do Frame(); while (Time.realtimeSinceStartupAsDouble < until);
                    break;
                case "grab":
                    // The player id defaults to this side's avatar.
                    Grab(int.Parse(argument), words.Length > 2 ? int.Parse(words[2]) : Main.GetMyAvatar().ActorID);
                    break;
                case "press":
                    var key = Enum.Parse<Key>(argument, true);
                    // With the frame after the switch, a press gives one frame with the key down
                    // and one with it released.
                    down.Add(key); Frame();
                    down.Remove(key);
                    break;
                case "focus": Application.SetFocus(argument == "on"); break;
                case "lang": Hub.lcman.language = argument; break;
                case "scene":
                    Mod.OnSceneWasUnloaded(1, scene);
                    // The build index is always 1, and the new name is stored for the next unload.
                    Mod.OnSceneWasLoaded(1, scene = argument);
                    break;
                case "settings":
                    Screen.gameObject.SetActive(argument == "on");
                    // Any argument other than "on" hides the screen without rebuilding its items.
                    if (argument == "on") Screen.RefreshKeybindItems();
                    break;
                case "click":
                    // Setting isOn, rather than SetIsOnWithoutNotify, makes the toggle notify its
                    // listeners as a user click would.
                    if (Row() is UIPrefab_KeybindListItem clicked) clicked.UE_UI_Toggle_IconBox_KeyboardMouse.isOn = true;
                    break;
                default:
                    Console.WriteLine("Unknown command: " + line);
                    // An unknown command returns without a frame or a report.
                    return;
            }
            Frame();
            Report();
        }

        private void Grab(int grab, int player)
        {
            if (World == null) { Console.WriteLine("grab: the host side grabs; this side has no world."); return; }
            // A reverse grab, such as 60001, is started from the player's unit with the monster as
            // the one attached. Every other grab is started by the monster on the player.
            var monster = Room.FindActorByObjectID(Grabber.GetValueOrDefault(grab, 11));
            if (AttachController.GrabData.TryGetValue(grab, out var info) && info.IsReverseGrab)
                Room.FindActorByObjectID(player).AttachControlUnit.AttachBySkill(grab, monster.ObjectID);
            else monster.AttachControlUnit.AttachBySkill(grab, player);
        }

        /// <summary>The row the mod added: the one Contents item the screen did not make.</summary>
        public UIPrefab_KeybindListItem Row() =>
            Screen.UE_Contents.GetComponentsInChildren<UIPrefab_KeybindListItem>(true).FirstOrDefault(item => !Screen.items.Contains(item));

        /// <summary>The HUD: an active text that sits directly under the canvas.</summary>
        public TMP_Text Label() =>
            canvas.transform.children.Select(c => c.GetComponent<TMP_Text>()).FirstOrDefault(text => text != null && text.gameObject.activeSelf);

        private void Report()
        {
            var label = Label();
            string hudNow = label == null ? "HUD hidden" : "HUD: " + label.text;
            if (hudNow != hud) Console.WriteLine(hud = hudNow);
            var added = Row();
            // When no added row exists, rowNow keeps the old value, so a row that disappears
            // prints nothing.
            string rowNow = added == null ? row : "Row: " + added.UE_InfoText.text + " | " + added.keyboardMouseKey;
            if (rowNow != row) Console.WriteLine(row = rowNow);
        }

        /// <summary>The end of input: OnApplicationQuit, then OnDeinitializeMelon.</summary>
        public void Quit()
        {
            // The mod's quit callbacks run while the world and the connection are still open.
            Mod.OnApplicationQuit();
            Mod.OnDeinitializeMelon();
            World?.Stop();
            network?.Close();
            foreach (var root in roots) Object.Destroy(root);
        }
    }
}
