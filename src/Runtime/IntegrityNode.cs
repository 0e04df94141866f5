/*
 * Holds the per-piece state that the stability pass reads and writes. The constructor snapshots
 * the piece's material and support flags, sets placeholder bounds and marks both geometry and
 * contacts dirty. PrepareGeometry clears the geometry flag by rebuilding colliders and bounds.
 * ReplaceLinks clears the contacts flag by committing a new link set and reporting whether support
 * was lost or only gained. ReleaseManagedCaches returns the node to that dirty, unprepared state
 * while keeping its list objects.
 */
using TelmeVia.Core;
using System.Collections.Generic;
using UnityEngine;

namespace TelmeVia.Runtime
{
    internal sealed class IntegrityNode
    {
        internal readonly WearNTear Instance;
        internal readonly int RuntimeId;
        internal readonly ZNetView NView;
        /// <summary>
        /// Lookups by OtherId take the first matching entry. ReplaceLinks copies pending as given,
        /// so uniqueness of OtherId depends on the caller.
        /// </summary>
        internal readonly List<StructuralLink> Links;
        /// <summary>
        /// Entries added through AddDependent are never duplicated. Order is not kept, because
        /// removal swaps the last entry into the gap.
        /// </summary>
        internal readonly List<int> Dependents;
        internal int ActiveListIndex = -1;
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
        internal bool FrameSupportCommitted;
        internal bool FrameGeometryHeld;
        internal bool FrameMissingGeometryWarningLogged;
        internal bool StreamingHoldingSupport;
        internal float StreamingHeldSupport;
        internal bool OwnerSyncQueued;
        internal bool OwnerSyncEstablished;
        internal bool LastKnownOwner;
        internal bool OwnershipKnown;
        internal float NextOwnershipCheckTime;
        internal float CacheReleaseEligibleTime;
        internal float LastVanillaFallbackTime;

        /// <summary>
        /// Shared zero-length array, so Colliders is never null and loops over it run zero times
        /// without allocating.
        /// </summary>
        private static readonly Collider[] EmptyColliders = new Collider[0];

        /// <summary>
        /// Supplied lists are used directly and become the node's own. Null lists are replaced with
        /// new ones of capacity 6. Bounds start as a 0.05 cube around the centre of mass until
        /// PrepareGeometry runs.
        /// </summary>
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
            ForceCorrectComCalculation = WearNTearAccess.ForceCorrectComCalculation(instance);
            Links = links ?? new List<StructuralLink>(6);
            Dependents = dependents ?? new List<int>(6);
            Colliders = EmptyColliders;
            OriginPosition = instance.transform.position;
            CenterOfMass = WearNTearAccess.GetCenterOfMass(instance, OriginPosition);
            RawBounds = new Bounds(CenterOfMass, Vector3.one * 0.05f);
            QueryBounds = RawBounds;
            GeometryDirty = true;
            ContactsDirty = true;
        }

