using System.Collections.Generic;
using System;
using System.Linq;
using OnTogetherMods.Shared;
using TMPro;
using UnityEngine;

namespace DeskSwarm;

// Draws the toolbar icon, runs the window, and keeps the swarm and your own flying going.
internal sealed class SwarmController : MonoBehaviour
{
    /// <summary>
    /// Also the layout key passed to PanelStack.Place and IconBar.Draw, so both find the same
    /// panel.
    /// </summary>
    const string PanelId = "DeskSwarm";
    const float Width = 360f;
    const float Pad = 10f;
    const float HeaderHeight = 24f;
    const float RowHeight = 28f;
    const float Gap = 4f;
    const float SectionGap = 8f;
    const int MaxListed = 6;
    const int ShapesPerRow = 5;
    static readonly Color White = Color.white;
    static readonly Color Dim = new Color(1f, 1f, 1f, 0.65f);

    readonly Swarms _swarms = new Swarms();
    readonly Flight _flight = new Flight();
    readonly List<Action> _clicks = new List<Action>();
    /// <summary>
    /// Starts far in the past so the first RefreshNames runs at once instead of waiting half a
    /// second.
    /// </summary>
    float _namesAt = -100f;

    // Up to six other swarms, shown in the window.
    readonly List<KeyValuePair<ulong, string>> _swarmRows = new List<KeyValuePair<ulong, string>>();

    PlayerFocusController _me;
    bool _open;
    IconBar.Click _iconClick;
    string _followers;
    string _leaderName;
    ClickBlocker _blocker;
    Rect _screenRect;
    string _notice;
    float _noticeUntil;

    readonly WindowCanvas _canvas = new WindowCanvas("DeskSwarm Window");
    readonly TextBox _noticeBox = new TextBox("DeskSwarm Notice", TextAlignmentOptions.Center);
    /// <summary>
    /// Starts far in the past so the window does not count as drawn before DrawWindow has run once.
    /// </summary>
    int _drawnFrame = -100;

    GUIStyle _titleStyle, _keyStyle, _labelStyle, _dimStyle, _buttonStyle, _pickedStyle, _toggleStyle, _centredStyle;

    static Settings S => Plugin.Settings;

    public static SwarmController Instance { get; private set; }
    public static bool IsMouseOverWindow { get; private set; }

    /// <summary>
    /// Every instance subscribes its own Notice, so notices go to the controller that owns these
    /// swarms.
    /// </summary>
    void Awake()
    {
        Instance = this;
        _blocker = new ClickBlocker("OnTogetherMods DeskSwarm ClickBlocker");
        _swarms.Notice += Notice;
    }

    void OnDestroy()
    {
        // Clear the statics only if they still belong to this instance, so an older copy being
        // destroyed cannot wipe a newer one.
        if (Instance == this)
        {
            Instance = null;
            IsMouseOverWindow = false;
        }
        _blocker?.Destroy();
        _canvas.Destroy();
        _noticeBox.Destroy();
    }

    public void OnFocusPicked() => _flight.OnFocusPicked();

    void Update()
    {
        try
        {
            _me = Game.Me;
            // OnGUI only records the icon click; it is read and reset here so it acts once, on the
            // frame's Update.
            var icon = _iconClick;
            _iconClick = IconBar.Click.None;
            // Copy then clear, so an action that queues another click adds it for the next frame
            // and leaves this loop's list unchanged.
            var clicks = _clicks.ToList();
            _clicks.Clear();

            // The key is ignored while typing, so the window key does not toggle during chat.
            if (icon == IconBar.Click.Left || (Input.GetKeyDown(S.WindowKey.Value) && !Game.IsTyping())) _open = !_open;
            if (icon == IconBar.Click.Right
                || (S.FlyKey.Value != KeyCode.None && Input.GetKeyDown(S.FlyKey.Value) && !Game.IsTyping()))
            {
                ToggleFlying();
            }

            foreach (var action in clicks) action();

            _swarms.Update();
            _flight.Update(_me, _swarms);
            RefreshNames();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError(e);
        }

        // The window counts as open only if DrawWindow ran in the last two frames. A hidden panel
        // stack or leaving the world then stops the click blocker on its own.
        var drawn = _open && Time.frameCount - _drawnFrame <= 2;
        // Runs outside the try, so the blocker is kept up to date even when the swarm or flight
        // update throws.
        IsMouseOverWindow = drawn && ClickBlocker.MouseIn(_screenRect);
        _blocker?.Update(drawn, _screenRect);
    }

