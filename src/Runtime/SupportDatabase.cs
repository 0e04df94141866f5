/*
 * Models how a structural contact carries support: a direct path with a distance and a vertical
 * blend, plus up to two support points, each holding a position relative to the node and a
 * distance. Retained fractions fall linearly with distance at per-meter loss rates read from a
 * MaterialProfile, floored at zero. MergeBest combines two contacts by keeping the better direct
 * path and folding the other contact's points into at most two slots, favouring points that lie
 * far apart horizontally. StructuralLink pairs such a contact with the id of the other node.
 */
using UnityEngine;
using TelmeVia.Core;

namespace TelmeVia.Runtime
{
    internal struct SupportPointData
    {
        internal float X;
        internal float Y;
        internal float Z;
        internal float Distance;

        /// <summary>
        /// Distance is raised to at least 0.1, so only a default-constructed point fails IsValid.
        /// </summary>
        internal SupportPointData(Vector3 relativePoint, float distance)
        {
            X = relativePoint.x;
            Y = relativePoint.y;
            Z = relativePoint.z;
            Distance = Mathf.Max(0.1f, distance);
        }

        internal Vector3 RelativePoint { get { return new Vector3(X, Y, Z); } }
        internal bool IsValid { get { return Distance > 0f; } }

        /// <summary>
        /// For example, VerticalLossPerMeter 0.05 over distance 4 keeps 1 - 0.2 = 0.8.
        /// </summary>
        internal float RetainedFraction(MaterialProfile material)
        {
            return Mathf.Max(0f, 1f - material.VerticalLossPerMeter * Distance);
        }

        /// <summary>
        /// Each coordinate, and the distance, must lie within 0.002 of the other point's value.
        /// </summary>
        internal bool ApproximatelyEquals(SupportPointData other)
        {
            return Mathf.Abs(X - other.X) <= 0.002f &&
                   Mathf.Abs(Y - other.Y) <= 0.002f &&
                   Mathf.Abs(Z - other.Z) <= 0.002f &&
                   Mathf.Abs(Distance - other.Distance) <= 0.002f;
        }
    }

    internal struct StructuralContact
    {
        internal float DirectDistance;
        internal float DirectVerticalBlend;
        internal byte PointCount;
        internal SupportPointData PointA;
        internal SupportPointData PointB;

        internal StructuralContact(
            float directDistance,
            float directVerticalBlend,
            bool hasSupportPoint,
            SupportPointData supportPoint)
        {
            DirectDistance = Mathf.Max(0.1f, directDistance);
            DirectVerticalBlend = Mathf.Clamp01(directVerticalBlend);
            // PointB always starts empty; only AddPoint, reached through MergeBest, fills the
            // second slot.
            PointCount = hasSupportPoint ? (byte)1 : (byte)0;
            PointA = supportPoint;
            PointB = default(SupportPointData);
        }

        /// <summary>
        /// Loss is interpolated between the horizontal and vertical rates: horizontal 0.1, vertical
        /// 0.2 and blend 0.5 give 0.15 per meter, so a distance of 2 keeps 0.7.
        /// </summary>
        internal float DirectRetainedFraction(MaterialProfile material)
        {
            float loss = Mathf.Lerp(
                material.HorizontalLossPerMeter,
                material.VerticalLossPerMeter,
                DirectVerticalBlend);
            return Mathf.Max(0f, 1f - loss * DirectDistance);
        }

        internal StructuralContact MergeBest(
            StructuralContact other,
            MaterialProfile targetMaterial)
        {
            // Works on a copy and returns it, leaving this contact unchanged. The other contact's
            // direct path wins only if it retains more than 0.0001 above this one, so ties keep
            // the current path.
            StructuralContact result = this;
            if (other.DirectRetainedFraction(targetMaterial) >
                DirectRetainedFraction(targetMaterial) + 0.0001f)
            {
                result.DirectDistance = other.DirectDistance;
                result.DirectVerticalBlend = other.DirectVerticalBlend;
            }

            if (other.PointCount > 0)
                result.AddPoint(other.PointA, targetMaterial);
            if (other.PointCount > 1)
                result.AddPoint(other.PointB, targetMaterial);
            return result;
        }

        /// <summary>
        /// Empty slots are filled first, and a candidate within tolerance of a stored point
        /// replaces it only if it retains more. When both slots are taken, the candidate goes into
        /// whichever slot gives the higher separation score, preferring A on a tie, and only if
        /// that score beats the current pair.
        /// </summary>
        private void AddPoint(SupportPointData candidate, MaterialProfile material)
        {
            if (!candidate.IsValid) return;
            if (PointCount == 0)
            {
                PointA = candidate;
                PointCount = 1;
                return;
            }

            if (PointA.ApproximatelyEquals(candidate))
            {
                if (candidate.RetainedFraction(material) > PointA.RetainedFraction(material))
                    PointA = candidate;
                return;
            }

            if (PointCount == 1)
            {
                PointB = candidate;
                PointCount = 2;
                return;
            }

            if (PointB.ApproximatelyEquals(candidate))
            {
                if (candidate.RetainedFraction(material) > PointB.RetainedFraction(material))
                    PointB = candidate;
                return;
            }

            float currentScore = SeparationScore(PointA, PointB, material);
            float candidateInSlotA = SeparationScore(candidate, PointB, material);
            float candidateInSlotB = SeparationScore(PointA, candidate, material);
            if (candidateInSlotA > currentScore && candidateInSlotA >= candidateInSlotB)
                PointA = candidate;
            else if (candidateInSlotB > currentScore)
                PointB = candidate;
        }

        /// <summary>
        /// Each degree of horizontal angle between the two points counts 10, which outweighs the
        /// retained sum; points 90 degrees apart retaining 0.8 and 0.6 score 901.4. A point with no
        /// horizontal offset makes the angle 0.
        /// </summary>
        private static float SeparationScore(
            SupportPointData first,
            SupportPointData second,
            MaterialProfile material)
        {
            Vector3 firstDirection = first.RelativePoint;
            Vector3 secondDirection = second.RelativePoint;
            firstDirection.y = 0f;
            secondDirection.y = 0f;
            float horizontalAngle = firstDirection.sqrMagnitude <= 0.000001f ||
                                    secondDirection.sqrMagnitude <= 0.000001f
                ? 0f
                : Vector3.Angle(firstDirection, secondDirection);
            float retained = first.RetainedFraction(material) + second.RetainedFraction(material);
            return horizontalAngle * 10f + retained;
        }

        /// <summary>
        /// Point slots beyond PointCount are ignored in the comparison.
        /// </summary>
        internal bool ApproximatelyEquals(StructuralContact other)
        {
            if (Mathf.Abs(DirectDistance - other.DirectDistance) > 0.002f ||
                Mathf.Abs(DirectVerticalBlend - other.DirectVerticalBlend) > 0.002f ||
                PointCount != other.PointCount)
            {
                return false;
            }

            if (PointCount > 0 && !PointA.ApproximatelyEquals(other.PointA))
                return false;
            return PointCount <= 1 || PointB.ApproximatelyEquals(other.PointB);
        }
    }

    internal struct StructuralLink
    {
        internal int OtherId;
        internal StructuralContact Contact;

        internal StructuralLink(int otherId, StructuralContact contact)
        {
            OtherId = otherId;
            Contact = contact;
        }
    }
}
