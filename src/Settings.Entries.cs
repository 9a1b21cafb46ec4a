using BepInEx.Configuration;
using UnityEngine;

namespace DeskSwarm;

/// <summary>
/// Every setting and its config entry in BepInEx's config file, in one place.
/// </summary>
internal sealed partial class Settings
{
    /// <summary>Shows or hides the swarm window.</summary>
    public readonly ConfigEntry<KeyCode> WindowKey;

    /// <summary>Takes off / stops flying. None by default.</summary>
    public readonly ConfigEntry<KeyCode> FlyKey;

    /// <summary>Flies up while you're flying your desk.</summary>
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
}
