using System;
using System.Text;
using Steamworks;
using UnityEngine;

namespace DeskSwarm;

/// <summary>
/// The only transport: lobby chat messages, which the whole lobby hears and none of it can be sent
/// to alone.
/// </summary>
internal sealed partial class LobbyChannel
{
    // --- internals ------------------------------------------------------------------------------

    private void OnChatMsg(LobbyChatMsg_t msg)
    {
        // Steam reports chat from every lobby, so messages from any lobby but ours are skipped.
        if (msg.m_ulSteamIDLobby != Lobby.m_SteamID) return;

        int length = SteamMatchmaking.GetLobbyChatEntry(
            Lobby, (int)msg.m_iChatID, out CSteamID sender, _buffer, _buffer.Length, out _
        );
        // Our own messages come back to us as well and are skipped here.
        // Steam delivers our own messages back to us too.
        if (length <= 0 || sender == Me) return;

        string text = Encoding.ASCII.GetString(_buffer, 0, length).TrimEnd('\0');
        string[] parts = text.Split(' ');
        // A message needs the tag plus at least one word. Splitting on single spaces turns a
        // double space into an empty word.
        // A message needs the tag and at least one word.
        if (parts.Length < 2 || parts[0] != Tag) return;

        try
        {
            // A handler's exception is logged here instead of escaping into Steam's callback
            // dispatch.
            // A failing handler is logged, so later messages are still read.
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
        // These are bit flags, and any one of them counts as leaving.
        if ((update.m_rgfChatMemberStateChange
            & (uint)(EChatMemberStateChange.k_EChatMemberStateChangeLeft
                | EChatMemberStateChange.k_EChatMemberStateChangeDisconnected
                | EChatMemberStateChange.k_EChatMemberStateChangeKicked
                | EChatMemberStateChange.k_EChatMemberStateChangeBanned)) == 0) return;

        MemberLeft?.Invoke(new CSteamID(update.m_ulSteamIDUserChanged));
    }

    /// <summary>The game's lobby id, or Nil when there is no lobby with members.</summary>
    /// <remarks>The lobby we're in, if any of its members are here.</remarks>
    private static CSteamID ReadLobby()
    {
        try
        {
            var multiplayer = MonoSingleton<MultiplayerManager>.I;
            if (multiplayer == null || !ulong.TryParse(multiplayer.LobbyCode, out ulong raw) || raw == 0)
                return CSteamID.Nil;

            var id = new CSteamID(raw);
            // A parsed code whose lobby has no members counts as no lobby.
            // A code we once were in, read back after we've gone: trust it only while someone's there.
            return SteamMatchmaking.GetNumLobbyMembers(id) > 0 ? id : CSteamID.Nil;
        }
        catch (Exception)
        {
            return CSteamID.Nil;
        }
    }
}
