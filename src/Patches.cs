using System;
using HarmonyLib;
using UnityEngine;

namespace DeskSwarm;

/// <summary>
/// While we fly, a press of the stand-up key that's also bound to flying up or down is hidden from
/// the game, so it doesn't stand the desk up. Clicks over the window don't reach the world either.
/// </summary>
[HarmonyPatch(typeof(InputManager), "Update")]
internal static class InputPatch
{
    /// <summary>
    /// Both setters are bound once when the class loads, not on every frame.
    /// </summary>
    private static readonly Action<InputManager, bool> SetSpaceDown = Setter("IsSpaceKeyDown");
    private static readonly Action<InputManager, bool> SetMouse0Down = Setter("IsMouseButton0Down");

    private static void Postfix(InputManager __instance)
    {
        // A click on the window isn't a click in the world.
        if (SwarmController.IsMouseOverWindow)
            SetMouse0Down(__instance, false);

        // The window-click check above runs even when we aren't piloting.
        if (!Flight.IsPiloting || !__instance.IsSpaceKeyDown) return;

        // Only when the stand-up key is one of the flying keys, and nothing has locked the input.
        KeyCode standUp = Game.StandUpKey();
        var settings = Plugin.Settings;
        if (settings.UpKey.Value != standUp && settings.DownKey.Value != standUp) return;
        // While input is locked, the game's own space press is left untouched.
        if (MonoSingleton<TaskManager>.I.LockState != LockState.Unlocked) return;

        SetSpaceDown(__instance, false);
    }

    private static Action<InputManager, bool> Setter(string property)
    {
        var set = AccessTools.PropertySetter(typeof(InputManager), property);
        return (Action<InputManager, bool>)Delegate.CreateDelegate(typeof(Action<InputManager, bool>), set);
    }
}

/// <summary>
/// Tells the swarm when our own desk takes focus.
/// </summary>
[HarmonyPatch(typeof(PlayerFocusController), "SetFocus")]
internal static class SetFocusPatch
{
    private static void Postfix(PlayerFocusController __instance)
    {
        try
        {
            // Only our own desk reports. Instance can be null before the controller exists.
            if (__instance.isOwner) SwarmController.Instance?.OnFocusPicked();
        }
        catch (Exception ex)
        {
            // The error is logged and not thrown back into the game's SetFocus.
            Plugin.Log.LogError(ex);
        }
    }
}
