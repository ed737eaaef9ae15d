// Stand-in for Unity's physics and navigation: Rigidbody moved by its velocity (no gravity),
// colliders as world axis-aligned boxes, raycasts and linecasts against them, OnCollisionEnter when
// colliders start to overlap, layers, and a NavMesh made of flat floor areas.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>
    /// Bodies here move only by linearVelocity, with no gravity and no drag. angularVelocity is
    /// never applied, so nothing rotates. Unity's Rigidbody falls under gravity by default.
    /// </summary>
    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public Vector3 linearVelocity, angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }

        /// <summary>
        /// Velocity changes at once here, even on a kinematic body. Unity applies the force during
        /// the next physics step and ignores it on kinematic bodies.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) => linearVelocity += Delta(f, mode);
        public void AddTorque(Vector3 f, ForceMode mode = ForceMode.Force) => angularVelocity += Delta(f, mode);
        private Vector3 Delta(Vector3 f, ForceMode mode) => mode switch
        {
            ForceMode.Force => f / mass * Time.fixedDeltaTime,
            ForceMode.Acceleration => f * Time.fixedDeltaTime,
            ForceMode.Impulse => f / mass,
            _ => f,
        };
    }

    public class Collision
    {
        public Rigidbody rigidbody;
        public Collider collider;
        public Vector3 relativeVelocity;
    }

    /// <summary>
    /// Every collider, spheres and capsules included, acts as the world axis-aligned box around its
    /// local box. Casts and contacts use that box, not the exact shape that Unity uses.
    /// </summary>
    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        protected abstract Vector3 LocalExtents { get; }
        public Bounds bounds
        {
            get
            {
                var e = LocalExtents;
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        internal bool Live => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        protected override Vector3 LocalExtents => size * 0.5f;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        protected override Vector3 LocalExtents => Vector3.one * radius;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        protected override Vector3 LocalExtents
        {
            get
            {
                float h = Mathf.Max(height * 0.5f, radius);
                return direction == 0 ? new Vector3(h, radius, radius) : direction == 2 ? new Vector3(radius, radius, h) : new Vector3(radius, h, radius);
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public struct LayerMask
    {
        internal static readonly string[] Names =
            { "Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject", "Player", "Enemy" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// This flag is stored but the casts here never read it.
        /// </summary>
        public static bool queriesHitBackfaces;
        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        private static List<Collider> Live => Engine.components.OfType<Collider>().Where(c => c.Live).ToList();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            var all = Cast(origin, direction, maxDistance, layerMask, q);
            if (all.Count == 0) return false;
            hit = all.OrderBy(h => h.distance).First();
            return true;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = Cast(origin, direction, maxDistance, layerMask, q);
            int n = Math.Min(all.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = all[i];
            return n;
        }

        public static bool Linecast(Vector3 a, Vector3 b, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(a, b - a, (b - a).magnitude, layerMask, q).Count > 0;

        private static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            var d = dir.normalized;
            if (d == Vector3.zero) return hits;
            foreach (var c in Live)
            {
                if ((mask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                var b = c.bounds;
                float tmin = 0f, tmax = max;
                Vector3 n = Vector3.zero;
                bool ok = true;
                for (int axis = 0; axis < 3 && ok; axis++)
                {
                    float oo = axis == 0 ? o.x : axis == 1 ? o.y : o.z, dd = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                    float lo = axis == 0 ? b.min.x : axis == 1 ? b.min.y : b.min.z, hi = axis == 0 ? b.max.x : axis == 1 ? b.max.y : b.max.z;
                    if (Math.Abs(dd) < 1e-8f) { ok = oo >= lo && oo <= hi; continue; }
                    float t1 = (lo - oo) / dd, t2 = (hi - oo) / dd;
                    var axisN = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
                    if (t1 > t2) { (t1, t2) = (t2, t1); axisN = -axisN; }
                    if (t1 > tmin) { tmin = t1; n = -axisN; }
                    tmax = Math.Min(tmax, t2);
                    ok = tmin <= tmax;
                }
                // A ray that starts inside a collider does not hit it, as in Unity.
                if (!ok || n == Vector3.zero) continue;
                hits.Add(new RaycastHit { point = o + d * tmin, distance = tmin, normal = n, collider = c });
            }
            return hits;
        }

        /// One fixed step: bodies move by their velocity, then new overlaps send OnCollisionEnter.
        internal static void Simulate(float dt)
        {
            var bodies = Engine.components.OfType<Rigidbody>().Where(r => !r.destroyed && r.gameObject.activeInHierarchy).ToList();
            foreach (var rb in bodies)
                if (!rb.isKinematic && rb.linearVelocity != Vector3.zero) rb.position += rb.linearVelocity * dt;

            var cols = Live;
            var box = cols.ToDictionary(c => c, c => c.bounds);
            var now = new HashSet<(Collider, Collider)>();
            // Overlapping bodies are never pushed apart here. Only OnCollisionEnter is sent, with
            // no OnCollisionStay, OnCollisionExit or trigger messages, all of which Unity sends.
            foreach (var a in cols)
            {
                var ra = a.attachedRigidbody;
                if (!ra || ra.isKinematic || a.isTrigger) continue;
                foreach (var b in cols)
                {
                    if (b == a || b.isTrigger || b.attachedRigidbody == ra) continue;
                    var key = a.GetHashCode() < b.GetHashCode() ? (a, b) : (b, a);
                    if (now.Contains(key) || !box[a].Intersects(box[b])) continue;
                    now.Add(key);
                    if (touching.Contains(key)) continue;
                    var rb = b.attachedRigidbody;
                    var rel = ra.linearVelocity - (rb ? rb.linearVelocity : Vector3.zero);
                    foreach (var mb in (rb ? rb.gameObject : b.gameObject).comps.OfType<MonoBehaviour>().ToList())
                        if (mb.isActiveAndEnabled) Engine.Send(mb, "OnCollisionEnter", new Collision { rigidbody = ra, collider = a, relativeVelocity = -rel });
                    foreach (var mb in ra.gameObject.comps.OfType<MonoBehaviour>().ToList())
                        if (mb.isActiveAndEnabled) Engine.Send(mb, "OnCollisionEnter", new Collision { rigidbody = rb, collider = b, relativeVelocity = rel });
                }
            }
            touching = now;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public bool hit;
    }

    /// The level's walkable floor: flat rectangles, each at its own height.
    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly List<(float x0, float z0, float x1, float z1, float y)> areas = new List<(float, float, float, float, float)>();

        static NavMesh() { Engine.OnReset += () => areas.Clear(); }

        /// The game's part: adds a flat walkable area.
        public static void AddArea(float x0, float z0, float x1, float z1, float y) =>
            areas.Add((Math.Min(x0, x1), Math.Min(z0, z1), Math.Max(x0, x1), Math.Max(z0, z1), y));

        /// <summary>
        /// areaMask is ignored here, unlike Unity, which samples only the areas the mask includes.
        /// </summary>
        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (var a in areas)
            {
                var q = new Vector3(Mathf.Clamp(p.x, a.x0, a.x1), a.y, Mathf.Clamp(p.z, a.z0, a.z1));
                float d = Vector3.Distance(p, q);
                if (d <= maxDistance && d < best) { best = d; hit = new NavMeshHit { position = q, distance = d, normal = Vector3.up, hit = true }; }
            }
            return hit.hit;
        }

        /// The nearest edge of the area under (or nearest to) p; the normal points into the area.
        public static bool FindClosestEdge(Vector3 p, out NavMeshHit hit, int areaMask)
        {
            hit = default;
            // As in SamplePosition, the area mask is not used.
            if (!SamplePosition(p, out var floor, float.MaxValue, areaMask)) return false;
            var a = areas.First(r => Mathf.Abs(r.y - floor.position.y) < 1e-4f && floor.position.x >= r.x0 && floor.position.x <= r.x1 && floor.position.z >= r.z0 && floor.position.z <= r.z1);
            var f = floor.position;
            var edges = new[]
            {
                (f.x - a.x0, new Vector3(a.x0, a.y, f.z), Vector3.right),
                (a.x1 - f.x, new Vector3(a.x1, a.y, f.z), Vector3.left),
                (f.z - a.z0, new Vector3(f.x, a.y, a.z0), Vector3.forward),
                (a.z1 - f.z, new Vector3(f.x, a.y, a.z1), Vector3.back),
            };
            var e = edges.OrderBy(x => x.Item1).First();
            hit = new NavMeshHit { position = e.Item2, distance = Vector3.Distance(p, e.Item2), normal = e.Item3, hit = true };
            return true;
        }
    }

    /// <summary>
    /// The agent only holds settings: it never plans a path or moves its object. pathPending is a
    /// plain field that no search sets, whereas Unity's agent steers along its path.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        public float speed = 2f, acceleration = 8f;
        public bool pathPending;
    }
}
