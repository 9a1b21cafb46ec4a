using System.Collections.Generic;
using OnTogetherMods.Shared;
using Steamworks;

namespace DeskSwarm;

// One swarm: the desks that come with a leader.
internal sealed class Swarm
{
    public ulong Leader;
    public readonly List<ulong> Members = new List<ulong>();
    public Formation Formation;
    public bool Through; // The leader's choice to fly through buildings.
    /// <summary>
    /// Spacing multiplier, shown as 1.0x; the window steps it by 0.2.
    /// </summary>
    public float Spread = 1f;
}