    void LateUpdate()
    {
        _canvas.LateUpdate();
        _noticeBox.LateUpdate();
    }

    void ToggleFlying()
    {
        if (_flight.Piloting)
        {
            _flight.StopPiloting(_me);
            Notice(Game.CanFly(_me)
                ? "Stopped flying. " + KeyName(Game.StandUpKey()) + " stands you up."
                : "Stopped flying");
            return;
        }
        // Following a swarm rules out piloting; only stopping is allowed while following.
        if (_swarms.Following != 0)
        {
            Notice("Your desk is following a swarm. Leave it to fly your desk yourself.");
            return;
        }
        if (!Game.CanFly(_me))
        {
            Notice("Sit at your desk first (or do any activity on open ground)");
            return;
        }
        _flight.StartPiloting(_me);
        Notice("Flying! Move keys to fly, " + KeyName(S.UpKey.Value) + " up, " + KeyName(S.DownKey.Value) + " down");
    }

    void RefreshNames()
    {
        // Names are rebuilt at most twice a second, not on every frame.
        if (Time.unscaledTime - _namesAt < 0.5f) return;
        _namesAt = Time.unscaledTime;

        _swarmRows.Clear();
        // Sorting by leader id keeps the list order steady between refreshes.
        foreach (var swarm in _swarms.Others.OrderBy(s => s.Leader).Take(MaxListed))
        {
            var count = swarm.Members.Count;
            _swarmRows.Add(new KeyValuePair<ulong, string>(swarm.Leader,
                $"{Game.PlayerName(swarm.Leader)}'s swarm  <alpha=#A6>{swarm.Formation}, {Count(count, "desk")}"));
        }

        var mine = _swarms.Mine;
        if (mine != null && mine.Members.Count > 0)
        {
            var names = mine.Members.Select(Game.PlayerName)
                .OrderBy(n => PlayerNames.WithoutTags(n), StringComparer.OrdinalIgnoreCase);
            _followers = "With " + string.Join(", ", names);
        }
        else _followers = null;

        _leaderName = _swarms.Following != 0 ? Game.PlayerName(_swarms.Following) : null;
    }

    void Notice(string text)
    {
        // With notices off, the text is dropped, not saved for later.
        if (!S.ShowNotices.Value) return;
        _notice = text;
        _noticeUntil = Time.unscaledTime + 4f;
    }

    void OnGUI()
    {
        if (S.ShowIcon.Value)
        {
            var flying = _flight.Piloting || _flight.InFormation;
            var state = _open ? IconBar.State.Open : (flying ? IconBar.State.Active : IconBar.State.Resting);
            string tip = null;
            if (_flight.Piloting) tip = "Right-click: stop flying";
            else if (Game.CanFly(_me) && _swarms.Following == 0) tip = "Right-click: take off";
            var click = IconBar.Draw(PanelId, 45, Icon.Pixels, state, "Desk Swarm", S.WindowKey.Value, tip);
            if (click != IconBar.Click.None) _iconClick = click;
        }

        if (PanelStack.Hidden) return;
        // Styles are built here because GUI.skin can only be read inside OnGUI.
        if (_titleStyle == null) MakeStyles();

        var matrix = PanelStack.Begin(out var screen);
        try
        {
            if (_open && Game.InWorld) DrawWindow();
            if (_notice != null && Time.unscaledTime < _noticeUntil)
            {
                var size = _noticeBox.Measure(_notice);
                _noticeBox.Draw(new Rect((screen - size.x) / 2f, 190f, size.x, size.y), _notice);
            }
        }
        catch (Exception e) when (e is not ExitGUIException)
        {
            Plugin.Log.LogError(e);
        }
        finally
        {
            // Runs even after an error, so the matrix set by Begin is always restored.
            PanelStack.End(matrix);
        }
    }

