using System;
using HarmonyLib;
using UnityEngine;

namespace DeskSwarm;

/// <summary>Keeps the mod's keys and the mouse over its window away from the game's input manager.</summary>
/// <remarks>
/// While we fly, a press of the stand-up key that's also bound to flying up or down is hidden from
/// the game, so it doesn't stand the desk up. Clicks over the window don't reach the world either.
/// </remarks>
[HarmonyPatch(typeof(InputManager), "Update")]
static class InputPatch
{
    /// <summary>
    /// Runs after the game's Update has set the flags, so clearing them here wins for this frame.
    /// </summary>
    static void Postfix(InputManager __instance)
    {
        // Clicks over the mod's window don't reach the game.
        // A click on the window isn't a click in the world.
        if (SwarmController.IsMouseOverWindow)
        {
            SetMouse0Down(__instance, false);
        }

        // The window-click check above runs even when we aren't piloting.

        // While piloting, the up or down key must not also stand you up when it shares the
        // game's stand-up key.
        if (Flight.IsPiloting && __instance.IsSpaceKeyDown)
        {
            var standUp = Game.StandUpKey();
            var settings = Plugin.Settings;

            // Only when the stand-up key is one of the flying keys, and nothing has locked the input.
            if (settings.UpKey.Value == standUp || settings.DownKey.Value == standUp)
            {
                // Left alone while the game's input is locked.
                // While input is locked, the game's own space press is left untouched.
                if (MonoSingleton<TaskManager>.I.LockState == LockState.Unlocked)
                {
                    SetSpaceDown(__instance, false);
                }
            }
        }
    }

    /// <summary>The manager's own property setters, which aren't public.</summary>
    static Action<InputManager, bool> Setter(string property)
    {
        // Resolved once when the class initialises.
        return (Action<InputManager, bool>)Delegate.CreateDelegate(
            typeof(Action<InputManager, bool>),
            AccessTools.PropertySetter(typeof(InputManager), property));
    }

    /// <summary>
    /// Both setters are bound once when the class loads, not on every frame.
    /// </summary>
    static readonly Action<InputManager, bool> SetMouse0Down = Setter(nameof(InputManager.IsMouseButton0Down));
    static readonly Action<InputManager, bool> SetSpaceDown = Setter(nameof(InputManager.IsSpaceKeyDown));
}
