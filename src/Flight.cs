using System;
using System.Collections.Generic;
using UnityEngine;

namespace DeskSwarm
{
    /// <summary>
    /// Flying for the player Desktop put in the chair.
    ///
    /// The player stays seated; flying moves them and their seat, either under the player's own
    /// keys or to their spot in a swarm they follow. The body is pitched and rolled with its
    /// speed so it leans the way it is going, and bobs while airborne. When nothing flies it any
    /// more it eases to a stop and is left seated where it is.
    /// </summary>
    internal sealed class Flight
    {
        /// How quickly a follower reaches the spot it wants.
        private const float FollowSmoothing = 0.45f;
        /// The least top speed a follower goes for its spot with.
        private const float FollowSpeed = 14f;
        /// How high a flier bobs, and how long one up-and-down takes.
        private const float BobHeight = 0.06f;
        private const float BobSeconds = 2.4f;

        /// How far a flier's body leans with its speed, and the limit on that lean.
        private const float MaxTilt = 12f;
        private const float TiltPerSpeed = 1.6f;

        /// How far a flier looks for the ground, and how far apart the points lie that record
        /// where the leader has been.
        private const float GroundSearch = 1.2f;
        private const float TrailStep = 0.25f;

        /// In a formation that lands: how high a follower lifts for each metre it is still away
        /// from its spot, the most it lifts, and the lift under which it counts as landed.
        private const float LiftPerMetre = 0.4f;
        private const float MaxLift = 2.5f;
        private const float Touchdown = 0.15f;

        /// How far above the leader a landing follower's ground search starts, how far above it
        /// the second search starts, how far below the leader ground still counts as near, and
        /// how deep the first search reaches.
        private const float LandSearchAbove = 2.5f;
        private const float LandSearchHigh = 25f;
        private const float LandSearchNear = 3f;
        private const float LandSearchDepth = 200f;

        /// Below this height, a wide collider reaches down into the ground and counts as land.
        private const float SeaBed = -1f;

        /// Parts of a collider's name that say it is land.
        private static readonly string[] GroundNames =
        {
            "Ground", "Island", "Hill", "Mountain", "Shore",
        };

        /// The least width a collider reaching below the seabed needs to count as land.
        private const float RootedWidth = 2f;

        private int _ground;
        /// <summary>
        /// -1 and _ground 0 mean the layers have not been looked up yet. Highest fills both in on
        /// first use.
        /// </summary>
        private int _water = -1;
        private readonly RaycastHit[] _hits = new RaycastHit[16];
        private readonly Dictionary<Collider, bool> _isLand = new Dictionary<Collider, bool>();

        private PlayerFocusController _sitter;
        private bool _flown;
        private HashSet<Collider> _sitAreas;

        private bool _managing;
        private Vector3 _base;
        private Vector3 _velocity;
        private float _yaw;
        private float _pitch;
        private float _roll;
        private float _bob;
        private bool _through;

        private readonly List<Vector3> _path = new List<Vector3>();
        private ulong _pathLeader;

        private static Settings S => Plugin.Settings;

        /// Flew under the player's own keys, rather than following someone.
        public bool Piloting
        {
            // Kept in the static, so IsPiloting always matches this.
            get => IsPiloting;
            private set => IsPiloting = value;
        }

        /// <summary>
        /// Whether the player is flying under their own keys, for code without this flight at
        /// hand.
        /// </summary>
        public static bool IsPiloting { get; private set; }

        /// In a formation this frame.
        public bool InFormation { get; private set; }

        /// Following a swarm whose leader has gone.
        public bool LeaderMissing { get; private set; }

        /// <summary>
        /// Come down to the ground in a formation that lands.
        /// </summary>
        public bool Landed { get; private set; }

        public void StartPiloting(PlayerFocusController me)
        {
            if (Piloting || !Game.CanFly(me))
            {
                return;
            }

            Piloting = true;
            Game.CameraDrift(false);
            Plugin.Log.LogInfo("Took off.");
        }

        public void StopPiloting(PlayerFocusController me)
        {
            if (!Piloting)
            {
                return;
            }

            Piloting = false;
            if (Game.CanFly(me))
            {
                Game.CameraDrift(true);
            }

            Plugin.Log.LogInfo("Stopped flying.");
        }

        public void OnFocusPicked()
        {
            if (Piloting)
            {
                Game.CameraDrift(false);
            }
        }

