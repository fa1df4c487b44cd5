// Stand-in for the Unity engine's physics (UnityEngine) and navigation (UnityEngine.AI): colliders with world
// bounds, raycasts against those bounds, plain rigidbody motion with gravity and a floor, and a navmesh made
// of the level's floor rectangles.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        protected abstract Bounds LocalBox { get; }
        public Bounds bounds
        {
            get
            {
                var l = LocalBox; Bounds b = new(transform.TransformPoint(l.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(l.center + Vector3.Scale(l.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
                return b;
            }
        }
    }
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; protected override Bounds LocalBox => new(center, size); }
    public class SphereCollider : Collider { public Vector3 center; public float radius = 0.5f; protected override Bounds LocalBox => new(center, Vector3.one * radius * 2f); }
    public class MeshCollider : Collider { public Mesh sharedMesh; protected override Bounds LocalBox => sharedMesh ? sharedMesh.bounds : new Bounds(); }
    public class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f, height = 2f; public int direction = 1;
        protected override Bounds LocalBox { get { var s = Vector3.one * radius * 2f; s[direction] = Mathf.Max(height, radius * 2f); return new(center, s); } }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic, useGravity = true;
        public Vector3 linearVelocity, angularVelocity;
        public float landedSpeed;
        /// <summary>
        /// Impulse and VelocityChange are treated like Force here. Force divides by mass rather
        /// than by Unity's inertia tensor.
        /// </summary>
        public void AddTorque(Vector3 t, ForceMode mode) => angularVelocity += mode == ForceMode.Acceleration ? t * Time.fixedDeltaTime : t * (Time.fixedDeltaTime / mass);
    }

    public struct RaycastHit { public Collider collider; public Vector3 point; public float distance; }

    public static class LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "Enemy", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject" };
        public static int NameToLayer(string n) => Array.IndexOf(names, n);
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public static class Physics
    {
        public const float Gravity = 9.81f;
        public static bool queriesHitBackfaces;

        static IEnumerable<Collider> Solids(int mask) => World.objects.OfType<GameObject>().Where(g => g.activeInHierarchy && (mask & 1 << g.layer) != 0)
            .SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled && !c.isTrigger);

        /// <summary>
        /// The QueryTriggerInteraction argument is ignored, so triggers are always skipped, unlike
        /// Unity with Collide. A ray starting inside a box hits it at distance 0, where Unity
        /// reports no hit for that collider.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 dir, RaycastHit[] results, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (var c in Solids(mask))
            {
                if (n >= results.Length) break;
                if (Hit(c.bounds, origin, dir, maxDistance, out float d)) results[n++] = new RaycastHit { collider = c, distance = d, point = origin + dir * d };
            }
            return n;
        }

        public static bool Linecast(Vector3 a, Vector3 b, int mask, QueryTriggerInteraction q)
        {
            var d = b - a; float len = d.magnitude;
            return len > 0 && Solids(mask).Any(c => Hit(c.bounds, a, d / len, len, out _));
        }

        // slab test of a ray against a box
        static bool Hit(Bounds b, Vector3 o, Vector3 d, float max, out float dist)
        {
            float lo = 0f, hi = max;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-8f) { if (o[i] < b.min[i] || o[i] > b.max[i]) { dist = 0; return false; } continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                lo = MathF.Max(lo, MathF.Min(t1, t2)); hi = MathF.Min(hi, MathF.Max(t1, t2));
            }
            dist = lo;
            return lo <= hi;
        }

        // The physics step: bodies move by their velocity, fall, and stop on the floor under them.
        internal static void Step()
        {
            float dt = Time.fixedDeltaTime;
            foreach (var rb in World.objects.OfType<GameObject>().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Rigidbody>()).ToList())
            {
                if (rb.isKinematic) continue;
                if (rb.useGravity) rb.linearVelocity += Vector3.up * (-Gravity * dt);
                var t = rb.transform;
                var p = t.position + rb.linearVelocity * dt;
                var cols = rb.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToList();
                float bottom = cols.Count > 0 ? t.position.y - cols.Min(c => c.bounds.min.y) : 0f;
                float floor = AI.NavMesh.FloorUnder(new Vector3(p.x, t.position.y - bottom + 0.05f, p.z));
                if (p.y - bottom < floor)
                {
                    rb.landedSpeed = -rb.linearVelocity.y;
                    p.y = floor + bottom;
                    rb.linearVelocity = Vector3.zero;
                }
                t.position = p;
            }
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit { public Vector3 position, normal; public float distance; }

    // The walkable floors: rectangles at a height.
    public static class NavMesh
    {
        public const int AllAreas = -1;
        public struct Floor { public float x1, z1, x2, z2, y; }
        public static readonly List<Floor> Floors = new();

        // the highest floor under p, 0 where none
        public static float FloorUnder(Vector3 p) =>
            Floors.Where(f => p.x >= f.x1 && p.x <= f.x2 && p.z >= f.z1 && p.z <= f.z2 && f.y <= p.y).Select(f => f.y).DefaultIfEmpty(0f).Max();

        static Vector3 Nearest(Floor f, Vector3 p) => new(Mathf.Clamp(p.x, f.x1, f.x2), f.y, Mathf.Clamp(p.z, f.z1, f.z2));

        /// <summary>
        /// areaMask is ignored here and in FindClosestEdge: every floor rectangle is walkable for
        /// any mask.
        /// </summary>
        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (Floors.Count == 0) return false;
            var best = Floors.Select(f => Nearest(f, p)).OrderBy(q => (q - p).sqrMagnitude).First();
            if ((best - p).magnitude > maxDistance) return false;
            hit = new NavMeshHit { position = best, normal = Vector3.up, distance = (best - p).magnitude };
            return true;
        }

        public static bool FindClosestEdge(Vector3 p, out NavMeshHit hit, int areaMask)
        {
            hit = default;
            if (Floors.Count == 0) return false;
            var f = Floors.OrderBy(r => (Nearest(r, p) - p).sqrMagnitude).First();
            var q = Nearest(f, p);
            // the four sides, each with its inward normal
            var sides = new (Vector3 at, Vector3 n)[]
            {
                (new(f.x1, f.y, q.z), Vector3.right), (new(f.x2, f.y, q.z), -Vector3.right),
                (new(q.x, f.y, f.z1), Vector3.forward), (new(q.x, f.y, f.z2), -Vector3.forward),
            };
            var e = sides.OrderBy(s => (s.at - q).sqrMagnitude).First();
            hit = new NavMeshHit { position = e.at, normal = e.n, distance = new Vector3(e.at.x - p.x, 0, e.at.z - p.z).magnitude };
            return true;
        }
    }
}
