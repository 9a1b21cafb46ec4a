using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Steamworks;
using TMPro;
using UnityEngine;
using OnTogetherMods.Shared;
using Object = UnityEngine.Object;

namespace DeskSwarm;

/// <summary>The DeskSwarm window.</summary>
internal sealed partial class SwarmController : MonoBehaviour
{
    /// <summary>
    /// Settings are read through the plugin each time rather than cached here, so a reloaded
    /// settings object is picked up.
    /// </summary>
    private static Settings S => Plugin.Settings;

    private readonly Swarms _swarms = new();
    private readonly Flight _flight = new();

    private PlayerFocusController _me;
    /// <summary>
    /// UI callbacks queue their work here during OnGUI and Update runs it, so state changes happen
    /// once per frame outside the IMGUI layout and repaint passes.
    /// </summary>
    private readonly List<Action> _clicks = new();
    private bool _open;
    private IconBar.Click _iconClick;
    /// <summary>
    /// Starts far in the past so the first Update refreshes names at once instead of waiting half a
    /// second.
    /// Starts far in the past so the first RefreshNames runs at once instead of waiting half a
    /// second.
    /// </summary>
    private float _namesAt = -100f;
    // Up to six other swarms, shown in the window.
    private readonly List<KeyValuePair<ulong, string>> _swarmRows = new();
    private string _followers;
    private string _leaderName;

    /// <summary>
    /// Also the layout key passed to PanelStack.Place and IconBar.Draw, so both find the same
    /// panel.
    /// </summary>
    private const string PanelId = "DeskSwarm";
    private const float Width = 360f;
    private const float Pad = 10f;
    private const float HeaderHeight = 24f;
    private const float RowHeight = 28f;
    private const float Gap = 4f;
    private const float SectionGap = 8f;
    private const int MaxListed = 6;

    private static readonly Color White = Color.white;
    private static readonly Color Dim = new Color(1f, 1f, 1f, 0.65f);

    private readonly WindowCanvas _canvas = new WindowCanvas("DeskSwarm Window");
    private readonly TextBox _noticeBox = new TextBox("DeskSwarm Notice", TextAlignmentOptions.Center);

    private ClickBlocker _blocker;
    private Rect _screenRect;
    /// <summary>
    /// Starts far in the past so the window counts as not drawn until DrawWindow has run at least
    /// once.
    /// Starts far in the past so the window does not count as drawn before DrawWindow has run once.
    /// </summary>
    private int _drawnFrame = -100;
    private string _notice;
    private float _noticeUntil;

    public static SwarmController Instance { get; private set; }
    public static bool IsMouseOverWindow { get; private set; }

    private void Update()
    {
        try
        {
            _me = Game.Me;

            // The icon click is recorded in OnGUI and consumed here once, so one click toggles
            // only once even if OnGUI runs several times a frame.
            // OnGUI only records the icon click; it is read and reset here so it acts once, on the
            // frame's Update.
            var click = _iconClick;
            _iconClick = IconBar.Click.None;

            // Copied and cleared before running, so an action that queues another click runs it
            // next frame and the list is never changed while it is being enumerated.
            // Copy then clear, so an action that queues another click adds it for the next frame
            // and leaves this loop's list unchanged.
            var clicks = _clicks.ToList();
            _clicks.Clear();

            // The key is ignored while typing, so the window key does not toggle during chat.
            if (click == IconBar.Click.Left || (Input.GetKeyDown(S.WindowKey.Value) && !Game.IsTyping()))
                _open = !_open;
            if (click == IconBar.Click.Right || (S.FlyKey.Value != KeyCode.None && Input.GetKeyDown(S.FlyKey.Value) && !Game.IsTyping()))
                ToggleFlying();

            // Button actions run before the swarm and flight updates, so a Join or Leave takes
            // effect in this same frame's flight step.
            foreach (var act in clicks) act();

            _swarms.Update();
            _flight.Update(_me, _swarms);
            RefreshNames();
        }
        catch (Exception e)
        {
            // The click blocker update below sits outside the try, so it still runs when anything
            // above throws.
            Plugin.Log.LogError(e);
        }

        // The window counts as shown only if DrawWindow ran within the last two frames, so a
        // closed window or a skipped OnGUI stops blocking clicks.
        // The window counts as open only if DrawWindow ran in the last two frames. A hidden panel
        // stack or leaving the world then stops the click blocker on its own.
        // Runs outside the try, so the blocker is kept up to date even when the swarm or flight
        // update throws.
        var window = _open && Time.frameCount - _drawnFrame <= 2;
        IsMouseOverWindow = window && ClickBlocker.MouseIn(_screenRect);
        _blocker?.Update(window, _screenRect);
    }

