using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EZhex1991.EZSoftBone;
using HarmonyLib;
using PurrNet;
using PurrNet.Modules;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DeskSwarm;

/// <summary>
/// Everything we touch in the game that the mod doesn't own, in one place so a patch release can be
/// checked here rather than compared file by file.
/// </summary>
internal static class Game
{
    /// <summary>The "World" scene, where the desk and the other people live.</summary>
    private const int WorldScene = 2;

    /// <summary>The API's privates, read without probing their names at every call.</summary>
    private static readonly AccessTools.FieldRef<PlayerFocusController, Vector3> PreFocusPosition =
        AccessTools.FieldRefAccess<PlayerFocusController, Vector3>("_preFocusPosition");
    private static readonly AccessTools.FieldRef<PlayerFocusController, Quaternion> PreFocusRotation =
        AccessTools.FieldRefAccess<PlayerFocusController, Quaternion>("_preFocusRotation");
    private static readonly AccessTools.FieldRef<PlayerFocusController, FocusAreaController> ActiveFocusArea =
        AccessTools.FieldRefAccess<PlayerFocusController, FocusAreaController>("_activeFocusAreaController");

    // Last known name per member; see PlayerName.
    private static readonly Dictionary<ulong, string> NameTags = new Dictionary<ulong, string>();

    /// <summary>True while the active scene is the World scene.</summary>
    public static bool InWorld =>
        UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex == WorldScene;

    /// <summary>The desk we're sitting at, or null outside the World scene.</summary>
    public static PlayerFocusController Me
    {
        get
        {
            // Outside the World scene this is null even if the channel manager still exists.
            // MyMovement has no such scene check.
            if (!InWorld) return null;
            var channels = NetworkSingleton<TextChannelManager>.I;
            return channels != null ? channels.MainFocusController : null;
        }
    }

    /// <summary>Our avatar's movement.</summary>
    public static PlayerMovementController MyMovement
    {
        get
        {
            var channels = NetworkSingleton<TextChannelManager>.I;
            return channels != null ? channels.MainMovementController : null;
        }
    }

    /// <summary>
    /// "Can this desk fly?" Only while seated and not at a focus area.
    /// </summary>
    public static bool CanFly(PlayerFocusController me)
    {
        // Both the public focus area and the private active one must be empty. A desk held by
        // either one can't fly.
        return me != null
            && me.IsFocus
            && me.CurrentFocusAreaController == null
            && ActiveFocusArea(me) == null;
    }

    /// <summary>
    /// Puts a seated desk at a position: the transform, then the two fields the game reads for
    /// where the desk stands and faces.
    /// </summary>
    public static void MoveSeated(PlayerFocusController me, Vector3 position, Quaternion rotation, float yaw)
    {
        // The 4 in the jump test below is a squared distance, so only a move of more than 2 metres
        // counts as a jump. A 3 metre move gives 9 and resets the tail; a 1.5 metre move gives
        // 2.25 and doesn't.
        var target = me.transform;

        // How far the desk jumped, measured before it moves: a jump wants the tail put in its
        // rest pose, or it stretches behind the desk.
        bool jumped = (target.position - position).sqrMagnitude > 4f;

        target.SetPositionAndRotation(position, rotation);
        PreFocusPosition(me) = position;
        // Only the yaw is stored here, so any tilt in rotation never becomes the way the seated
        // desk faces. A rotation of yaw 90 pitched 10° forward is stored as (0, 90, 0).
        PreFocusRotation(me) = Quaternion.Euler(0f, yaw, 0f);

        if (jumped) ResetTail(me);

        // When the camera follows this desk, let it catch up now rather than a frame later.
        var follow = MonoSingleton<FollowScript>.I;
        // Update is called directly, and only when the camera is following this exact transform.
        if (follow != null && follow.FollowTarget == target) follow.Update();
    }

    /// <summary>
    /// The yaw of the camera, which is what swarm headings are measured against:
    /// the player follower's when there is one, else the main camera's.
    /// </summary>
    public static float CameraYaw()
    {
        var world = MonoSingleton<MainSceneManager>.I;
        var follower = world != null ? world.PlayerFollower : null;
        // The follower wins when present. With neither a follower nor a main camera the yaw is 0.
        if (follower != null) return follower.eulerAngles.y;

        var cam = Camera.main;
        return cam != null ? cam.transform.eulerAngles.y : 0f;
    }

    /// <summary>
    /// Starts the camera rotation routine on our avatar (on), or stops it and clears its
    /// focus routine (off).
    /// </summary>
    public static void CameraDrift(bool on)
    {
        var controller = MyMovement;
        if (controller == null) return;

        if (on)
        {
            controller.StartCameraRotationRoutine();
        }
        else
        {
            controller.StopCameraRotationRoutine();
            // The focus routine is cleared after the rotation stops.
            controller.CameraFocusRoutine = null;
        }
    }

