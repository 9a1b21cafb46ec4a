using BepInEx.Configuration;
using UnityEngine;

namespace DeskSwarm;

/// <summary>All configuration.</summary>
internal sealed partial class Settings
{
    /// <summary>Flies through buildings, never down through ground or water; followers take the leader's.</summary>
    public readonly ConfigEntry<bool> ThroughBuildings;

    public Settings(ConfigFile config)
    {
        // Section and key names are what the config file stores. Renaming one loses the saved
        // value.
        // Section and key names are what's stored in the config file. Renaming either drops the
        // saved value.
        WindowKey = config.Bind("Keys", "WindowKey", KeyCode.F11,
            $"Shows or hides the {Plugin.PluginName} window.");

        // None leaves the key unbound.
        // With None the key never fires, so flight starts only from the window or the icon.
        FlyKey = config.Bind("Keys", "FlyKey", KeyCode.None,
            "Takes off or stops flying while you're sitting at your desk. None by default: " +
            "use the window's button or right-click the icon.");

        // When this or DownKey equals the game's stand-up key, InputPatch suppresses standing up
        // while piloting.
        // Space is also the game's default stand-up key. InputPatch hides that press while flying
        // only when the two keys match.
        UpKey = config.Bind("Keys", "UpKey", KeyCode.Space,
            "Flies up while you're flying your desk. While you fly, this key doesn't stand " +
            "you up: stop flying first.");

        DownKey = config.Bind("Keys", "DownKey", KeyCode.LeftShift,
            "Flies down while you're flying your desk.");

        // BepInEx keeps the value within the acceptable range.
        // BepInEx clamps values outside 1 to 20, so an edited 50 loads as 20.
        FlySpeed = config.Bind("Flying", "FlySpeed", 6f,
            new ConfigDescription("How fast your desk flies with the movement keys, in metres per second.",
                new AcceptableValueRange<float>(1, 20)));

        // This range is 0.5 to 10, with out-of-range values clamped the same way.
        ClimbSpeed = config.Bind("Flying", "ClimbSpeed", 3f,
            new ConfigDescription("How fast your desk flies up and down, in metres per second.",
                new AcceptableValueRange<float>(0.5f, 10)));

        Tilt = config.Bind("Flying", "Tilt", true,
            "Tip the desk a little into the way it's flying, like a drone. Everyone sees it.");

        ThroughBuildings = config.Bind("Flying", "ThroughBuildings", true,
            "Fly through bridges, buildings and everything else on the islands, but never down " +
            "through the ground or water. Off: you can't fly down through anything, so you can " +
            "land on roofs and bridges. While you lead a swarm, your followers fly the same way. " +
            "Also a switch in the window.");

        // Stored by the enum member's name, so renaming a member resets this to its default.
        StartFormation = config.Bind("Swarm", "StartFormation", Formation.Ring,
            "The formation a swarm you start begins with. You can change it in the window.");

        ShowNotices = config.Bind("Display", "ShowNotices", true,
            "Show a short message at the top of the screen when someone joins or leaves your " +
            "swarm, and so on.");

        ShowIcon = config.Bind("Display", "ShowIcon", true,
            $"Show a flying desk icon in the row of mod icons at the bottom-right. Clicking it " +
            $"does what {nameof(WindowKey)} does, and right-clicking it takes off or stops flying.");

        DebugLog = config.Bind("Debug", "DebugLog", false,
            "Write every swarm message and flight change to the BepInEx log.");
    }
}
