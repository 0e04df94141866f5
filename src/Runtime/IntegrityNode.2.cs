/*
 * Holds the structural state of one WearNTear piece: cached material and support flags, bounds
 * built from its colliders, its links to neighbouring pieces, the ids of pieces that depend on it,
 * and queue and readiness flags. The constructor puts a tiny placeholder box at the center of mass
 * and marks geometry and contacts dirty, so the bounds only reflect colliders once PrepareGeometry
 * has run. ReplaceLinks commits a newly computed link set and reports whether support may have
 * dropped or only grown. It also fills caller-owned lists with the neighbour ids that vanished or
 * appeared. ReleaseManagedCaches empties the lists and resets flags so the node has to be prepared
 * again.
 */
using System.Collections.Generic;
using TelmeVia.Core;
using UnityEngine;

namespace TelmeVia.Runtime
{
    internal sealed class IntegrityNode
    {
        /// <summary>
        /// A shared zero-length array stands in for "no colliders", so loops over Colliders need no
        /// null check.
        /// </summary>
        private static readonly Collider[] EmptyColliders = new Collider[0];

        internal readonly WearNTear Instance;
        /// <summary>
        /// Links and Dependents refer to other nodes by this integer id, compared through OtherId
        /// and targetId.
        /// </summary>
        internal readonly int RuntimeId;
        internal readonly ZNetView NView;
        internal readonly List<StructuralLink> Links;
        internal readonly List<int> Dependents;

        internal MaterialProfile Material;
        internal bool CanTransmitSupport;
        internal bool RequiresSupport;
        internal bool ForceCorrectComCalculation;
        internal Collider[] Colliders;
        internal Bounds RawBounds;
        internal Bounds QueryBounds;
        internal Vector3 CenterOfMass;
        internal Vector3 OriginPosition;
        internal AnchorKind Anchor;
        internal float GraphSupport;
        internal float WorkingSupport;
        internal bool GraphStable;
        internal bool IsReady;
        internal bool IsPrepared;
        internal bool GeometryDirty;
        internal bool ContactsDirty;
        internal bool PrepareQueued;
        internal bool RefreshQueued;
        internal bool SolveQueued;
        internal bool RelaxQueued;
        internal bool VanillaCacheReleased;
        internal bool SupportValid;
        internal bool OwnerSyncQueued;
        internal bool OwnerSyncEstablished;
        internal bool LastKnownOwner;
        internal bool OwnershipKnown;
        internal int ActiveListIndex = -1;
        internal float NextOwnershipCheckTime;
        internal float CacheReleaseEligibleTime;
        internal float LastVanillaFallbackTime;

        internal IntegrityNode(
            WearNTear instance,
            ZNetView nview,
            List<StructuralLink> links,
            List<int> dependents)
        {
            Instance = instance;
            RuntimeId = instance.GetInstanceID();
            NView = nview;
            Material = MaterialProfiles.Get(instance, NView);
            CanTransmitSupport = WearNTearAccess.CanTransmitSupport(instance);
            RequiresSupport = WearNTearAccess.RequiresSupport(instance);
            ForceCorrectComCalculation =
                WearNTearAccess.ForceCorrectComCalculation(instance);
            // Null arguments are replaced with new lists of capacity 6, so Links and Dependents
            // are never null after construction.
            Links = links ?? new List<StructuralLink>(6);
            Dependents = dependents ?? new List<int>(6);
            Colliders = EmptyColliders;
            OriginPosition = instance.transform.position;
            CenterOfMass = WearNTearAccess.GetCenterOfMass(instance, OriginPosition);
            // This is a placeholder box, 0.05 on each side, centered on the center of mass; it
            // stays until PrepareGeometry derives bounds from colliders.
            RawBounds = new Bounds(CenterOfMass, Vector3.one * 0.05f);
            QueryBounds = RawBounds;
            GeometryDirty = true;
            ContactsDirty = true;
        }

        internal bool IsAlive
        {
            get
            {
                // Unity's overloaded null check makes this true only while both the component and
                // its GameObject still exist.
                return Instance != null && Instance.gameObject != null;
            }
        }

        internal bool IsAnchor
        {
            get
            {
                return Anchor != AnchorKind.None;
            }
        }

        /// <summary>
        /// The lists are cleared in place, so any caller still holding the same list instances sees
        /// them empty. The dirty flags are set so that later processing rebuilds geometry and
        /// contacts.
        /// </summary>
        internal void ReleaseManagedCaches()
        {
            Links.Clear();
            Dependents.Clear();
            Colliders = EmptyColliders;
            IsPrepared = false;
            IsReady = false;
            SupportValid = false;
            GeometryDirty = true;
            ContactsDirty = true;
        }

        internal void RefreshStaticProperties()
        {
            Material = MaterialProfiles.Get(Instance, NView);
            CanTransmitSupport = WearNTearAccess.CanTransmitSupport(Instance);
            RequiresSupport = WearNTearAccess.RequiresSupport(Instance);
            ForceCorrectComCalculation =
                WearNTearAccess.ForceCorrectComCalculation(Instance);
        }