        internal bool IsAlive
        {
            get
            {
                // Unity overloads == so a destroyed object compares equal to null, which makes a
                // destroyed piece count as not alive.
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
        /// Empties the lists in place so the same list objects stay owned by the node. It drops
        /// collider references, clears readiness and held streaming support, and sets both dirty
        /// flags so the next pass rebuilds everything. Anchor, Material and support values are left
        /// untouched.
        /// </summary>
        internal void ReleaseManagedCaches()
        {
            Links.Clear();
            Dependents.Clear();
            Colliders = EmptyColliders;
            FrameGeometryHeld = false;
            FrameMissingGeometryWarningLogged = false;
            IsPrepared = false;
            IsReady = false;
            SupportValid = false;
            StreamingHoldingSupport = false;
            StreamingHeldSupport = 0f;
            GeometryDirty = true;
            ContactsDirty = true;
        }

        /// <summary>
        /// Re-reads the four values the constructor captured. PrepareGeometry calls this so a
        /// rebuilt node picks up any change to the piece.
        /// </summary>
        internal void RefreshStaticProperties()
        {
            Material = MaterialProfiles.Get(Instance, NView);
            CanTransmitSupport = WearNTearAccess.CanTransmitSupport(Instance);
            RequiresSupport = WearNTearAccess.RequiresSupport(Instance);
            ForceCorrectComCalculation = WearNTearAccess.ForceCorrectComCalculation(Instance);
        }

        internal void PrepareGeometry(float contactPadding)
        {
            // For a dead piece, only colliders and IsPrepared are reset. GeometryDirty keeps its
            // previous value.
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
            // The first structural collider replaces the placeholder box instead of being
            // encapsulated into it, so the 0.05 cube never inflates real bounds. If no collider
            // qualifies, the placeholder remains.
            bool hasBounds = false;
            Bounds bounds = new Bounds(CenterOfMass, Vector3.one * 0.05f);
            for (int i = 0; i < Colliders.Length; i++)
            {
                Collider collider = Colliders[i];
                if (!IsStructuralCollider(collider))
                {
                    continue;
                }
                if (!hasBounds)
                {
                    bounds = collider.bounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }

            RawBounds = bounds;
            QueryBounds = bounds;
            // Expand takes a total size, so adding 2 × padding grows each side by the padding. For
            // example, padding 0.1 adds 0.1 per side. Negative padding is clamped to 0, so
            // QueryBounds never becomes smaller than RawBounds.
            QueryBounds.Expand(Mathf.Max(0f, contactPadding) * 2f);
            IsPrepared = true;
            GeometryDirty = false;
        }

        /// <summary>
        /// Clears and fills removedSources and addedSources with OtherIds. Removal outranks
        /// addition in the result. For example, old {A,B} and pending {B unchanged, C} add A to
        /// removed and C to added, and the call returns RemovedOrWeakened.
        /// </summary>
        internal LinkCommitResult ReplaceLinks(
            List<StructuralLink> pending,
            AnchorKind pendingAnchor,
            List<int> removedSources,
            List<int> addedSources)
        {
            removedSources.Clear();
            addedSources.Clear();

            // Changing from one non-None anchor kind to another sets neither flag.
            bool removedOrWeakened = Anchor != AnchorKind.None && pendingAnchor == AnchorKind.None;
            bool addedOnly = Anchor == AnchorKind.None && pendingAnchor != AnchorKind.None;
            Anchor = pendingAnchor;

            for (int i = 0; i < Links.Count; i++)
            {
                StructuralLink previous = Links[i];
                int replacementIndex = FindLinkIndex(pending, previous.OtherId);
                if (replacementIndex < 0)
                {
                    removedSources.Add(previous.OtherId);
                    removedOrWeakened = true;
                    continue;
                }

                StructuralContact next = pending[replacementIndex].Contact;
                // Any contact difference beyond approximate equality counts as removedOrWeakened,
                // whatever its direction. Tiny float drift is ignored.
                if (!previous.Contact.ApproximatelyEquals(next))
                {
                    removedOrWeakened = true;
                }
            }

            for (int i = 0; i < pending.Count; i++)
            {
                StructuralLink candidate = pending[i];
                if (FindLinkIndex(Links, candidate.OtherId) >= 0)
                {
                    continue;
                }

                addedSources.Add(candidate.OtherId);
                addedOnly = true;
            }

            // Both loops above read the old Links, so they must run before this copy. Copying into
            // the existing list, rather than assigning pending, lets the caller reuse pending.
            Links.Clear();
            for (int i = 0; i < pending.Count; i++)
            {
                Links.Add(pending[i]);
            }

            ContactsDirty = false;
            // Any commit, even one returning None, marks the node not ready.
            IsReady = false;
            VanillaCacheReleased = false;
            return removedOrWeakened
                ? LinkCommitResult.RemovedOrWeakened
                : addedOnly
                    ? LinkCommitResult.ImprovedOnly
                    : LinkCommitResult.None;
        }

        /// <summary>
        /// Linear scan. Returns false without adding when targetId is already present.
        /// </summary>
        internal bool AddDependent(int targetId)
        {
            for (int i = 0; i < Dependents.Count; i++)
            {
                if (Dependents[i] == targetId)
                {
                    return false;
                }
            }

            Dependents.Add(targetId);
            return true;
        }

        internal bool RemoveDependent(int targetId)
        {
            for (int i = 0; i < Dependents.Count; i++)
            {
                if (Dependents[i] == targetId)
                {
                    // Swap-remove takes constant time after the search but reorders the remaining
                    // dependents.
                    int last = Dependents.Count - 1;
                    Dependents[i] = Dependents[last];
                    Dependents.RemoveAt(last);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes only the first link to sourceId. IsReady is cleared only when a link was
        /// actually removed.
        /// </summary>
        internal bool RemoveLink(int sourceId)
        {
            for (int i = 0; i < Links.Count; i++)
            {
                if (Links[i].OtherId != sourceId)
                {
                    continue;
                }

                int last = Links.Count - 1;
                Links[i] = Links[last];
                Links.RemoveAt(last);
                IsReady = false;
                return true;
            }

            return false;
        }

        private static int FindLinkIndex(List<StructuralLink> links, int otherId)
        {
            for (int i = 0; i < links.Count; i++)
            {
                if (links[i].OtherId == otherId)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Excludes null and trigger colliders, and colliders on a rigidbody, so only static solid
        /// shapes shape the bounds.
        /// </summary>
        private static bool IsStructuralCollider(Collider collider)
        {
            return collider != null &&
                !collider.isTrigger &&
                collider.attachedRigidbody == null;
        }
    }
}
