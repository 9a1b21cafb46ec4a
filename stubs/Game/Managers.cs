// Stand-in for the game's managers (input, tasks, settings data, multiplayer, scene, camera follow, game settings,
// chat channels, the player roster) and its Steam callback pump: only what the plugin, the host and the other
// game stand-ins use.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum LockState { Unlocked, Locked }

public enum KeyType { SpaceKey }

public sealed class SettingsData
{
    // The key bindings, a primary and a secondary key per action; SpaceKey stands up from a seat.
    public Dictionary<KeyType, (KeyCode, KeyCode)> Keys = new() { [KeyType.SpaceKey] = (KeyCode.Space, KeyCode.None) };
}

public class DataManager : MonoSingleton<DataManager>
{
    public SettingsData SettingsData = new();
}

public class TaskManager : MonoSingleton<TaskManager>
{
    public LockState LockState;
    // Typing into a text field such as the chat.
    public bool IsWriting;

    // Something else has the keyboard (in the real game the shell mod patches this in).
    public bool IsCancelInputs() => ModShell.Shell.HoldsKeys;
}

// Reads the keyboard and mouse once a frame for the rest of the game; keys count only while nothing else has them.
public class InputManager : MonoSingleton<InputManager>
{
    public float Vertical { get; private set; }
    public float Horizontal { get; private set; }
    public bool IsSpaceKeyDown { get; private set; }
    public bool IsMouseButton0Down { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var task = MonoSingleton<TaskManager>.I;
        var keys = task == null || !(task.IsCancelInputs() || task.IsWriting);
        Vertical = keys ? Axis(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow) : 0;
        Horizontal = keys ? Axis(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow) : 0;
        var data = MonoSingleton<DataManager>.I;
        var (a, b) = data != null ? data.SettingsData.Keys.GetValueOrDefault(KeyType.SpaceKey) : default;
        IsSpaceKeyDown = keys && (a != KeyCode.None && Input.GetKeyDown(a) || b != KeyCode.None && Input.GetKeyDown(b));
        IsMouseButton0Down = Input.GetMouseButtonDown(0);
    }

    static float Axis(KeyCode plus, KeyCode plus2, KeyCode minus, KeyCode minus2) =>
        (Input.GetKey(plus) || Input.GetKey(plus2) ? 1 : 0) - (Input.GetKey(minus) || Input.GetKey(minus2) ? 1 : 0);
}

public class MultiplayerManager : MonoSingleton<MultiplayerManager>
{
    // The lobby's Steam ID as text; empty outside a lobby.
    public string LobbyCode = "";
}

public class MainSceneManager : MonoSingleton<MainSceneManager>
{
    // The camera rig; the main camera sits under it.
    public Transform PlayerFollower;
    // The game has hidden its own UI.
    public bool HudHidden;
}

// Keeps the camera rig (the object it's on) at its target.
public class FollowScript : MonoSingleton<FollowScript>
{
    public Transform FollowTarget;

    public void Update()
    {
        if (FollowTarget != null) transform.position = FollowTarget.position;
    }
}

public class GameSettings : ScriptableSingleton<GameSettings>
{
    // The sea's height.
    public float SwimPosY;
}

public class TextChannelManager : NetworkSingleton<TextChannelManager>
{
    public PlayerFocusController MainFocusController;
    public PlayerMovementController MainMovementController;
}

// The roster: Steam IDs as text and the matching players, as parallel lists.
public class PlayerPanelController : NetworkSingleton<PlayerPanelController>
{
    public List<string> PlayerSteamIDs = new();
    public List<PlayerController> PlayerControllers = new();
}

// Pumps Steam's callbacks once a frame, as the game's Steam manager does.
public class SteamManager : MonoBehaviour
{
    void Update() => Steamworks.SteamAPI.RunCallbacks();
}
