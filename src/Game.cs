using System;
using System.Collections.Generic;
using HarmonyLib;
using PurrNet;
using PurrNet.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DeskSwarm;

/// <summary>Reads the game's own things and moves the local player.</summary>
/// <remarks>Every access to a game member that may have been renamed goes through here, so breakage is found in one place.</remarks>
internal static class Game
{
    /// <summary>
    /// Bound by name to the game's private fields, so a rename there shows up here.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerFocusController, Vector3> PreFocusPosition =
        AccessTools.FieldRefAccess<PlayerFocusController, Vector3>("_preFocusPosition");

    static readonly AccessTools.FieldRef<PlayerFocusController, Quaternion> PreFocusRotation =
        AccessTools.FieldRefAccess<PlayerFocusController, Quaternion>("_preFocusRotation");

    static readonly AccessTools.FieldRef<PlayerFocusController, FocusAreaController> ActiveFocusArea =
        AccessTools.FieldRefAccess<PlayerFocusController, FocusAreaController>("_activeFocusAreaController");

    /// <summary>The build index of the lobby.</summary>
    const int WorldScene = 2;

    /// <summary>Whether we're in the world (as opposed to the menu or a loading screen).</summary>
    public static bool InWorld => SceneManager.GetActiveScene().buildIndex == WorldScene;

    /// <summary>The local player, or null before the world has loaded.</summary>
    public static PlayerFocusController Me
    {
        get
        {
            // Null outside the world scene even while the channel manager exists.
            if (!InWorld) return null;

            var manager = NetworkSingleton<TextChannelManager>.I;
            return manager != null ? manager.MainFocusController : null;
        }
    }

    /// <summary>The local player's movement controller, which owns the camera.</summary>
    public static PlayerMovementController MyMovement
    {
        get
        {
            var manager = NetworkSingleton<TextChannelManager>.I;
            return manager != null ? manager.MainMovementController : null;
        }
    }

    /// <summary>Whether the player is seated in focus with no focus area active.</summary>
    public static bool CanFly(PlayerFocusController me)
    {
        // The focus area is checked both through the public property and the private field.
        return me != null
            && me.IsFocus
            && me.CurrentFocusAreaController == null
            && ActiveFocusArea(me) == null;
    }

    /// <summary>Moves a seated player to <paramref name="position"/>.</summary>
    /// <remarks>
    /// Also writes the game's record of where the player stood before focusing, so standing up
    /// happens at the new place.
    /// </remarks>
    public static void MoveSeated(PlayerFocusController me, Vector3 position, Quaternion rotation, float yaw)
    {
        var transform = me.transform;

        // A jump of more than two metres puts the tail back to rest afterwards.
        var corrected = (transform.position - position).sqrMagnitude > 4;

        // The jump is measured before this move.
        transform.SetPositionAndRotation(position, rotation);

        PreFocusPosition(me) = position;
        // Only the yaw is kept, so standing up is level even from a tilted desk.
        PreFocusRotation(me) = Quaternion.Euler(0, yaw, 0);

        if (corrected)
        {
            ResetTail(me);
        }

        // Lets the camera follow this frame rather than the next.
        var follow = MonoSingleton<FollowScript>.I;
        if (follow != null && follow.FollowTarget == transform)
        {
            follow.Update();
        }
    }

    /// <summary>The yaw of the camera rig, in degrees.</summary>
    /// <remarks>Falls back to the main camera's yaw, or 0 when there is none.</remarks>
    public static float CameraYaw()
    {
        var main = MonoSingleton<MainSceneManager>.I;

        var rig = main != null ? main.PlayerFollower : null;
        if (rig != null)
        {
            return rig.eulerAngles.y;
        }

        var camera = Camera.main;
        return camera != null ? camera.transform.eulerAngles.y : 0;
    }

    /// <summary>Starts or stops the game's own camera rotation routine.</summary>
    public static void CameraDrift(bool on)
    {
        var movement = MyMovement;
        if (movement == null) return;

        if (on)
        {
            movement.StartCameraRotationRoutine();
        }
        else
        {
            movement.StopCameraRotationRoutine();

            // The focus routine is cleared along with it.
            movement.CameraFocusRoutine = null;
        }
    }

    /// <summary>The world height the game treats as the sea.</summary>
    public static float SeaLevel
    {
        get
        {
            var settings = ScriptableSingleton<GameSettings>.I;
            // With no settings, any height counts as above the sea.
            return settings != null ? settings.SwimPosY : float.MinValue;
        }
    }

