/*
 * Keeps swarm membership in step across a lobby through short text messages. A leader holds its
 * own swarm in Mine and sends a SWARM line whenever it changes. The line carries formation,
 * spread, member IDs and an optional THROUGH flag. Every other client rebuilds its copy of that
 * swarm in _others from each such line. A follower sets Following, sends JOIN and waits to see its
 * own ID in the leader's list. It asks again after a grace period and gives up once the retries
 * run out. Update must be called regularly, since it polls the lobby channel and drives those
 * retries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Steamworks;
using UnityEngine;

namespace DeskSwarm;

/// <summary>
/// Start, join, leave and grow a swarm through lobby messages.
/// </summary>
internal sealed class Swarms
{
    /// <summary>
    /// Caps a member list both when a leader accepts joins and when a received list is read, so a
    /// longer incoming list is cut to its first 24 valid IDs.
    /// </summary>
    public const int MaxFollowers = 24;
    /// <summary>
    /// SetSpread and ReceiveSwarm both clamp spread to these bounds after rounding to tenths.
    /// </summary>
    public const float MinSpread = 0.6f;
    public const float MaxSpread = 2f;

    private static Settings S => Plugin.Settings;

    private readonly LobbyChannel _lobby = new();
    /// <summary>
    /// Swarms led by other players, keyed by leader ID; SWARM lines add and update entries, and
    /// END, HELLO, a departure or a lobby change remove them.
    /// </summary>
    private readonly Dictionary<ulong, Swarm> _others = new();

    /// <summary>
    /// Time the last JOIN went out, in unscaled seconds; the grace period for being listed counts
    /// from here.
    /// </summary>
    private float _joinedAt;
    private int _joinTries;

    /// <summary>How long to wait for the leader to list us before asking again.</summary>
    private const float JoinGraceSeconds = 3f;
    /// <summary>
    /// With two retries a join sends at most three JOIN messages and gives up after about nine
    /// seconds, three seconds per wait.
    /// </summary>
    private const int MaxJoinTries = 2;

    public Swarms()
    {
        _lobby.MessageReceived += OnMessage;
        _lobby.MemberLeft += OnMemberLeft;
        _lobby.LobbyChanged += OnLobbyChanged;
    }

    public event Action<string> Notice;

    public bool InLobby => _lobby.InLobby;
    public ulong Me => _lobby.Me.m_SteamID;

    /// <summary>The swarm this client leads, or null.</summary>
    public Swarm Mine { get; private set; }

    /// <summary>Whose swarm this client follows, or 0.</summary>
    public ulong Following { get; private set; }

    public IEnumerable<Swarm> Others => _others.Values;

    /// <summary>The swarm this client follows, if its leader is in this lobby.</summary>
    public Swarm Followed => Following != 0 && _others.TryGetValue(Following, out var s) ? s : null;

    /// <summary>Our place in the line, or -1 while not in a swarm.</summary>
    public int MySpot
    {
        get
        {
            var s = Followed;
            // Gives -1 both while no SWARM line from the leader has arrived and while that line
            // does not list us, and Update treats both as still waiting.
            return s == null ? -1 : s.Members.IndexOf(Me);
        }
    }

    public void Update()
    {
        _lobby.Poll();

        // A SWARM line naming us makes MySpot non-negative, which stops the retries.
        if (Following != 0 && MySpot < 0 && Time.unscaledTime - _joinedAt > JoinGraceSeconds)
        {
            // The leader hasn't listed us yet. Ask again a few times, then give up.
            if (_joinTries < MaxJoinTries)
            {
                _joinTries++;
                _joinedAt = Time.unscaledTime;
                _lobby.Send($"JOIN {Following}");
            }
            else
            {
                Tell($"{Game.PlayerName(Following)} didn't answer, so you're not in their swarm");
                Leave();
            }
        }
    }

    public void Start()
    {
        // A second Start while leading does nothing, and a follower leaves its leader first, so
        // one client never leads and follows at once.
        if (!InLobby || Mine != null)
            return;
        if (Following != 0)
            Leave();

        Mine = new Swarm { Leader = Me, Formation = S.StartFormation.Value, Through = S.ThroughBuildings.Value };
        Broadcast();
        Plugin.Log.LogInfo("Started a swarm.");
    }

    public void End()
    {
        if (Mine == null)
            return;
        // Cleared before sending END, so any JOIN arriving afterwards is answered with another END
        // by ReceiveJoin.
        Mine = null;
        _lobby.Send("END");
        Plugin.Log.LogInfo("Ended your swarm.");
    }

    public void Join(ulong leader)
    {
        // Joining yourself or the leader already followed does nothing; ending your own swarm
        // first keeps the leader and follower roles apart.
        if (!InLobby || leader == Me || leader == Following)
            return;
        End();
        if (Following != 0)
            Leave();

        Following = leader;
        // Resetting the timer and tries gives the new join a full grace period and both retries.
        _joinedAt = Time.unscaledTime;
        _joinTries = 0;
        _lobby.Send($"JOIN {leader}");
        Plugin.Log.LogInfo($"Joined {LobbyChannel.NameOf(new CSteamID(leader))}'s swarm.");
    }

    public void Leave()
    {
        if (Following == 0)
            return;
        _lobby.Send($"LEAVE {Following}");
        Plugin.Log.LogInfo($"Left {LobbyChannel.NameOf(new CSteamID(Following))}'s swarm.");
        // Cleared only after logging, since the log line needs the old leader's ID.
        Following = 0;
    }

    public void SetFormation(Formation formation)
    {
        if (Mine != null && Mine.Formation != formation)
        {
            Mine.Formation = formation;
            Broadcast();
        }
    }

    public void SetThrough(bool through)
    {
        if (Mine != null && Mine.Through != through)
        {
            Mine.Through = through;
            Broadcast();
        }
    }

    public void SetSpread(float spread)
    {
        // Rounded to tenths before clamping, so 1.26 becomes 1.3 and 0.3 becomes 0.6. A value that
        // rounds to the current spread sends nothing.
        spread = Mathf.Clamp(Mathf.Round(spread * 10f) / 10f, MinSpread, MaxSpread);
        if (Mine != null && !Mathf.Approximately(Mine.Spread, spread))
        {
            Mine.Spread = spread;
            Broadcast();
        }
    }

    /// <summary>One line, whole swarm.</summary>
    private void Broadcast()
    {
        if (Mine == null)
            return;
        // Each ID carries a leading space, so the list follows the spread field directly.
        var members = string.Concat(Mine.Members.Select(id => " " + id));
        // Spread goes as whole tenths in invariant form, so 1.2 is sent as 12. THROUGH comes last, where
        // a reader that doesn't know it skips it as an unparsable member ID.
        _lobby.Send($"SWARM {Mine.Formation} {Mathf.RoundToInt(Mine.Spread * 10f)}{members}{(Mine.Through ? " THROUGH" : "")}");
    }

    private void Tell(string text) => Notice?.Invoke(text);

    #region Network

    private void OnLobbyChanged()
    {
        // Start clean and say hello again.
        if (Mine != null || Following != 0)
            Tell("You left the lobby, so your swarm is over");
        // Both roles and all known swarms are cleared, so nothing from the previous lobby carries
        // over.
        Mine = null;
        Following = 0;
        _others.Clear();

        if (InLobby)
            _lobby.Send("HELLO");
    }

    private void OnMemberLeft(CSteamID who)
    {
        var id = who.m_SteamID;
        // A departing player is dropped as a known leader, as the leader we follow, and as one of
        // our members.
        _others.Remove(id);

        if (Following == id)
        {
            Following = 0;
            Tell($"{Game.PlayerName(id)} left, so their swarm is over");
        }

        if (Mine != null && Mine.Members.Remove(id))
        {
            Tell($"{Game.PlayerName(id)} left your swarm");
            Broadcast();
        }
    }

    private void OnMessage(CSteamID sender, string[] words)
    {
        var from = sender.m_SteamID;
        if (S.DebugLog.Value) Plugin.Log.LogInfo($"From {LobbyChannel.NameOf(sender)}: {string.Join(" ", words)}");

        // Words not matched by any case are ignored.
        switch (words[0])
        {
            case "HELLO":
                // They're back out there, either way. Whatever we had with them starts over.
                _others.Remove(from);
                if (Following == from) { Following = 0; Tell($"{Game.PlayerName(from)}'s swarm is over"); }
                if (Mine != null) { Mine.Members.Remove(from); Broadcast(); }
                break;
            case "SWARM": ReceiveSwarm(from, words); break;
            case "END":
                _others.Remove(from);
                if (Following == from) { Following = 0; Tell($"{Game.PlayerName(from)} ended their swarm"); }
                break;
            // JOIN and LEAVE carry the leader's ID, so only the addressed leader acts on them and
            // every other client skips the message.
            case "JOIN" when words.Length >= 2 && ulong.TryParse(words[1], out var leader) && leader == Me:
                ReceiveJoin(from);
                break;
            case "LEAVE" when words.Length >= 2 && ulong.TryParse(words[1], out var leader) && leader == Me:
                if (Mine != null && Mine.Members.Remove(from))
                {
                    Tell($"{Game.PlayerName(from)} left your swarm");
                    Broadcast();
                }
                break;
        }
    }

    private void ReceiveJoin(ulong from)
    {
        if (Mine == null)
        {
            // We ended it while the join was in flight.
            _lobby.Send("END");
            return;
        }

        if (!Mine.Members.Contains(from))
        {
            if (Mine.Members.Count >= MaxFollowers)
                Tell($"{Game.PlayerName(from)} tried to join, but your swarm is full");
            else
            {
                Mine.Members.Add(from);
                Tell($"{Game.PlayerName(from)} joined your swarm");
            }
        }

        // The joiner keeps asking until a swarm message names them.
        Broadcast();
    }

    private void ReceiveSwarm(ulong from, string[] words)
    {
        // A line whose formation or spread is missing or unparsable is ignored whole, leaving any
        // held copy unchanged.
        if (words.Length < 3 || !Enum.TryParse(words[1], out Formation formation)
            || !int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var spread))
            return;

        if (!_others.TryGetValue(from, out var swarm))
        {
            swarm = new Swarm { Leader = from };
            _others[from] = swarm;
        }

        swarm.Formation = formation;
        // Spread arrives in tenths, so 12 gives 1.2 and 40 is clamped to 2.
        swarm.Spread = Mathf.Clamp(spread / 10f, MinSpread, MaxSpread);
        // Searched from the fourth word on, so THROUGH is found anywhere after the spread; the ID
        // loop below fails to parse it and skips it.
        swarm.Through = Array.IndexOf(words, "THROUGH", 3) >= 0;
        swarm.Members.Clear();
        // Unparsable words, the leader's own ID and duplicates are skipped, and reading stops at
        // MaxFollowers.
        for (var i = 3; i < words.Length && swarm.Members.Count < MaxFollowers; i++)
            if (ulong.TryParse(words[i], out var id) && id != from && !swarm.Members.Contains(id))
                swarm.Members.Add(id);

        // A sender of SWARM leads its own swarm, so it is removed from ours if it had joined.
        if (Mine != null && Mine.Members.Remove(from))
            Broadcast();

        // Not listed: the swarm is full, or the grace period is over and the join didn't take.
        var full = swarm.Members.Count >= MaxFollowers;
        // A list that lacks us drops Following at once when full, otherwise only after the grace
        // period. This way a broadcast sent before our JOIN arrived does not cancel the join.
        if (Following == from && !swarm.Members.Contains(Me) && (full || Time.unscaledTime - _joinedAt > JoinGraceSeconds))
        {
            Following = 0;
            Tell(full
                ? $"{Game.PlayerName(from)}'s swarm is full"
                : $"You're not in {Game.PlayerName(from)}'s swarm any more");
        }
    }

    #endregion
}
