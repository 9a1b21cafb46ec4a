using HarmonyLib;
using PurrNet;

namespace DeskSwarm;

/// <summary>Hears the game picking a desk, whichever way it happened.</summary>
/// <remarks>
/// Tells the swarm when our own desk takes focus.
/// </remarks>
[HarmonyPatch(typeof(PlayerFocusController), "SetFocus")]
static class SetFocusPatch
{
    static void Postfix(PlayerFocusController __instance)
    {
        try
        {
            // Only the local player's own controller counts.
            // Only our own desk reports. Instance can be null before the controller exists.
            if (__instance.isOwner)
            {
                SwarmController.Instance?.OnFocusPicked();
            }
        }
        catch (System.Exception e)
        {
            // Logged and swallowed, so the game's SetFocus finishes regardless.
            // The error is logged and not thrown back into the game's SetFocus.
            Plugin.Log.LogError(e);
        }
    }
}
