// Stand-in for Unity's physics: rigidbodies take forces as velocity changes, joints keep their
// drives, and colliders (box, sphere, capsule) answer ClosestPoint; Physics.RaycastNonAlloc casts
// against the live box and sphere colliders of the scene. Nothing is simulated over time.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Colliders answer ClosestPoint and ray tests, and RaycastNonAlloc runs each active, enabled
    /// collider through its own Raycast after the layer and trigger filters; rigidbodies only
    /// change velocity.
    /// </summary>
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }

        /// <summary>
        /// Velocity changes at once, not at the next physics step as in Unity, and Force and
        /// Acceleration scale by Time.deltaTime rather than by the fixed physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.VelocityChange: velocity += force; break;
                case ForceMode.Acceleration: velocity += force * Time.deltaTime; break;
                default: velocity += force * Time.deltaTime / mass; break;
            }
        }
    }

    public struct JointDrive
    {
        public float positionSpring;
        public float positionDamper;
        public float maximumForce;
    }

    public sealed class ConfigurableJoint : Component
    {
        public JointDrive slerpDrive { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The point of the collider nearest to the given one, or that point itself when inside.</summary>
        public abstract Vector3 ClosestPoint(Vector3 position);

        /// <summary>
        /// RaycastNonAlloc never hits a collider without an override, such as CapsuleCollider here,
        /// while Unity also casts against capsules.
        /// </summary>
        internal virtual bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            return false;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position) - center;
            Vector3 half = size / 2f;
            var clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return transform.TransformPoint(clamped + center);
        }

        /// <summary>Slab test in the box's own space; distances are measured back in world space.</summary>
        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 o = transform.InverseTransformPoint(origin) - center;
            Vector3 d = transform.InverseTransformVector(direction);
            Vector3 half = size / 2f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Vector3 normal = Vector3.zero;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { half.x, half.y, half.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(ds[axis]) < 1e-8f)
                {
                    if (Math.Abs(os[axis]) > hs[axis]) return false;
                    continue;
                }
                float t1 = (-hs[axis] - os[axis]) / ds[axis], t2 = (hs[axis] - os[axis]) / ds[axis];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter)
                {
                    enter = near;
                    float sign = -Math.Sign(ds[axis]);
                    normal = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
                }
                exit = Math.Min(exit, far);
            }
            if (enter > exit || exit < 0f || enter < 0f) return false;
            Vector3 point = transform.TransformPoint(o + d * enter + center);
            float distance = (point - origin).magnitude;
            if (distance > maxDistance) return false;
            hit = new RaycastHit { point = point, normal = transform.TransformDirection(normal).normalized, distance = distance, collider = this };
            return true;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 worldCenter = transform.TransformPoint(center);
            Vector3 offset = position - worldCenter;
            float r = WorldRadius;
            return offset.sqrMagnitude <= r * r ? position : worldCenter + offset.normalized * r;
        }

        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 d = direction.normalized;
            Vector3 m = origin - transform.TransformPoint(center);
            float r = WorldRadius;
            float b = Vector3.Dot(m, d), c = m.sqrMagnitude - r * r;
            float discriminant = b * b - c;
            if ((c > 0f && b > 0f) || discriminant < 0f) return false;
            // A ray that starts inside the sphere hits at distance 0, with its own origin as the
            // point. Unity does not report colliders that contain the ray's origin. The box test
            // rejects a negative entry and so matches Unity.
            float t = Math.Max(0f, -b - (float)Math.Sqrt(discriminant));
            if (t > maxDistance) return false;
            Vector3 point = origin + d * t;
            hit = new RaycastHit { point = point, normal = (point - transform.TransformPoint(center)).normalized, distance = t, collider = this };
            return true;
        }
    }

    /// <summary>Upright capsule (Unity's primitive: radius 0.5, height 2 along local Y).</summary>
    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position) - center;
            float halfSegment = Math.Max(0f, height / 2f - radius);
            var axisPoint = new Vector3(0f, Mathf.Clamp(local.y, -halfSegment, halfSegment), 0f);
            Vector3 offset = local - axisPoint;
            Vector3 surface = offset.sqrMagnitude <= radius * radius ? local : axisPoint + offset.normalized * radius;
            return transform.TransformPoint(surface + center);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>Fills results with hits in no particular order, as Unity does, and returns their count.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (count >= results.Length) break;
                if (!collider.enabled || !collider.gameObject.activeInHierarchy || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (collider.Raycast(origin, direction, maxDistance, out RaycastHit hit)) results[count++] = hit;
            }
            return count;
        }
    }
}
