using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeskSwarm.Tests;

/// <summary>What the start does, for one test: a fresh config folder, world and plugin, and typed lines.</summary>
sealed class Start : IDisposable
{
    readonly StringWriter _out = new();
    readonly Host _host;
    readonly string _folder = Path.Combine(Path.GetTempPath(), "deskswarm-tests-" + Guid.NewGuid().ToString("N"));

    /// <param name="config">The config file's text before the plugin loads, if any.</param>
    public Start(string config = null)
    {
        Directory.CreateDirectory(_folder);
        if (config != null) File.WriteAllText(ConfigFile, config);
        BepInEx.Paths.ConfigPath = _folder;
        // The plugin's statics outlive a plugin; a fresh game starts them empty.
        typeof(Flight).GetProperty(nameof(Flight.IsPiloting)).SetValue(null, false);
        Static<IDictionary>(typeof(Game), "NameTags").Clear();
        Static<IDictionary>(typeof(OnTogetherMods.Shared.IconBar), "Drawn").Clear();
        AppDomain.CurrentDomain.SetData("OnTogetherMods.IconBar", null);
        AppDomain.CurrentDomain.SetData("OnTogetherMods.PanelStack", null);
        World.Build();
        _host = new Host(_out);
        _host.Load(typeof(Plugin));
    }

    public string ConfigFile => Path.Combine(_folder, Plugin.PluginGuid + ".cfg");
    public string Config => File.ReadAllText(ConfigFile);
    public string Log => _out.ToString();
    public static Vector3 At => World.Player.transform.position;

    /// <summary>Runs typed lines and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        var from = _out.GetStringBuilder().Length;
        foreach (var line in lines) _host.Line(line);
        return _out.ToString()[from..];
    }

    public string Screen() => Run("screen");

    /// <summary>In lobby 900 with Ann (222) standing at (0, 6, 10).</summary>
    public string Lobby(string ann = "Ann 0 6 10") => Run("lobby 900", "player 222 " + ann, "wait 1");

    /// <summary>Joins Ann's swarm, which then lists us in this formation.</summary>
    public string Follow(string swarm = "V 10") =>
        Run("say 222 OTDS1 SWARM V 10", "wait 0.1", "swarm join ann", $"say 222 OTDS1 SWARM {swarm} 111", "wait 0.1");

    /// <summary>
    /// Clicks the control drawn last frame whose text, trimmed, is this, with the calls the host's click makes
    /// (its typed words lose the switch's leading space).
    /// </summary>
    public void Click(string text)
    {
        var r = GUI.Drawn.Last(d => d.Kind is "button" or "toggle" && d.Text.Trim() == text).Rect;
        Input.SetMouse(new Vector2(r.center.x, UnityEngine.Screen.height - r.center.y));
        Frames.Run(1);
        Input.SetMouseButton(0, true);
        Frames.Run(1);
        Input.SetMouseButton(0, false);
        Frames.Run(1);
    }

    public static T Static<T>(Type type, string name) =>
        (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    public void Dispose() => Directory.Delete(_folder, true);
}