        internal void PrepareGeometry(float contactPadding)
        {
            // For a destroyed piece, the colliders are dropped and the node is marked unprepared,
            // but GeometryDirty is left unchanged.
            if (!IsAlive)
            {
                Colliders = EmptyColliders;
                IsPrepared = false;
                return;
            }

            RefreshStaticProperties();
            Colliders = WearNTearAccess.GetOrCreateStructuralColliders(Instance);
            OriginPosition = Instance.transform.position;
            CenterOfMass = WearNTearAccess.GetCenterOfMass(Instance, OriginPosition);
            bool hasBounds = false;
            // If no collider passes IsStructuralCollider, this tiny box at the center of mass
            // becomes the bounds.
            Bounds aggregate = new Bounds(CenterOfMass, Vector3.one * 0.05f);
            for (int i = 0; i < Colliders.Length; i++)
            {
                Collider collider = Colliders[i];
                if (!IsStructuralCollider(collider))
                {
                    continue;
                }

                if (!hasBounds)
                {
                    // The first qualifying collider replaces the placeholder instead of being
                    // encapsulated into it, so the placeholder cannot enlarge the result.
                    aggregate = collider.bounds;
                    hasBounds = true;
                    continue;
                }

                aggregate.Encapsulate(collider.bounds);
            }

            RawBounds = aggregate;
            QueryBounds = aggregate;
            // Bounds.Expand adds its amount to the total size, so doubling the padding moves each
            // face out by contactPadding. For example, a padding of 0.1 grows the size by 0.2 and
            // the extents by 0.1 on every side. A negative padding is clamped to 0.
            QueryBounds.Expand(Mathf.Max(0.0f, contactPadding) * 2.0f);
            IsPrepared = true;
            GeometryDirty = false;
        }

        internal LinkCommitResult ReplaceLinks(
            List<StructuralLink> pending,
            AnchorKind pendingAnchor,
            List<int> removedSources,
            List<int> addedSources)
        {
            removedSources.Clear();
            addedSources.Clear();
            // Losing the anchor counts as weakening and gaining one counts as improvement; both
            // are then refined by the link comparison below.
            bool weakened =
                Anchor != AnchorKind.None &&
                pendingAnchor == AnchorKind.None;
            bool improved =
                Anchor == AnchorKind.None &&
                pendingAnchor != AnchorKind.None;
            Anchor = pendingAnchor;

            for (int i = 0; i < Links.Count; i++)
            {
                StructuralLink existing = Links[i];
                // Existing links are matched to pending ones by OtherId. A link that is missing is
                // reported as removed, and a contact that is not ApproximatelyEquals counts as
                // weakened even if the new contact might be stronger.
                int pendingIndex = FindLinkIndex(pending, existing.OtherId);
                if (pendingIndex < 0)
                {
                    removedSources.Add(existing.OtherId);
                    weakened = true;
                    continue;
                }

                StructuralContact next = pending[pendingIndex].Contact;
                if (!existing.Contact.ApproximatelyEquals(next))
                {
                    weakened = true;
                }
            }

            for (int i = 0; i < pending.Count; i++)
            {
                StructuralLink link = pending[i];
                // Any neighbour id that was not linked before is reported as added and counts as
                // an improvement.
                if (FindLinkIndex(Links, link.OtherId) < 0)
                {
                    addedSources.Add(link.OtherId);
                    improved = true;
                }
            }

            // The pending entries are copied rather than adopting the list itself, so the caller
            // keeps ownership of pending and can reuse it.
            Links.Clear();
            for (int i = 0; i < pending.Count; i++)
            {
                Links.Add(pending[i]);
            }

            ContactsDirty = false;
            IsReady = false;
            VanillaCacheReleased = false;
            // Weakening takes priority over improvement. For example, if the anchor is gained but
            // one link is dropped, the result is still RemovedOrWeakened.
            if (weakened)
            {
                return LinkCommitResult.RemovedOrWeakened;
            }

            return improved
                ? LinkCommitResult.ImprovedOnly
                : LinkCommitResult.None;
        }

        /// <summary>
        /// Dependents behaves as a set: adding an id already present returns false and adds
        /// nothing.
        /// </summary>
        internal bool AddDependent(int targetId)
        {
            for (int i = 0; i < Dependents.Count; i++)
            {
                if (Dependents[i] == targetId) return false;
            }

            Dependents.Add(targetId);
            return true;
        }

        internal bool RemoveDependent(int targetId)
        {
            for (int i = 0; i < Dependents.Count; i++)
            {
                if (Dependents[i] != targetId) continue;

                // The match is overwritten with the last entry and the tail is removed, which
                // avoids shifting but does not keep order. For example, removing 4 from [4,7,9]
                // gives [9,7].
                int last = Dependents.Count - 1;
                Dependents[i] = Dependents[last];
                Dependents.RemoveAt(last);
                return true;
            }

            return false;
        }

        internal bool RemoveLink(int sourceId)
        {
            for (int i = 0; i < Links.Count; i++)
            {
                if (Links[i].OtherId != sourceId) continue;

                int last = Links.Count - 1;
                Links[i] = Links[last];
                Links.RemoveAt(last);
                // Removing a link clears IsReady but leaves Anchor and ContactsDirty unchanged.
                IsReady = false;
                return true;
            }

            return false;
        }

        private static int FindLinkIndex(List<StructuralLink> links, int otherId)
        {
            for (int i = 0; i < links.Count; i++)
            {
                if (links[i].OtherId == otherId) return i;
            }

            return -1;
        }

        /// <summary>
        /// Triggers and colliders attached to a rigidbody are left out of the bounds.
        /// </summary>
        private static bool IsStructuralCollider(Collider collider)
        {
            return collider != null &&
                   !collider.isTrigger &&
                   collider.attachedRigidbody == null;
        }
    }
}
