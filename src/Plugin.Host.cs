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
public partial class Plugin : BaseUnityPlugin
{
    private GameObject _host;

    private void OnDestroy()
    {
        if (_host != null) UnityEngine.Object.Destroy(_host);
    }
}
