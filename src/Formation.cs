namespace DeskSwarm;

/// <summary>The shapes a swarm flies or lands in: those in <see cref="Formations.Flying"/>, then those in <see cref="Formations.Landing"/>.</summary>
/// <remarks>The config stores it by name, so a renamed member resets StartFormation to its default.</remarks>
internal enum Formation
{
    Ring, V, Line, Tower, Trail, Heart, Wheel, Twister, Wave, Stairs,
    Row, Class, Circle, Table, Grid,
}