        /// <param name="me">The Desktop player, focused or in a window.</param>
        /// <param name="swarms">Whether they are following someone.</param>
        public void Update(PlayerFocusController me, Swarms swarms)
        {
            InFormation = false;
            LeaderMissing = false;
            Landed = false;

            bool focused = me != null && me.IsFocus;
            if (_sitter != null)
            {
                // Someone else in the chair, or the sitter no longer focused: that sit is over.
                if (_sitter != me || !focused)
                {
                    EndSit();
                }
            }

            // Cleared directly, without the log or the camera change that StopPiloting makes.
            if (!Game.CanFly(me))
            {
                Piloting = false;
                return;
            }

            if (_sitter == null)
            {
                _sitter = me;
                _flown = false;
            }

            float dt = Time.deltaTime;
            // A paused frame moves nothing.
            if (dt <= 0f)
            {
                return;
            }

            Swarm swarm = swarms.Followed;
            int spot = swarms.MySpot;
            if (swarm != null && spot >= 0)
            {
                // Following a swarm takes over from the player's own keys.
                if (Piloting)
                {
                    StopPiloting(me);
                }

                PlayerController leader = Game.PlayerOf(swarm.Leader);
                if (leader == null)
                {
                    LeaderMissing = true;
                    // With the leader gone, the flier eases to a stop rather than holding its last
                    // goal.
                    Settle(me, dt);
                    return;
                }

                Begin(me);
                _through = swarm.Through;
                Follow(swarm, spot, leader.transform, dt);
                InFormation = true;
            }
            else if (Piloting)
            {
                Begin(me);
                _through = S.ThroughBuildings.Value;
                Pilot(dt);
            }
            else if (_managing)
            {
                Settle(me, dt);
                return;
            }
            else
            {
                return;
            }

            // The bob eases in over one second, and out again once landed.
            _bob = Mathf.MoveTowards(_bob, Landed ? 0f : 1f, dt);
            Apply(me, dt, InFormation, spot);
        }

        /// <summary>
        /// The sit is over: stop flying, and tell the game about the areas flown away from.
        /// </summary>
        private void EndSit()
        {
            PlayerFocusController sitter = _sitter;
            _sitter = null;
            _managing = false;
            _path.Clear();

            if (Piloting)
            {
                Piloting = false;
                Plugin.Log.LogInfo("Stood up, so stopped flying.");
            }

            // Areas are reported only if this sit flew at all, and only once the old sitter is no
            // longer focused.
            if (_flown && sitter != null && !sitter.IsFocus)
            {
                AreaExits.LeaveOld(sitter, _sitAreas);
            }

            _flown = false;
            _sitAreas = null;
        }

        /// <summary>The first frame off a seat: remember where they were, so where they finish
        /// can be compared with it.</summary>
        private void Begin(PlayerFocusController me)
        {
            if (!_flown)
            {
                _flown = true;
                // Taken once per sit, on the first flying frame, so it records where they sat
                // down.
                _sitAreas = AreaExits.At(me, me.transform.position);
            }

            // Runs again each time flight resumes after settling, starting from the current pose.
            if (!_managing)
            {
                _managing = true;
                Transform now = me.transform;
                _base = now.position;
                _yaw = now.eulerAngles.y;
                _velocity = Vector3.zero;
                _pitch = 0f;
                _roll = 0f;
                _bob = 0f;
            }
        }

        private void Pilot(float dt)
        {
            float vertical = 0f;
            float horizontal = 0f;
            float up = 0f;
            if (!Game.KeysBusy())
            {
                InputManager input = MonoSingleton<InputManager>.I;
                vertical = input.Vertical;
                horizontal = input.Horizontal;
                up = (Input.GetKey(S.UpKey.Value) ? 1f : 0f) - (Input.GetKey(S.DownKey.Value) ? 1f : 0f);
            }

            Vector3 move = Quaternion.Euler(0f, Game.CameraYaw(), 0f) * new Vector3(horizontal, 0f, vertical);
            // Capped at length 1 so a diagonal is no faster, while a partial stick still gives a
            // slower move.
            if (move.sqrMagnitude > 1f)
            {
                move.Normalize();
            }

            Vector3 target = move * S.FlySpeed.Value + Vector3.up * (up * S.ClimbSpeed.Value);
            // Smoothing that does not depend on frame rate: after one second the velocity is 1 −
            // e⁻³ ≈ 95% of the way to the target.
            _velocity = Vector3.Lerp(_velocity, target, 1f - Mathf.Exp(-3f * dt));
            _base += _velocity * dt;

            // Faces the way it is going. Standing still, the last heading stays.
            Vector3 flat = new Vector3(_velocity.x, 0f, _velocity.z);
            // 0.16 is 0.4 m/s squared. Slower than that, the heading is left alone.
            if (flat.sqrMagnitude > 0.16f)
            {
                float heading = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                _yaw = Mathf.LerpAngle(_yaw, heading, 1f - Mathf.Exp(-5f * dt));
            }
        }

