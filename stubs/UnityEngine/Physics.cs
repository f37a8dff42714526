// A stand-in for the Unity engine: physics queries test the colliders' world bounds; a Rigidbody
// holds its velocity and moves its transform each fixed step, and a falling body lands on the top of
// a collider under it, where one without wheels slides against friction. There is no solver; contacts
// are in Contacts.cs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;

        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;
        public Collider thisCollider;
    }

    public class Collision
    {
        public Vector3 relativeVelocity;
        public Collider collider;
        public ContactPoint[] contacts = new ContactPoint[0];

        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        public static Vector3 gravity = new Vector3(0, -9.81f, 0);

        static bool Hits(Collider c, int layerMask, QueryTriggerInteraction query) =>
            (layerMask & (1 << c.m_GameObject.layer)) != 0
            && (!c.isTrigger || query != QueryTriggerInteraction.Ignore);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            var ray = new Ray(origin, direction);
            foreach (Collider c in Collider.Active())
            {
                if (!Hits(c, layerMask, queryTriggerInteraction))
                    continue;
                Bounds b = c.WorldBounds();
                // A ray that starts inside a collider does not hit it.
                if (b.Contains(origin) || !b.IntersectRay(ray, out float d) || d > maxDistance || (found && d >= hitInfo.distance))
                    continue;
                found = true;
                Vector3 point = ray.GetPoint(d);
                hitInfo = new RaycastHit { point = point, normal = FaceNormal(b, point), distance = d, collider = c };
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // The box's world AABB against the colliders' bounds.
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, Vector3.zero);
            if (orientation.w == 0 && orientation.x == 0 && orientation.y == 0 && orientation.z == 0)
                orientation = Quaternion.identity;
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x,
                    (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            foreach (Collider c in Collider.Active())
                if (Hits(c, layerMask, queryTriggerInteraction) && c.WorldBounds().Intersects(box))
                    return true;
            return false;
        }

        internal static Vector3 FaceNormal(Bounds b, Vector3 p)
        {
            Vector3 local = p - b.center, e = b.extents;
            int axis = 0;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float gap = Math.Abs(e[i] - Math.Abs(local[i]));
                if (gap < best)
                {
                    best = gap;
                    axis = i;
                }
            }
            Vector3 n = Vector3.zero;
            n[axis] = local[axis] >= 0 ? 1 : -1;
            return n;
        }
    }

    public class Collider : Component
    {
        static readonly List<Collider> all = new List<Collider>();

        [SerializeField] bool m_Enabled = true;
        [NonSerialized] Bounds m_Bounds;
        [NonSerialized] internal int m_BoundsVersion = -1;

        public bool isTrigger;

        public Collider()
        {
            all.Add(this);
        }

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // bounds, kept until a transform moves or the box changes.
        internal Bounds WorldBounds()
        {
            if (m_BoundsVersion != Transform.s_Version)
            {
                m_Bounds = bounds;
                m_BoundsVersion = Transform.s_Version;
            }
            return m_Bounds;
        }

        // World axis-aligned bounds; a plain collider is a point at its transform.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // Enabled colliders on active scene objects; destroyed ones and those of prefab assets are dropped.
        internal static IEnumerable<Collider> Active()
        {
            bool stale = false;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                GameObject go = c.m_GameObject;
                if (c.m_Destroyed || (go != null && go.m_Asset))
                    stale = true;
                else if (c.m_Enabled && go != null && go.m_Live && go.activeInHierarchy)
                    yield return c;
            }
            if (stale)
                all.RemoveAll(c => c.m_Destroyed || (c.m_GameObject != null && c.m_GameObject.m_Asset));
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] Vector3 m_Size = Vector3.one;

        public Vector3 center
        {
            get => m_Center;
            set
            {
                m_Center = value;
                m_BoundsVersion = -1;
            }
        }

        public Vector3 size
        {
            get => m_Size;
            set
            {
                m_Size = value;
                m_BoundsVersion = -1;
            }
        }

        // The rotated, scaled box's world AABB.
        public override Bounds bounds
        {
            get
            {
                Transform t = transform;
                Quaternion r = t.rotation;
                Vector3 h = Vector3.Scale(size * 0.5f, t.lossyScale);
                Vector3 ax = r * new Vector3(h.x, 0, 0), ay = r * new Vector3(0, h.y, 0), az = r * new Vector3(0, 0, h.z);
                var extents = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                    Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                return new Bounds(t.TransformPoint(center), extents * 2);
            }
        }
    }

    public struct WheelHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float force;
        public float forwardSlip;
        public float sidewaysSlip;
        public Collider collider;
    }

    public class WheelCollider : Collider
    {
        public float motorTorque;
        public float brakeTorque;
        public float steerAngle;

        // No ground is simulated.
        public bool GetGroundHit(out WheelHit hit)
        {
            hit = default;
            return false;
        }

        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            pos = transform.position;
            // Only the steer angle turns the pose, and the position is the transform's own;
            // Unity's pose also carries the suspension travel and the wheel's rolling spin.
            quat = transform.rotation * Quaternion.Euler(0, steerAngle, 0);
        }
    }

    public class Rigidbody : Component
    {
        static readonly List<Rigidbody> all = new List<Rigidbody>();

        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float mass = 1;
        public float drag;
        public float angularDrag = 0.05f;
        public bool isKinematic;
        public bool useGravity = true;

        public Rigidbody()
        {
            all.Add(this);
        }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>
        /// These set the transform at once; Unity applies MovePosition and MoveRotation during the
        /// next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;

        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        // No contacts, so a body never comes to rest.
        public bool IsSleeping() => false;

        static Vector3 Change(Vector3 force, ForceMode mode, float mass)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    return force * (Time.fixedDeltaTime / mass);
                case ForceMode.Acceleration:
                    return force * Time.fixedDeltaTime;
                case ForceMode.Impulse:
                    return force / mass;
                default:
                    return force;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic)
                velocity += Change(force, mode, mass);
        }

        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            // Torque goes through Change with the mass, just as a force does; Unity divides it by
            // the body's inertia tensor instead.
            if (!isKinematic)
                angularVelocity += Change(torque, mode, mass);
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(torque), mode);

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            // The lever arm runs from the transform's position; Unity measures it from the body's
            // world centre of mass.
            AddTorque(Vector3.Cross(position - transform.position, force), mode);
        }

        // The lowest point of the body's own colliders, or its transform.
        float Bottom()
        {
            float bottom = transform.position.y;
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger && c.attachedRigidbody == this)
                    bottom = Math.Min(bottom, c.WorldBounds().min.y);
            return bottom;
        }

        // Up onto the highest collider top under the body between its bottom before the step (a
        // small step up included) and after it.
        bool Land(float before)
        {
            float after = Bottom();
            Vector3 p = transform.position;
            float top = float.NegativeInfinity;
            foreach (Collider c in Collider.Active())
            {
                if (c.isTrigger || c.attachedRigidbody == this)
                    continue;
                Bounds b = c.WorldBounds();
                if (b.max.y >= after && b.max.y <= before + 0.3f && b.max.y > top && p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z)
                    top = b.max.y;
            }
            if (top > float.NegativeInfinity)
            {
                transform.position = p + new Vector3(0, top - after, 0);
                velocity.y = 0;
            }
            return top > float.NegativeInfinity;
        }

        // Each fixed step: gravity and drag, then the transform moves by the velocities; a falling
        // body lands on the top of a collider under it. Resting there, a body without wheels slides
        // against friction (0.6, as the default material's) until it stops.
        internal static void Simulate(float dt)
        {
            all.RemoveAll(r => r.m_Destroyed || (r.m_GameObject != null && r.m_GameObject.m_Asset));
            foreach (Rigidbody r in all.ToArray())
            {
                if (r.isKinematic || r.m_Destroyed || r.m_GameObject == null || !r.m_GameObject.m_Live || !r.m_GameObject.activeInHierarchy)
                    continue;
                if (r.useGravity)
                    r.velocity += Physics.gravity * dt;
                r.velocity *= Math.Max(0, 1 - r.drag * dt);
                r.angularVelocity *= Math.Max(0, 1 - r.angularDrag * dt);
                Transform t = r.transform;
                // Wheels grip: motors push along the body's forward, brakes slow it, steered
                // wheels turn it (wheelbase 3 m, radius 1 m)
                WheelCollider[] wheels = r.GetComponentsInChildren<WheelCollider>();
                if (wheels.Length > 0)
                {
                    float ahead = Vector3.Dot(r.velocity, t.forward), steer = 0;
                    foreach (WheelCollider w in wheels)
                    {
                        // Each wheel's motor torque acts as a straight push scaled by the mass.
                        // For example, 1500 torque on a body of mass 1500 over a 0.02 s step adds
                        // 0.02 m/s per wheel, so four such wheels add 0.08 m/s. There is none of
                        // the suspension or tyre slip that Unity's WheelCollider models.
                        ahead += w.motorTorque / r.mass * dt;
                        ahead -= Math.Sign(ahead) * Math.Min(Math.Abs(ahead), w.brakeTorque / r.mass * dt);
                        steer = Math.Abs(w.steerAngle) > Math.Abs(steer) ? w.steerAngle : steer;
                    }
                    r.velocity = t.forward * ahead + new Vector3(0, r.velocity.y, 0);
                    // The turn rate is the forward speed times the tangent of the largest steer
                    // angle, over a 3 m wheelbase, about world up. For example, 10 m/s at 45
                    // degrees gives about 3.33 rad/s.
                    r.angularVelocity = new Vector3(0, ahead * (float)Math.Tan(steer * Mathf.Deg2Rad) / 3, 0);
                }
                float bottom = r.Bottom();
                if (r.velocity.sqrMagnitude > 0)
                    t.position += r.velocity * dt;
                if (r.useGravity && r.velocity.y <= 0 && r.Land(bottom) && wheels.Length == 0)
                {
                    // Each resting step takes 0.6 times gravity times dt off the ground speed.
                    // With dt 0.02 that is about 0.118 m/s, so a body sliding at 1 m/s stops on
                    // the 9th step; Unity leaves this to its contact solver and the colliders'
                    // materials.
                    float slide = new Vector2(r.velocity.x, r.velocity.z).magnitude, left = Math.Max(0, slide + 0.6f * Physics.gravity.y * dt);
                    if (slide > 0)
                    {
                        r.velocity.x *= left / slide;
                        r.velocity.z *= left / slide;
                    }
                }
                float speed = r.angularVelocity.magnitude;
                if (speed > 0)
                    t.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, r.angularVelocity) * t.rotation;
            }
        }
    }
}