    void DrawWindow()
    {
        var rows = new List<Action<Rect>>();
        AddFlyRows(rows);
        // Marks where the swarm section starts, so the section gap goes before it.
        var flyRows = rows.Count;
        AddSwarmRows(rows);

        const float RowSpace = RowHeight + Gap; // 28 tall with a 4 gap under it.
        // The last row loses its gap and one section gap is added. With 4 rows: 10 + 28 + 4*32 - 4
        // + 8 + 10 = 180.
        var height = Pad + RowHeight + rows.Count * RowSpace - Gap + SectionGap + Pad;
        var panel = PanelStack.Place(PanelId, 70, new Vector2(Width, height));
        // Panel sizes are for a 1080 tall screen. At 1440 the scale is 1.333, so the click area
        // matches the drawn window.
        var scale = Screen.height / 1080f;
        _screenRect = new Rect(panel.x * scale, panel.y * scale, panel.width * scale, panel.height * scale);
        _drawnFrame = Time.frameCount;

        _canvas.Back(panel);
        var bx = panel.x + Pad;
        var bw = panel.width - Pad * 2f;
        var y = panel.y + Pad;
        GUI.Label(new Rect(bx, y, bw, HeaderHeight), "<b>DESK SWARM</b>", _titleStyle);
        // Same rect as the title; the right alignment puts the key hint at the far end of the
        // header.
        GUI.Label(new Rect(bx, y, bw, HeaderHeight), $"{S.WindowKey.Value} to close", _keyStyle);
        y += RowHeight;

        for (var i = 0; i < rows.Count; i++)
        {
            if (i == flyRows) y += SectionGap;
            rows[i](new Rect(bx, y, bw, RowHeight));
            y += RowSpace;
        }
    }

    void AddFlyRows(List<Action<Rect>> rows)
    {
        if (_swarms.Following != 0)
        {
            rows.Add(r => GUI.Label(r, "Your desk flies with the swarm. Leave it to fly yourself.", _dimStyle));
            var followed = _swarms.Followed;
            // Without a followed swarm the switch shows off.
            var leaders = followed != null && followed.Through;
            rows.Add(r => ThroughSwitch(r, leaders, false, "the leader's choice"));
            return;
        }
        AddTakeOffRow(rows);
        rows.Add(r => ThroughSwitch(r, S.ThroughBuildings.Value, true,
            S.ThroughBuildings.Value ? "not ground or water" : "land on roofs"));
    }

    void ThroughSwitch(Rect r, bool on, bool canChange, string help)
    {
        const string Label = " Fly through buildings";
        var width = _toggleStyle.CalcSize(new GUIContent(Label)).x;
        var was = GUI.enabled;
        GUI.enabled = canChange;
        var now = GUI.Toggle(new Rect(r.x, r.y + (r.height - 18f) / 2f, width, 18f), on, Label, _toggleStyle);
        GUI.enabled = was;
        // The setting changes in Update through the click queue, not while the GUI is drawing.
        if (canChange && now != on) _clicks.Add(() => S.ThroughBuildings.Value = now);
        GUI.Label(new Rect(r.x + width + 8f, r.y, r.width - width - 8f, r.height), help, _dimStyle);
    }

    void AddTakeOffRow(List<Action<Rect>> rows)
    {
        var canFly = Game.CanFly(_me);
        rows.Add(r =>
        {
            var was = GUI.enabled;
            // Stop flying stays enabled even when you could not take off now.
            GUI.enabled = canFly || _flight.Piloting;
            if (GUI.Button(new Rect(r.x, r.y, 120f, r.height), _flight.Piloting ? "Stop flying" : "Take off", _buttonStyle))
                _clicks.Add(ToggleFlying);
            GUI.enabled = was;
            var note = _flight.Piloting ? "Move keys, " + KeyName(S.UpKey.Value) + " up, " + KeyName(S.DownKey.Value) + " down"
                : canFly ? "Fly your desk around" : "Sit at your desk first";
            GUI.Label(new Rect(r.x + 120f + 8f, r.y, r.width - 120f - 8f, r.height), note, _dimStyle);
        });
    }