        /// <summary>
        /// Steer towards the point the swarm wants this one to be at, and turn to the facing the
        /// formation gives it. In a formation that lands, come down as the spot is reached.
        /// </summary>
        private void Follow(Swarm swarm, int spot, Transform leader, float dt)
        {
            Vector3 at = leader.position;
            float yaw = leader.eulerAngles.y;

            RecordPath(swarm, at);

            Vector3 goal = Formations.Place(
                swarm.Formation, spot, swarm.Members.Count, swarm.Spread, at, yaw, Game.SharedTime, _path, out float facing);

            if (Formations.Lands(swarm.Formation))
            {
                float ground = GroundUnder(goal, at.y);
                // For example, 3 m from the spot lifts 1.2 m. From 6.25 m out the lift is capped
                // at 2.5 m. Under 0.15 m, which is within 0.375 m of the spot, counts as landed.
                float lift = Mathf.Min(
                    new Vector2(goal.x - _base.x, goal.z - _base.z).magnitude * LiftPerMetre, MaxLift);
                goal.y = ground + lift;
                Landed = lift < Touchdown;
            }
            float distance = Vector3.Distance(_base, goal);
            _base = Vector3.SmoothDamp(
                _base, goal, ref _velocity, FollowSmoothing, Mathf.Max(FollowSpeed, distance * 1.5f), dt);
            _yaw = Mathf.LerpAngle(_yaw, facing, 1f - Mathf.Exp(-4f * dt));
        }

        /// <summary>
        /// Nothing flies the player any more: ease to a stop and level out, then leave them
        /// seated where they are.
        /// </summary>
        private void Settle(PlayerFocusController me, float dt)
        {
            if (!_managing)
            {
                return;
            }

            // The velocity decays by a factor of e⁻⁴ each second.
            float easing = Mathf.Exp(-4f * dt);
            _velocity *= easing;
            _base += _velocity * dt;

            _bob = Mathf.MoveTowards(_bob, 0f, dt);
            Apply(me, dt, false, 0);

            // Done once slower than 0.02 m/s, within 0.2° of level, and no longer bobbing. The
            // seat is then set level, and flight hands the player back.
            if (_velocity.sqrMagnitude < 0.0004f
                && Mathf.Abs(_pitch) < 0.2f
                && Mathf.Abs(_roll) < 0.2f
                && _bob <= 0f)
            {
                Game.MoveSeated(me, _base, Quaternion.Euler(0f, _yaw, 0f), _yaw);
                _managing = false;
            }
        }

        /// <summary>
        /// Write the flight to the player and their seat: above the ground, pitched and rolled
        /// so it leans the way it is going, and bobbing.
        /// </summary>
        private void Apply(PlayerFocusController me, float dt, bool follower, int spot)
        {
            // The bob height is added to the floor, so the bob's low point never dips below the
            // surface. When flying through, only land counts as floor.
            float floor = Floor(_base, _through) + BobHeight * _bob;
            if (_base.y < floor)
            {
                _base.y = floor;
                // Upward speed is kept and downward speed is dropped, so it can still climb away.
                _velocity.y = Mathf.Max(0f, _velocity.y);
            }

            float targetPitch = 0f;
            float targetRoll = 0f;
            if (S.Tilt.Value)
            {
                // Leans forward with the speed ahead and sideways with the speed across, both
                // relative to the heading.
                Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, _yaw, 0f)) * _velocity;
                // For example, 5 m/s ahead pitches 8°. From 7.5 m/s the pitch is capped at 12°.
                targetPitch = Mathf.Clamp(local.z * TiltPerSpeed, -MaxTilt, MaxTilt);
                targetRoll = Mathf.Clamp(-local.x * TiltPerSpeed, -MaxTilt, MaxTilt);
            }

            float smoothing = 1f - Mathf.Exp(-5f * dt);
            _pitch = Mathf.Lerp(_pitch, targetPitch, smoothing);
            _roll = Mathf.Lerp(_roll, targetRoll, smoothing);

            // Each spot bobs 1.7 radians behind the one before, so followers are out of step.
            float phase = follower ? spot * 1.7f : 0f;
            // The modulo is taken in double before narrowing to float, so the phase keeps its
            // precision as time grows.
            float cycle = (float)(Game.SharedTime % BobSeconds / BobSeconds) * 2f * Mathf.PI;
            float bob = _bob * BobHeight * Mathf.Sin(cycle + phase);

