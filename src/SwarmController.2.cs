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
internal sealed class SwarmController : MonoBehaviour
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
    /// </summary>
    private float _namesAt = -100f;
    private readonly List<KeyValuePair<ulong, string>> _swarmRows = new();
    private string _followers;
    private string _leaderName;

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
    /// </summary>
    private int _drawnFrame = -100;
    private string _notice;
    private float _noticeUntil;

    public static SwarmController Instance { get; private set; }
    public static bool IsMouseOverWindow { get; private set; }

    private GUIStyle _titleStyle, _keyStyle, _labelStyle, _dimStyle, _buttonStyle, _pickedStyle, _centredStyle;

    private void Awake()
    {
        // Only the latest instance is published; OnDestroy clears it only if it is still this one.
        Instance = this;
        _blocker = new ClickBlocker("OnTogetherMods DeskSwarm ClickBlocker");
        // Notices from swarm messages go through the same ShowNotices gate as local ones.
        _swarms.Notice += Notice;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
            IsMouseOverWindow = false;
        }

        _blocker?.Destroy();
        _canvas.Destroy();
        _noticeBox.Destroy();
    }

    public void OnFocusPicked()
    {
        _flight.OnFocusPicked();
    }

    private void Update()
    {
        try
        {
            _me = Game.Me;

            // The icon click is recorded in OnGUI and consumed here once, so one click toggles
            // only once even if OnGUI runs several times a frame.
            var click = _iconClick;
            _iconClick = IconBar.Click.None;

            // Copied and cleared before running, so an action that queues another click runs it
            // next frame and the list is never changed while it is being enumerated.
            var clicks = _clicks.ToList();
            _clicks.Clear();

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
        if (Time.unscaledTime - _namesAt < 0.5f)
            return;
        _namesAt = Time.unscaledTime;

        _swarmRows.Clear();
        // Sorted by leader ID so the list order stays put between refreshes; only the first
        // MaxListed (6) are shown.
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
        if (!S.ShowNotices.Value)
            return;
        _notice = text;
        // Each notice replaces the last and shows for four seconds of unscaled time, so pausing or
        // slowing the game doesn't stretch it.
        _noticeUntil = Time.unscaledTime + 4f;
    }

    #region Drawing

    private void OnGUI()
    {
        if (S.ShowIcon.Value)
        {
            // The icon shows when the mod is doing something, so a swarm flying you around says so.
            var state = _open ? IconBar.State.Open
                : _flight.Piloting || _flight.InFormation ? IconBar.State.Active
                : IconBar.State.Closed;
            var detail = _flight.Piloting
                ? "Right-click: stop flying"
                : Game.CanFly(_me) && _swarms.Following == 0 ? "Right-click: take off" : null;
            var clicked = IconBar.Draw(PanelId, 45, Icon.Pixels, state, "Desk Swarm", S.WindowKey.Value, detail);
            if (clicked != IconBar.Click.None)
                _iconClick = clicked;
        }

        if (PanelStack.Hidden)
            return;
        if (_titleStyle == null)
            MakeStyles();

        var matrix = PanelStack.Begin(out var screenWidth);
        try
        {
            if (_open && Game.InWorld)
                DrawWindow();

            if (_notice != null && Time.unscaledTime < _noticeUntil)
            {
                var size = _noticeBox.Measure(_notice);
                _noticeBox.Draw(new Rect((screenWidth - size.x) / 2f, 190f, size.x, size.y), _notice);
            }
        }
        catch (Exception e) when (e is not ExitGUIException)
        {
            Plugin.Log.LogError(e);
        }
        finally
        {
            // Always restores the GUI matrix, even on an error, so other panels don't draw with
            // this scaling.
            PanelStack.End(matrix);
        }
    }

    private void DrawWindow()
    {
        // Rows are gathered as callbacks first so the window height is known before placing it.
        var rows = new List<Action<Rect>>();
        AddFlyRows(rows);
        var topRows = rows.Count;
        AddSwarmRows(rows);

        // Height is padding, the header row, each row plus a gap with the last gap dropped, and
        // one section gap; with 3 rows that is 10+28+96-4+8+10 = 148.
        var height = Pad + RowHeight + rows.Count * (RowHeight + Gap) - Gap + SectionGap + Pad;
        var window = PanelStack.Place(PanelId, 70, new Vector2(Width, height));
        // Window coordinates are in a 1080-high reference space; scaling by screen height gives
        // real pixels for the click blocker, so at 1440 high a 148 tall window blocks 197.3
        // pixels.
        var posted = (float)Screen.height / 1080f;
        _screenRect = new Rect(window.x * posted, window.y * posted, window.width * posted, window.height * posted);
        _drawnFrame = Time.frameCount;

        _canvas.Back(window);
        var x = window.x + Pad;
        var width = window.width - Pad * 2f;
        var y = window.y + Pad;

        GUI.Label(new Rect(x, y, width, HeaderHeight), "<b>DESK SWARM</b>", _titleStyle);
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

    /// <summary>The desk flies only on your say-so.</summary>
    private void AddFlyRows(List<Action<Rect>> rows)
    {
        if (_swarms.Following != 0)
        {
            rows.Add(r => GUI.Label(r, "Your desk flies with the swarm. Leave it to fly yourself.", _dimStyle));
            return;
        }

        var canFly = Game.CanFly(_me);
        rows.Add(r =>
        {
            var enabled = GUI.enabled;
            // The button stays clickable while piloting so a player who can no longer fly can
            // still stop; the previous enabled state is restored after.
            GUI.enabled = canFly || _flight.Piloting;
            if (GUI.Button(new Rect(r.x, r.y, 120f, r.height),
                    _flight.Piloting ? "Stop flying" : "Take off", _buttonStyle))
                _clicks.Add(ToggleFlying);
            GUI.enabled = enabled;

            var hint = _flight.Piloting
                ? $"Move keys, {KeyName(S.UpKey.Value)} up, {KeyName(S.DownKey.Value)} down"
                : canFly ? "Fly your desk around" : "Sit at your desk first";
            GUI.Label(new Rect(r.x + 120f + 8f, r.y, r.width - 120f - 8f, r.height), hint, _dimStyle);
        });
    }

    private void AddSwarmRows(List<Action<Rect>> rows)
    {
        if (!_swarms.InLobby)
        {
            rows.Add(r => GUI.Label(r, "Swarms start once you're in a session", _dimStyle));
            return;
        }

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
            rows.Add(r =>
            {
                _canvas.Name(new Rect(r.x, r.y, r.width - 64f - 8f, r.height), swarm.Value, White);
                if (GUI.Button(new Rect(r.xMax - 64f, r.y, 64f, r.height), "Join", _buttonStyle))
                    _clicks.Add(() =>
                    {
                        // Joining ends piloting first; otherwise ToggleFlying's swarm check could
                        // never be reached to stop it.
                        if (_flight.Piloting)
                            _flight.StopPiloting(_me);
                        _swarms.Join(swarm.Key);
                        Notice(Game.CanFly(_me)
                            ? $"Joined {Game.PlayerName(swarm.Key)}'s swarm"
                            : $"Joined {Game.PlayerName(swarm.Key)}'s swarm. Sit at your desk to fly to your spot.");
                    });
            });
    }

    private void AddLeaderRows(List<Action<Rect>> rows, Swarm mine)
    {
        rows.Add(r =>
        {
            GUI.Label(new Rect(r.x, r.y, r.width - 96f - 8f, r.height),
                "Your swarm: " + Count(mine.Members.Count, "desk") + " following", _labelStyle);
            if (GUI.Button(new Rect(r.xMax - 96f, r.y, 96f, r.height), "End swarm", _buttonStyle))
                _clicks.Add(() => { _swarms.End(); Notice("Swarm ended"); });
        });

        rows.Add(r =>
        {
            var formations = Formations.All;
            // The buttons share the row evenly after the gaps between them; three formations
            // across 340 give (340-8)/3 ≈ 110.7 each.
            var width = (r.width - Gap * (formations.Length - 1)) / formations.Length;
            for (var i = 0; i < formations.Length; i++)
            {
                var formation = formations[i];
                if (GUI.Button(new Rect(r.x + i * (width + Gap), r.y, width, r.height), formation.ToString(),
                        formation == mine.Formation ? _pickedStyle : _buttonStyle))
                    _clicks.Add(() => _swarms.SetFormation(formation));
            }
        });

        rows.Add(r =>
        {
            GUI.Label(new Rect(r.x, r.y, 70f, r.height), "Spread", _labelStyle);
            if (GUI.Button(new Rect(r.x + 70f, r.y, 32f, r.height), "-", _buttonStyle))
                _clicks.Add(() => _swarms.SetSpread(mine.Spread - 0.2f));
            GUI.Label(new Rect(r.x + 70f + 32f, r.y, 56f, r.height), $"{mine.Spread:0.0}x", _centredStyle);
            if (GUI.Button(new Rect(r.x + 70f + 32f + 56f, r.y, 32f, r.height), "+", _buttonStyle))
                _clicks.Add(() => _swarms.SetSpread(mine.Spread + 0.2f));
        });

        var followers = _followers; // a local, so the closure freezes this frame's name
        rows.Add(r =>
        {
            if (followers != null)
                _canvas.Name(r, followers, Dim);
            else
                GUI.Label(r, "Others click Join in their own window", _dimStyle);
        });
    }

    private void AddFollowerRows(List<Action<Rect>> rows)
    {
        // Falls back when the leader's name hasn't been cached yet.
        var leader = _leaderName ?? "someone";

        rows.Add(r =>
        {
            _canvas.Name(new Rect(r.x, r.y, r.width - 64f - 8f, r.height), "Following " + leader + "'s swarm", White);
            if (GUI.Button(new Rect(r.xMax - 64f, r.y, 64f, r.height), "Leave", _buttonStyle))
                _clicks.Add(() => { _swarms.Leave(); Notice("Left the swarm. Your desk stays where it is."); });
        });

        var mine = _swarms.Followed;
        var spot = _swarms.MySpot;
        string status;
        // The spot is unknown until the leader's swarm message lists this client; spot is
        // zero-based, so it shows as spot + 1.
        if (mine == null || spot < 0)
            status = "Waiting for a spot...";
        else if (!Game.CanFly(_me))
            status = "Sit at your desk to fly to your spot";
        else if (_flight.LeaderMissing)
            status = "Looking for " + leader + "...";
        else
            status = $"{mine.Formation}, spot {spot + 1} of {mine.Members.Count}";
        rows.Add(r => _canvas.Name(r, status, Dim));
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

    private void MakeStyles()
    {
        _titleStyle = Label(15, White, TextAnchor.MiddleLeft);
        _titleStyle.richText = true;
        _keyStyle = Label(13, Dim, TextAnchor.MiddleRight);
        _labelStyle = Label(15, White, TextAnchor.MiddleLeft);
        _dimStyle = Label(14, Dim, TextAnchor.MiddleLeft);
        _centredStyle = Label(15, White, TextAnchor.MiddleCenter);
        _buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 14 };
        _pickedStyle = new GUIStyle(_buttonStyle);
        // The picked style uses the skin's toggled-on looks so the current formation reads as
        // pressed.
        _pickedStyle.normal = GUI.skin.button.onNormal;
        _pickedStyle.hover = GUI.skin.button.onHover;
        _pickedStyle.active = GUI.skin.button.onActive;
    }

    /// <summary>Clipped, unwrapped labels.</summary>
    private static GUIStyle Label(int size, Color color, TextAnchor alignment) => new(GUI.skin.label)
    {
        fontSize = size,
        alignment = alignment,
        richText = false,
        wordWrap = false,
        clipping = TextClipping.Clip,
        padding = new RectOffset(),
        margin = new RectOffset(),
        normal = { textColor = color }
    };

    #endregion
}
