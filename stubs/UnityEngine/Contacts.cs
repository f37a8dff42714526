// A stand-in for the Unity engine: contacts. After each physics step a body whose colliders' world
// bounds start to touch another collider's is sent OnCollisionEnter, as the engine sends it.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Contacts
    {
        static Dictionary<Rigidbody, HashSet<Collider>> touching = new Dictionary<Rigidbody, HashSet<Collider>>();

        internal static void Step()
        {
            var colliders = new List<Collider>(Collider.Active());
            var bounds = colliders.ConvertAll(c => c.WorldBounds());
            var now = new Dictionary<Rigidbody, HashSet<Collider>>();
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider own = colliders[i];
                Rigidbody body = own.isTrigger ? null : own.attachedRigidbody;
                if (body == null || body.isKinematic)
                    continue;
                if (!now.TryGetValue(body, out HashSet<Collider> touches))
                    now[body] = touches = new HashSet<Collider>();
                // a body landed on a collider touches it, within rounding
                Bounds b = bounds[i];
                b.extents += Vector3.one * 0.01f;
                for (int j = 0; j < colliders.Count; j++)
                {
                    Collider other = colliders[j];
                    if (other.isTrigger || !bounds[j].Intersects(b) || other.attachedRigidbody == body || !touches.Add(other)
                        || (touching.TryGetValue(body, out HashSet<Collider> before) && before.Contains(other)))
                        continue;
                    Bounds o = bounds[j];
                    Vector3 point = Vector3.Min(o.max, Vector3.Max(o.min, b.center));
                    Rigidbody otherBody = other.attachedRigidbody;
                    var collision = new Collision
                    {
                        collider = other,
                        relativeVelocity = (otherBody != null ? otherBody.velocity : Vector3.zero) - body.velocity,
                        contacts = new[] { new ContactPoint { point = point, normal = Physics.FaceNormal(o, point), thisCollider = own } }
                    };
                    // Only the moving body's own scripts get the message: unlike Unity, the
                    // collider it struck gets no OnCollisionEnter, and no body is ever sent
                    // OnCollisionStay or OnCollisionExit.
                    foreach (MonoBehaviour m in body.GetComponents<MonoBehaviour>())
                        if (!m.m_Destroyed)
                            Messages.Call(m, "OnCollisionEnter", collision);
                }
            }
            touching = now;
        }
    }
}
