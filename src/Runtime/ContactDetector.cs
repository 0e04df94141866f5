/*
 * Finds colliders touching a structural collider using a padded box overlap. It also turns a pair
 * of integrity nodes into a StructuralContact carrying distance, slope and a downward flag.
 * QueryCollider fills a shared buffer that GetResult reads by index and ClearResults nulls, so
 * results must be read before the next query. The buffer grows across calls when an overlap fills
 * it, and both retries and overflows are counted.
 */
using UnityEngine;

namespace TelmeVia.Runtime
{
    internal sealed class ContactDetector
    {
        private const int InitialOverlapCapacity = 128;
        private const float HalfPi = 1.5707963267948966f;

        private readonly int supportMask;
        private readonly int terrainLayer;
        /// <summary>
        /// Shared across queries and only ever grown, so after one large query later queries do not
        /// reallocate.
        /// </summary>
        private Collider[] overlapBuffer = new Collider[InitialOverlapCapacity];
        private long overlapRetries;
        private long overlapOverflows;

        internal ContactDetector()
        {
            supportMask = LayerMask.GetMask(
                "piece",
                "Default",
                "static_solid",
                "Default_small",
                "terrain");
            terrainLayer = LayerMask.NameToLayer("terrain");
        }

        internal long OverlapRetries => overlapRetries;

        internal long OverlapOverflows => overlapOverflows;

        internal int OverlapCapacity => overlapBuffer.Length;

        /// <summary>
        /// Returns 0 for null, trigger and rigidbody-attached colliders. The per-call limit is
        /// clamped to 128..16384.
        /// </summary>
        internal int QueryCollider(Collider collider, float padding, int configuredMaximum)
        {
            if (!IsStructuralCollider(collider))
            {
                return 0;
            }

            BuildProbe(collider, Mathf.Max(0f, padding), out Vector3 center, out Quaternion rotation, out Vector3 halfExtents);
            int maximum = Mathf.Clamp(
                configuredMaximum,
                InitialOverlapCapacity,
                16384);
            int result;
            while (true)
            {
                result = Physics.OverlapBoxNonAlloc(
                    center,
                    halfExtents,
                    overlapBuffer,
                    rotation,
                    supportMask,
                    QueryTriggerInteraction.Ignore);
                // A result equal to the buffer length means more hits may exist, so the buffer
                // doubles and the query repeats. For example, 128 hits in a 128-slot buffer grows
                // it to 256, and 200 hits then ends the loop after one retry. Once the buffer has
                // reached the limit, the loop stops even when the buffer is full.
                if (result < overlapBuffer.Length || overlapBuffer.Length >= maximum)
                {
                    break;
                }

                int grown = Mathf.Min(maximum, overlapBuffer.Length * 2);
                overlapBuffer = new Collider[grown];
                overlapRetries++;
            }

            // A full buffer at the limit means hits may have been cut off, so it is counted as an
            // overflow.
            if (result >= overlapBuffer.Length && overlapBuffer.Length >= maximum)
            {
                overlapOverflows++;
            }

            return result;
        }

        /// <summary>
        /// An index outside the buffer gives null rather than throwing.
        /// </summary>
        internal Collider GetResult(int index)
        {
            return index >= 0 && index < overlapBuffer.Length ? overlapBuffer[index] : null;
        }

        /// <summary>
        /// Nulls the first count slots, capped at the buffer length, so a later, smaller result
        /// does not leave colliders from this query in the higher slots.
        /// </summary>
        internal void ClearResults(int count)
        {
            int limit = Mathf.Min(count, overlapBuffer.Length);
            for (int i = 0; i < limit; i++)
            {
                overlapBuffer[i] = null;
            }
        }

        internal bool IsTerrain(Collider collider)
        {
            return collider != null && collider.gameObject.layer == terrainLayer;
        }

        /// <summary>
        /// Distance runs from centre of mass to centre of mass, plus 0.1. The distance to the
        /// source origin, plus 0.1, is used instead when it is shorter, unless the target forces
        /// the centre-of-mass form.
        /// </summary>
        internal StructuralContact CreateDirectionalContact(
            IntegrityNode target,
            IntegrityNode source,
            Collider sourceCollider)
        {
            Vector3 targetCenter = target.CenterOfMass;
            float distance = Vector3.Distance(targetCenter, source.CenterOfMass) + 0.1f;
            float distanceToOrigin = Vector3.Distance(targetCenter, source.OriginPosition) + 0.1f;
            if (!target.ForceCorrectComCalculation && distanceToOrigin < distance)
            {
                distance = distanceToOrigin;
            }

            Vector3 contactPoint = FindSupportPoint(targetCenter, source, sourceCollider);
            Vector3 supportVector = contactPoint - targetCenter;
            Vector3 supportDirection = supportVector.sqrMagnitude > 0.000001f
                ? supportVector.normalized
                : Vector3.zero;
            // True when the contact point is no more than 0.05 above the target's centre of mass.
            bool description = contactPoint.y < targetCenter.y + 0.05f;
            float slope = 0f;
            if (description && supportDirection.y < 0f)
            {
                // Maps the downward component onto 0..1. Straight down (y = -1) gives
                // acos(0)/(pi/2) = 1, y = -0.5 gives (pi/3)/(pi/2), about 0.67, and
                // near-horizontal gives about 0. A zero support vector leaves slope at 0.
                slope = Mathf.Acos(1f - Mathf.Abs(supportDirection.y)) / HalfPi;
            }

            SupportPointData data = new SupportPointData(supportVector, distance);
            return new StructuralContact(distance, slope, description, data);
        }

        /// <summary>
        /// A box collider gets an oriented probe matching the box's transformed centre, rotation
        /// and scaled size; any other collider uses its axis-aligned world bounds. Padding is added
        /// to each half extent.
        /// </summary>
        private static void BuildProbe(
            Collider collider,
            float padding,
            out Vector3 center,
            out Quaternion rotation,
            out Vector3 halfExtents)
        {
            if (collider is BoxCollider box)
            {
                Transform transform = box.transform;
                Vector3 scale = transform.lossyScale;
                center = transform.position + transform.TransformVector(box.center);
                rotation = transform.rotation;
                halfExtents = new Vector3(
                    Mathf.Abs(scale.x * box.size.x) * 0.5f + padding,
                    Mathf.Abs(scale.y * box.size.y) * 0.5f + padding,
                    Mathf.Abs(scale.z * box.size.z) * 0.5f + padding);
                return;
            }

            Bounds bounds = collider.bounds;
            center = bounds.center;
            rotation = Quaternion.identity;
            halfExtents = bounds.extents + Vector3.one * padding;
        }

        private static Vector3 FindSupportPoint(
            Vector3 targetCom,
            IntegrityNode source,
            Collider sourceCollider)
        {
            // Collider.ClosestPoint needs a convex mesh, so a non-convex mesh collider is tested
            // with a 10-unit ray straight down from the target centre instead. If that ray misses,
            // the midpoint of the two centres is used.
            if (!(sourceCollider is MeshCollider meshCollider) || meshCollider.convex)
            {
                return sourceCollider.ClosestPoint(targetCom);
            }

            Ray ray = new Ray(targetCom, Vector3.down);
            if (meshCollider.Raycast(ray, out RaycastHit hit, 10f))
            {
                return hit.point;
            }

            return (targetCom + source.CenterOfMass) * 0.5f;
        }

        private static bool IsStructuralCollider(Collider collider)
        {
            return collider != null && !collider.isTrigger && collider.attachedRigidbody == null;
        }
    }
}
