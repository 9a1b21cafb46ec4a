using System;
using Steamworks;
using UnityEngine;

namespace DeskSwarm;

/// <summary>Mod messages carried in the Steam lobby chat, which only the lobby's members can read.</summary>
/// <remarks>
/// Messages are space-separated words after a tag; the words after the tag are handed on as they are.
/// </remarks>
internal sealed class LobbyChannel
{
    /// <summary>
    /// The first word of every mod message. Text without it is ignored.
    /// </summary>
    const string Tag = "OTDS1";
    /// <summary>
    /// Incoming chat entries are read into this many bytes.
    /// </summary>
    const int Buffer = 4096;

    /// <summary>The lobby we're in, or Nil.</summary>
    public CSteamID Lobby { get; private set; } = CSteamID.Nil;

    /// <summary>Our own Steam ID, to tell our messages apart from everyone else's.</summary>
    public CSteamID Me { get; private set; } = CSteamID.Nil;

    public bool InLobby => Lobby != CSteamID.Nil;

    /// <summary>A message from another member.</summary>
    public event Action<CSteamID, string[]> MessageReceived;

    /// <summary>Someone left or disconnected from our lobby.</summary>
    public event Action<CSteamID> MemberLeft;

    /// <summary>We joined, left or moved lobbies.</summary>
    public event Action LobbyChanged;

    Callback<LobbyChatMsg_t> _chatMsg;
    Callback<LobbyChatUpdate_t> _chatUpdate;
    readonly byte[] _buffer = new byte[Buffer];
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
        _nextPoll = Time.unscaledTime + 1;

        var lobby = ReadLobby();
        if (lobby == Lobby)
        {
            return;
        }

        Lobby = lobby;
        if (InLobby)
        {
            Me = SteamUser.GetSteamID();
            // Created once and kept. Both handlers drop anything not from the current lobby.
            _chatMsg ??= Callback<LobbyChatMsg_t>.Create(OnChatMsg);
            _chatUpdate ??= Callback<LobbyChatUpdate_t>.Create(OnChatUpdate);
        }

        Plugin.Log.LogInfo(InLobby ? $"In lobby {Lobby}." : "Left the lobby.");
        LobbyChanged?.Invoke();
    }

    /// <summary>Sends a message to the whole lobby. Returns false if there's no lobby or Steam refused it.</summary>
    public bool Send(string message)
    {
        if (!InLobby)
        {
            return false;
        }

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

    /// <summary>The lobby we're in, if any of its members are here.</summary>
    static CSteamID ReadLobby()
    {
        try
        {
            var manager = MonoSingleton<MultiplayerManager>.I;
            if (manager == null || !ulong.TryParse(manager.LobbyCode, out var value) || value == 0)
            {
                return CSteamID.Nil;
            }

            var lobby = new CSteamID(value);

            // A code we once were in, read back after we've gone: trust it only while someone's there.
            return SteamMatchmaking.GetNumLobbyMembers(lobby) > 0 ? lobby : CSteamID.Nil;
        }
        catch (Exception)
        {
            return CSteamID.Nil;
        }
    }

    void OnChatMsg(LobbyChatMsg_t msg)
    {
        if (msg.m_ulSteamIDLobby != Lobby.m_SteamID)
        {
            return;
        }

        var length = SteamMatchmaking.GetLobbyChatEntry(Lobby, (int)msg.m_iChatID, out var user, _buffer, _buffer.Length, out _);
        // Steam delivers our own messages back to us too.
        if (length <= 0 || user == Me)
        {
            return;
        }

        var text = System.Text.Encoding.ASCII.GetString(_buffer, 0, length).TrimEnd('\0');
        var parts = text.Split(' ');
        // A message needs the tag and at least one word.
        if (parts.Length < 2 || parts[0] != Tag)
        {
            return;
        }

        try
        {
            // A failing handler is logged, so later messages are still read.
            MessageReceived?.Invoke(user, parts.AsSpan(1).ToArray());
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Failed to handle \"{text}\" from {NameOf(user)}: {e}");
        }
    }

    void OnChatUpdate(LobbyChatUpdate_t update)
    {
        if (update.m_ulSteamIDLobby != Lobby.m_SteamID)
        {
            return;
        }

        const uint Gone = (uint)(EChatMemberStateChange.k_EChatMemberStateChangeLeft
            | EChatMemberStateChange.k_EChatMemberStateChangeDisconnected
            | EChatMemberStateChange.k_EChatMemberStateChangeKicked
            | EChatMemberStateChange.k_EChatMemberStateChangeBanned);

        // These are bit flags, and any one of them counts as leaving.
        if ((update.m_rgfChatMemberStateChange & Gone) != 0)
        {
            MemberLeft?.Invoke(new CSteamID(update.m_ulSteamIDUserChanged));
        }
    }
}
