using System.Collections.Generic;
using OnTogetherMods.Shared;
using Steamworks;

namespace DeskSwarm;

/// <summary>One swarm: who leads it, in what formation, and who follows in what order.</summary>
// One swarm: the desks that come with a leader.
internal sealed class Swarm
{
    public ulong Leader;
    /// <summary>Followers in spot order.</summary>
    public readonly List<ulong> Members = new List<ulong>();
    public Formation Formation;
    public bool Through; // The leader's choice to fly through buildings.
    /// <summary>
    /// Spacing multiplier, shown as 1.0x; the window steps it by 0.2.
    /// Spread is a multiplier kept within MinSpread and MaxSpread and sent on the wire as tenths.
    /// </summary>
    public float Spread = 1f;
}
