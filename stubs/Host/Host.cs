// Stand-in for the game and BepInEx's loader, driven by typed lines: loads a plugin as BepInEx does, runs frames,
// presses keys, clicks what the last frame drew, plays the other players in the lobby, flips the game's switches,
// and hands any other line to the shell. Log lines and the chat messages we send are printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ModShell;
using Steamworks;
using TMPro;
using UnityEngine;

/// <summary>
/// Line splits the typed text into words and takes the second word as an ID when it parses as an
/// unsigned number. It picks a command by the first word and the word count, and any unmatched line
/// goes to Shell.Run. A thrown exception becomes a reply starting with "!", and only non-empty
/// replies are printed. Log, Unity and chat output reach the writer through static events, which
/// follow the most recently constructed Host.
/// </summary>
public sealed class Host
{
    static Host _current;
    readonly TextWriter _out;

    static Host()
    {
        BepInEx.Logging.Logger.Written += line => _current?._out.WriteLine(line);
        Debug.Written += line => _current?._out.WriteLine("[Unity] " + line);
        SteamHost.Sent += (name, text) => _current?._out.WriteLine($"chat {name}: {text}");
    }

    public Host(TextWriter output) => (_out, _current) = (output, this);

    // As BepInEx does: the plugin as a component on a kept GameObject (Awake runs at once).
    public void Load(Type pluginType)
    {
        // Each call makes its own BepInEx_Manager object, unlike BepInEx, which puts every plugin
        // on one shared manager object.
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent(pluginType);
    }

    public void Line(string line)
    {
        var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        var id = w.Length > 1 && ulong.TryParse(w[1], out var i) ? i : ulong.MaxValue;
        var ok = id != ulong.MaxValue;
        var after = string.Join(" ", w.Skip(ok ? 2 : 1));
        string reply;
        try
        {
            reply = (w[0].ToLowerInvariant(), w.Length - 1) switch
            {
                ("wait", 1) when Number(w[1], out var s) => Run(FramesIn(s)),
                ("press", 1) => Press(w[1], 0),
                ("hold", 2) when Number(w[2], out var s) => Press(w[1], s),
                ("click", > 0) => Click(string.Join(" ", w[1..]), 0),
                ("rightclick", > 0) => Click(string.Join(" ", w[1..]), 1),
                ("screen", 0) => Screen(),
                ("where", 0) => Where(),
                ("sit", 0) => Do(World.Focus.SetFocus),
                ("lobby", 1) when ok => Lobby(id),
                ("player", >= 2) when ok => id == SteamHost.MyId ? $"! {id} is you." : Player(id, w[2..]),
                ("say", >= 2) when ok => SteamHost.Say(id, after) ? null : $"! {id} isn't in your lobby.",
                ("gone", 1) when ok => SteamHost.RemoveMember(id) | World.Despawn(id)
                    ? $"{SteamFriends.GetFriendPersonaName(new CSteamID(id))} ({id}) left" : $"! {id} isn't here.",
                ("typing", 1) when Switch(w[1], "on", "off", out var on) =>
                    Do(() => MonoSingleton<TaskManager>.I.IsWriting = on, on ? "typing in the chat" : "not typing"),
                ("hud", 1) when Switch(w[1], "hidden", "shown", out var hidden) =>
                    Do(() => MonoSingleton<MainSceneManager>.I.HudHidden = hidden, "the game's HUD is " + w[1]),
                ("camera", 1) when Number(w[1], out var yaw) =>
                    Do(() => World.Rig.eulerAngles = new Vector3(World.Rig.eulerAngles.x, yaw, World.Rig.eulerAngles.z), $"camera yaw {F(yaw)}"),
                _ => Shell.Run(line),
            };
        }
        catch (Exception e)
        {
            reply = $"! {line}: {e.Message}";
        }

        if (!string.IsNullOrEmpty(reply)) _out.WriteLine(reply);
    }

    static string Do(Action action, string reply = null)
    {
        action();
        return reply;
    }

    static string Run(int frames) => Do(() => Frames.Run(frames));