    #region Input

    /// <summary>Whether the game's own control manager is waving input away.</summary>
    public static bool KeysBusy()
    {
        var task = MonoSingleton<TaskManager>.I;
        // A missing TaskManager counts as busy, so no keys act before it exists.
        return task == null || task.IsCancelInputs() || task.LockState != LockState.Unlocked;
    }

    /// <summary>Whether the player is typing into an <c>InputField</c> (chat, search boxes, …).</summary>
    public static bool IsTyping()
    {
        var task = MonoSingleton<TaskManager>.I;
        return task != null && task.IsWriting;
    }

    /// <summary>The key the game uses to stand up from a seat.</summary>
    /// <remarks>Read from the game's settings; Space when they can't be read.</remarks>
    public static KeyCode StandUpKey()
    {
        try
        {
            // Any failure along the chain, including a missing key entry, falls back to Space.
            return MonoSingleton<DataManager>.I.SettingsData.Keys[KeyType.Focus].Item1;
        }
        catch (Exception)
        {
            return KeyCode.Space;
        }
    }

    #endregion

    #region Player lookup

    static ulong _lastId;
    static string _lastIdText;

    /// <summary>The game's controller for the player with this Steam ID, if it's in the lobby and has spawned.</summary>
    /// <remarks>
    /// Players are stored by Steam ID as a string, so the ID is matched as text.
    /// </remarks>
    public static PlayerController PlayerOf(ulong steamId)
    {
        try
        {
            var panel = NetworkSingleton<PlayerPanelController>.I;
            if (panel == null || panel.PlayerSteamIDs == null || panel.PlayerControllers == null)
            {
                return null;
            }

            // The last ID's text is kept, so repeated lookups of one player don't build a new
            // string.
            if (steamId != _lastId)
            {
                _lastId = steamId;
                _lastIdText = steamId.ToString();
            }

            var index = panel.PlayerSteamIDs.IndexOf(_lastIdText);
            // The two lists are parallel, and the index is checked against the shorter controller
            // list.
            return index >= 0 && index < panel.PlayerControllers.Count ? panel.PlayerControllers[index] : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A display name for a player, in the players' colours when the game has picked one.</summary>
    public static string PlayerName(ulong steamId)
    {
        var coloured = OnTogetherMods.Shared.PlayerNames.Of(PlayerOf(steamId));
        if (coloured != null)
        {
            // Remembered for when the player can no longer be found.
            NameTags[steamId] = coloured;
            return coloured;
        }

        // Never seen coloured: the plain Steam name.
        if (!NameTags.TryGetValue(steamId, out var plain))
        {
            // The plain name isn't stored, so it's looked up again each time.
            return OnTogetherMods.Shared.PlayerNames.Plain(LobbyChannel.NameOf(new Steamworks.CSteamID(steamId)));
        }

        return plain;
    }

    /// <summary>Players whose names the game has coloured, by Steam ID.</summary>
    static readonly Dictionary<ulong, string> NameTags = new();

    #endregion

    #region Time and seats

    /// <summary>Seconds on a clock everyone in a lobby agrees on, now.</summary>
    /// <remarks>
    /// The network's synced tick times the tick length, or local time when not connected.
    /// </remarks>
    public static double SharedTime
    {
        get
        {
            var network = NetworkManager.main;
            if (network != null && (network.isClient || network.isServer))
            {
                var ticks = network.tickModule;
                if (ticks != null)
                {
                    return ticks.syncedPreciseTick * ticks.tickDeltaDouble;
                }
            }

            // Local time differs between machines, so formations only line up while connected.
            return Time.timeAsDouble;
        }
    }

    /// <summary>
    /// Puts the player's tail soft bone back to rest, after snapping the player by more than a step.
    /// </summary>
    static void ResetTail(PlayerFocusController me)
    {
        var customization = me.GetComponent<PlayerCustomizationController>();
        if (customization == null
            || !customization.OutfitMeshRenderers.TryGetValue(OutfitType.Tail, out var tailRenderer)
            || tailRenderer == null
            || tailRenderer.transform.parent == null)
        {
            return;
        }

        // The bone sits on the renderer's parent.
        var bone = tailRenderer.transform.parent.GetComponent<EZhex1991.EZSoftBone.EZSoftBone>();
        if (bone != null)
        {
            bone.SetRestState();
        }
    }

    #endregion
}
