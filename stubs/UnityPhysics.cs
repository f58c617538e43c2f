// Stand-in for Unity's physics and navigation: bodies are points that move by their velocity and
// collide with the active box colliders (axis-aligned); the NavMesh is the floor rectangles the host lays.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
        public float mass = 1f;
        public Vector3 linearVelocity, angularVelocity;
        internal Vector3 accel;
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Acceleration) accel += f;
            else if (mode == ForceMode.Force) accel += f / mass;
            else linearVelocity += mode == ForceMode.Impulse ? f / mass : f;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    }
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public class CapsuleCollider : Collider { public int direction = 1; public float radius = 0.5f, height = 2f; public Vector3 center; }

    public struct RaycastHit { public Vector3 point, normal; public float distance; public Collider collider; }
    public struct ContactPoint { public Vector3 point, normal; }

    public class Collision
    {
        public Rigidbody rigidbody;
        public Collider collider;
        public Vector3 relativeVelocity;
        internal ContactPoint[] contacts;
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int i) => contacts[i];
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        static (Vector3 min, Vector3 max) Box(BoxCollider b)
        {
            Vector3 c = b.transform.TransformPoint(b.center), s = Vector3.Scale(b.transform.lossyScale, b.size) * 0.5f;
            s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            return (c - s, c + s);
        }

        static IEnumerable<BoxCollider> Boxes => Engine.Live<BoxCollider>().Where(b => b.enabled && b.gameObject.activeInHierarchy);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            hit = default; hit.distance = float.MaxValue;
            Vector3 d = direction.normalized;
            foreach (var b in Boxes)
            {
                if ((layerMask & 1 << b.gameObject.layer) == 0 || b.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                var (min, max) = Box(b);
                float tmin = 0f, tmax = maxDistance; int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z, v = i == 0 ? d.x : i == 1 ? d.y : d.z;
                    float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                    if (Math.Abs(v) < 1e-8f) { if (o < lo || o > hi) { tmax = -1f; break; } continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tmin) { tmin = t1; axis = i; }
                    tmax = Math.Min(tmax, t2);
                }
                // A ray that starts inside a box does not hit it.
                if (axis < 0 || tmin > tmax || tmin >= hit.distance) continue;
                Vector3 n = axis == 0 ? new Vector3(-Math.Sign(d.x), 0, 0) : axis == 1 ? new Vector3(0, -Math.Sign(d.y), 0) : new Vector3(0, 0, -Math.Sign(d.z));
                hit = new RaycastHit { point = origin + d * tmin, normal = n, distance = tmin, collider = b };
            }
            return hit.collider != null;
        }

        // Moves every free body by its velocity; one entering a box is pushed out and told of the hit.
        internal static void Simulate(float dt)
        {
            foreach (var rb in Engine.Live<Rigidbody>())
            {
                if (!rb || rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                rb.linearVelocity += ((rb.useGravity ? gravity : Vector3.zero) + rb.accel) * dt;
                rb.accel = Vector3.zero;
                Vector3 p = rb.transform.position + rb.linearVelocity * dt;
                foreach (var b in Boxes)
                {
                    if (b.isTrigger || b.attachedRigidbody == rb) continue;
                    var (min, max) = Box(b);
                    if (p.x <= min.x || p.x >= max.x || p.y <= min.y || p.y >= max.y || p.z <= min.z || p.z >= max.z) continue;
                    // Out through the nearest face.
                    float[] pen = { p.x - min.x, max.x - p.x, p.y - min.y, max.y - p.y, p.z - min.z, max.z - p.z };
                    int f = Array.IndexOf(pen, pen.Min());
                    Vector3 n = f == 0 ? -Vector3.right : f == 1 ? Vector3.right : f == 2 ? -Vector3.up : f == 3 ? Vector3.up : f == 4 ? -Vector3.forward : Vector3.forward;
                    p += n * pen[f];
                    Vector3 v = rb.linearVelocity;
                    rb.linearVelocity = v - n * Math.Min(0f, Vector3.Dot(v, n));
                    var c = new Collision { rigidbody = b.attachedRigidbody, collider = b, relativeVelocity = -v, contacts = new[] { new ContactPoint { point = p, normal = n } } };
                    rb.transform.position = p;
                    // This stub sends OnCollisionEnter on every step the body overlaps a box, and
                    // only to the moving body's behaviours. Unity sends it once when contact
                    // begins, then OnCollisionStay, and also tells the other object.
                    foreach (var s in rb.gameObject.components.OfType<Behaviour>().ToList()) if (s.enabled) Engine.Send(s, "OnCollisionEnter", c);
                }
                rb.transform.position = p;
            }
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit { public Vector3 position, normal; public float distance; public bool hit; }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public class NavMeshPath { public Vector3[] corners = new Vector3[0]; public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid; }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal struct Floor { public float x0, z0, x1, z1, y; }
        internal static readonly List<Floor> floors = new List<Floor>();

        // The host lays the walkable area out as rectangles; a gap between two is a pit.
        public static void AddFloor(float x0, float z0, float x1, float z1, float y = 0f) => floors.Add(new Floor { x0 = x0, z0 = z0, x1 = x1, z1 = z1, y = y });

        static Vector3 Closest(Floor f, Vector3 p) => new Vector3(Mathf.Clamp(p.x, f.x0, f.x1), f.y, Mathf.Clamp(p.z, f.z0, f.z1));
        static bool Inside(Floor f, Vector3 p) => p.x >= f.x0 && p.x <= f.x1 && p.z >= f.z0 && p.z <= f.z1 && Math.Abs(p.y - f.y) < 1f;
        static int FloorAt(Vector3 p) => floors.FindIndex(f => Inside(f, p));

        /// <summary>
        /// The areaMask argument is ignored here and in the other NavMesh queries of this stub,
        /// while Unity limits its queries to the areas in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default; hit.distance = float.MaxValue;
            foreach (var f in floors)
            {
                Vector3 q = Closest(f, p); float d = Vector3.Distance(p, q);
                if (d <= maxDistance && d < hit.distance) hit = new NavMeshHit { position = q, normal = Vector3.up, distance = d, hit = true };
            }
            return hit.hit;
        }

        // Corners from start to goal: a walk over touching rectangles, crossing each shared edge
        // at its point nearest the previous corner.
        public static bool CalculatePath(Vector3 start, Vector3 goal, int areaMask, NavMeshPath path)
        {
            path.corners = new Vector3[0]; path.status = NavMeshPathStatus.PathInvalid;
            int a = FloorAt(start), b = FloorAt(goal);
            if (a < 0 || b < 0) return false;
            var from = new Dictionary<int, int> { [a] = a };
            var queue = new Queue<int>(new[] { a });
            while (queue.Count > 0 && !from.ContainsKey(b))
            {
                int i = queue.Dequeue();
                for (int j = 0; j < floors.Count; j++)
                    if (!from.ContainsKey(j) && Touch(floors[i], floors[j])) { from[j] = i; queue.Enqueue(j); }
            }
            if (!from.ContainsKey(b)) return false;
            var chain = new List<int> { b };
            while (chain[0] != a) chain.Insert(0, from[chain[0]]);
            var corners = new List<Vector3> { Closest(floors[a], start) };
            for (int k = 1; k < chain.Count; k++)
            {
                Floor p = floors[chain[k - 1]], q = floors[chain[k]];
                var shared = new Floor { x0 = Math.Max(p.x0, q.x0), z0 = Math.Max(p.z0, q.z0), x1 = Math.Min(p.x1, q.x1), z1 = Math.Min(p.z1, q.z1), y = q.y };
                corners.Add(Closest(shared, corners[corners.Count - 1]));
            }
            corners.Add(Closest(floors[b], goal));
            path.corners = corners.ToArray(); path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        static bool Touch(Floor p, Floor q) => p.x0 <= q.x1 + 0.01f && q.x0 <= p.x1 + 0.01f && p.z0 <= q.z1 + 0.01f && q.z0 <= p.z1 + 0.01f && Math.Abs(p.y - q.y) < 0.5f;

        // True when the walk from source to target leaves the walkable area; hit is the last point on it.
        public static bool Raycast(Vector3 source, Vector3 target, out NavMeshHit hit, int areaMask)
        {
            Vector3 last = source; float len = Vector3.Distance(source, target);
            for (float s = 0f; s <= len; s += 0.05f)
            {
                Vector3 p = Vector3.Lerp(source, target, len > 0f ? s / len : 1f);
                if (FloorAt(p) < 0) { hit = new NavMeshHit { position = last, distance = Vector3.Distance(source, last), hit = true }; return true; }
                last = p;
            }
            hit = new NavMeshHit { position = target, distance = len };
            return false;
        }

        // The nearest point where the walkable area ends, with the normal pointing back onto it.
        public static bool FindClosestEdge(Vector3 p, out NavMeshHit hit, int areaMask)
        {
            hit = default; hit.distance = float.MaxValue;
            foreach (var f in floors)
            {
                var edges = new[] { (new Vector3(f.x0, f.y, Mathf.Clamp(p.z, f.z0, f.z1)), Vector3.right), (new Vector3(f.x1, f.y, Mathf.Clamp(p.z, f.z0, f.z1)), -Vector3.right),
                                    (new Vector3(Mathf.Clamp(p.x, f.x0, f.x1), f.y, f.z0), Vector3.forward), (new Vector3(Mathf.Clamp(p.x, f.x0, f.x1), f.y, f.z1), -Vector3.forward) };
                foreach (var (q, n) in edges)
                {
                    if (FloorAt(q - n * 0.05f) >= 0) continue; // floor goes on past this side
                    float d = new Vector2(p.x - q.x, p.z - q.z).magnitude;
                    if (d < hit.distance) hit = new NavMeshHit { position = q, normal = n, distance = d, hit = true };
                }
            }
            return hit.hit;
        }
    }
}
