// Stand-in for Steamworks.NET (Steam IDs, persona names, lobby chat, callbacks): only what the plugin calls,
// over a pretend Steam client (SteamHost) whose lobby the host fills with other players.
using System;
using System.Collections.Generic;
using System.Text;

namespace Steamworks;

public struct CSteamID(ulong id)
{
    public static readonly CSteamID Nil = new();

    public ulong m_SteamID = id;

    public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
    public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    public override bool Equals(object other) => other is CSteamID id && id.m_SteamID == m_SteamID;
    public override int GetHashCode() => m_SteamID.GetHashCode();
    public override string ToString() => m_SteamID.ToString();
}

public enum EChatEntryType { k_EChatEntryTypeInvalid = 0, k_EChatEntryTypeChatMsg = 1 }

[Flags]
public enum EChatMemberStateChange
{
    k_EChatMemberStateChangeEntered = 1, k_EChatMemberStateChangeLeft = 2, k_EChatMemberStateChangeDisconnected = 4,
    k_EChatMemberStateChangeKicked = 8, k_EChatMemberStateChangeBanned = 16,
}

public struct LobbyChatMsg_t
{
    public ulong m_ulSteamIDLobby, m_ulSteamIDUser;
    public byte m_eChatEntryType;
    public uint m_iChatID;
}

public struct LobbyChatUpdate_t
{
    public ulong m_ulSteamIDLobby, m_ulSteamIDUserChanged, m_ulSteamIDMakingChange;
    public uint m_rgfChatMemberStateChange;
}

public static class SteamUser
{
    public static CSteamID GetSteamID() => new(SteamHost.MyId);
}

public static class SteamFriends
{
    public static string GetFriendPersonaName(CSteamID id) => SteamHost.Names.GetValueOrDefault(id.m_SteamID, "[unknown]");
}

public static class SteamMatchmaking
{
    public static bool SendLobbyChatMsg(CSteamID lobby, byte[] body, int length)
    {
        if (lobby.m_SteamID == 0 || lobby.m_SteamID != SteamHost.Lobby || body == null || length <= 0 || length > Math.Min(4096, body.Length))
            return false;
        SteamHost.Post(SteamHost.MyId, body[..length]);
        return true;
    }

    // Copies chat entry chatId into data and returns the bytes copied (0 when there is no such entry).
    public static int GetLobbyChatEntry(CSteamID lobby, int chatId, out CSteamID user, byte[] data, int cubData, out EChatEntryType type)
    {
        user = CSteamID.Nil;
        type = EChatEntryType.k_EChatEntryTypeInvalid;
        if (lobby.m_SteamID != SteamHost.Lobby || chatId < 0 || chatId >= SteamHost.Chat.Count) return 0;
        var (from, body) = SteamHost.Chat[chatId];
        user = new CSteamID(from);
        type = EChatEntryType.k_EChatEntryTypeChatMsg;
        var length = Math.Min(body.Length, Math.Min(cubData, data.Length));
        Array.Copy(body, data, length);
        return length;
    }

    public static int GetNumLobbyMembers(CSteamID lobby) =>
        lobby.m_SteamID != 0 && lobby.m_SteamID == SteamHost.Lobby ? 1 + SteamHost.Others.Count : 0;
}

public sealed class Callback<T>
{
    public delegate void DispatchDelegate(T param);

    public static Callback<T> Create(DispatchDelegate func)
    {
        SteamHost.Callbacks.Add(o => { if (o is T t) func(t); });
        return new Callback<T>();
    }
}

public static class SteamAPI
{
    // Delivers, once and in order, everything queued since the last call.
    public static void RunCallbacks()
    {
        var due = SteamHost.Queue.ToArray();
        SteamHost.Queue.Clear();
        foreach (var item in due)
            foreach (var callback in SteamHost.Callbacks.ToArray()) callback(item);
    }
}

// The pretend Steam client, for the host and tests (not Steamworks.NET): we are 111, "Sam"; everyone in Others
// is in the lobby (Lobby, 0 for none) while we're in one. Names are persona names, kept after people leave.
// Sent tells the host about each chat message we send.
public static class SteamHost
{
    public const ulong MyId = 111;
    public const string MyName = "Sam";
    public static ulong Lobby { get; private set; }
    public static readonly Dictionary<ulong, string> Names = new() { [MyId] = MyName };
    public static readonly List<ulong> Others = new();
    public static event Action<string, string> Sent;
    internal static readonly List<(ulong, byte[])> Chat = new();
    internal static readonly List<object> Queue = new();
    internal static readonly List<Action<object>> Callbacks = new();

    public static void Reset()
    {
        Lobby = 0;
        Names.Clear();
        Names[MyId] = MyName;
        Others.Clear();
        Chat.Clear();
        Queue.Clear();
        Callbacks.Clear();
    }

    // Enters a lobby (0 leaves); its chat starts empty.
    public static void EnterLobby(ulong lobby)
    {
        if (lobby != Lobby) Chat.Clear();
        Lobby = lobby;
    }

    // Someone is with us now (false if they already were), or leaves (false if they weren't here).
    public static bool AddMember(ulong id, string name)
    {
        Names[id] = name;
        if (id == MyId || Others.Contains(id)) return false;
        Others.Add(id);
        Update(id, EChatMemberStateChange.k_EChatMemberStateChangeEntered);
        return true;
    }

    public static bool RemoveMember(ulong id)
    {
        if (!Others.Remove(id)) return false;
        Update(id, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
        return true;
    }

    // A member sends a chat message; false if they aren't in our lobby.
    public static bool Say(ulong id, string text)
    {
        if (Lobby == 0 || !Others.Contains(id)) return false;
        Post(id, Encoding.ASCII.GetBytes(text));
        return true;
    }

    internal static void Post(ulong user, byte[] body)
    {
        Chat.Add((user, body));
        Queue.Add(new LobbyChatMsg_t { m_ulSteamIDLobby = Lobby, m_ulSteamIDUser = user, m_eChatEntryType = 1, m_iChatID = (uint)Chat.Count - 1 });
        if (user == MyId) Sent?.Invoke(MyName, Encoding.ASCII.GetString(body).TrimEnd('\0'));
    }

    static void Update(ulong id, EChatMemberStateChange change)
    {
        if (Lobby != 0)
            Queue.Add(new LobbyChatUpdate_t
            {
                m_ulSteamIDLobby = Lobby, m_ulSteamIDUserChanged = id, m_ulSteamIDMakingChange = id, m_rgfChatMemberStateChange = (uint)change,
            });
    }
}