    static string F(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    static string Q(string text) => "\"" + text?.Replace("\n", "\\n") + "\"";

    static int FramesIn(float seconds) => Mathf.Max(0, Mathf.RoundToInt(seconds * 60));

    static bool Number(string text, out float value) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    static bool Switch(string word, string yes, string no, out bool value)
    {
        value = word.Equals(yes, StringComparison.OrdinalIgnoreCase);
        return value || word.Equals(no, StringComparison.OrdinalIgnoreCase);
    }

    // Down for one frame then up for one (seconds 0), or held while that many seconds of frames run.
    static string Press(string name, float seconds)
    {
        if (!Enum.TryParse<KeyCode>(name, true, out var key) || !Enum.IsDefined(key)) return $"! No key called {name}.";
        var note = key != KeyCode.Escape && Shell.HoldsKeys ? "(the shell has the keyboard, so the game ignored that: press Escape first)" : null;
        if (key == KeyCode.Escape) Shell.ReleaseKeys();
        Input.SetKey(key, true);
        Frames.Run(seconds > 0 ? FramesIn(seconds) : 1);
        Input.SetKey(key, false);
        return seconds > 0 ? note : Run(1) ?? note;
    }

    // The mouse hovers over the middle of the last button or toggle drawn with this text (or the icon) for a
    // frame, as a hand would, then presses for one frame; one more frame runs after the release.
    static string Click(string text, int button)
    {
        var target = GUI.Drawn.LastOrDefault(d => text == "icon" ? d.Image != null : d.Kind is "button" or "toggle" && d.Text?.Trim() == text);
        if (target == null) return $"! Nothing called {Q(text)} to click in the last frame.";

        var r = target.Rect;
        var at = new Vector2(r.x + r.width / 2, UnityEngine.Screen.height - (r.y + r.height / 2));
        Input.SetMouse(at);
        Frames.Run(1);
        Input.SetMouseButton(button, true);
        Frames.Run(1);
        var game = MonoSingleton<InputManager>.I;
        var seen = game != null && game.IsMouseButton0Down;
        var ui = UnityEngine.UI.Graphic.TopTargetAt(at);
        Input.SetMouseButton(button, false);
        Frames.Run(1);
        return $"{(button == 0 ? "clicked" : "right-clicked")} {Q(text)} at {F(at.x)} {F(at.y)}: UI there " +
               $"{(ui != null ? ui.gameObject.name : "none")}, the game {(seen ? "saw" : "did not see")} a left click";
    }

    static string Screen()
    {
        var lines = new List<string>();
        foreach (var d in GUI.Drawn)
            lines.Add(d.Image != null ? $"icon {Q(d.Image)}" + (string.IsNullOrEmpty(d.Tooltip) ? "" : $" tip {Q(d.Tooltip)}")
                : d.Kind == "button" ? $"button {Q(d.Text)}" + (d.Picked ? " (picked)" : "") + (d.Enabled ? "" : " (disabled)")
                : d.Kind == "toggle" ? $"toggle {Q(d.Text)} ({(d.On ? "on" : "off")})" + (d.Enabled ? "" : " (disabled)")
                : string.IsNullOrEmpty(d.Text) ? null : $"{d.Kind} {Q(d.Text)}");
        foreach (var t in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
        {
            var canvas = t.GetComponentInParent<Canvas>();
            if (t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text) && canvas != null && canvas.isActiveAndEnabled)
                lines.Add($"canvas text {Q(t.text)}");
        }

        lines.RemoveAll(l => l == null);
        return lines.Count == 0 ? "(nothing on screen)" : string.Join("\n", lines);
    }

    static string Where()
    {
        var (p, e) = (World.Player.transform.position, World.Player.transform.eulerAngles);
        return $"at {F(p.x)} {F(p.y)} {F(p.z)}, yaw {F(Signed(e.y))}, pitch {F(Signed(e.x))}, roll {F(Signed(e.z))}, " +
               $"{(World.Focus.IsFocus ? "seated" : "standing")}, camera {(World.Movement.CameraDrifting ? "drifting" : "still")}";
    }

    static float Signed(float angle) => Mathf.Repeat(angle + 180, 360) - 180;

    static string Lobby(ulong id)
    {
        SteamHost.EnterLobby(id);
        MonoSingleton<MultiplayerManager>.I.LobbyCode = id == 0 ? "" : id.ToString();
        return id == 0 ? "in no lobby" : $"in lobby {id}";
    }

    // player ID NAME [X Y Z [YAW]]; the name may have spaces.
    static string Player(ulong id, string[] rest)
    {
        var count = new[] { 4, 3 }.FirstOrDefault(c => rest.Length > c && rest[^c..].All(x => Number(x, out _)));
        var name = string.Join(" ", rest[..^count]);
        var joined = SteamHost.AddMember(id, name);
        var note = SteamHost.Lobby == 0 ? " (you're in no lobby: lobby ID puts you in one)" : "";
        if (count == 0) return $"{name} ({id}) is {(joined ? "now " : "")}with you, {(World.Despawn(id) ? "no longer" : "not")} spawned{note}";

        var v = rest[^count..].Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        var moved = World.PlayerOf(id) != null;
        World.Spawn(id, name, new Vector3(v[0], v[1], v[2]), count == 4 ? v[3] : 0);
        return $"{name} ({id}) {(moved ? "moved" : "spawned")} at {F(v[0])} {F(v[1])} {F(v[2])}{note}";
    }
}
