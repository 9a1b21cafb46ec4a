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
internal static partial class Game
{
    #region Input

    /// <summary>
    /// Anything modal on the keyboard: no task manager yet, inputs cancelled, or a lock in place.
    /// </summary>
    /// <remarks>Whether the game's own control manager is waving input away.</remarks>
    public static bool KeysBusy()
    {
        var task = MonoSingleton<TaskManager>.I;
        // A missing task manager counts as busy, so keys are ignored until it exists.
        // A missing TaskManager counts as busy, so no keys act before it exists.
        return task == null || task.IsCancelInputs() || task.LockState != LockState.Unlocked;
    }

    /// <summary>Someone is writing a chat line.</summary>
    /// <remarks>Whether the player is typing into an <c>InputField</c> (chat, search boxes, …).</remarks>
    public static bool IsTyping()
    {
        var task = MonoSingleton<TaskManager>.I;
        // Here a missing task manager means "not typing", the opposite of KeysBusy.
        return task != null && task.IsWriting;
    }

    /// <summary>The key that stands the desk up: the game's own SpaceKey binding, because Space is a rebindable action.</summary>
    /// <remarks>Read from the game's settings; Space when they can't be read.</remarks>
    public static KeyCode StandUpKey()
    {
        try
        {
            // Any failure, such as no data manager or no SpaceKey entry, falls back to Space.
            // Any failure along the chain, including a missing key entry, falls back to Space.
            return MonoSingleton<DataManager>.I.SettingsData.Keys[KeyType.SpaceKey].Item1;
        }
        catch (Exception)
        {
            return KeyCode.Space;
        }
    }

    #endregion

    #region Player lookup

    /// <summary>The body a swarm member is standing in, by id. Null while the roster's out of step.</summary>
    /// <remarks>
    /// Players are stored by Steam ID as a string, so the ID is matched as text.
    /// </remarks>
    public static PlayerController PlayerOf(ulong steamId)
    {
        try
        {
            var roster = NetworkSingleton<PlayerPanelController>.I;
            if (roster == null || roster.PlayerSteamIDs == null || roster.PlayerControllers == null) return null;

            // The ulong→string conversion allocates, so the last one is kept.
            // The last ID's text is kept, so repeated lookups of one player don't build a new
            // string.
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
            // The two lists are parallel, and the index is checked against the shorter controller
            // list.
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
        // A display name for a player, in the players' colours when the game has picked one.
        string name = OnTogetherMods.Shared.PlayerNames.Of(PlayerOf(steamId));
        if (name != null)
        {
            // The cache is refreshed whenever a live name is found, and entries are never removed.
            // A member who leaves keeps their last in-world name.
            // Remembered for when the player can no longer be found.
            NameTags[steamId] = name;
            return name;
        }
        // Never seen coloured: the plain Steam name.
        // The plain name isn't stored, so it's looked up again each time.
        return NameTags.TryGetValue(steamId, out var cached)
            ? cached
            : OnTogetherMods.Shared.PlayerNames.Plain(LobbyChannel.NameOf(new CSteamID(steamId)));
    }

    /// <summary>Players whose names the game has coloured, by Steam ID.</summary>
    // Last known name per member; see PlayerName.
    private static readonly Dictionary<ulong, string> NameTags = new Dictionary<ulong, string>();

    // Memo for PlayerName's id lookup; see PlayerOf.
    static ulong _lastId;
    static string _lastIdText;

    #endregion

    #region Time and seats


    /// <summary>
    /// The network clock everyone shares while connected through PurrNet, rather than the local
    /// frame clock.
    /// </summary>
    /// <remarks>
    /// The network's synced tick times the tick length, or local time when not connected.
    /// </remarks>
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
            // Local time differs between machines, so formations only line up while connected.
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

        // The bone sits on the renderer's parent.
        var chain = root.transform.parent.GetComponent<EZSoftBone>();
        if (chain != null) chain.SetRestState();
    }

    #endregion
}
