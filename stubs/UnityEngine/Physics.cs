/*
 * Stand-in for UnityEngine's physics queries. Every collider is a box in its object's space (a
 * box collider's own box, a mesh collider's mesh bounds), placed by the object's position,
 * rotation and scale; bounds, closest points, ray casts and box overlaps are computed on that
 * oriented box. Layers are the five that the plug-in names.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct LayerMask
    {
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            { "Default", 0 },
            { "piece", 10 },
            { "terrain", 11 },
            { "static_solid", 15 },
            { "Default_small", 20 }
        };

        public static int NameToLayer(string layerName)
        {
            int layer;
            return Layers.TryGetValue(layerName, out layer) ? layer : -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Stores the live colliders on the masked layers whose boxes meet the query box, never
        /// more than the buffer holds, and returns how many were stored.
        /// </summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results,
            Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider collider in Collider.Live)
            {
                if (count >= results.Length) break;
                if ((mask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (collider.Overlaps(center, orientation, halfExtents)) results[count++] = collider;
            }
            return count;
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> Live = new List<Collider>();

        internal Collider()
        {
            Live.Add(this);
        }

        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponent<Rigidbody>(); } }

        internal virtual Bounds LocalBox { get { return new Bounds(Vector3.zero, Vector3.zero); } }

        public Bounds bounds
        {
            get
            {
                Vector3 center, half;
                Vector3[] axes;
                GetBox(out center, out axes, out half);
                Vector3 extents = Vector3.zero;
                for (int i = 0; i < 3; i++)
                    extents = extents + new Vector3(Math.Abs(axes[i].x), Math.Abs(axes[i].y), Math.Abs(axes[i].z)) * half[i];
                return new Bounds(center, extents * 2f);
            }
        }

        /// <summary>
        /// A point inside the box is its own closest point.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 center, half;
            Vector3[] axes;
            GetBox(out center, out axes, out half);
            Vector3 offset = position - center;
            Vector3 result = center;
            for (int i = 0; i < 3; i++)
                result = result + axes[i] * Mathf.Clamp(Vector3.Dot(offset, axes[i]), -half[i], half[i]);
            return result;
        }

        /// <summary>
        /// Hits the box's surface from outside within maxDistance; a ray that starts inside does
        /// not hit.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            Vector3 center, half;
            Vector3[] axes;
            GetBox(out center, out axes, out half);
            Vector3 offset = ray.origin - center;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float origin = Vector3.Dot(offset, axes[i]);
                float direction = Vector3.Dot(ray.direction, axes[i]);
                if (Math.Abs(direction) < 1e-8f)
                {
                    if (Math.Abs(origin) > half[i]) return false;
                    continue;
                }
                float first = (-half[i] - origin) / direction;
                float second = (half[i] - origin) / direction;
                near = Math.Max(near, Math.Min(first, second));
                far = Math.Min(far, Math.Max(first, second));
            }
            if (near > far || near < 0f || near > maxDistance) return false;
            hitInfo.point = ray.origin + ray.direction * near;
            return true;
        }

        /// <summary>
        /// Separating-axis test of two oriented boxes; touching boxes overlap.
        /// </summary>
        internal bool Overlaps(Vector3 center, Quaternion orientation, Vector3 halfExtents)
        {
            Vector3 otherCenter, otherHalf;
            Vector3[] otherAxes;
            GetBox(out otherCenter, out otherAxes, out otherHalf);
            Vector3[] axes = Axes(orientation);
            Vector3 offset = otherCenter - center;
            List<Vector3> tests = new List<Vector3>(15);
            tests.AddRange(axes);
            tests.AddRange(otherAxes);
            foreach (Vector3 axis in axes)
                foreach (Vector3 otherAxis in otherAxes)
                {
                    Vector3 cross = Vector3.Cross(axis, otherAxis);
                    if (cross.sqrMagnitude > 1e-6f) tests.Add(cross);
                }
            foreach (Vector3 test in tests)
            {
                float reach = Radius(axes, halfExtents, test) + Radius(otherAxes, otherHalf, test);
                if (Math.Abs(Vector3.Dot(offset, test)) > reach) return false;
            }
            return true;
        }

        internal override void DestroyNow()
        {
            Live.Remove(this);
            base.DestroyNow();
        }

        private void GetBox(out Vector3 center, out Vector3[] axes, out Vector3 half)
        {
            Bounds local = LocalBox;
            Transform t = transform;
            center = t.position + t.TransformVector(local.center);
            axes = Axes(t.rotation);
            Vector3 scaled = Vector3.Scale(local.extents, t.lossyScale);
            half = new Vector3(Math.Abs(scaled.x), Math.Abs(scaled.y), Math.Abs(scaled.z));
        }

        private static Vector3[] Axes(Quaternion rotation)
        {
            return new[]
            {
                rotation * new Vector3(1f, 0f, 0f),
                rotation * new Vector3(0f, 1f, 0f),
                rotation * new Vector3(0f, 0f, 1f)
            };
        }

        private static float Radius(Vector3[] axes, Vector3 half, Vector3 direction)
        {
            return half.x * Math.Abs(Vector3.Dot(axes[0], direction)) +
                   half.y * Math.Abs(Vector3.Dot(axes[1], direction)) +
                   half.z * Math.Abs(Vector3.Dot(axes[2], direction));
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBox { get { return new Bounds(center, size); } }
    }

    public sealed class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }

        internal override Bounds LocalBox { get { return sharedMesh == null ? base.LocalBox : sharedMesh.bounds; } }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }
}
