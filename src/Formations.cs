using System;
using System.Collections.Generic;
using UnityEngine;

namespace DeskSwarm;

/// <summary>Where followers sit around their leader.</summary>
/// <remarks>
/// Every formation depends only on the slot's index, the count, the leader's place and heading, a spread,
/// a shared clock and, for the trail, the leader's path, so each follower works out its own slot.
/// </remarks>
internal static class Formations
{
    /// <summary>Seat spacing at 100%, in metres.</summary>
    const float Spacing = 1.7f;

    const float OrbitSpeed = 1;

    /// <summary>Path kept beyond what this swarm needs, in metres.</summary>
    const float PathSpare = 6;

    /// <summary>Desks per turn of the twister.</summary>
    const int TwisterPerTurn = 6;

    /// <summary>How fast the twister turns, in radians per second.</summary>
    const float TwisterSpin = 0.5f;

    /// <summary>How long one crest takes to travel the wave, in seconds.</summary>
    const double WaveSeconds = 3;

    /// <summary>How many spacings wide the wave is.</summary>
    const float WaveDesks = 6;

    /// <summary>How far the wave lifts desks, in metres.</summary>
    const float WaveHeight = 1;

    /// <summary>Scales the V's sweep, the stairs' rise and the circle's clearance.</summary>
    const float DeskFront = 0.8f;

    /// <summary>Samples across one beat of the heart, to measure its outline against its parameter.</summary>
    const int HeartSamples = 256;

    /// <summary>The smallest heart scale, per unit of spread.</summary>
    const float HeartSmallest = 0.15f;

    /// <summary>
    /// Cumulative outline lengths of the heart, null until the first heart placement builds them.
    /// </summary>
    static float[] _heartLengths;

    /// <summary>Formations that fly.</summary>
    public static readonly Formation[] Flying =
    {
        Formation.Ring, Formation.V, Formation.Line, Formation.Tower, Formation.Trail,
        Formation.Heart, Formation.Wheel, Formation.Twister, Formation.Wave, Formation.Stairs,
    };

    /// <summary>Formations they all set down in together.</summary>
    public static readonly Formation[] Landing =
    {
        Formation.Row, Formation.Class, Formation.Circle, Formation.Table, Formation.Grid,
    };

    /// <summary>Whether a follower settles into their own slot instead of flying to it.</summary>
    public static bool Lands(Formation formation)
    {
        // Must name the same formations as Landing, or a listed landing formation would be flown
        // to instead.
        return formation is Formation.Row or Formation.Class or Formation.Circle or Formation.Table or Formation.Grid;
    }

