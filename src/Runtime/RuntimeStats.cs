/*
 * Gathers one reading of the structural engine into a single struct: graph and anchor counts,
 * queue lengths, phase texts, reconciliation and replacement counters, world-data write outcomes,
 * pooling and cache figures, and per-phase timing maxima, with benchmark and profiler snapshots
 * nested at the end. Assigning it copies every field, though string members still point at the
 * same text. When default-constructed, every number is zero, every flag is false and every string
 * is null.
 */
namespace TelmeVia.Runtime
{
    internal struct RuntimeStats
    {
        internal int Nodes;
        internal int PreparedNodes;
        internal int ReadyNodes;
        internal int ComparableNodes;
        internal int Edges;
        internal int TerrainAnchors;
        internal int StaticAnchors;
        internal int PrepareQueue;
        internal int RefreshQueue;
        internal int SolveQueue;
        /// <summary>
        /// These strings are null unless something sets them, so display code must handle missing
        /// phase and reason text.
        /// </summary>
        internal string SolvePhase;
        internal string ReconcilePhase;
        internal string LastReconcileReason;
        internal int ReconcileScanRemaining;
        internal int ReconcilePruneRemaining;
        /// <summary>
        /// Keeps a total next to per-trigger counts, and nothing here makes the trigger counts sum
        /// to the total.
        /// </summary>
        internal long Reconciliations;
        internal long ZoneChangeReconciliations;
        internal long PeriodicReconciliations;
        internal long RequestedReconciliations;
        internal long ReconciledPrunedNodes;
        /// <summary>
        /// Armed and faulted are separate flags, so both can be true at once.
        /// </summary>
        internal bool ReplacementArmed;
        internal bool ReplacementFaulted;
        internal string ReplacementFaultReason;
        internal long ReplacementRequests;
        internal long ReplacementHits;
        internal long ReplacementMissNotArmed;
        internal long ReplacementMissNotReady;
        internal long ReplacementMissOutsideArea;
        internal long ReplacementMissFaulted;
        internal long ReplacementInvalidSupport;
        internal long ReplacementExceptions;
        internal long ReplacementCircuitTrips;
        /// <summary>
        /// These window counters mirror the nine lifetime replacement counters above one for one,
        /// so add or remove them in pairs.
        /// </summary>
        internal long WindowReplacementRequests;
        internal long WindowReplacementHits;
        internal long WindowReplacementMissNotArmed;
        internal long WindowReplacementMissNotReady;
        internal long WindowReplacementMissOutsideArea;
        internal long WindowReplacementMissFaulted;
        internal long WindowReplacementInvalidSupport;
        internal long WindowReplacementExceptions;
        internal long WindowReplacementCircuitTrips;
        internal long SolvedIslands;
        internal long SolvedNodes;
        internal long SupportRelaxations;
        /// <summary>
        /// The names match the Written, SkippedEpsilon, SkippedNotOwner and SkippedBudget results
        /// of ZdoWriteResult.
        /// </summary>
        internal long ZdoWrites;
        internal long ZdoWritesSkippedEpsilon;
        internal long ZdoWritesSkippedNotOwner;
        internal long ZdoWritesDeferredBudget;
        internal long VanillaCachesReleased;
        internal long NodeAllocations;
        internal long NodeRemovals;
        internal int PooledLinkLists;
        internal int PooledDependentLists;
        internal long AllocatedNodeLists;
        internal long DiscardedNodeLists;
        internal int SpatialCells;
        internal int SpatialPooledLists;
        internal long SpatialAllocatedLists;
        internal long SpatialDiscardedLists;
        internal int ColliderOwnerCacheEntries;
        internal int StaticColliderCacheEntries;
        internal long NegativeColliderCacheHits;
        internal long NegativeColliderCacheMisses;
        internal int OverlapCapacity;
        internal long OverlapRetries;
        internal long OverlapOverflows;
        internal long EstimatedGraphBytes;
        /// <summary>
        /// Durations are in milliseconds, held as double.
        /// </summary>
        internal double LastWorkMilliseconds;
        internal double MaximumWorkMilliseconds;
        /// <summary>
        /// The per-phase maxima come in a window set and a lifetime set, each covering prepare,
        /// refresh, solve, reconcile and maintenance.
        /// </summary>
        internal double WindowMaximumWorkMilliseconds;
        internal double WindowMaxPrepareMilliseconds;
        internal double WindowMaxRefreshMilliseconds;
        internal double WindowMaxSolveMilliseconds;
        internal double WindowMaxReconcileMilliseconds;
        internal double WindowMaxMaintenanceMilliseconds;
        internal double LifetimeMaxPrepareMilliseconds;
        internal double LifetimeMaxRefreshMilliseconds;
        internal double LifetimeMaxSolveMilliseconds;
        internal double LifetimeMaxReconcileMilliseconds;
        internal double LifetimeMaxMaintenanceMilliseconds;
        /// <summary>
        /// The nested snapshots keep their own defaults when the outer struct is default.
        /// </summary>
        internal BenchmarkSnapshot Benchmark;
        internal ProfilerSnapshot Profiler;
    }
}