    void AddSwarmRows(List<Action<Rect>> rows)
    {
        if (!_swarms.InLobby)
        {
            rows.Add(r => GUI.Label(r, "Swarms start once you're in a session", _dimStyle));
            return;
        }
        // Leading is checked before following, so a player with their own swarm always gets leader
        // rows.
        if (_swarms.Mine != null) { AddLeaderRows(rows, _swarms.Mine); return; }
        if (_swarms.Following != 0) { AddFollowerRows(rows); return; }
        AddJoinRows(rows);
    }

    void AddJoinRows(List<Action<Rect>> rows)
    {
        rows.Add(r =>
        {
            if (GUI.Button(new Rect(r.x, r.y, 140f, r.height), "Start a swarm", _buttonStyle))
                _clicks.Add(() =>
                {
                    _swarms.Start();
                    Notice("Swarm started. Friends with Desk Swarm can join it in their window.");
                });
            GUI.Label(new Rect(r.x + 140f + 8f, r.y, r.width - 140f - 8f, r.height), "Others fly with you", _dimStyle);
        });

        if (_swarmRows.Count == 0)
        {
            rows.Add(r => GUI.Label(r, "No one else has a swarm here yet", _dimStyle));
            return;
        }

        foreach (var swarm in _swarmRows)
        {
            // Each row keeps its own swarm, so Join acts on the listed leader.
            rows.Add(r =>
            {
                _canvas.Name(new Rect(r.x, r.y, r.width - 64f - 8f, r.height), swarm.Value, White);
                if (GUI.Button(new Rect(r.xMax - 64f, r.y, 64f, r.height), "Join", _buttonStyle))
                    _clicks.Add(() =>
                    {
                        // Piloting ends before joining, because a desk cannot follow and be
                        // piloted at once.
                        if (_flight.Piloting) _flight.StopPiloting(_me);
                        _swarms.Join(swarm.Key);
                        Notice(Game.CanFly(_me)
                            ? "Joined " + Game.PlayerName(swarm.Key) + "'s swarm"
                            : "Joined " + Game.PlayerName(swarm.Key) + "'s swarm. Sit at your desk to fly to your spot.");
                    });
            });
        }
    }

    void AddLeaderRows(List<Action<Rect>> rows, Swarm mine)
    {
        rows.Add(r =>
        {
            GUI.Label(new Rect(r.x, r.y, r.width - 96f - 8f, r.height),
                "Your swarm: " + Count(mine.Members.Count, "desk") + " following", _labelStyle);
            if (GUI.Button(new Rect(r.xMax - 96f, r.y, 96f, r.height), "End swarm", _buttonStyle))
                _clicks.Add(() => { _swarms.End(); Notice("Swarm ended"); });
        });
        AddShapeRows(rows, mine, null, Formations.Flying);
        AddShapeRows(rows, mine, "Land", Formations.Landing);
        rows.Add(r =>
        {
            GUI.Label(new Rect(r.x, r.y, 70f, r.height), "Spread", _labelStyle);
            if (GUI.Button(new Rect(r.x + 70f, r.y, 32f, r.height), "-", _buttonStyle))
                _clicks.Add(() => _swarms.SetSpread(mine.Spread - 0.2f));
            GUI.Label(new Rect(r.x + 70f + 32f, r.y, 56f, r.height), mine.Spread.ToString("0.0") + "x", _centredStyle);
            if (GUI.Button(new Rect(r.x + 70f + 32f + 56f, r.y, 32f, r.height), "+", _buttonStyle))
                _clicks.Add(() => _swarms.SetSpread(mine.Spread + 0.2f));
        });
        var followers = _followers;
        rows.Add(r =>
        {
            if (followers != null) _canvas.Name(r, followers, Dim);
            else GUI.Label(r, "Others click Join in their own window", _dimStyle);
        });
    }

