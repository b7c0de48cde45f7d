// Stand-in for the Unity engine (UnityEngine): rigidbodies, box and sphere colliders and the ray
// and sphere casts the mod makes, computed against the live enabled colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Values are only stored: nothing here moves the body by velocity or gravity, and IsSleeping
    /// is never set true, unlike Unity's simulated Rigidbody.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool IsSleeping { get; private set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Gives the object's position, where Unity uses the centre of mass derived from the
        /// colliders or set on the body.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
        public void WakeUp() => IsSleeping = false;
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public float distance { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public abstract Bounds bounds { get; }
        /// <summary>Distance along the unit ray to this shape grown by radius, with the hit normal.</summary>
        internal abstract bool Cast(Vector3 origin, Vector3 dir, float radius, out float dist, out Vector3 normal);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                Vector3 e = size * 0.5f, c = transform.TransformPoint(center), ext = Vector3.zero;
                foreach (var axis in new[] { Vector3.right, Vector3.up, Vector3.forward })
                {
                    Vector3 w = transform.TransformDirection(Vector3.Scale(axis, e));
                    ext += new Vector3(Math.Abs(w.x), Math.Abs(w.y), Math.Abs(w.z));
                }
                return new Bounds(c, ext * 2f);
            }
        }
        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float dist, out Vector3 normal)
        {
            // Slab test in the box's own frame, the box grown by the cast radius.
            Vector3 o = transform.InverseTransformPoint(origin) - center, d = transform.InverseTransformDirection(dir);
            Vector3 e = size * 0.5f + Vector3.one * radius;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity; int axisHit = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (Math.Abs(o[i]) > e[i]) { dist = 0; normal = default; return false; } continue; }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tMin) { tMin = t1; axisHit = i; sign = s; }
                tMax = Math.Min(tMax, t2);
            }
            dist = Math.Max(0f, tMin); normal = -dir;
            if (tMax < tMin || tMax < 0) return false;
            // A ray starting inside misses; a sweep starting inside hits at distance 0.
            if (tMin < 0) return radius > 0f;
            Vector3 n = Vector3.zero;
            n[axisHit] = sign;
            normal = transform.TransformDirection(n).normalized;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * radius * 2f);
        internal override bool Cast(Vector3 origin, Vector3 dir, float castRadius, out float dist, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center), m = origin - c;
            float r = radius + castRadius, b = Vector3.Dot(m, dir), cc = m.sqrMagnitude - r * r;
            dist = 0; normal = default;
            if (cc > 0 && b > 0) return false;
            float disc = b * b - cc;
            if (disc < 0) return false;
            dist = Math.Max(0f, -b - MathF.Sqrt(disc));
            if (cc <= 0) { normal = -dir; return castRadius > 0f; }
            normal = (origin + dir * dist - c).normalized;
            return true;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public static bool queriesHitTriggers = true;

        static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 dir = direction.normalized;
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var go in GameObject.live.ToArray())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var col in go.GetComponents<Collider>())
                {
                    if (!col.enabled || (col.isTrigger && !triggers)) continue;
                    if (!col.Cast(origin, dir, radius, out float d, out Vector3 n) || d > maxDistance) continue;
                    // A sweep that starts overlapping gets distance 0, normal -dir and a point of
                    // origin plus radius along dir here, whereas Unity's sphere casts report the
                    // zero vector as the point for such a hit.
                    yield return new RaycastHit { distance = d, normal = n, collider = col, point = origin + dir * d - n * radius };
                }
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, q).Any();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            var hits = Cast(origin, direction, 0f, maxDistance, AllLayers, QueryTriggerInteraction.UseGlobal).OrderBy(h => h.distance).ToList();
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        static int Fill(IEnumerable<RaycastHit> hits, RaycastHit[] results)
        {
            int n = 0;
            foreach (var h in hits) { if (n >= results.Length) break; results[n++] = h; }
            return n;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Fill(Cast(origin, direction, 0f, maxDistance, layerMask, q), results);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Fill(Cast(origin, direction, radius, maxDistance, layerMask, q), results);
    }
}
