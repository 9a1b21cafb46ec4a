using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DeskSwarm;

/// <summary>
/// Entry point: reads the settings, applies the patches and creates the host object the swarm
/// lives on.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// This GUID is also the Harmony id and names BepInEx's config file, so changing it loses saved
    /// settings.
    /// </summary>
    public const string PluginGuid = "cylatec.ontogether.deskswarm";
    public const string PluginName = "Desk Swarm";
    public const string PluginVersion = "0.1.0";

    internal static ManualLogSource Log;
    internal static Settings Settings;

    private GameObject _host;

    private void Awake()
    {
        Log = Logger;
        Settings = new Settings(Config);

        // Patches are applied before the controller exists, so patch code must cope with a null
        // Instance.
        new Harmony(PluginGuid).PatchAll();
        OnTogetherMods.Shared.IconBar.Patch();

        // The host survives scene loads and lives as long as the plugin does.
        _host = new GameObject("DeskSwarm") { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(_host);
        _host.AddComponent<SwarmController>();

        Log.LogInfo($"{PluginName} {PluginVersion} loaded. Press {Settings.WindowKey.Value} to open its window.");
    }

    private void OnDestroy()
    {
        if (_host != null) UnityEngine.Object.Destroy(_host);
    }
}