    void AddFollowerRows(List<Action<Rect>> rows)
    {
        var leader = _leaderName ?? "someone";
        rows.Add(r =>
        {
            _canvas.Name(new Rect(r.x, r.y, r.width - 64f - 8f, r.height), "Following " + leader + "'s swarm", White);
            if (GUI.Button(new Rect(r.xMax - 64f, r.y, 64f, r.height), "Leave", _buttonStyle))
                _clicks.Add(() => { _swarms.Leave(); Notice("Left the swarm. Your desk stays where it is."); });
        });

        string status;
        var followed = _swarms.Followed;
        var spot = _swarms.MySpot;
        // A negative spot means no place in the formation yet.
        if (followed == null || spot < 0) status = "Waiting for a spot...";
        else if (!Game.CanFly(_me)) status = "Sit at your desk to fly to your spot";
        else if (_flight.LeaderMissing) status = "Looking for " + leader + "...";
        else
        {
            var shape = Formations.Lands(followed.Formation) ? followed.Formation + " on the ground" : followed.Formation.ToString();
            // Spots are shown from 1, so index 0 reads as spot 1.
            status = shape + ", spot " + (spot + 1) + " of " + followed.Members.Count;
        }
        rows.Add(r => _canvas.Name(r, status, Dim));
    }

    void AddShapeRows(List<Action<Rect>> rows, Swarm mine, string label, Formation[] shapes)
    {
        var indent = label != null;
        // With 7 shapes and a label, rows start at 0 and 4; without one, at 0 and 5.
        var perRow = indent ? 4 : 5; // A labelled group leaves the first slot of each row free.
        for (var shown = 0; shown < shapes.Length; shown += perRow)
        {
            var start = shown;
            var name = shown == 0 ? label : null;
            rows.Add(r => ShapeButtons(r, mine, name, indent, shapes, start));
        }
    }

    void ShapeButtons(Rect r, Swarm mine, string label, bool indent, Formation[] shapes, int from)
    {
        // Five equal slots across the row, so every row lines up.
        var cell = (r.width - 16f) / 5f;
        // Indented rows start at slot 1, also after the first row, so later rows line up under the
        // labelled one.
        var slot = indent ? 1 : 0;
        if (label != null) GUI.Label(new Rect(r.x, r.y, cell, r.height), label, _labelStyle);
        for (var i = from; i < shapes.Length && slot < 5; i++, slot++)
        {
            var shape = shapes[i];
            var picked = shape == mine.Formation;
            if (GUI.Button(new Rect(r.x + slot * (cell + 4f), r.y, cell, r.height), shape.ToString(), picked ? _pickedStyle : _buttonStyle))
                _clicks.Add(() => _swarms.SetFormation(shape));
        }
    }

    static string Count(int n, string thing) => n == 1 ? "1 " + thing : n + " " + thing + "s";

    static string KeyName(KeyCode key)
    {
        switch (key)
        {
            case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
            case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
            case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
            default: return key.ToString();
        }
    }

    void MakeStyles()
    {
        _titleStyle = Label(15, White, TextAnchor.MiddleLeft);
        // The title needs rich text for its bold tag; every other label turns it off.
        _titleStyle.richText = true;
        _keyStyle = Label(13, Dim, TextAnchor.MiddleRight);
        _labelStyle = Label(15, White, TextAnchor.MiddleLeft);
        _dimStyle = Label(14, Dim, TextAnchor.MiddleLeft);
        _centredStyle = Label(15, White, TextAnchor.MiddleCenter);
        _buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 14 };
        _pickedStyle = new GUIStyle(_buttonStyle);
        // The picked shape uses the skin's on states, so it looks pressed.
        _pickedStyle.normal = GUI.skin.button.onNormal;
        _pickedStyle.hover = GUI.skin.button.onHover;
        _pickedStyle.active = GUI.skin.button.onActive;
        _toggleStyle = new GUIStyle(GUI.skin.toggle) { fontSize = 14, wordWrap = false };
    }

    static GUIStyle Label(int size, Color color, TextAnchor alignment) => new GUIStyle(GUI.skin.label)
    {
        fontSize = size,
        alignment = alignment,
        richText = false,
        wordWrap = false,
        clipping = TextClipping.Clip, // Text must never run onto the next column.
        padding = new RectOffset(0, 0, 0, 0),  // Full size rows with no padding between them.
        margin = new RectOffset(0, 0, 0, 0),
        normal = { textColor = color },
    };
}
