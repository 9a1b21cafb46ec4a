using System;
using Steamworks;
using UnityEngine;

namespace DeskSwarm;

/// <summary>Mod messages carried in the Steam lobby chat, which only the lobby's members can read.</summary>
/// <remarks>
/// Messages are space-separated words after a tag; the words after the tag are handed on as they are.
/// </remarks>
internal sealed partial class LobbyChannel
{
    /// <summary>
    /// The first word of every mod message. Text without it is ignored.
    /// Every message starts with this word and a space. Incoming lines whose first word differs are
    /// dropped.
    /// </summary>
    const string Tag = "OTDS1";
    /// <summary>
    /// Incoming chat entries are read into this many bytes.
    /// </summary>
    const int BufferSize = 4096;

    /// <summary>The lobby we're in, or Nil.</summary>
    /// <remarks>The lobby we're in, as the game knows it; Nil otherwise.</remarks>
    public CSteamID Lobby { get; private set; } = CSteamID.Nil;

    /// <summary>Our own Steam ID, to tell our messages apart from everyone else's.</summary>
    public CSteamID Me { get; private set; } = CSteamID.Nil;

    public bool InLobby => Lobby != CSteamID.Nil;

    /// <summary>A message from another member.</summary>
    /// <remarks>(sender, words after the tag). Delivered on the game's main thread.</remarks>
    public event Action<CSteamID, string[]> MessageReceived;

    /// <summary>Someone left or disconnected from our lobby.</summary>
    public event Action<CSteamID> MemberLeft;

    /// <summary>We joined, left or moved lobbies.</summary>
    public event Action LobbyChanged;

    Callback<LobbyChatMsg_t> _chatMsg;
    Callback<LobbyChatUpdate_t> _chatUpdate;
    readonly byte[] _buffer = new byte[BufferSize];
    float _nextPoll;

    /// <summary>Checks once a second whether we've joined or left the lobby.</summary>
    /// <remarks>
    /// The lobby code is readable on our own client, so there's no need for a Steamworks lobby
    /// search; the callbacks below only need registering once.
    /// </remarks>
    public void Poll()
    {
        if (Time.unscaledTime < _nextPoll)
        {
            return;
        }

        // Unscaled time, so the check keeps running when game time is slowed or paused.
        // Unscaled time keeps the poll at once a second regardless of the game's time scale.
        _nextPoll = Time.unscaledTime + 1;

        var lobby = ReadLobby();
        // Events fire only when the lobby id actually changes.
        if (lobby == Lobby)
        {
            return;
        }

        Lobby = lobby;
        if (InLobby)
        {
            Me = SteamUser.GetSteamID();
            // Created once and kept. Both handlers drop anything not from the current lobby.
            // Each callback is created once and kept, so rejoining a lobby never registers a
            // second handler.
            _chatMsg ??= Callback<LobbyChatMsg_t>.Create(OnChatMsg);
            _chatUpdate ??= Callback<LobbyChatUpdate_t>.Create(OnChatUpdate);
        }

        Plugin.Log.LogInfo(InLobby ? $"In lobby {Lobby}." : "Left the lobby.");
        LobbyChanged?.Invoke();
    }

    /// <summary>Sends a message to the whole lobby. Returns false if there's no lobby or Steam refused it.</summary>
    /// <remarks>Returns false when Steam didn't take the message, so the log says which sends vanished.</remarks>
    public bool Send(string message)
    {
        if (!InLobby)
        {
            return false;
        }

        // Encoding.ASCII turns any non-ASCII character into '?'.
        // ASCII turns non-ASCII characters into '?'. Words can't contain spaces, since receivers
        // split on them.
        var data = System.Text.Encoding.ASCII.GetBytes($"{Tag} {message}");
        var sent = SteamMatchmaking.SendLobbyChatMsg(Lobby, data, data.Length);
        if (!sent)
        {
            Plugin.Log.LogWarning($"Steam didn't send \"{message}\".");
        }
        else if (Plugin.Settings.DebugLog.Value)
        {
            Plugin.Log.LogInfo($"Sent: {message}");
        }

        return sent;
    }

    /// <summary>A member's display name, falling back to their Steam ID.</summary>
    /// <remarks>A member's Steam name; the id when Steam can't be asked.</remarks>
    public static string NameOf(CSteamID id)
    {
        try
        {
            return SteamFriends.GetFriendPersonaName(id);
        }
        catch (Exception)
        {
            return id.ToString();
        }
    }
}