    private void LateUpdate()
    {
        _canvas.LateUpdate();
        _noticeBox.LateUpdate();
    }

    /// <summary>Take off or stop piloting.</summary>
    private void ToggleFlying()
    {
        if (_flight.Piloting)
        {
            _flight.StopPiloting(_me);
            Notice(Game.CanFly(_me) ? $"Stopped flying. {KeyName(Game.StandUpKey())} stands you up." : "Stopped flying");
            return;
        }

        // Piloting is refused while following a swarm, so the player's input and the swarm never
        // steer the desk at once.
        // Following a swarm rules out piloting; only stopping is allowed while following.
        if (_swarms.Following != 0)
        {
            // The swarm wins while it lasts.
            Notice("Your desk is following a swarm. Leave it to fly your desk yourself.");
            return;
        }

        if (!Game.CanFly(_me))
        {
            Notice("Sit at your desk first (or do any activity on open ground)");
            return;
        }

        _flight.StartPiloting(_me);
        Notice($"Flying! Move keys to fly, {KeyName(S.UpKey.Value)} up, {KeyName(S.DownKey.Value)} down");
    }

    /// <summary>Player names are cached half a second.</summary>
    private void RefreshNames()
    {
        // Player names are looked up at most twice a second; between refreshes the window draws
        // cached rows, so names can lag by up to half a second.
        // Names are rebuilt at most twice a second, not on every frame.
        if (Time.unscaledTime - _namesAt < 0.5f)
            return;
        _namesAt = Time.unscaledTime;

        _swarmRows.Clear();
        // Sorted by leader ID so the list order stays put between refreshes; only the first
        // MaxListed (6) are shown.
        // Sorting by leader id keeps the list order steady between refreshes.
        foreach (var s in _swarms.Others.OrderBy(s => s.Leader).Take(MaxListed))
            _swarmRows.Add(new KeyValuePair<ulong, string>(s.Leader,
                $"{Game.PlayerName(s.Leader)}'s swarm  <alpha=#A6>{s.Formation}, {Count(s.Members.Count, "desk")}"));

        var mine = _swarms.Mine;
        _followers = mine != null && mine.Members.Count > 0
            ? "With " + string.Join(", ", mine.Members.Select(Game.PlayerName).OrderBy(n => PlayerNames.WithoutTags(n), StringComparer.OrdinalIgnoreCase))
            : null;

        _leaderName = _swarms.Following != 0 ? Game.PlayerName(_swarms.Following) : null;
    }

    private void Notice(string text)
    {
        // With notices off the text is dropped, not stored, so switching notices back on shows
        // nothing stale.
        // With notices off, the text is dropped, not saved for later.
        if (!S.ShowNotices.Value)
            return;
        _notice = text;
        // Each notice replaces the last and shows for four seconds of unscaled time, so pausing or
        // slowing the game doesn't stretch it.
        _noticeUntil = Time.unscaledTime + 4f;
    }

    #region Drawing