    /// <summary>Where slot <paramref name="index"/> belongs right now, and which way that desk should face.</summary>
    /// <param name="count">How many slots there are in all. Raised to at least <paramref name="index"/> + 1.</param>
    /// <param name="spread">Scales every slot's distance from the leader.</param>
    /// <param name="leader">Where the leader's desk is right now.</param>
    /// <param name="leaderYaw">Which way the leader's desk faces, in degrees.</param>
    /// <param name="time">Seconds on a clock everyone agrees on. Drives the ring, wheel, twister and wave.</param>
    /// <param name="path">Where the leader has been flying, most recent first. Only <see cref="Formation.Trail"/> reads it.</param>
    /// <param name="yaw">Which way <paramref name="index"/>'s desk faces, in degrees.</param>
    public static Vector3 Place(
        Formation formation,
        int index,
        int count,
        float spread,
        Vector3 leader,
        float leaderYaw,
        double time,
        List<Vector3> path,
        out float yaw)
    {
        // Keeps index / count below 1 and count at least 1, so no formation divides by zero or
        // doubles up a slot.
        count = Mathf.Max(count, index + 1);

        var spacing = Spacing * spread;
        var heading = Quaternion.Euler(0, leaderYaw, 0);
        yaw = leaderYaw;

        // The floors keep landed desks from overlapping at small spreads: at spread 0.5, row is
        // 1.3 m, not 0.75 m.
        var row = Mathf.Max(1.3f, 1.5f * spread);
        var pitch = Mathf.Max(1.5f, 1.8f * spread);
        var depth = Mathf.Max(1.8f, 2.2f * spread);

        switch (formation)
        {
        case Formation.Ring:
        {
            // The circumference grows to count * spacing so neighbours stay one spacing apart: 12
            // desks at spread 1 give 12 * 1.7 / 2π ≈ 3.25 m.
            var radius = Mathf.Max(2.6f * spread, count * spacing / (2 * Mathf.PI));
            // Turning at 1 / radius radians per second moves every ring desk at 1 m/s, whatever
            // its size.
            var angle = 2 * Mathf.PI * index / count + Spin(time, OrbitSpeed / radius);
            var offset = new Vector3(radius * Mathf.Sin(angle), 1, radius * Mathf.Cos(angle));

            yaw = RoundYaw(angle);
            return leader + offset;
        }
        case Formation.V:
        {
            // Even indices go left and odd ones right, one rank further back per pair: at spread
            // 1, index 0 sits at x -1.36, z -1.96.
            var side = index / 2 + 1;
            var direction = index % 2 == 0 ? -1 : 1;
            var offset = new Vector3(direction * side * spacing * DeskFront, 0, -(0.6f + side * spacing * DeskFront));

            return leader + heading * offset;
        }
        case Formation.Line:
        {
            var offset = new Vector3(Beside(index) * spacing, 0, 0);
            return leader + heading * offset;
        }
        case Formation.Tower:
        {
            // The 1.5 m floor keeps stacked desks from overlapping at small spreads.
            var gap = Mathf.Max(1.5f, Spacing * spread);
            return leader + Vector3.up * (gap * (index + 1));
        }
        case Formation.Trail:
            // The 1.1 factor here and in PathNeeded must match, or the last desks run off the kept
            // path.
            return AlongPath(leader, leaderYaw, path, (index + 1) * spacing * 1.1f + 0.4f, out yaw)
                 + Vector3.up * 0.3f;

        case Formation.Heart:
        {
            // Sizes the heart so its outline is count * spacing long, one spacing between
            // neighbours along the curve.
            var size = Mathf.Max(HeartSmallest * spread, count * spacing / HeartLength);
            var point = HeartPoint(index / (float)count);
            // The curve's lowest point is at y 0, so the heart stands upright 2.5 m above the
            // leader, across the leader's heading.
            var offset = new Vector3(point.x * size, 2.5f + point.y * size, 0);

            return leader + heading * offset;
        }
        case Formation.Wheel:
        {
            var radius = Mathf.Max(2.4f * spread, count * spacing / (2 * Mathf.PI));
            var angle = 2 * Mathf.PI * index / count + Spin(time, OrbitSpeed / radius);
            // The wheel stands upright across the heading, its bottom 2.2 m and its top 2.2 + 2 *
            // radius above the leader.
            var offset = new Vector3(radius * Mathf.Sin(angle), 2.2f + radius * (1 + Mathf.Cos(angle)), 0);

            return leader + heading * offset;
        }
        case Formation.Twister:
        {
            // Each desk sits 0.3 * spread further out and one climb higher, so the spiral widens
            // as it rises.
            var radius = Mathf.Max(2, 2.2f * spread) + 0.3f * spread * index;
            var climb = Mathf.Max(0.5f, 0.65f * spread);
            // Unlike the ring, the twister turns at a fixed rate, so wider turns move faster.
            var angle = 2 * Mathf.PI * index / TwisterPerTurn + Spin(time, TwisterSpin);
            var offset = new Vector3(radius * Mathf.Sin(angle), 1 + climb * index, radius * Mathf.Cos(angle));

            yaw = RoundYaw(angle);
            return leader + offset;
        }
        case Formation.Wave:
        {
            var side = Beside(index) * spacing;
            // The clock is divided and wrapped as a double before the cast. Each desk lags by its
            // sideways distance over six spacings, so the crest travels toward +x.
            var phase = (float)(time / WaveSeconds % 1) - side / (WaveDesks * spacing);
            var height = 2 + WaveHeight * Mathf.Sin(2 * Mathf.PI * phase);
            var offset = new Vector3(side, height, 0);

            return leader + heading * offset;
        }
        case Formation.Stairs:
        {
            var tread = Mathf.Max(1.4f, 1.6f * spread);
            var step = Mathf.Max(0.6f, DeskFront * spread);
            // Positive z is ahead of the leader, so the stairs climb forward and up.
            var offset = new Vector3(0, step * (index + 1), 1.2f + tread * (index + 1));

            return leader + heading * offset;
        }

        case Formation.Row:
        {
            var offset = new Vector3(Beside(index) * row, 0, 0);
            return leader + heading * offset;
        }
        case Formation.Class:
        {
            // Rows about twice as wide as they are deep, in front of the leader and facing them.
            var columns = Mathf.Min(count, Mathf.CeilToInt(Mathf.Sqrt(2f * count)));
            // 5 desks give 4 columns: four in the first rank and one in the second, which across
            // centres.
            var rank = index / columns;
            var across = Mathf.Min(columns, count - rank * columns);

            var column = index % columns - (across - 1) / 2f;
            var back = depth * 1.3f + rank * pitch;
            // Faces back toward the leader.
            yaw = leaderYaw + 180;

            return leader + heading * new Vector3(column * row, 0, back);
        }
        case Formation.Circle:
        {
            // The leader holds slot 0 on the circle; the ring is wide enough for a row's width
            // between neighbours.
            var slots = count + 1;
            var radius = depth / 2;
            // With the leader and one follower only, they sit across the diameter, depth apart and
            // facing.
            if (slots > 2)
            {
                // The chord between neighbours is 2R sin(π / slots). Solving it for row gives the
                // radius, plus DeskFront clearance.
                radius = Mathf.Max(radius, DeskFront + row / (2 * Mathf.Sin(Mathf.PI / slots)));
            }

            var angle = 2 * Mathf.PI * (index + 1) / slots;
            // At angle 0 the offset is zero, so the circle passes through the leader with its
            // centre one radius ahead.
            var offset = new Vector3(-radius * Mathf.Sin(angle), 0, radius * (1 - Mathf.Cos(angle)));

            // Adding the slot's angle to the leader's yaw turns each follower to face the circle's
            // centre.
            yaw = leaderYaw + angle * Mathf.Rad2Deg;
            return leader + heading * offset;
        }
        case Formation.Table:
        {
            // Slot 0 is the leader, at the back centre. Odd slots sit in front facing back, and
            // the sideways place runs 0, 1, 1, -1, -1, 2, …
            var slot = index + 1;
            var front = slot % 2 == 1;
            var side = slot / 2;
            var along = side == 0 ? 0 : side % 2 == 1 ? (side + 1) / 2 : -(side / 2);
            var offset = new Vector3(along * row, 0, front ? depth : 0);

            if (front)
            {
                yaw = leaderYaw + 180;
            }

            return leader + heading * offset;
        }
        case Formation.Grid:
        {
            // One more than count, with the leader in the middle of the front rank.
            var seats = count + 1;
            // 5 followers give 6 seats in 3 columns. The leader takes column 1 of the front rank,
            // so index 1 moves to slot 2.
            var columns = Mathf.CeilToInt(Mathf.Sqrt(seats));
            var middle = (columns - 1) / 2;
            var slot = index < middle ? index : index + 1;

            var rank = slot / columns;
            var across = Mathf.Min(columns, seats - rank * columns);
            // Integer division centres a short last rank, rounding it toward the left.
            var seat = slot % columns + (columns - across) / 2;

            // Ranks go behind the leader, and pitch spaces both ways.
            var offset = new Vector3((seat - middle) * pitch, 0, -rank * pitch);
            return leader + heading * offset;
        }
        default:
            // An unknown formation puts the follower on the leader.
            return leader;
        }
    }

