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
internal static partial class Game
{
    /// <summary>
    /// Bound by name to the game's private fields, so a rename there shows up here.
    /// </summary>
    /// <remarks>The API's privates, read without probing their names at every call.</remarks>
    static readonly AccessTools.FieldRef<PlayerFocusController, Vector3> PreFocusPosition =
        AccessTools.FieldRefAccess<PlayerFocusController, Vector3>("_preFocusPosition");

    static readonly AccessTools.FieldRef<PlayerFocusController, Quaternion> PreFocusRotation =
        AccessTools.FieldRefAccess<PlayerFocusController, Quaternion>("_preFocusRotation");

    static readonly AccessTools.FieldRef<PlayerFocusController, FocusAreaController> ActiveFocusArea =
        AccessTools.FieldRefAccess<PlayerFocusController, FocusAreaController>("_activeFocusAreaController");

    /// <summary>The build index of the lobby.</summary>
    /// <remarks>The "World" scene, where the desk and the other people live.</remarks>
    const int WorldScene = 2;

    /// <summary>Whether we're in the world (as opposed to the menu or a loading screen).</summary>
    /// <remarks>True while the active scene is the World scene.</remarks>
    public static bool InWorld => SceneManager.GetActiveScene().buildIndex == WorldScene;

    /// <summary>The local player, or null before the world has loaded.</summary>
    public static PlayerFocusController Me
    {
        get
        {
            // Outside the World scene this is null even if the channel manager still exists.
            // MyMovement has no such scene check.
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
        // Both the public focus area and the private active one must be empty. A desk held by
        // either one can't fly.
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
        // The 4 in the jump test below is a squared distance, so only a move of more than 2 metres
        // counts as a jump. A 3 metre move gives 9 and resets the tail; a 1.5 metre move gives
        // 2.25 and doesn't.
        var jumped = (transform.position - position).sqrMagnitude > 4;

        // The jump is measured before this move.
        // How far the desk jumped, measured before it moves: a jump wants the tail put in its
        // rest pose, or it stretches behind the desk.
        transform.SetPositionAndRotation(position, rotation);

        PreFocusPosition(me) = position;
        // Only the yaw is kept, so standing up is level even from a tilted desk.
        // Only the yaw is stored here, so any tilt in rotation never becomes the way the seated
        // desk faces. A rotation of yaw 90 pitched 10° forward is stored as (0, 90, 0).
        PreFocusRotation(me) = Quaternion.Euler(0, yaw, 0);

        if (jumped)
        {
            ResetTail(me);
        }

        // Lets the camera follow this frame rather than the next.
        // When the camera follows this desk, let it catch up now rather than a frame later.
        // Update is called directly, and only when the camera is following this exact transform.
        var follow = MonoSingleton<FollowScript>.I;
        if (follow != null && follow.FollowTarget == transform)
        {
            follow.Update();
        }
    }

    /// <summary>The yaw of the camera rig, in degrees.</summary>
    /// <remarks>
    /// The yaw of the camera, which is what swarm headings are measured against:
    /// the player follower's when there is one, else the main camera's.
    /// </remarks>
    /// <remarks>Falls back to the main camera's yaw, or 0 when there is none.</remarks>
    public static float CameraYaw()
    {
        var main = MonoSingleton<MainSceneManager>.I;

        var rig = main != null ? main.PlayerFollower : null;
        if (rig != null)
        {
            return rig.eulerAngles.y;
        }

        // The follower wins when present. With neither a follower nor a main camera the yaw is 0.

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
            // The focus routine is cleared after the rotation stops.
            movement.CameraFocusRoutine = null;
        }
    }

    /// <summary>The world height the game treats as the sea.</summary>
    /// <remarks>
    /// SwimPosY, the height of the water surface. float.MinValue when the settings asset isn't
    /// loaded, which makes `root.y < SeaLevel` false, so the answer when we don't know is "not swimming".
    /// </remarks>
    public static float SeaLevel
    {
        get
        {
            var settings = ScriptableSingleton<GameSettings>.I;
            // With no settings, any height counts as above the sea.
            return settings != null ? settings.SwimPosY : float.MinValue;
        }
    }
}
