using HarmonyLib;
using PurrNet;

namespace DeskSwarm;

/// <summary>Hears the game picking a desk, whichever way it happened.</summary>
[HarmonyPatch(typeof(PlayerFocusController), "SetFocus")]
static class SetFocusPatch
{
    static void Postfix(PlayerFocusController __instance)
    {
        try
        {
            // Only the local player's own controller counts.
            if (__instance.isOwner)
            {
                SwarmController.Instance?.OnFocusPicked();
            }
        }
        catch (System.Exception e)
        {
            // Logged and swallowed, so the game's SetFocus finishes regardless.
            Plugin.Log.LogError(e);
        }
    }
}
