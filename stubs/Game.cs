// Stand-in for the game's client side (Hub, GameMainBase, Mimic, Mimic.Actors, Mimic.InputSystem): the scene's managers, actors, input, Controls screen and client network.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Mimic.Actors;
using Mimic.InputSystem;
using ReluNetwork;
using ReluProtocol;
using ReluProtocol.Enum;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

public sealed class Hub : MonoBehaviour
{
    public static Hub s;
    public static GameMainBase Main;
    public sealed class PersistentData { public ConstEnum.NetworkClientMode ClientMode; public bool SessionJoined; }
    internal PersistentData pdata;
    internal L10NManager lcman;
    internal RTLEnforcer rtlEnforcer;
    internal VWorld vworld { get; set; }
    internal TimeUtil timeutil { get; set; }
}

public sealed class L10NManager { public string language = "en"; }

/// <summary>The game's right-to-left text helper; the stand-in scene has none.</summary>
public sealed class RTLEnforcer { public void ApplyText(TMP_Text text) { } }

public sealed class TimeUtil
{
    /// <summary>The same clock as Time.realtimeSinceStartupAsDouble, in milliseconds.</summary>
    public long GetCurrentTickMilliSec() => (long)(Time.realtimeSinceStartupAsDouble * 1000);
}

public sealed class UIManager : MonoBehaviour { public bool isGameMenuOpen, isChangingKeyBind; }

public sealed class DebugConsole : MonoBehaviour
{
    internal bool active;
    public bool IsConsoleActive() => active;
}

public sealed class UIPrefab_crosshair : MonoBehaviour { public TextMeshProUGUI UE_UI_Text; }

public sealed class GameMainBase
{
    internal readonly List<ProtoActor> actors = new List<ProtoActor>();
    internal UIPrefab_crosshair crosshairui;
    internal Mimic.NetworkManagerV2 network;
    public ProtoActor GetMyAvatar() => actors.FirstOrDefault(a => a.AmIAvatar());
    public ProtoActor GetActorByActorID(int actorID) => actors.FirstOrDefault(a => a.ActorID == actorID);
    public void SendPacket(IMsg message) => network?.Send(message);
}

public sealed class UIPrefab_KeybindListItem : MonoBehaviour
{
    public InputManager.Mapping mapping;
    public Toggle UE_UI_Toggle_IconBox_KeyboardMouse;
    public TMP_Text UE_InfoText;
    internal string keyboardMouseKey, gamepadKey;
    internal bool shown, waitingForInput;
    public void SetInfoText(string text) => UE_InfoText.text = text;
    public void SetKeyboardMouseKey(string key, bool interactable) => keyboardMouseKey = key;
    public void SetGamepadKey(string key, bool interactable) => gamepadKey = key;
    public void Show(bool show) => shown = show;
    public void SetWaitingForInput(bool gamepad, bool keyboardMouse) => waitingForInput = keyboardMouse;
    public void ResetToggleState() => UE_UI_Toggle_IconBox_KeyboardMouse.SetIsOnWithoutNotify(false);
}

/// <summary>The Controls screen: one item per binding, made from the (inactive) item template.</summary>
public sealed class UIPrefab_ControlSetting : MonoBehaviour
{
    public Transform UE_Contents;
    public UIPrefab_KeybindListItem UE_UIPrefab_KeybindListItem;
    internal readonly List<UIPrefab_KeybindListItem> items = new List<UIPrefab_KeybindListItem>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshKeybindItems()
    {
        foreach (var item in items) Destroy(item.gameObject);
        items.Clear();
        foreach (var mapping in Hub.s.GetComponentInChildren<InputManager>().data.data)
        {
            var item = Instantiate(UE_UIPrefab_KeybindListItem.gameObject, UE_Contents).GetComponent<UIPrefab_KeybindListItem>();
            item.mapping = mapping;
            item.SetInfoText(mapping.action.ToString());
            item.SetKeyboardMouseKey(mapping.key == Key.None ? "" : "k_" + Keyboard.current[mapping.key].name, true);
            item.gameObject.SetActive(true);
            items.Add(item);
        }
    }
}

namespace Mimic
{
    /// <summary>The client's connection to the host: what arrives is queued and taken each frame.</summary>
    public sealed class NetworkManagerV2
    {
        private readonly Connection connection;
        private readonly GameMainBase main;

        public NetworkManagerV2(GameMainBase main, int port)
        {
            this.main = main;
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            connection = new Connection(client);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryDequeueMsg(out (bool Success, IMsg msg) msgPair)
        {
            bool success = connection.Received.TryDequeue(out var message);
            msgPair = (success, message);
            return success;
        }

        /// <summary>Hands each attach signal to the actor that it names.</summary>
        public void Update()
        {
            while (TryDequeueMsg(out var pair))
                if (pair.msg is AttachActorSig sig) main.GetActorByActorID(sig.actorID)?.OnPacket(sig);
        }

        public void Send(IMsg message) => connection.Send(message);
        public void Close() => connection.Close();
    }
}

namespace Mimic.Actors
{
    public sealed class ProtoActor
    {
        public sealed class GrabHelper { public ProtoActor target; public int grabMasterID; }
        internal readonly GrabHelper grabHelper = new GrabHelper();
        internal GameMainBase main;
        internal bool avatar, mimic;
        public int ActorID, monsterMasterID;
        public bool IsHost, dead, IsGrabbedByOther;
        public bool AmIAvatar() => avatar;
        public bool IsMimic() => mimic;

        /// <summary>Attached points grabHelper at the target and marks it grabbed; Detached clears both.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPacket(AttachActorSig sig)
        {
            var target = main.GetActorByActorID(sig.targetID);
            if (target == null) return;
            bool attached = sig.state == AttachState.Attached;
            grabHelper.target = attached ? target : null;
            grabHelper.grabMasterID = attached ? sig.grabMasterID : 0;
            target.IsGrabbedByOther = attached;
        }
    }
}

namespace Mimic.InputSystem
{
    public enum InputAction { Interact, Jump, RightMenuButton }

    public sealed class InputManager : MonoBehaviour
    {
        public sealed class ActionState { public readonly List<KeyControl> assignedKeys = new List<KeyControl>(); }
        public sealed class Mapping { public InputAction action; public Key key; }
        public sealed class Bindings { public readonly List<Mapping> data = new List<Mapping>(); }
        public readonly Bindings data = new Bindings();
        internal readonly Dictionary<InputAction, ActionState> states = new Dictionary<InputAction, ActionState>();
        internal bool capturing = true;
        public bool IsCapturing() => capturing;

        /// <summary>Binds an action to a keyboard key, or to a mouse button with Key.None.</summary>
        internal void Bind(InputAction action, Key key)
        {
            data.data.Add(new Mapping { action = action, key = key });
            states[action] = new ActionState();
            if (key != Key.None) states[action].assignedKeys.Add(Keyboard.current[key]);
        }
    }
}