            Quaternion rotation = Quaternion.Euler(0f, _yaw, 0f) * Quaternion.Euler(_pitch, 0f, _roll);
            Game.MoveSeated(me, _base + Vector3.up * bob, rotation, _yaw);
        }

        /// <summary>
        /// Where the leader has been, as one run of points, newest first. It starts over when the
        /// leader changes or jumps far, and is kept only as long as the formation needs.
        /// </summary>
        private void RecordPath(Swarm swarm, Vector3 leaderAt)
        {
            if (_pathLeader != swarm.Leader ||
                (_path.Count > 0 && (leaderAt - _path[0]).sqrMagnitude > 25f * 25f))
            {
                _pathLeader = swarm.Leader;
                _path.Clear();
            }

            // Compared with the front, not with where the leader was recorded last.
            if (_path.Count == 0 || (leaderAt - _path[0]).sqrMagnitude >= TrailStep * TrailStep)
            {
                _path.Insert(0, leaderAt);
            }

            float needed = Formations.PathNeeded(swarm.Members.Count, swarm.Spread);
            float walked = 0f;
            for (int i = 1; i < _path.Count; i++)
            {
                walked += Vector3.Distance(_path[i - 1], _path[i]);
                // The point that passes the needed length is kept, so the path is always at least
                // that long.
                if (walked > needed)
                {
                    _path.RemoveRange(i + 1, _path.Count - i - 1);
                    return;
                }
            }
        }

        /// <summary>
        /// The surface just below a point, no lower than the sea. The search reaches the bob height
        /// below the point, where a desk lifted off the surface by its bob still finds it.
        /// </summary>
        private float Floor(Vector3 at, bool through) => Highest(at + Vector3.up * GroundSearch, GroundSearch + BobHeight, through);

        /// <summary>
        /// The ground a landing slot comes down to: searched from a little above the leader, and
        /// when that finds nothing near the leader's height, searched again from higher up.
        /// </summary>
        private float GroundUnder(Vector3 spot, float leaderY)
        {
            float floor = Highest(new Vector3(spot.x, leaderY + LandSearchAbove, spot.z), LandSearchDepth);

            // If the first search found nothing within 3 m below the leader, a second one runs
            // from 25 m above the leader down to 3 m below it, a 28 m reach. The higher result
            // wins.
            if (floor < leaderY - LandSearchNear)
            {
                float high = leaderY + LandSearchHigh;
                float above = Highest(new Vector3(spot.x, high, spot.z), high - (leaderY - LandSearchNear));
                floor = Mathf.Max(floor, above);
            }

            return floor;
        }

        /// <summary>
        /// The highest thing downward from <paramref name="from"/>, no lower than just above the
        /// sea. Players and pets do not count.
        /// </summary>
        /// <param name="landOnly">
        /// Only what <see cref="IsLand"/> calls land counts.
        /// </param>
        private float Highest(Vector3 from, float depth, bool landOnly = false)
        {
            if (_ground == 0)
            {
                // These layers are never ground.
                _ground = ~LayerMask.GetMask("Ignore Raycast", "Player", "Area", "AreaTrigger", "Customization", "IsGroundedChecker", "DeskRender");
                _water = LayerMask.NameToLayer("Water");
            }

            // Anything at or below just above the sea is ignored, so sea level is the lowest
            // answer.
            float highest = Game.SeaLevel + 0.1f;
            // Only the first 16 hits are kept, in no set order, so the loop takes the highest
            // rather than the first.
            int hits = Physics.RaycastNonAlloc(from, Vector3.down, _hits, depth, _ground, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = _hits[i];
                if (hit.point.y <= highest)
                {
                    continue;
                }

                if (landOnly && !IsLand(hit.collider))
                {
                    continue;
                }

                if (hit.collider.GetComponentInParent<PlayerController>() != null ||
                    hit.collider.GetComponentInParent<PetController>() != null)
                {
                    continue;
                }

                highest = hit.point.y;
            }

            return highest;
        }

        /// <summary>
        /// Is this something to land on rather than fly through? Water, anything wide that
        /// reaches below the seabed, or anything whose name says it is ground.
        /// </summary>
        private bool IsLand(Collider collider)
        {
            if (_isLand.TryGetValue(collider, out bool cached))
            {
                return cached;
            }

            // Answers are remembered, but the store is emptied once it grows large, so it does
            // not keep colliders from scenes long gone.
            if (_isLand.Count > 4096)
            {
                _isLand.Clear();
            }

            GameObject other = collider.gameObject;
            Bounds bounds = collider.bounds;
            cached = other.layer == _water
                || bounds.min.y < SeaBed && Mathf.Max(bounds.size.x, bounds.size.z) >= RootedWidth;
            for (int i = 0; !cached && i < GroundNames.Length; i++)
            {
                cached = other.name.IndexOf(GroundNames[i], StringComparison.OrdinalIgnoreCase) >= 0;
            }

            _isLand[collider] = cached;
            if (S.DebugLog.Value)
            {
                Plugin.Log.LogInfo(other.name + ": " + (cached ? "land, can't fly through" : "can fly through"));
            }

            return cached;
        }
    }
}