    private void DrawWindow()
    {
        // Rows are gathered as callbacks first so the window height is known before placing it.
        var rows = new List<Action<Rect>>();
        AddFlyRows(rows);
        // Marks where the swarm section starts, so the section gap goes before it.
        var topRows = rows.Count;
        AddSwarmRows(rows);

        // Height is padding, the header row, each row plus a gap with the last gap dropped, and
        // one section gap; with 3 rows that is 10+28+96-4+8+10 = 148.
        // The last row loses its gap and one section gap is added. With 4 rows: 10 + 28 + 4*32 - 4
        // + 8 + 10 = 180.
        var height = Pad + RowHeight + rows.Count * (RowHeight + Gap) - Gap + SectionGap + Pad;
        var window = PanelStack.Place(PanelId, 70, new Vector2(Width, height));
        // Window coordinates are in a 1080-high reference space; scaling by screen height gives
        // real pixels for the click blocker, so at 1440 high a 148 tall window blocks 197.3
        // pixels.
        // Panel sizes are for a 1080 tall screen. At 1440 the scale is 1.333, so the click area
        // matches the drawn window.
        var scale = Screen.height / PanelStack.LayoutHeight;
        _screenRect = new Rect(window.x * scale, window.y * scale, window.width * scale, window.height * scale);
        _drawnFrame = Time.frameCount;

        _canvas.Back(window);
        var x = window.x + Pad;
        var width = window.width - Pad * 2f;
        var y = window.y + Pad;

        GUI.Label(new Rect(x, y, width, HeaderHeight), "<b>DESK SWARM</b>", _titleStyle);
        // Same rect as the title; the right alignment puts the key hint at the far end of the
        // header.
        GUI.Label(new Rect(x, y, width, HeaderHeight), $"{S.WindowKey.Value} to close", _keyStyle);
        y += RowHeight;

        for (var i = 0; i < rows.Count; i++)
        {
            // The section gap falls between the flying rows and the swarm rows, matching the
            // single SectionGap in the height sum.
            if (i == topRows)
                y += SectionGap;
            rows[i](new Rect(x, y, width, RowHeight));
            y += RowHeight + Gap;
        }
    }

    private void AddSwarmRows(List<Action<Rect>> rows)
    {
        if (!_swarms.InLobby)
        {
            rows.Add(r => GUI.Label(r, "Swarms start once you're in a session", _dimStyle));
            return;
        }

        // Leading is checked before following, so a player with their own swarm always gets leader
        // rows.
        if (_swarms.Mine != null)
        {
            AddLeaderRows(rows, _swarms.Mine);
            return;
        }

        if (_swarms.Following != 0)
        {
            AddFollowerRows(rows);
            return;
        }

        AddJoinRows(rows);
    }

    private void AddJoinRows(List<Action<Rect>> rows)
    {
        rows.Add(r =>
        {
            if (GUI.Button(new Rect(r.x, r.y, 140f, r.height), "Start a swarm", _buttonStyle))
                _clicks.Add(() => { _swarms.Start(); Notice("Swarm started. Friends with Desk Swarm can join it in their window."); });
            GUI.Label(new Rect(r.x + 140f + 8f, r.y, r.width - 140f - 8f, r.height), "Others fly with you", _dimStyle);
        });

        if (_swarmRows.Count == 0)
        {
            rows.Add(r => GUI.Label(r, "No one else has a swarm here yet", _dimStyle));
            return;
        }

        foreach (var swarm in _swarmRows)
            // Each row keeps its own swarm, so Join acts on the listed leader.
            rows.Add(r =>
            {
                _canvas.Name(new Rect(r.x, r.y, r.width - 64f - 8f, r.height), swarm.Value, White);
                if (GUI.Button(new Rect(r.xMax - 64f, r.y, 64f, r.height), "Join", _buttonStyle))
                    _clicks.Add(() => CommandJoin(swarm.Key));
            });
    }

    /// <summary>What a Join button does.</summary>
    public void CommandJoin(ulong leader)
    {
        // Joining ends piloting first; otherwise ToggleFlying's swarm check could
        // never be reached to stop it.
        // Piloting ends before joining, because a desk cannot follow and be
        // piloted at once.
        if (_flight.Piloting)
            _flight.StopPiloting(_me);
        _swarms.Join(leader);
        Notice(Game.CanFly(_me)
            ? $"Joined {Game.PlayerName(leader)}'s swarm"
            : $"Joined {Game.PlayerName(leader)}'s swarm. Sit at your desk to fly to your spot.");
    }

    private static string Count(int n, string thing) => n == 1 ? "1 " + thing : $"{n} {thing}s";

    /// <summary>Plainer names for the modifier keys.</summary>
    private static string KeyName(KeyCode key) => key switch
    {
        KeyCode.LeftShift or KeyCode.RightShift => "Shift",
        KeyCode.LeftControl or KeyCode.RightControl => "Ctrl",
        KeyCode.LeftAlt or KeyCode.RightAlt => "Alt",
        _ => key.ToString()
    };

    #endregion
}
