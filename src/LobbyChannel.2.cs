using System;
using System.Text;
using Steamworks;
using UnityEngine;

namespace DeskSwarm;

/// <summary>
/// The only transport: lobby chat messages, which the whole lobby hears and none of it can be sent
/// to alone.
/// </summary>
internal sealed class LobbyChannel
{
    /// <summary>
    /// Every message starts with this word and a space. Incoming lines whose first word differs are
    /// dropped.
    /// </summary>
    private const string Tag = "OTDS1";

    /// <summary>
    /// Each chat entry is read into this one buffer, which holds 4096 bytes at most.
    /// </summary>
    private readonly byte[] _buffer = new byte[4096];
    private Callback<LobbyChatMsg_t> _chatMsg;
    private Callback<LobbyChatUpdate_t> _chatUpdate;
    private float _nextPoll;

    /// <summary>The lobby we're in, as the game knows it; Nil otherwise.</summary>
    public CSteamID Lobby { get; private set; } = CSteamID.Nil;

    /// <summary>Us.</summary>
    public CSteamID Me { get; private set; } = CSteamID.Nil;

    public bool InLobby => Lobby != CSteamID.Nil;

    /// <summary>(sender, words after the tag). Delivered on the game's main thread.</summary>
    public event Action<CSteamID, string[]> MessageReceived;

    /// <summary>A Steam member left for any reason.</summary>
    public event Action<CSteamID> MemberLeft;

    /// <summary>The lobby we're in changed, started, or ended.</summary>
    public event Action LobbyChanged;

    // --- discovery ----------------------------------------------------------------------------

    /// <summary>
    /// Once a second, reads which lobby the game is in; on the first lobby it hooks Steam's
    /// lobby chat callbacks.
    /// </summary>
    public void Poll()
    {
        // Unscaled time keeps the poll at once a second regardless of the game's time scale.
        if (Time.unscaledTime < _nextPoll) return;
        _nextPoll = Time.unscaledTime + 1f;

        CSteamID now = ReadLobby();
        // Events fire only when the lobby id actually changes.
        if (now == Lobby) return;

        Lobby = now;

        if (InLobby)
        {
            Me = SteamUser.GetSteamID();
            // Each callback is created once and kept, so rejoining a lobby never registers a
            // second handler.
            _chatMsg ??= Callback<LobbyChatMsg_t>.Create(OnChatMsg);
            _chatUpdate ??= Callback<LobbyChatUpdate_t>.Create(OnChatUpdate);
        }

        Plugin.Log.LogInfo(InLobby ? $"In lobby {Lobby}." : "Left the lobby.");
        LobbyChanged?.Invoke();
    }

    // --- transport ----------------------------------------------------------------------------

    /// <summary>Returns false when Steam didn't take the message, so the log says which sends vanished.</summary>
    public bool Send(string message)
    {
        if (!InLobby) return false;

        // Encoding.ASCII turns any non-ASCII character into '?'.
        byte[] bytes = Encoding.ASCII.GetBytes(Tag + " " + message);
        bool ok = SteamMatchmaking.SendLobbyChatMsg(Lobby, bytes, bytes.Length);
        if (!ok) Plugin.Log.LogWarning($"Steam didn't send \"{message}\".");
        else if (Plugin.Settings.DebugLog.Value) Plugin.Log.LogInfo($"Sent: {message}");
        return ok;
    }

    /// <summary>A member's Steam name; the id when Steam can't be asked.</summary>
    public static string NameOf(CSteamID id)
    {
        try { return SteamFriends.GetFriendPersonaName(id); }
        catch (Exception) { return id.ToString(); }
    }

    // --- internals ------------------------------------------------------------------------------

    private void OnChatMsg(LobbyChatMsg_t msg)
    {
        // Steam reports chat from every lobby, so messages from any lobby but ours are skipped.
        if (msg.m_ulSteamIDLobby != Lobby.m_SteamID) return;

        int length = SteamMatchmaking.GetLobbyChatEntry(
            Lobby, (int)msg.m_iChatID, out CSteamID sender, _buffer, _buffer.Length, out _
        );
        // Our own messages come back to us as well and are skipped here.
        if (length <= 0 || sender == Me) return;

        string text = Encoding.ASCII.GetString(_buffer, 0, length).TrimEnd('\0');
        string[] parts = text.Split(' ');
        // A message needs the tag plus at least one word. Splitting on single spaces turns a
        // double space into an empty word.
        if (parts.Length < 2 || parts[0] != Tag) return;

        try
        {
            // A handler's exception is logged here instead of escaping into Steam's callback
            // dispatch.
            MessageReceived?.Invoke(sender, parts.AsSpan(1).ToArray());
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Failed to handle \"{text}\" from {NameOf(sender)}: {ex}");
        }
    }

    private void OnChatUpdate(LobbyChatUpdate_t update)
    {
        if (update.m_ulSteamIDLobby != Lobby.m_SteamID) return;
        // Any one of the four leave-type flags counts. Entering the lobby is ignored.
        if ((update.m_rgfChatMemberStateChange
            & (uint)(EChatMemberStateChange.k_EChatMemberStateChangeLeft
                | EChatMemberStateChange.k_EChatMemberStateChangeDisconnected
                | EChatMemberStateChange.k_EChatMemberStateChangeKicked
                | EChatMemberStateChange.k_EChatMemberStateChangeBanned)) == 0) return;

        MemberLeft?.Invoke(new CSteamID(update.m_ulSteamIDUserChanged));
    }

    /// <summary>The game's lobby id, or Nil when there is no lobby with members.</summary>
    private static CSteamID ReadLobby()
    {
        try
        {
            var multiplayer = MonoSingleton<MultiplayerManager>.I;
            if (multiplayer == null || !ulong.TryParse(multiplayer.LobbyCode, out ulong raw) || raw == 0)
                return CSteamID.Nil;

            var id = new CSteamID(raw);
            // A parsed code whose lobby has no members counts as no lobby.
            return SteamMatchmaking.GetNumLobbyMembers(id) > 0 ? id : CSteamID.Nil;
        }
        catch (Exception)
        {
            return CSteamID.Nil;
        }
    }
}
