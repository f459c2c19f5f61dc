// Stand-in for the engine (UnityEngine): colliders (box bounds only, no physics engine), raycasts, overlaps and
// contacts (OnCollisionEnter) against collider bounds, rigidbodies that move by their velocity each fixed step
// (no gravity: nothing to land on), layers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Raycast, OverlapSphereNonAlloc and Contacts all take colliders from Candidates and test
    /// their world bounds, so a sphere, capsule or mesh is hit as its enclosing box, unlike Unity,
    /// which tests the real shape.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }

    public class PhysicMaterial : Object
    {
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }

        // Local box of the shape, before the transform.
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds => LocalBox.Transformed(transform.localToWorldMatrix);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = x, 1 = y, 2 = z.
        public int direction { get; set; } = 1;

        internal override Bounds LocalBox
        {
            get
            {
                float d = radius * 2f, l = Math.Max(height, d);
                return new Bounds(center, new Vector3(direction == 0 ? l : d, direction == 1 ? l : d, direction == 2 ? l : d));
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : base.LocalBox;
    }

    public struct ContactPoint
    {
        public ContactPoint(Vector3 point) { this.point = point; }
        public Vector3 point { get; }
    }

    // Made by Physics.Contacts when two colliders start to touch.
    public class Collision
    {
        private readonly ContactPoint[] _contacts;

        public Collision(Collider collider, Vector3 relativeVelocity, params ContactPoint[] contacts)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            _contacts = contacts ?? new ContactPoint[0];
        }

        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int index) => _contacts[index];
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) Ignored.Add(Pair(collider1, collider2));
            else Ignored.Remove(Pair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => Ignored.Contains(Pair(collider1, collider2));

        private static HashSet<(int, int)> _touching = new HashSet<(int, int)>();

        // After each physics step: OnCollisionEnter(Collision) to the behaviours of a rigidbody's object for each of its
        // solid colliders whose bounds start to overlap another solid collider's (nothing is pushed apart). Only objects
        // with a behaviour that takes the message are checked.
        internal static void Contacts()
        {
            var now = new HashSet<(int, int)>();
            Collider[] solid = null;
            foreach (Component c in Engine.Components.ToArray())
            {
                if (!(c is Rigidbody rb) || !rb.Live) continue;
                bool listens = false;
                foreach (MonoBehaviour b in rb.GetComponents<MonoBehaviour>())
                    listens |= b.enabled && Engine.Message(b.GetType(), "OnCollisionEnter", typeof(Collision)) != null;
                if (!listens) continue;
                solid ??= new List<Collider>(Candidates(~0, QueryTriggerInteraction.Ignore)).ToArray();
                foreach (Collider own in rb.GetComponentsInChildren<Collider>())
                {
                    if (!own.enabled || own.isTrigger || own.GetComponentInParent<Rigidbody>() != rb) continue;
                    Bounds ob = own.bounds;
                    foreach (Collider other in solid)
                    {
                        Rigidbody orb = other.GetComponentInParent<Rigidbody>();
                        Bounds cb = other.bounds;
                        if (orb == rb || GetIgnoreCollision(own, other) || !ob.Intersects(cb)) continue;
                        var key = (own.GetInstanceID(), other.GetInstanceID());
                        now.Add(key);
                        if (_touching.Contains(key)) continue;
                        // There is one contact point, at the centre of the box where the two
                        // bounds overlap, unlike Unity, which reports points on the touching
                        // surfaces.
                        var hit = new Collision(other, rb.velocity - (orb != null ? orb.velocity : Vector3.zero),
                            new ContactPoint((Vector3.Max(ob.min, cb.min) + Vector3.Min(ob.max, cb.max)) * 0.5f));
                        // Only the behaviours on the moving rigidbody's object get the message; a
                        // collider without a rigidbody gets none, unlike Unity, which sends
                        // OnCollisionEnter to both objects.
                        foreach (MonoBehaviour b in rb.GetComponents<MonoBehaviour>())
                            if (b.enabled) Engine.Call(b, "OnCollisionEnter", hit);
                    }
                }
            }
            _touching = now;
        }

        // Enabled colliders of live objects on a layer in the mask.
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Component c in Engine.Components.ToArray())
                if (c is Collider col && col.enabled && col.Live && (layerMask & (1 << col.gameObject.layer)) != 0
                    && !(col.isTrigger && q == QueryTriggerInteraction.Ignore))
                    yield return col;
        }

        // Nearest entry into a collider's bounds along the ray; a ray starting inside a box does not hit it.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            float best = maxDistance;
            bool hit = false;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                int axis = 0;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z, v = i == 0 ? d.x : i == 1 ? d.y : d.z;
                    float lo = i == 0 ? b.min.x : i == 1 ? b.min.y : b.min.z, hi = i == 0 ? b.max.x : i == 1 ? b.max.y : b.max.z;
                    if (Math.Abs(v) < 1e-9f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tmin) { tmin = t1; axis = i; }
                    tmax = Math.Min(tmax, t2);
                    miss = tmin > tmax;
                }
                if (miss || tmin < 0f || tmin > best) continue;
                best = tmin;
                hit = true;
                float s = axis == 0 ? -Math.Sign(d.x) : axis == 1 ? -Math.Sign(d.y) : -Math.Sign(d.z);
                hitInfo = new RaycastHit
                {
                    collider = c, distance = tmin, point = origin + d * tmin,
                    normal = new Vector3(axis == 0 ? s : 0f, axis == 1 ? s : 0f, axis == 2 ? s : 0f)
                };
            }
            return hit;
        }

        // Colliders whose bounds touch the sphere, up to the array's length.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                Bounds b = c.bounds;
                Vector3 p = Vector3.Max(b.min, Vector3.Min(b.max, position));
                // A trigger collider also counts under UseGlobal; only Ignore leaves triggers out.
                if ((p - position).sqrMagnitude <= radius * radius) results[n++] = c;
            }
            return n;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // Mass here only divides Force and Impulse, and a mass of 0 gives an infinite
            // velocity.
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: velocity += force / mass * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                default: velocity += force; break;
            }
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - transform.position);

        /// <summary>
        /// The transform moves at once, unlike Unity, which moves the body during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        internal override void OnFixedStep(float dt)
        {
            // useGravity is never read and there is no drag, unlike Unity, which pulls a
            // non-kinematic body by Physics.gravity when useGravity is set.
            if (isKinematic) return;
            transform.position += velocity * dt;
            float w = angularVelocity.magnitude;
            if (w > 0f) transform.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
        }
    }

    public struct LayerMask
    {
        private int _mask;

        // Layer numbers: the engine's built-ins and the game's layers the plugin names.
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 },
            { "character", 9 }, { "piece", 10 }, { "terrain", 11 }, { "vehicle", 12 }, { "static_solid", 15 }, { "Default_small", 16 }
        };

        public int value { get => _mask; set => _mask = value; }

        public static implicit operator int(LayerMask mask) => mask._mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { _mask = mask };

        public static int NameToLayer(string layerName) => Layers.TryGetValue(layerName, out int l) ? l : -1;

        public static string LayerToName(int layer)
        {
            foreach (var kv in Layers) if (kv.Value == layer) return kv.Key;
            return "";
        }

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }
}
