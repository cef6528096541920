// Stand-in for the Unity engine's physics: axis-aligned boxes and spheres (rotation is ignored),
// trigger enter/stay/exit, ray, line, sphere and overlap queries, gravity for non-kinematic
// bodies with OnCollisionEnter on landing, and a CharacterController that moves its transform
// and steps over low colliders.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's physics. Once Hook has run, Simulate runs after each World update. It moves
    /// bodies that are not kinematic, lifts them onto what they sank into, and compares this step's
    /// trigger overlaps with the pairs kept from the last step to choose enter, stay or exit.
    /// Queries build bounds from the transforms on every call, so SyncTransforms has nothing to do.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    [Serializable]
    public struct LayerMask
    {
        [SerializeField] private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int v) => new LayerMask { m_Mask = v };
    }

    public class Collider : Component
    {
        [SerializeField] private bool _enabled = true;
        [field: SerializeField] public bool isTrigger { get; set; }
        public bool enabled { get => _enabled; set => _enabled = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Vector3 LocalCenter => Vector3.zero;
        internal virtual Vector3 LocalSize => Vector3.one;
        public Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(LocalCenter),
                    new Vector3(Math.Abs(LocalSize.x * s.x), Math.Abs(LocalSize.y * s.y), Math.Abs(LocalSize.z * s.z)));
            }
        }
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        internal bool Live => !destroyed && _enabled && gameObject != null && gameObject.activeInHierarchy;
    }
    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => size;
    }
    public class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        internal override Vector3 LocalCenter => center;
        /// <summary>
        /// The size is scaled per axis by Collider.bounds, so a sphere under non-uniform scale
        /// becomes a box with unequal sides, whereas Unity scales the radius by the largest axis of
        /// the scale.
        /// </summary>
        internal override Vector3 LocalSize => Vector3.one * (radius * 2f);
    }
    public class CapsuleCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 x, 1 y, 2 z.</summary>
        [field: SerializeField] public int direction { get; set; } = 1;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize
        {
            get { var s = Vector3.one * (radius * 2f); s[direction] = Math.Max(height, radius * 2f); return s; }
        }
    }
    public class MeshCollider : Collider
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        internal override Vector3 LocalCenter => sharedMesh != null ? sharedMesh.bounds.center : Vector3.zero;
        internal override Vector3 LocalSize => sharedMesh != null ? sharedMesh.bounds.size : Vector3.one;
    }

    public class CharacterController : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; } = new Vector3(0, 1, 0);
        [field: SerializeField] public float radius { get; set; } = 0.3f;
        [field: SerializeField] public float height { get; set; } = 2f;
        [field: SerializeField] public float skinWidth { get; set; } = 0.08f;
        public Vector3 velocity { get; private set; }
        public bool isGrounded { get; private set; } = true;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => new Vector3(radius * 2f, height, radius * 2f);

        /// <summary>
        /// Unlike Unity's controller, this one does not slide along what it hits. A blocked
        /// horizontal move is undone whole, vertical motion is checked against no collider, the
        /// plane y = 0 acts as ground even where no collider lies, and skinWidth is not used.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            var from = transform.position;
            var flags = CollisionFlags.None;
            var horizontal = new Vector3(motion.x, 0, motion.z);
            transform.position = from + horizontal;
            if (Physics.Blocked(this)) { transform.position = from; flags |= CollisionFlags.Sides; }
            var afterSides = transform.position;
            transform.position = afterSides + new Vector3(0, motion.y, 0);
            if (motion.y < 0 && transform.position.y <= 0f) { transform.position = new Vector3(transform.position.x, 0f, transform.position.z); flags |= CollisionFlags.Below; }
            isGrounded = (flags & CollisionFlags.Below) != 0 || transform.position.y <= 0.001f;
            float dt = Time.deltaTime;
            velocity = dt > 0 ? (transform.position - from) / dt : Vector3.zero;
            return flags;
        }
    }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class Rigidbody : Component
    {
        [field: SerializeField] public bool isKinematic { get; set; }
        [field: SerializeField] public bool useGravity { get; set; } = true;
        [field: SerializeField] public float mass { get; set; } = 1f;
        [field: SerializeField] public bool detectCollisions { get; set; } = true;
        [field: SerializeField] public RigidbodyInterpolation interpolation { get; set; }
        [field: SerializeField] public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The change goes into linearVelocity at once, whereas Unity gathers forces and applies
        /// them at the next physics step.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = mode == ForceMode.Force || mode == ForceMode.Acceleration ? Time.fixedDeltaTime : 1f;
            float m = mode == ForceMode.Force || mode == ForceMode.Impulse ? Math.Max(mass, 1e-4f) : 1f;
            linearVelocity += f * (dt / m);
        }
        /// <summary>
        /// Torque is added straight to angularVelocity whatever the mode and mass, whereas Unity
        /// divides it by the inertia tensor and scales Force and Acceleration by the step.
        /// </summary>
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += t; }
        internal bool grounded;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    public class Collision
    {
        private readonly ContactPoint _contact;
        internal Collision(Collider collider, ContactPoint contact, Vector3 relativeVelocity) { this.collider = collider; _contact = contact; this.relativeVelocity = relativeVelocity; }
        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public int contactCount => 1;
        public ContactPoint GetContact(int index) => _contact;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        private static readonly HashSet<(Collider, Collider)> _touching = new HashSet<(Collider, Collider)>();
        private static bool _hooked;

        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            World.AfterUpdate += (dt, _) => Simulate(dt);
        }

        public static void SyncTransforms() { }

        private static IEnumerable<Collider> All() => World.FindAll<Collider>(false).Where(c => c.Live);
        private static bool Matches(Collider c, int mask, QueryTriggerInteraction q) =>
            (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);

        // As in Unity, a controller steps over what is no higher than its step offset (Unity's
        // default, 0.3) above its feet.
        private const float StepOffset = 0.3f;
        internal static bool Blocked(Collider self)
        {
            var b = self.bounds;
            return All().Any(c => c != self && !c.isTrigger && !(c is CharacterController) && c.GetComponentInParent<Rigidbody>() == null
                && !c.transform.IsChildOf(self.transform) && c.bounds.max.y > b.min.y + StepOffset && Overlap(Shrink(b), c.bounds));
        }
        private static Bounds Shrink(Bounds b) { b.extents = Vector3.Max(Vector3.zero, b.extents - Vector3.one * 0.01f); return b; }
        private static bool Overlap(Bounds a, Bounds b) =>
            a.min.x < b.max.x && a.max.x > b.min.x && a.min.y < b.max.y && a.max.y > b.min.y && a.min.z < b.max.z && a.max.z > b.min.z;

        private static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float t, out Vector3 n)
        {
            float tmin = 0f, tmax = float.MaxValue; n = Vector3.zero; t = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                var axis = Vector3.zero; axis[i] = -Math.Sign(d[i]);
                if (t1 > t2) { var x = t1; t1 = t2; t2 = x; }
                if (t1 > tmin) { tmin = t1; n = axis; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            t = tmin;
            if (n == Vector3.zero) n = -d.normalized;
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            SphereCastAll(origin, 0f, direction, maxDistance, layerMask, q);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in All())
            {
                if (!Matches(c, layerMask, q)) continue;
                var b = c.bounds; b.extents += Vector3.one * radius;
                // As in Unity, a cast that starts inside a collider does not hit it.
                if (b.Contains(origin)) continue;
                if (RayBox(origin, d, b, out float t, out var n) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c });
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(start, end - start, (end - start).magnitude, layerMask, q).Length > 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            All().Where(c => Matches(c, layerMask, q) && (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, halfExtents * 2f);
            return All().Where(c => Matches(c, layerMask, q) && Overlap(box, c.bounds)).ToArray();
        }

        private static void Simulate(float dt)
        {
            var colliders = All().ToList();
            if (dt > 0)
                foreach (var body in World.FindAll<Rigidbody>(false).ToList())
                {
                    if (body.isKinematic || body.destroyed) continue;
                    // As in Unity, a body falls again once nothing holds it up.
                    if (body.grounded && !Supported(body, colliders)) body.grounded = false;
                    if (body.useGravity && !body.grounded) body.linearVelocity += gravity * dt;
                    if (body.linearVelocity.sqrMagnitude < 1e-10f) continue;
                    var from = body.transform.position;
                    body.transform.position = from + body.linearVelocity * dt;
                    var own = body.GetComponentsInChildren<Collider>().Where(c => c.Live && !c.isTrigger).ToList();
                    foreach (var c in own)
                    {
                        var other = colliders.FirstOrDefault(o => !o.isTrigger && !o.transform.IsChildOf(body.transform) && Overlap(c.bounds, o.bounds));
                        bool floor = body.transform.position.y < 0f && body.linearVelocity.y < 0f;
                        if (other == null && !floor) continue;
                        float top = other != null ? other.bounds.max.y : 0f;
                        var rel = body.linearVelocity;
                        body.transform.position = new Vector3(body.transform.position.x, from.y + Math.Max(0, top - c.bounds.min.y + (body.transform.position.y - from.y)), body.transform.position.z);
                        if (body.linearVelocity.y <= 0) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; body.grounded = true; }
                        var contact = new ContactPoint { point = c.bounds.ClosestPoint(body.transform.position), normal = Vector3.up, otherCollider = other };
                        // Only OnCollisionEnter is sent, and only to the falling body's side, on
                        // every step it is pushed out. Unity also sends OnCollisionStay and
                        // OnCollisionExit and tells the other object as well, which never happens
                        // in this stub.
                        if (other != null) Send(body.gameObject, "OnCollisionEnter", new Collision(other, contact, rel));
                        break;
                    }
                }
            // Triggers: a pair counts once a trigger overlaps a collider with a body or a controller.
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Count; i++)
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    var a = colliders[i]; var b = colliders[j];
                    if (!a.isTrigger && !b.isTrigger) continue;
                    if (!Moves(a) && !Moves(b)) continue;
                    if (a.transform.root == b.transform.root && a.attachedRigidbody == b.attachedRigidbody) continue;
                    if (Overlap(a.bounds, b.bounds)) now.Add((a, b));
                }
            foreach (var pair in _touching.ToList())
                if (!now.Contains(pair))
                {
                    _touching.Remove(pair);
                    if (pair.Item1 != null && pair.Item2 != null) { Send(pair.Item1.gameObject, "OnTriggerExit", pair.Item2); Send(pair.Item2.gameObject, "OnTriggerExit", pair.Item1); }
                }
            foreach (var pair in now)
            {
                string message = _touching.Add(pair) ? "OnTriggerEnter" : "OnTriggerStay";
                Send(pair.Item1.gameObject, message, pair.Item2);
                if (pair.Item2 != null && !pair.Item2.destroyed) Send(pair.Item2.gameObject, message, pair.Item1);
            }
        }

        private static bool Supported(Rigidbody body, List<Collider> colliders) =>
            body.GetComponentsInChildren<Collider>().Where(c => c.Live && !c.isTrigger).Any(c => c.bounds.min.y <= 0.001f ||
                colliders.Any(o => !o.isTrigger && !o.transform.IsChildOf(body.transform) && o.bounds.max.y <= c.bounds.min.y + 0.01f
                    && Overlap(new Bounds(c.bounds.center - new Vector3(0, 0.01f, 0), c.bounds.size), o.bounds)));

        private static bool Moves(Collider c) => c is CharacterController || c.attachedRigidbody != null;

        private static void Send(GameObject go, string message, object arg)
        {
            if (go == null) return;
            var targets = new List<GameObject> { go };
            var body = go.GetComponentInParent<Rigidbody>();
            if (body != null && body.gameObject != go) targets.Add(body.gameObject);
            foreach (var t in targets)
                foreach (var c in t.GetComponents<MonoBehaviour>())
                    if (c.isActiveAndEnabled || message == "OnTriggerExit") World.SendMessage(c, message, arg);
        }
    }
}
