// Stand-in for Unity's physics queries (colliders as world axis-aligned boxes, raycasts, capsule overlaps, layers),
// written for this project: only what the plugin, the game stand-in and the host call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// These physics queries treat each collider as a world axis-aligned box taken from its bounds,
    /// with no physics engine behind them. Candidates picks the colliders that pass the enabled,
    /// alive, active-in-hierarchy, layer-mask and trigger checks. RaycastNonAlloc then runs a slab
    /// test on each candidate box. OverlapCapsule runs a ternary search for the segment's least
    /// distance to each candidate box.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    // The box ignores rotation: transform.position + center, size.
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        /// <summary>
        /// This box also ignores the transform's scale, so size is used as given, unlike Unity,
        /// where box collider bounds grow with the scale.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// Scale is ignored here as well, unlike Unity, where character controller bounds follow
        /// the transform's scale.
        /// </summary>
        public override Bounds bounds =>
            new Bounds(transform.position + center, new Vector3(2f * radius, Math.Max(height, 2f * radius), 2f * radius));
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        // The game's layer table; unnamed layers are null.
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "Player", "Area", "AreaTrigger", "Customization", "IsGroundedChecker", "DeskRender" };

        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static bool queriesHitTriggers { get; set; } = true;

        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            var list = new List<Collider>();
            foreach (Component c in Object.AllComponents)
                if (c is Collider col && col.enabled && Object.Alive(col) && col.gameObject.activeInHierarchy
                    && (layerMask & (1 << col.gameObject.layer)) != 0 && (triggers || !col.isTrigger))
                    list.Add(col);
            return list;
        }

        // Slab test against each box; a ray starting inside a box does not hit it, as in Unity.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            float len = direction.magnitude;
            if (len == 0f || results == null) return 0;
            Vector3 d = direction / len;
            int count = 0;
            foreach (Collider col in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                Bounds b = col.bounds;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                int axis = -1;
                Slab(origin.x, d.x, b.min.x, b.max.x, 0, ref near, ref far, ref axis);
                Slab(origin.y, d.y, b.min.y, b.max.y, 1, ref near, ref far, ref axis);
                Slab(origin.z, d.z, b.min.z, b.max.z, 2, ref near, ref far, ref axis);
                if (near > far || near < 0f || near > maxDistance) continue;
                var normal = new Vector3(axis == 0 ? -Math.Sign(d.x) : 0, axis == 1 ? -Math.Sign(d.y) : 0, axis == 2 ? -Math.Sign(d.z) : 0);
                results[count++] = new RaycastHit { point = origin + d * near, normal = normal, distance = near, collider = col };
            }
            return count;
        }

        static void Slab(float o, float d, float min, float max, int i, ref float near, ref float far, ref int axis)
        {
            if (d == 0f) { if (o < min || o > max) { near = float.PositiveInfinity; far = float.NegativeInfinity; } return; }
            float t1 = (min - o) / d, t2 = (max - o) / d;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > near) { near = t1; axis = i; }
            far = Math.Min(far, t2);
        }

        // Capsule vs box: the distance from the segment to the box is convex along the segment, so a ternary search finds its least value.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<Collider>();
            foreach (Collider col in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = col.bounds;
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 60; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (BoxDistance(b, Vector3.Lerp(point0, point1, m1)) <= BoxDistance(b, Vector3.Lerp(point0, point1, m2))) hi = m2;
                    else lo = m1;
                }
                if (BoxDistance(b, Vector3.Lerp(point0, point1, (lo + hi) / 2f)) <= radius) hits.Add(col);
            }
            return hits.ToArray();
        }

        static float BoxDistance(Bounds b, Vector3 p) =>
            Vector3.Distance(p, new Vector3(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y), Mathf.Clamp(p.z, b.min.z, b.max.z)));
    }
}
