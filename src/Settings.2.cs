using BepInEx.Configuration;
using UnityEngine;

namespace DeskSwarm;

/// <summary>
/// Every setting and its config entry in BepInEx's config file, in one place.
/// </summary>
internal sealed class Settings
{
    /// <summary>Shows or hides the swarm window.</summary>
    public readonly ConfigEntry<KeyCode> WindowKey;

    /// <summary>Takes off / stops flying. None by default.</summary>
    public readonly ConfigEntry<KeyCode> FlyKey;

    /// <summary>Flies up / down while you're flying your desk.</summary>
    public readonly ConfigEntry<KeyCode> UpKey;

    /// <summary>
    /// Flies down while you're flying your desk.
    /// </summary>
    public readonly ConfigEntry<KeyCode> DownKey;

    /// <summary>Forward/right speed, in metres per second.</summary>
    public readonly ConfigEntry<float> FlySpeed;

    /// <summary>Up/down speed, in metres per second.</summary>
    public readonly ConfigEntry<float> ClimbSpeed;

    /// <summary>Tips the desk into the way it's flying, like a drone.</summary>
    public readonly ConfigEntry<bool> Tilt;

    /// <summary>The formation a swarm starts with.</summary>
    public readonly ConfigEntry<Formation> StartFormation;

    /// <summary>
    /// Shows a short notice at the top of the screen when someone joins or leaves your swarm.
    /// </summary>
    public readonly ConfigEntry<bool> ShowNotices;

    /// <summary>Shows a flying-desk icon; clicking it opens the window, right-clicking it
    /// takes off / stops flying.</summary>
    public readonly ConfigEntry<bool> ShowIcon;
    /// <summary>
    /// Logs every swarm message and flight change. Sent messages are logged only while this is on.
    /// </summary>
    public readonly ConfigEntry<bool> DebugLog;

    public Settings(ConfigFile config)
    {
        // Section and key names are what's stored in the config file. Renaming either drops the
        // saved value.
        WindowKey = config.Bind("Keys", "WindowKey", KeyCode.F11,
            "Shows or hides the Desk Swarm window.");
        // With None the key never fires, so flight starts only from the window or the icon.
        FlyKey = config.Bind("Keys", "FlyKey", KeyCode.None,
            "Takes off or stops flying while you're sitting at your desk. "
            + "None by default: use the window's button or right-click the icon.");
        // Space is also the game's default stand-up key. InputPatch hides that press while flying
        // only when the two keys match.
        UpKey = config.Bind("Keys", "UpKey", KeyCode.Space,
            "Flies up while you're flying your desk. While you fly, this key doesn't stand you up: stop flying first.");
        DownKey = config.Bind("Keys", "DownKey", KeyCode.LeftShift,
            "Flies down while you're flying your desk.");

        // BepInEx clamps values outside 1 to 20, so an edited 50 loads as 20.
        FlySpeed = config.Bind("Flying", "FlySpeed", 6f,
            new ConfigDescription("How fast your desk flies with the movement keys, in metres per second.",
                new AcceptableValueRange<float>(1f, 20f)));
        // This range is 0.5 to 10, with out-of-range values clamped the same way.
        ClimbSpeed = config.Bind("Flying", "ClimbSpeed", 3f,
            new ConfigDescription("How fast your desk flies up and down, in metres per second.",
                new AcceptableValueRange<float>(0.5f, 10f)));
        Tilt = config.Bind("Flying", "Tilt", true,
            "Tip the desk a little into the way it's flying, like a drone. Everyone sees it.");

        StartFormation = config.Bind("Swarm", "StartFormation", Formation.Ring,
            "The formation a swarm you start begins with. You can change it in the window.");

        ShowNotices = config.Bind("Display", "ShowNotices", true,
            "Show a short message at the top of the screen when someone joins or leaves your swarm, and so on.");
        ShowIcon = config.Bind("Display", "ShowIcon", true,
            "Show a flying desk icon in the row of mod icons at the bottom-right. "
            + "Clicking it does what WindowKey does, and right-clicking it takes off or stops flying.");

        DebugLog = config.Bind("Debug", "DebugLog", false,
            "Write every swarm message and flight change to the BepInEx log.");
    }
}