    /// <summary>How long a path the follower needs, for <see cref="Formation.Trail"/>.</summary>
    public static float PathNeeded(int count, float spread)
    {
        // Covers one slot past the last Trail distance, with PathSpare absorbing its 0.4 m.
        return (count + 1) * Spacing * spread * 1.1f + PathSpare;
    }

    static float Beside(int index)
    {
        // Gives -1, 1, -2, 2, … so slots fill outward from the middle, alternating sides.
        var side = index / 2 + 1;
        return index % 2 == 0 ? -side : side;
    }

    static float Spin(double time, float radiansPerSecond)
    {
        // Wrapped into one turn in double before the cast, so the angle keeps float precision as
        // the shared clock grows.
        return (float)(time * radiansPerSecond % (2 * Math.PI));
    }

    /// <summary>The angle the desk faces to look where an orbit is going.</summary>
    static float RoundYaw(float angle)
    {
        // On an orbit point (sin a, cos a), the way of increasing a is (cos a, -sin a), so the
        // desk faces its motion.
        return Mathf.Atan2(Mathf.Cos(angle), -Mathf.Sin(angle)) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// The point <paramref name="distance"/> behind the leader, measured along where the leader has been,
    /// and the yaw facing along the path there.
    /// </summary>
    static Vector3 AlongPath(Vector3 leader, float leaderYaw, List<Vector3> path, float distance, out float yaw)
    {
        var hop = leader;
        var behind = Quaternion.Euler(0, leaderYaw, 0) * Vector3.back;
        var left = distance;

        if (path != null)
        {
            foreach (var node in path)
            {
                var leg = node - hop;
                var span = leg.magnitude;
                // Skips repeated points, which would divide by zero below.
                if (span < 0.001f)
                {
                    continue;
                }

                // This leg's direction, flattened.
                var level = new Vector3(leg.x, 0, leg.z);
                // Only a leg with over 1 cm of level travel changes the heading; a pure climb
                // keeps the previous one.
                if (level.sqrMagnitude > 1e-4f)
                {
                    behind = level.normalized;
                }

                if (span >= left)
                {
                    yaw = YawOf(-behind);
                    return hop + leg * (left / span);
                }

                left -= span;
                hop = node;
            }
        }

        // When the path is null or too short, the rest is laid out straight along the last
        // heading; with no path, straight behind the leader.
        yaw = YawOf(-behind);
        return hop + behind * left;
    }

    static float YawOf(Vector3 direction)
    {
        return Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
    }

    #region Heart

    /// <summary>The heart's outline at a given parameter, before any scaling.</summary>
    /// <remarks>
    /// http://mathworld.wolfram.com/HeartCurve.html
    /// x(t) = 16 sin^3(t)
    /// y(t) = 13 cos(t) - 5 cos(2t) - 2 cos(3t) - cos(4t) + 17
    /// </remarks>
    static Vector2 HeartCurve(float parameter)
    {
        var sine = Mathf.Sin(parameter);
        return new Vector2(
            16 * sine * sine * sine,
            13 * Mathf.Cos(parameter) - 5 * Mathf.Cos(2 * parameter) - 2 * Mathf.Cos(3 * parameter) - Mathf.Cos(4 * parameter) + 17);
    }

    /// <summary>The outline's length up to each sample, built once.</summary>
    static float[] HeartLengths()
    {
        // Built on first use, then reused for every placement.
        if (_heartLengths == null)
        {
            var lengths = new float[HeartSamples + 1];
            var point = HeartCurve(0);
            for (var sample = 1; sample <= HeartSamples; sample += 1)
            {
                // The last sample lands on 2π, back where the outline started, so the outline
                // closes.
                var next = HeartCurve(2 * Mathf.PI * sample / HeartSamples);
                lengths[sample] = lengths[sample - 1] + Vector2.Distance(point, next);
                point = next;
            }

            _heartLengths = lengths;
        }

        return _heartLengths;
    }

    static float HeartLength => HeartLengths()[HeartSamples];

    /// <summary>Where <paramref name="fraction"/> of the way around the heart's outline is, by length.</summary>
    static Vector2 HeartPoint(float fraction)
    {
        var lengths = HeartLengths();
        var target = Mathf.Repeat(fraction, 1) * lengths[HeartSamples];

        var sample = 1;
        // Finds the first sample whose running length reaches the target, scanning at most 256
        // steps.
        while (sample < HeartSamples && lengths[sample] < target)
        {
            sample += 1;
        }

        var span = lengths[sample] - lengths[sample - 1];
        // Zero-length steps give 0 rather than dividing by zero.
        var within = span > 0 ? (target - lengths[sample - 1]) / span : 0;

        return HeartCurve(2 * Mathf.PI * (sample - 1 + within) / HeartSamples);
    }

    #endregion
}
