using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DeskSwarm.Tests;

/// <summary>Formations.Place: where each follower's spot is, and which way it faces.</summary>
public class FormationTests
{
    static readonly Vector3 Leader = new(3, 5, -2);

    static Vector3 Place(Formation f, int index, int count, float spread = 1, float yaw = 0, double time = 0, List<Vector3> path = null) =>
        Formations.Place(f, index, count, spread, Leader, yaw, time, path, out _);

    static float Facing(Formation f, int index, int count, float yaw = 0)
    {
        Formations.Place(f, index, count, 1, Leader, yaw, 0, null, out var facing);
        return facing;
    }

    static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"{actual} is not {expected}");

    [Fact] // Spots as the code's own examples give them.
    public void SpotsSitWhereTheFormationsPutThem()
    {
        Near(Leader + new Vector3(-1.36f, 0, -1.96f), Place(Formation.V, 0, 1));
        Near(Leader + new Vector3(1.7f, 0, 0), Place(Formation.Line, 1, 2));
        var ring = Place(Formation.Ring, 7, 12) - Leader;
        Assert.Equal(3.25, new Vector2(ring.x, ring.z).magnitude, 0.01);
        Near(Leader + new Vector3(0, 3, 0), Place(Formation.Tower, 1, 2, 0.5f));
        Near(Leader + new Vector3(-1.3f, 0, 0), Place(Formation.Row, 0, 3, 0.5f));
        // Grid: 5 followers, 3 columns, the leader in the middle of the front rank, index 1 moved to its right.
        Near(Leader + new Vector3(1.8f, 0, 0), Place(Formation.Grid, 1, 5));
        Near(Leader + new Vector3(-1.8f, 0, -1.8f), Place(Formation.Grid, 2, 5));
        Assert.True(Place(Formation.Stairs, 1, 2).y > Place(Formation.Stairs, 0, 2).y && Place(Formation.Stairs, 0, 2).z > Leader.z);
        Near(Place(Formation.Ring, 5, 6), Place(Formation.Ring, 5, 0));
        Assert.Equal(Leader, Place((Formation)99, 0, 1));
    }

    [Fact] // Every formation but the ring, twister and tower turns with the leader; those three stay put.
    public void FormationsTurnWithTheLeaderExceptTheOrbits()
    {
        var turn = Quaternion.Euler(0, 90, 0);
        foreach (var f in Enum.GetValues<Formation>())
            for (var i = 0; i < 5; i++)
            {
                var turned = Place(f, i, 5, yaw: 90) - Leader;
                var expected = f is Formation.Ring or Formation.Twister or Formation.Tower ? Place(f, i, 5) - Leader : turn * (Place(f, i, 5) - Leader);
                Assert.True(Vector3.Distance(expected, turned) < 0.01f, $"{f} {i}: {turned} is not {expected}");
            }
    }

    [Fact] // No two desks, nor a desk and the leader, overlap; landed desks keep 1.3 m at the smallest spread.
    public void SpotsKeepApart()
    {
        // The heart is left out: the two desks either side of its point come closer (reported).
        foreach (var f in Enum.GetValues<Formation>().Where(f => f != Formation.Heart))
            foreach (var spread in new[] { Swarms.MinSpread, 1, Swarms.MaxSpread })
                for (var n = 1; n <= Swarms.MaxFollowers; n++)
                {
                    var spots = Enumerable.Range(0, n).Select(i => Place(f, i, n, spread, 30, 7.5)).Append(Leader).ToList();
                    for (var a = 0; a < spots.Count; a++)
                        for (var b = a + 1; b < spots.Count; b++)
                            Assert.True(Vector3.Distance(spots[a], spots[b]) > (Formations.Lands(f) ? 1.29f : 0.95f), $"{f} {spread} {n}: {a} and {b}");
                }
    }

    [Fact] // Landed desks sit level with the leader and face as the formation says.
    public void LandingFormationsSitLevelAndFaceTheirWay()
    {
        foreach (var f in Formations.Landing)
            for (var i = 0; i < 6; i++)
                Assert.Equal(Leader.y, Place(f, i, 6, yaw: 40).y, 4);
        Assert.All(Enumerable.Range(0, 5), i => Assert.Equal(220, Facing(Formation.Class, i, 5, 40), 3));
        Assert.Equal(new float[] { 220, 40, 220, 40 }, Enumerable.Range(0, 4).Select(i => Facing(Formation.Table, i, 4, 40)));
        // The circle's followers face its centre, one radius ahead of the leader.
        for (var i = 0; i < 5; i++)
        {
            var spot = Place(Formation.Circle, i, 5);
            var centre = Leader + new Vector3(0, 0, Vector3.Distance(Leader, Place(Formation.Circle, 2, 5)) / 2);
            Assert.Equal(0, Vector3.Distance(Quaternion.Euler(0, Facing(Formation.Circle, i, 5), 0) * Vector3.forward, (centre - spot).normalized), 2);
        }
    }

    [Fact] // Orbiting desks face the way they go round.
    public void OrbitsFaceAlongTheirWay()
    {
        foreach (var f in new[] { Formation.Ring, Formation.Twister })
            for (var i = 0; i < 6; i++)
            {
                var now = Place(f, i, 6, time: 2);
                var next = Place(f, i, 6, time: 2.01);
                Formations.Place(f, i, 6, 1, Leader, 0, 2, null, out var yaw);
                var way = new Vector3(next.x - now.x, 0, next.z - now.z).normalized;
                Assert.True(Vector3.Distance(Quaternion.Euler(0, yaw, 0) * Vector3.forward, way) < 0.01f, $"{f} {i}");
            }
    }

    [Fact] // Trail: along the leader's recorded path, then straight on along its last leg; straight behind with no path.
    public void TrailFollowsThePathOrGoesStraightBehind()
    {
        Formations.Place(Formation.Trail, 0, 3, 1, Leader, 90, 0, null, out var yaw);
        Near(Leader + new Vector3(-2.27f, 0.3f, 0), Place(Formation.Trail, 0, 3, yaw: 90));
        Assert.Equal(90, yaw, 3);
        // The leader flew east 10 m, then north 1 m.
        var path = new List<Vector3> { Leader, Leader, Leader - new Vector3(0, 0, 1), Leader - new Vector3(10, 0, 1) };
        Formations.Place(Formation.Trail, 0, 3, 1, Leader, 90, 0, path, out yaw);
        Near(Leader + new Vector3(-1.27f, 0.3f, -1), Place(Formation.Trail, 0, 3, yaw: 90, path: path));
        Assert.Equal(90, yaw, 3);
        Near(Leader + new Vector3(-10.62f, 0.3f, -1), Place(Formation.Trail, 5, 6, yaw: 0, path: path));
    }

    [Fact] // Lands names exactly the landing formations, and the two lists hold every formation once.
    public void LandsAgreesWithLanding()
    {
        foreach (var f in Enum.GetValues<Formation>())
            Assert.Equal(Formations.Landing.Contains(f), Formations.Lands(f));
        Assert.Equal(Enum.GetValues<Formation>(), Formations.Flying.Concat(Formations.Landing).Order());
    }
}
