using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DeskSwarm;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also the Harmony ID and the config file's name, so changing it starts a fresh config.
    /// This GUID is also the Harmony id and names BepInEx's config file, so changing it loses saved
    /// settings.
    /// </summary>
    public const string PluginGuid = "cylatec.ontogether.deskswarm";
    public const string PluginName = "Desk Swarm";
    public const string PluginVersion = "0.3.0";

    internal static ManualLogSource Log;
    internal static Settings Settings;

    void Awake()
    {
        Log = Logger;
        Settings = new Settings(Config);

        // Applies every HarmonyPatch class in this assembly, including the input and focus
        // patches.
        // Patches are applied before the controller exists, so patch code must cope with a null
        // Instance.
        new Harmony(PluginGuid).PatchAll();
        OnTogetherMods.Shared.IconBar.Patch();

        // The controller is a Component, so it needs a GameObject to live on. hideFlags keeps it out of the hierarchy window.
        _host = new GameObject("DeskSwarm");
        _host.hideFlags = HideFlags.HideAndDontSave;
        // Keeps the controller alive across scene loads.
        // The host survives scene loads and lives as long as the plugin does.
        DontDestroyOnLoad(_host);
        _host.AddComponent<SwarmController>();
        ShellCommands.Register();

        Log.LogInfo($"{PluginName} {PluginVersion} loaded. Press {Settings.WindowKey.Value} to open its window.");
    }
}
