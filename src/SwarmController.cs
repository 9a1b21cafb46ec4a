using System.Collections.Generic;
using System;
using System.Linq;
using OnTogetherMods.Shared;
using TMPro;
using UnityEngine;

namespace DeskSwarm;

// Draws the toolbar icon, runs the window, and keeps the swarm and your own flying going.
internal sealed partial class SwarmController : MonoBehaviour
{
    GUIStyle _titleStyle, _keyStyle, _labelStyle, _dimStyle, _buttonStyle, _pickedStyle, _toggleStyle, _centredStyle;

    /// <summary>
    /// Every instance subscribes its own Notice, so notices go to the controller that owns these
    /// swarms.
    /// </summary>
    void Awake()
    {
        // Only the latest instance is published; OnDestroy clears it only if it is still this one.
        Instance = this;
        _blocker = new ClickBlocker("OnTogetherMods DeskSwarm ClickBlocker");
        // Notices from swarm messages go through the same ShowNotices gate as local ones.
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

    // What the swarm shell command reads and does: the window's own state and actions.
    public Swarms SwarmList => _swarms;
    public bool Piloting => _flight.Piloting;
    public bool CanFly => Game.CanFly(Game.Me);
    public void CommandToggleFlying()
    {
        _me = Game.Me;
        ToggleFlying();
    }

    void OnGUI()
    {
        if (S.ShowIcon.Value)
        {
            // The icon shows when the mod is doing something, so a swarm flying you around says so.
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
            // Always restores the GUI matrix, even on an error, so other panels don't draw with
            // this scaling.
            PanelStack.End(matrix);
        }
    }

    /// <summary>The desk flies only on your say-so.</summary>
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
        if (canChange && now != on) _clicks.Add(() => { S.ThroughBuildings.Value = now; _swarms.SetThrough(now); });
        GUI.Label(new Rect(r.x + width + 8f, r.y, r.width - width - 8f, r.height), help, _dimStyle);
    }

    void AddTakeOffRow(List<Action<Rect>> rows)
    {
        var canFly = Game.CanFly(_me);
        rows.Add(r =>
        {
            var was = GUI.enabled;
            // Stop flying stays enabled even when you could not take off now.
            // The button stays clickable while piloting so a player who can no longer fly can
            // still stop; the previous enabled state is restored after.
            GUI.enabled = canFly || _flight.Piloting;
            if (GUI.Button(new Rect(r.x, r.y, 120f, r.height), _flight.Piloting ? "Stop flying" : "Take off", _buttonStyle))
                _clicks.Add(ToggleFlying);
            GUI.enabled = was;
            var note = _flight.Piloting ? "Move keys, " + KeyName(S.UpKey.Value) + " up, " + KeyName(S.DownKey.Value) + " down"
                : canFly ? "Fly your desk around" : "Sit at your desk first";
            GUI.Label(new Rect(r.x + 120f + 8f, r.y, r.width - 120f - 8f, r.height), note, _dimStyle);
        });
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
        var followers = _followers; // a local, so the closure freezes this frame's name
        rows.Add(r =>
        {
            if (followers != null) _canvas.Name(r, followers, Dim);
            else GUI.Label(r, "Others click Join in their own window", _dimStyle);
        });
    }

    void AddFollowerRows(List<Action<Rect>> rows)
    {
        // Falls back when the leader's name hasn't been cached yet.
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
        // The spot is unknown until the leader's swarm message lists this client; spot is
        // zero-based, so it shows as spot + 1.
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
        // The picked style uses the skin's toggled-on looks so the current formation reads as
        // pressed.
        _pickedStyle.normal = GUI.skin.button.onNormal;
        _pickedStyle.hover = GUI.skin.button.onHover;
        _pickedStyle.active = GUI.skin.button.onActive;
        _toggleStyle = new GUIStyle(GUI.skin.toggle) { fontSize = 14, wordWrap = false };
    }

    /// <summary>Clipped, unwrapped labels.</summary>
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