    /// <summary>
    /// SwimPosY, the height of the water surface. float.MinValue when the settings asset isn't
    /// loaded, which makes `root.y < SeaLevel` false, so the answer when we don't know is "not swimming".
    /// </summary>
    public static float SeaLevel =>
        ScriptableSingleton<GameSettings>.I != null ? ScriptableSingleton<GameSettings>.I.SwimPosY : float.MinValue;

    /// <summary>
    /// Anything modal on the keyboard: no task manager yet, inputs cancelled, or a lock in place.
    /// </summary>
    public static bool KeysBusy()
    {
        var task = MonoSingleton<TaskManager>.I;
        // A missing task manager counts as busy, so keys are ignored until it exists.
        return task == null || task.IsCancelInputs() || task.LockState != LockState.Unlocked;
    }

    /// <summary>Someone is writing a chat line.</summary>
    public static bool IsTyping()
    {
        var task = MonoSingleton<TaskManager>.I;
        // Here a missing task manager means "not typing", the opposite of KeysBusy.
        return task != null && task.IsWriting;
    }

    /// <summary>The key that stands the desk up: the game's own SpaceKey binding, because Space is a rebindable action.</summary>
    public static KeyCode StandUpKey()
    {
        try
        {
            // Any failure, such as no data manager or no SpaceKey entry, falls back to Space.
            return MonoSingleton<DataManager>.I.SettingsData.Keys[KeyType.SpaceKey].Item1;
        }
        catch (Exception)
        {
            return KeyCode.Space;
        }
    }

    /// <summary>The body a swarm member is standing in, by id. Null while the roster's out of step.</summary>
    public static PlayerController PlayerOf(ulong steamId)
    {
        try
        {
            var roster = NetworkSingleton<PlayerPanelController>.I;
            if (roster == null || roster.PlayerSteamIDs == null || roster.PlayerControllers == null) return null;

            // The ulong→string conversion allocates, so the last one is kept.
            if (steamId != _lastId)
            {
                // Only one id is remembered, so looking up two members in turn converts on every
                // call.
                _lastId = steamId;
                _lastIdText = steamId.ToString();
            }
            // The roster keeps ids as strings, and each id pairs with the controller at the same
            // index. When the two lists differ in length, the bounds check returns null rather
            // than the wrong body.
            int index = roster.PlayerSteamIDs.IndexOf(_lastIdText);
            return index >= 0 && index < roster.PlayerControllers.Count ? roster.PlayerControllers[index] : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Who this member is: the in-world name when their avatar is loaded, else the last such name
    /// seen, else their Steam persona.
    /// </summary>
    public static string PlayerName(ulong steamId)
    {
        string name = OnTogetherMods.Shared.PlayerNames.Of(PlayerOf(steamId));
        if (name != null)
        {
            // The cache is refreshed whenever a live name is found, and entries are never removed.
            // A member who leaves keeps their last in-world name.
            NameTags[steamId] = name;
            return name;
        }
        return NameTags.TryGetValue(steamId, out var cached)
            ? cached
            : OnTogetherMods.Shared.PlayerNames.Plain(LobbyChannel.NameOf(new CSteamID(steamId)));
    }

    // Memo for PlayerName's id lookup; see PlayerOf.
    private static ulong _lastId;
    private static string _lastIdText;

    /// <summary>
    /// The network clock everyone shares while connected through PurrNet, rather than the local
    /// frame clock.
    /// </summary>
    public static double SharedTime
    {
        get
        {
            var net = NetworkManager.main;
            // Shared time is ticks times seconds per tick. For example, tick 600 at 1/60 s gives
            // 10 s. Moving between this clock and the local one makes time jump.
            if (net != null && (net.isClient || net.isServer) && net.tickModule is { } tick)
                return tick.syncedPreciseTick * tick.tickDeltaDouble;
            // Not networked, or no tick module yet: scene-local time.
            return Time.timeAsDouble;
        }
    }

    /// <summary>
    /// Puts the tail outfit's soft-bone chain back in its rest pose, so it doesn't stretch
    /// after the desk jumps.
    /// </summary>
    private static void ResetTail(PlayerFocusController me)
    {
        // If any link from customization to soft-bone chain is missing, nothing is reset.
        var customization = me.GetComponent<PlayerCustomizationController>();
        if (customization == null
            || !customization.OutfitMeshRenderers.TryGetValue(OutfitType.Tail, out var root)
            || root == null || root.transform.parent == null) return;

        var chain = root.transform.parent.GetComponent<EZSoftBone>();
        if (chain != null) chain.SetRestState();
    }
}
