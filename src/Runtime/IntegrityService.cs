/*
 * Keeps a graph of building pieces, computes a support value for each, and spreads the work across
 * frames under a time budget. Pieces enter through Register or the dirty-marking calls and move
 * through queues: prepare captures geometry and bounds, refresh scans colliders for contacts and
 * turns them into links, and solve collects one connected island and computes its support, either
 * by monotone relaxation or by handing a snapshot to a background frame solver. Tick drives every
 * stage and interleaves active-area reconciliation and maintenance sweeps, while
 * TryGetCachedSupport answers support queries from committed results. graphRevision ties these
 * together: any mutation makes an in-flight solve restart from its seed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using TelmeVia.Config;
using TelmeVia.Core;
using UnityEngine;

namespace TelmeVia.Runtime
{
    /// <summary>
    /// Every member runs on the calling thread, apart from the frame solve, which runs on a pool
    /// task and sees only the arrays handed to it when it starts.
    /// </summary>
    internal sealed class IntegrityService
    {
        /// <summary>
        /// Tolerance for support comparisons. Relaxation ignores a rise of this size or less, and
        /// CommitSupport still counts a value this far below the material minimum as stable.
        /// </summary>
        private const float SupportEpsilon = 0.001f;
        private const float VanillaBraceCosine = -0.17364818f;
        private const float CacheReleaseSweepIntervalSeconds = 5f;

        private readonly ManualLogSource log;
        private readonly BetterBuildConfig config;
        /// <summary>
        /// Graph nodes keyed by the WearNTear's Unity instance ID. Every other collection here
        /// refers to nodes by that ID, so a failed lookup means the node was removed and the entry
        /// that pointed to it is stale.
        /// </summary>
        private readonly Dictionary<int, IntegrityNode> nodes = new Dictionary<int, IntegrityNode>();
        /// <summary>
        /// Maps a collider's instance ID to the node that owns it. Every read also compares the
        /// stored collider reference, so an entry whose ID now resolves to a different collider is
        /// ignored.
        /// </summary>
        private readonly Dictionary<int, ColliderOwnerCacheEntry> colliderOwners =
            new Dictionary<int, ColliderOwnerCacheEntry>();
        /// <summary>
        /// Negative cache of colliders that have no WearNTear parent, checked before the parent
        /// search. It holds at most 32768 entries and is cleared on world-start and zone-change
        /// reconciliations.
        /// </summary>
        private readonly Dictionary<int, Collider> staticColliderCache = new Dictionary<int, Collider>();
        /// <summary>
        /// Pools for each node's link list and dependent list. Register rents one of each, and
        /// every path that discards a node, Reset included, must return both.
        /// </summary>
        private readonly BoundedListPool<StructuralLink> linkListPool;
        private readonly BoundedListPool<int> dependentListPool;
        private readonly ContactDetector contactDetector = new ContactDetector();
        /// <summary>
        /// Work queues of node IDs. Each is paired with a node flag (PrepareQueued, RefreshQueued,
        /// SolveQueued, OwnerSyncQueued) that blocks duplicate entries. An entry whose flag has
        /// been cleared is skipped when it is dequeued, which is how work is cancelled without
        /// searching the queue.
        /// </summary>
        private readonly Queue<int> prepareQueue = new Queue<int>();
        private readonly Queue<int> refreshQueue = new Queue<int>();
        private readonly Queue<int> solveQueue = new Queue<int>();
        private readonly Queue<int> ownerSyncQueue = new Queue<int>();
        /// <summary>
        /// Reused result set for spatial hash queries in MarkNearbyContactsDirty, so a query does
        /// not allocate a new set.
        /// </summary>
        private readonly HashSet<int> queryBuffer = new HashSet<int>();
        /// <summary>
        /// IntegrityNode.ReplaceLinks fills these with the source IDs a refresh dropped and gained,
        /// so the dependent lists on those sources can be brought in line with the new links.
        /// </summary>
        private readonly List<int> removedSourceBuffer = new List<int>(8);
        private readonly List<int> addedSourceBuffer = new List<int>(8);
        /// <summary>
        /// Links found so far for the node being refreshed. They build up one collider per step and
        /// are applied only in CommitCurrentRefresh, so a partly scanned node never changes the
        /// graph.
        /// </summary>
        private readonly List<StructuralLink> pendingLinks = new List<StructuralLink>(8);
        /// <summary>
        /// State of the single solve in progress. solveIsland holds the island's node IDs in
        /// collection order, solveCollectQueue is the breadth-first frontier, solveVisited holds
        /// the IDs already enqueued, and relaxationQueue holds nodes whose support must be
        /// recomputed.
        /// </summary>
        private readonly List<int> solveIsland = new List<int>(256);
        private readonly Queue<int> solveCollectQueue = new Queue<int>();
        private readonly HashSet<int> solveVisited = new HashSet<int>();
        private readonly Queue<int> relaxationQueue = new Queue<int>();
        /// <summary>
        /// IDs of all registered nodes. The order is kept by swap removal, and each node stores its
        /// slot in ActiveListIndex. Reconciliation pruning and both maintenance sweeps walk this
        /// list by index, which is why removals adjust their cursors.
        /// </summary>
        private readonly List<int> activeNodeIds = new List<int>(512);
        private readonly SpatialHash spatialHash;
        private readonly SupportKernel supportKernel = new SupportKernel();
        /// <summary>
        /// Frame model staging. frameIndex maps a node ID to its slot in frameBodies and
        /// solveIsland, frameEdgeKeys ensures frameConnections lists each undirected pair once, and
        /// frameReadyZones remembers zones already found loaded during the snapshot.
        /// </summary>
        private readonly Dictionary<int, int> frameIndex = new Dictionary<int, int>();
        private readonly List<FrameConnection> frameConnections = new List<FrameConnection>();
        private readonly HashSet<long> frameEdgeKeys = new HashSet<long>();
        private readonly HashSet<Vector2s> frameReadyZones = new HashSet<Vector2s>();
        private StructuralModel structuralModel;
        private FrameBody[] frameBodies;
        private int frameSnapshotIndex;
        /// <summary>
        /// Background task running the frame solver. frameCancellation is cancelled whenever the
        /// graph mutates or the solve is abandoned, and a fresh source is created for each launch.
        /// </summary>
        private Task<FrameResult> frameTask;
        private CancellationTokenSource frameCancellation;
        private FrameResult frameResult;
        private double lastFrameSolveMilliseconds;
        private int lastFrameIterations;
        private readonly BenchmarkRecorder benchmark = new BenchmarkRecorder();
        private readonly PerformanceProfiler profiler = new PerformanceProfiler();
        private readonly Stopwatch workWatch = new Stopwatch();
        private readonly StringBuilder statsBuilder = new StringBuilder(1024);
        /// <summary>
        /// Diagnostic switches read from Launch. All counters below that are guarded by
        /// diagnosticsEnabled stay at zero while diagnostics are off.
        /// </summary>
        private bool diagnosticsEnabled;
        private bool profilingEnabled;
        private bool detailedStageTimingEnabled;
        /// <summary>
        /// Set by MarkRuntimeOptionsDirty, so the next Tick re-reads and clamps the configuration
        /// before doing any work.
        /// </summary>
        private bool runtimeOptionsDirty;
        private bool dedicatedServer;
        /// <summary>
        /// When set, support for pieces near zones that are not fully loaded is frozen at a held
        /// value instead of being solved, and network writes are skipped for those nodes.
        /// </summary>
        private bool streamingSafetyActive;
        private readonly HashSet<Vector2Int> streamingReadyZones = new HashSet<Vector2Int>();
        private float nextStreamingRecoveryQueueTime;
        private float currentRealtimeSinceStartup;
        /// <summary>
        /// Configuration values clamped once in RefreshRuntimeOptions, so the per-step code reads
        /// plain fields instead of config entries.
        /// </summary>
        private double cachedWorkBudgetMilliseconds;
        private float cachedContactPadding;
        private float cachedFlexibleLossMultiplier;
        private int cachedMaximumOverlapResults;
        private int cachedMaximumIslandNodes;
        private float cachedSolveDebounceSeconds;
        private float cachedReconcileSeconds;
        private bool cachedRequireInitialStableGraph;
        private bool cachedReleaseVanillaCache;
        private bool cachedApplySupportToZdo;
        private float cachedNetworkAbsoluteEpsilon;
        private float cachedNetworkNormalizedEpsilon;
        private float cachedOwnershipRecheckSeconds;
        private int cachedMaximumSupportZdoWritesPerFrame;
        private int cachedMaximumPooledNodeLists;
        private int cachedMaximumRetainedNodeListCapacity;
        private int cachedMaximumPooledSpatialCellLists;
        private float cachedVanillaCacheReleaseStableSeconds;
        private float cachedVanillaCacheReleaseFallbackCooldownSeconds;
        private int cachedMaximumVanillaCacheReleasesPerFrame;
        /// <summary>
        /// Per-frame budgets. Each frame field records which Time.frameCount its counter belongs
        /// to, and -1 forces a reset on first use.
        /// </summary>
        private int zdoWriteBudgetFrame = -1;
        private int zdoWritesThisFrame;
        private int cacheReleaseBudgetFrame = -1;
        private int cacheReleasesThisFrame;
        private long zdoWritesSkippedEpsilon;
        private long zdoWritesSkippedNotOwner;
        private long zdoWritesDeferredBudget;
        /// <summary>
        /// Incremental sweeps over activeNodeIds. The index is the next slot to visit, and the time
        /// is when a new pass may begin.
        /// </summary>
        private bool ownerSweepActive;
        private int ownerSweepIndex;
        private float nextOwnershipSweepTime;
        private bool cacheReleaseSweepActive;
        private int cacheReleaseSweepIndex;
        private float nextCacheReleaseSweepTime;
        /// <summary>
        /// The solve's seed node and the graphRevision it started under. A mismatch found at the
        /// next step abandons the solve and requeues the seed.
        /// </summary>
        private SolvePhase solvePhase = SolvePhase.None;
        private int solveSeedId;
        private int solveGraphRevision;
        private int graphRevision;
        private int solveInitializeIndex;
        private int solveCommitIndex;
        /// <summary>
        /// Reconciliation cursor state. The instance index walks the game's instance list, the node
        /// index walks activeNodeIds, and a restart requested mid-pass is held here until the pass
        /// ends.
        /// </summary>
        private ReconcilePhase reconcilePhase = ReconcilePhase.None;
        private List<WearNTear> reconcileInstances;
        private int reconcileInstanceIndex;
        private int reconcileNodeIndex;
        private bool reconcileGraphChanged;
        private bool reconcileRestartRequested;
        private ReconcileReason reconcileReason = ReconcileReason.None;
        private ReconcileReason reconcileRestartReason = ReconcileReason.None;
        private ReconcileReason lastCompletedReconcileReason = ReconcileReason.None;
        private float nextReconcileTime;
        private float nextReferenceZoneCheckTime;
        private bool hasReferenceZone;
        private Vector2Int lastReferenceZone;
        private long completedReconciliations;
        private long zoneChangeReconciliations;
        private long periodicReconciliations;
        private long requestedReconciliations;
        private long reconciledPrunedNodes;

        /// <summary>
        /// Replacement gate. It is armed once the first settled graph validates and faulted for the
        /// rest of the session after any failure. Only Reset and ForceFullRebuild clear the fault.
        /// </summary>
        private bool replacementArmed;
        private bool replacementFaulted;
        private string replacementFaultReason = string.Empty;
        /// <summary>
        /// Lifetime counters, with window twins below that ResetDiagnosticWindow zeroes after each
        /// report.
        /// </summary>
        private long replacementRequests;
        private long replacementHits;
        private long replacementMissNotArmed;
        private long replacementMissNotReady;
        private long replacementMissOutsideArea;
        private long replacementMissFaulted;
        private long replacementInvalidSupport;
        private long replacementExceptions;
        private long replacementCircuitTrips;
        private long windowReplacementRequests;
        private long windowReplacementHits;
        private long windowReplacementMissNotArmed;
        private long windowReplacementMissNotReady;
        private long windowReplacementMissOutsideArea;
        private long windowReplacementMissFaulted;
        private long windowReplacementInvalidSupport;
        private long windowReplacementExceptions;
        private long windowReplacementCircuitTrips;

        /// <summary>
        /// The node whose colliders are being scanned, the next collider index, and any anchor
        /// found so far. A node ID of 0 here means no refresh is in progress.
        /// </summary>
        private int currentRefreshNodeId;
        private int currentRefreshColliderIndex;
        private AnchorKind currentPendingAnchor;
        private float nextStatsTime;
        private float nextIdleHeartbeatTime;
        /// <summary>
        /// Solves do not start before this time. Every queueing call pushes it forward by the
        /// debounce interval.
        /// </summary>
        private float solveNotBefore;
        private long solvedIslands;
        private long solvedNodes;
        private long supportRelaxations;
        private long zdoWrites;
        private long vanillaCachesReleased;
        private long nodeAllocations;
        private long nodeRemovals;
        private long negativeColliderCacheHits;
        private long negativeColliderCacheMisses;
        /// <summary>
        /// Tick work time in milliseconds: the last frame, the lifetime maximum, the maximum in the
        /// current window, and per-stage maxima.
        /// </summary>
        private double lastWorkMilliseconds;
        private double maximumWorkMilliseconds;
        private double windowMaximumWorkMilliseconds;
        private double windowMaxPrepareMilliseconds;
        private double windowMaxRefreshMilliseconds;
        private double windowMaxSolveMilliseconds;
        private double windowMaxReconcileMilliseconds;
        private double windowMaxMaintenanceMilliseconds;
        private double lifetimeMaxPrepareMilliseconds;
        private double lifetimeMaxRefreshMilliseconds;
        private double lifetimeMaxSolveMilliseconds;
        private double lifetimeMaxReconcileMilliseconds;
        private double lifetimeMaxMaintenanceMilliseconds;
        /// <summary>
        /// Counts from the last written report. They start at -1 so the first report always counts
        /// as a change.
        /// </summary>
        private int lastLoggedNodes = -1;
        private int lastLoggedEdges = -1;
        private int lastLoggedTerrainAnchors = -1;
        private int lastLoggedStaticAnchors = -1;
        private int lastLoggedStableMismatches = -1;
        private int lastLoggedVisualMismatches = -1;

        /// <summary>
        /// Creates the pools and the spatial hash, then reads diagnostics and options with time 0.
        /// BeginWorldSession repeats both with the real time.
        /// </summary>
        internal IntegrityService(ManualLogSource logger, BetterBuildConfig settings)
        {
            log = logger;
            config = settings;
            linkListPool = new BoundedListPool<StructuralLink>(6, 2048, 16);
            dependentListPool = new BoundedListPool<int>(6, 2048, 16);
            spatialHash = new SpatialHash(GetSpatialCellSize());
            RefreshDiagnosticMode();
            RefreshRuntimeOptions(0f);
        }

        /// <summary>
        /// Detailed per-stage timing needs profiling as well as its own setting. Switching
        /// profiling on or off resets the profiler, so a report never mixes samples from both
        /// states.
        /// </summary>
        internal void RefreshDiagnosticMode()
        {
            bool wasProfilingEnabled = profilingEnabled;
            diagnosticsEnabled = Launch.RuntimeStatisticsEnabled;
            profilingEnabled = Launch.ProfilingEnabled;
            detailedStageTimingEnabled = profilingEnabled && config.DetailedTimingDiagnostics.Value;
            if (wasProfilingEnabled != profilingEnabled)
            {
                profiler.Reset();
            }
        }

        /// <summary>
        /// Clamping the options waits for the next Tick, but the streaming protection flag is
        /// applied at once, because support queries read it between ticks.
        /// </summary>
        internal void MarkRuntimeOptionsDirty()
        {
            runtimeOptionsDirty = true;
            streamingSafetyActive = config.ProtectUnreadyZoneSupport.Value;
        }

        /// <summary>
        /// Does nothing unless profiling is on, so hooks can call it on every support evaluation at
        /// little cost.
        /// </summary>
        internal void RecordUpdateSupportTiming(bool vanillaPath, long elapsedTicks)
        {
            if (profilingEnabled)
            {
                profiler.RecordSupportCall(vanillaPath, elapsedTicks);
            }
        }

        internal void RecordWearUpdaterTiming(long elapsedTicks)
        {
            if (profilingEnabled)
            {
                profiler.RecordWearUpdater(elapsedTicks);
            }
        }

        /// <summary>
        /// Starts from a full Reset with the configured spatial cell size, then schedules the first
        /// reconciliation, zone check and ownership sweep for now and the first cache release sweep
        /// five seconds later. A heartbeat interval of 0 sets the heartbeat time to infinity, which
        /// disables it.
        /// </summary>
        internal void BeginWorldSession(float realtimeSinceStartup)
        {
            Reset();
            spatialHash.SetCellSize(GetSpatialCellSize());
            currentRealtimeSinceStartup = realtimeSinceStartup;
            dedicatedServer = IsDedicatedServer();
            streamingSafetyActive = config.ProtectUnreadyZoneSupport.Value;
            nextStreamingRecoveryQueueTime = realtimeSinceStartup;
            // Writes one log line per session when a particular other plugin is loaded, reporting
            // whether cross-zone support protection is on.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("ru.ivest.farlands")) log.LogInfo("FarLands detected (optional). Cross-zone support protection=" + streamingSafetyActive + ".");
            RefreshDiagnosticMode();
            RefreshRuntimeOptions(realtimeSinceStartup);
            float statsInterval = Math.Max(0f, config.StatsIntervalSeconds.Value);
            nextStatsTime = realtimeSinceStartup + statsInterval;
            float heartbeat = Math.Max(0f, config.IdleHeartbeatSeconds.Value);
            nextIdleHeartbeatTime = heartbeat > 0f ? realtimeSinceStartup + heartbeat : Mathf.Infinity;
            nextReconcileTime = realtimeSinceStartup;
            nextReferenceZoneCheckTime = realtimeSinceStartup;
            nextOwnershipSweepTime = realtimeSinceStartup;
            nextCacheReleaseSweepTime = realtimeSinceStartup + CacheReleaseSweepIntervalSeconds;
        }

        /// <summary>
        /// Instances are not registered directly here. A reconciliation starts at once and
        /// registers them one per work step, so a large world does not stall a single frame.
        /// </summary>
        internal void RegisterExistingInstances()
        {
            RequestActiveAreaReconciliation(true, ReconcileReason.WorldStart);
        }

        /// <summary>
        /// Returns each node's lists to the pools before the dictionary is cleared, then trims the
        /// pools and the spatial hash pool to empty so nothing from the previous world is kept. Any
        /// in-flight solve and reconciliation is cancelled, and every counter, window and timer is
        /// zeroed.
        /// </summary>
        internal void Reset()
        {
            foreach (IntegrityNode node in nodes.Values)
            {
                node.ReleaseManagedCaches();
                linkListPool.Return(node.Links);
                dependentListPool.Return(node.Dependents);
            }

            supportKernel.Release();
            MaterialProfiles.Invalidate();
            nodes.Clear();
            activeNodeIds.Clear();
            colliderOwners.Clear();
            staticColliderCache.Clear();
            spatialHash.Clear();
            linkListPool.TrimToCount(0);
            dependentListPool.TrimToCount(0);
            spatialHash.TrimPool(0);
            prepareQueue.Clear();
            refreshQueue.Clear();
            solveQueue.Clear();
            ownerSyncQueue.Clear();
            queryBuffer.Clear();
            removedSourceBuffer.Clear();
            addedSourceBuffer.Clear();
            pendingLinks.Clear();
            currentRefreshNodeId = 0;
            currentRefreshColliderIndex = 0;
            currentPendingAnchor = AnchorKind.None;
            CancelActiveSolve();
            CancelReconciliation();
            ownerSweepActive = false;
            ownerSweepIndex = 0;
            nextOwnershipSweepTime = 0f;
            cacheReleaseSweepActive = false;
            cacheReleaseSweepIndex = 0;
            nextCacheReleaseSweepTime = 0f;
            cacheReleaseBudgetFrame = -1;
            cacheReleasesThisFrame = 0;
            benchmark.Reset();
            profiler.Reset();
            graphRevision = 0;
            solvedIslands = 0L;
            solvedNodes = 0L;
            supportRelaxations = 0L;
            zdoWrites = 0L;
            vanillaCachesReleased = 0L;
            zdoWritesSkippedEpsilon = 0L;
            zdoWritesSkippedNotOwner = 0L;
            zdoWritesDeferredBudget = 0L;
            zdoWriteBudgetFrame = -1;
            zdoWritesThisFrame = 0;
            nodeAllocations = 0L;
            nodeRemovals = 0L;
            negativeColliderCacheHits = 0L;
            negativeColliderCacheMisses = 0L;
            lastWorkMilliseconds = 0d;
            maximumWorkMilliseconds = 0d;
            windowMaximumWorkMilliseconds = 0d;
            windowMaxPrepareMilliseconds = 0d;
            windowMaxRefreshMilliseconds = 0d;
            windowMaxSolveMilliseconds = 0d;
            windowMaxReconcileMilliseconds = 0d;
            windowMaxMaintenanceMilliseconds = 0d;
            lifetimeMaxPrepareMilliseconds = 0d;
            lifetimeMaxRefreshMilliseconds = 0d;
            lifetimeMaxSolveMilliseconds = 0d;
            lifetimeMaxReconcileMilliseconds = 0d;
            lifetimeMaxMaintenanceMilliseconds = 0d;
            nextStatsTime = 0f;
            solveNotBefore = 0f;
            nextReconcileTime = 0f;
            nextReferenceZoneCheckTime = 0f;
            hasReferenceZone = false;
            completedReconciliations = 0L;
            zoneChangeReconciliations = 0L;
            periodicReconciliations = 0L;
            requestedReconciliations = 0L;
            reconciledPrunedNodes = 0L;
            reconcileReason = ReconcileReason.None;
            reconcileRestartReason = ReconcileReason.None;
            lastCompletedReconcileReason = ReconcileReason.None;
            replacementArmed = false;
            replacementFaulted = false;
            replacementFaultReason = string.Empty;
            replacementRequests = 0L;
            replacementHits = 0L;
            replacementMissNotArmed = 0L;
            replacementMissNotReady = 0L;
            replacementMissOutsideArea = 0L;
            replacementMissFaulted = 0L;
            replacementInvalidSupport = 0L;
            replacementExceptions = 0L;
            replacementCircuitTrips = 0L;
            windowReplacementRequests = 0L;
            windowReplacementHits = 0L;
            windowReplacementMissNotArmed = 0L;
            windowReplacementMissNotReady = 0L;
            windowReplacementMissOutsideArea = 0L;
            windowReplacementMissFaulted = 0L;
            windowReplacementInvalidSupport = 0L;
            windowReplacementExceptions = 0L;
            windowReplacementCircuitTrips = 0L;
            nextIdleHeartbeatTime = 0f;
            lastLoggedNodes = -1;
            lastLoggedEdges = -1;
            lastLoggedTerrainAnchors = -1;
            lastLoggedStaticAnchors = -1;
            lastLoggedStableMismatches = -1;
            lastLoggedVisualMismatches = -1;
        }

        /// <summary>
        /// Adds a node only outside Vanilla mode, only for an instance not yet registered that
        /// ShouldManageInstance accepts, and only if the piece needs support or can pass it on.
        /// Pieces that do neither never enter the graph. Repeat calls return early, so callers may
        /// call this freely.
        /// </summary>
        internal void Register(WearNTear instance)
        {
            if (Launch.RuntimeMode == IntegrityMode.Vanilla || instance == null)
            {
                return;
            }

            int id = instance.GetInstanceID();
            if (nodes.TryGetValue(id, out _))
            {
                return;
            }

            ZNetView nview;
            if (!ShouldManageInstance(instance, out nview))
            {
                return;
            }

            bool carriesSupport = WearNTearAccess.RequiresSupport(instance);
            bool contributesSupport = WearNTearAccess.CanTransmitSupport(instance);
            if (!carriesSupport && !contributesSupport)
            {
                return;
            }

            IntegrityNode node = new IntegrityNode(instance, nview, linkListPool.Rent(), dependentListPool.Rent());
            // The node starts from the game's current support, so queries made before the first
            // solve see the existing value. IsReady stays false until a solve commits.
            node.GraphSupport = WearNTearAccess.ReadSupport(instance);
            node.WorkingSupport = node.GraphSupport;
            node.GraphStable = !node.RequiresSupport || node.GraphSupport >= node.Material.MinSupport;
            node.IsReady = false;
            // Records the slot the ID is about to take at the end of activeNodeIds, which keeps
            // ActiveListIndex valid for swap removal.
            node.ActiveListIndex = activeNodeIds.Count;
            nodes.Add(id, node);
            activeNodeIds.Add(id);
            if (diagnosticsEnabled)
            {
                nodeAllocations++;
            }

            QueuePrepare(node);
        }

        /// <summary>
        /// A node removed this way marks its neighbours for rescanning and bumps the revision at
        /// once, unlike the deferred removals made during reconciliation.
        /// </summary>
        internal void Unregister(WearNTear instance)
        {
            if (instance == null)
            {
                return;
            }

            RemoveNode(instance.GetInstanceID(), true, true);
        }

        /// <summary>
        /// Detaches a node in both directions: each source it leaned on forgets it as a dependent,
        /// and each dependent loses its link to it and is queued to solve again. markNearby queues
        /// refreshes around the old bounds. mutateImmediately false defers the revision bump to the
        /// end of reconciliation. Returns false when the ID is not registered.
        /// </summary>
        private bool RemoveNode(int id, bool markNearby, bool mutateImmediately)
        {
            IntegrityNode node;
            if (!nodes.TryGetValue(id, out node))
            {
                return false;
            }

            // Bounds and prepared state are read before the collider mappings are removed, because
            // they are needed afterwards to refresh neighbours.
            Bounds bounds = node.QueryBounds;
            bool wasPrepared = node.IsPrepared;
            RemoveColliderMappings(node);

            for (int index = 0; index < node.Links.Count; index++)
            {
                IntegrityNode source;
                if (nodes.TryGetValue(node.Links[index].OtherId, out source))
                {
                    source.RemoveDependent(id);
                    // In the frame model, a source that was held for missing geometry gets another
                    // solve attempt once its dependents change.
                    if (structuralModel == StructuralModel.FramePhysics && source.FrameGeometryHeld) QueueSolve(source);
                }
            }

            for (int index = 0; index < node.Dependents.Count; index++)
            {
                IntegrityNode dependent;
                if (nodes.TryGetValue(node.Dependents[index], out dependent))
                {
                    dependent.RemoveLink(id);
                    QueueSolve(dependent);
                }
            }

            spatialHash.Remove(id);
            RemoveFromActiveNodeList(node);
            nodes.Remove(id);
            if (diagnosticsEnabled)
            {
                nodeRemovals++;
            }

            benchmark.RemoveNode(id);

            // If this node was mid-refresh, its partial scan is dropped so the pending links never
            // get committed against a removed node.
            if (currentRefreshNodeId == id)
            {
                CancelCurrentRefresh();
            }

            // A solve is cancelled here only if it has already reached this node. A solve that had
            // not reached it is abandoned later by the revision bump from MutatedGraph.
            if (solvePhase != SolvePhase.None && solveVisited.Contains(id))
            {
                CancelActiveSolve();
            }

            // Neighbours are refreshed only when the node was prepared, since an unprepared node's
            // bounds do not describe its real position.
            if (markNearby && wasPrepared)
            {
                MarkNearbyContactsDirty(bounds, id);
            }

            // Pooled lists go back only after every loop above has finished reading Links and
            // Dependents.
            node.ReleaseManagedCaches();
            linkListPool.Return(node.Links);
            dependentListPool.Return(node.Dependents);
            if (mutateImmediately)
            {
                MutatedGraph();
            }
            else
            {
                reconcileGraphChanged = true;
            }
            return true;
        }

        /// <summary>
        /// Registers the instance if needed, then forces a full prepare. Neighbours around the old
        /// bounds are refreshed first, because the piece may be moving away from them.
        /// </summary>
        internal void MarkGeometryDirty(WearNTear instance)
        {
            Register(instance);
            IntegrityNode node;
            if (instance == null || !nodes.TryGetValue(instance.GetInstanceID(), out node))
            {
                return;
            }

            if (node.IsPrepared)
            {
                MarkNearbyContactsDirty(node.QueryBounds, node.RuntimeId);
            }

            // This counts as a change unless the node was already fully dirty and not ready.
            // Example: GeometryDirty and ContactsDirty both true with IsReady false gives !(true
            // && true) || false = false, so a repeated call alone does not bump the revision.
            bool changed = !(node.GeometryDirty && node.ContactsDirty) || node.IsReady;
            node.GeometryDirty = true;
            node.ContactsDirty = true;
            node.IsReady = false;
            node.SupportValid = false;
            node.OwnerSyncEstablished = false;
            node.NextOwnershipCheckTime = 0f;
            node.VanillaCacheReleased = false;

            // A scan in progress used the old geometry, so it is dropped and always counts as a
            // change.
            if (currentRefreshNodeId == node.RuntimeId)
            {
                CancelCurrentRefresh();
                changed = true;
            }

            bool queued = QueuePrepare(node);
            if (changed || queued)
            {
                MutatedGraph();
            }
        }

        /// <summary>
        /// An unprepared or geometry-dirty node needs a full prepare, otherwise only its contacts
        /// are rescanned. The revision is bumped only when a queue entry was actually added.
        /// </summary>
        internal void MarkSupportDirty(WearNTear instance)
        {
            Register(instance);
            IntegrityNode node;
            if (instance == null || !nodes.TryGetValue(instance.GetInstanceID(), out node))
            {
                return;
            }

            bool changed;
            if (!node.IsPrepared || node.GeometryDirty)
            {
                changed = QueuePrepare(node);
            }
            else
            {
                changed = QueueRefresh(node);
            }

            if (changed)
            {
                MutatedGraph();
            }
        }

        /// <summary>
        /// Keeps the registered nodes but wipes every derived cache and queue, clears each node's
        /// links and dependents, and queues a prepare for each live node. The replacement fault is
        /// cleared as well, so the rebuilt graph must validate again before replacement is
        /// re-armed.
        /// </summary>
        internal void ForceFullRebuild()
        {
            MaterialProfiles.Invalidate();
            colliderOwners.Clear();
            staticColliderCache.Clear();
            spatialHash.Clear();
            // The cell size is read again, so a changed SpatialCellSize setting takes effect on
            // rebuild.
            spatialHash.SetCellSize(GetSpatialCellSize());
            prepareQueue.Clear();
            refreshQueue.Clear();
            solveQueue.Clear();
            ownerSyncQueue.Clear();
            ownerSweepActive = false;
            ownerSweepIndex = 0;
            cacheReleaseSweepActive = false;
            cacheReleaseSweepIndex = 0;
            CancelCurrentRefresh();
            CancelActiveSolve();
            benchmark.Reset();
            replacementArmed = false;
            replacementFaulted = false;
            replacementFaultReason = string.Empty;

            foreach (IntegrityNode node in nodes.Values)
            {
                // These lists are cleared in place rather than returned to the pools, because the
                // nodes keep using them.
                node.Links.Clear();
                node.Dependents.Clear();
                node.IsReady = false;
                node.IsPrepared = false;
                node.GeometryDirty = true;
                node.ContactsDirty = true;
                node.PrepareQueued = false;
                node.RefreshQueued = false;
                node.SolveQueued = false;
                node.RelaxQueued = false;
                node.Anchor = AnchorKind.None;
                node.VanillaCacheReleased = false;
                node.SupportValid = false;
                node.FrameGeometryHeld = false;
                node.FrameMissingGeometryWarningLogged = false;
                node.OwnerSyncQueued = false;

                if (node.IsAlive)
                {
                    QueuePrepare(node);
                }
            }

            MutatedGraph();
            if (Launch.InformationLoggingEnabled)
            {
                log.LogInfo("Forced integrity graph rebuild for " + nodes.Count + " registered WearNTear instances.");
            }
        }

        /// <summary>
        /// Answers a support query. True means support holds the value to use, false means the
        /// caller computes its own. Checks run in this order: frame model shortcut, session fault,
        /// null instance, unregistered instance, streaming hold, arming, readiness, then validity.
        /// Each miss is counted under its reason when diagnostics are on.
        /// </summary>
        internal bool TryGetCachedSupport(WearNTear instance, out float support)
        {
            support = 0f;
            if (diagnosticsEnabled)
            {
                replacementRequests++;
                windowReplacementRequests++;
            }

            // The frame model answers through its own path, which skips every check below, the
            // fault check included.
            if (structuralModel == StructuralModel.FramePhysics) return TryGetFrameSupport(instance, out support);

            if (replacementFaulted)
            {
                if (diagnosticsEnabled)
                {
                    replacementMissFaulted++;
                    windowReplacementMissFaulted++;
                }
                return false;
            }

            if (instance == null)
            {
                if (diagnosticsEnabled)
                {
                    replacementMissOutsideArea++;
                    windowReplacementMissOutsideArea++;
                }
                return false;
            }

            int id = instance.GetInstanceID();
            IntegrityNode node;
            if (!nodes.TryGetValue(id, out node))
            {
                // An unknown instance gets one registration attempt. If it is still missing
                // afterwards, Register rejected it, for example because it is outside the active
                // area.
                Register(instance);
                if (!nodes.TryGetValue(id, out node))
                {
                    if (diagnosticsEnabled)
                    {
                        replacementMissOutsideArea++;
                        windowReplacementMissOutsideArea++;
                    }
                    return false;
                }
            }

            // With streaming protection on, a node that is not fully settled, or whose
            // surroundings are not loaded, starts holding a value. A held node always answers with
            // that value, even before replacement is armed.
            if (streamingSafetyActive)
            {
                bool ready = IsSupportNeighborhoodReady(node);
                if (!(ready && node.IsReady && node.IsPrepared && !node.GeometryDirty && !node.ContactsDirty && !node.PrepareQueued && !node.RefreshQueued) || node.SolveQueued) BeginStreamingSupportHold(node);
                if (node.StreamingHoldingSupport)
                {
                    support = node.StreamingHeldSupport;
                    // Recovery of held nodes is requeued at most once per second across all nodes,
                    // and only while no solve is running and the node has no work already queued.
                    if (ready && solvePhase == SolvePhase.None && currentRealtimeSinceStartup >= nextStreamingRecoveryQueueTime && !node.PrepareQueued && !node.RefreshQueued && !node.SolveQueued)
                    {
                        nextStreamingRecoveryQueueTime = currentRealtimeSinceStartup + 1f;
                        if (!node.IsPrepared || node.GeometryDirty) QueuePrepare(node); else QueueRefresh(node);
                    }
                    if (diagnosticsEnabled)
                    {
                        replacementHits++;
                        windowReplacementHits++;
                    }
                    return true;
                }
            }

            // Until the first settled graph validates, every query falls back to the game when
            // arming is required.
            if (cachedRequireInitialStableGraph && !replacementArmed)
            {
                if (diagnosticsEnabled)
                {
                    replacementMissNotArmed++;
                    windowReplacementMissNotArmed++;
                }
                return false;
            }

            // Any pending work on the node sends the query back to the game. With cache release
            // on, the fallback time is recorded and the release flag cleared, which blocks the
            // next release until the fallback cooldown has passed.
            if (node == null || !node.IsReady || !node.IsPrepared || node.GeometryDirty ||
                node.ContactsDirty || node.PrepareQueued || node.RefreshQueued || node.SolveQueued)
            {
                if (cachedReleaseVanillaCache && node != null)
                {
                    node.LastVanillaFallbackTime = currentRealtimeSinceStartup;
                    node.VanillaCacheReleased = false;
                }
                if (diagnosticsEnabled)
                {
                    replacementMissNotReady++;
                    windowReplacementMissNotReady++;
                }
                return false;
            }

            // A ready node with invalid support trips the session circuit breaker instead of just
            // missing, so one bad value stops replacement for every node.
            if (!node.SupportValid)
            {
                if (diagnosticsEnabled)
                {
                    replacementInvalidSupport++;
                    windowReplacementInvalidSupport++;
                }
                DisableReplacementForSession(
                    "Invalid graph support for " + instance.name + "#" + node.RuntimeId + ": " + node.GraphSupport + ".",
                    null);
                return false;
            }

            support = node.GraphSupport;
            if (diagnosticsEnabled)
            {
                replacementHits++;
                windowReplacementHits++;
            }
            return true;
        }


        /// <summary>
        /// Chooses the held value once, when the hold starts. It uses the game's current support if
        /// that is finite and at least the minimum (capped at the maximum), else the last valid
        /// graph support if it reaches the minimum, else the material maximum. Example with minimum
        /// 5 and maximum 100: a game value of 120 holds 100, a game value of 3 with graph support
        /// 40 holds 40.
        /// </summary>
        private void BeginStreamingSupportHold(IntegrityNode node)
        {
            if (node == null || node.StreamingHoldingSupport) return;
            float ownerSupport = WearNTearAccess.ReadSupport(node.Instance);
            if (!float.IsNaN(ownerSupport) && !float.IsInfinity(ownerSupport) && ownerSupport >= node.Material.MinSupport) node.StreamingHeldSupport = Mathf.Min(ownerSupport, node.Material.MaxSupport);
            else if (node.SupportValid && node.GraphSupport >= node.Material.MinSupport) node.StreamingHeldSupport = node.GraphSupport;
            else node.StreamingHeldSupport = node.Material.MaxSupport;
            node.StreamingHoldingSupport = true;
            // Clearing this makes the network value get rewritten once the hold ends and a real
            // solve commits.
            node.OwnerSyncEstablished = false;
        }

        /// <summary>
        /// Checks each island node at its center of mass and at four footprint corners taken at
        /// center height. A missing node, an unloaded area or an exception gives false.
        /// streamingReadyZones caches the zones found ready during this call and is cleared on
        /// every exit.
        /// </summary>
        private bool IsStreamingIslandReady()
        {
            streamingReadyZones.Clear();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return false;
            try
            {
                for (int index = 0; index < solveIsland.Count; index++)
                {
                    IntegrityNode island;
                    if (!nodes.TryGetValue(solveIsland[index], out island) || island.Instance == null) return false;
                    if (!CheckStreamingZone(scene, island.CenterOfMass)) return false;
                    // An unprepared node has no query bounds yet, so a 0.1 unit box at its
                    // transform position is checked instead.
                    Bounds bounds = island.IsPrepared ? island.QueryBounds : new Bounds(island.Instance.transform.position, Vector3.one * 0.1f);
                    Vector3 min = bounds.min, max = bounds.max;
                    // The four points are the min and max corners plus the two other corners of
                    // the footprint, all at center-of-mass height.
                    if (!CheckStreamingZone(scene, min) || !CheckStreamingZone(scene, max) || !CheckStreamingZone(scene, new Vector3(min.x, island.CenterOfMass.y, max.z)) || !CheckStreamingZone(scene, new Vector3(max.x, island.CenterOfMass.y, min.z))) return false;
                }
                return true;
            }
            catch { return false; }
            finally { streamingReadyZones.Clear(); }
        }

        /// <summary>
        /// Once any position in a zone has been found ready, later positions in that zone count as
        /// ready without asking the scene again.
        /// </summary>
        private bool CheckStreamingZone(ZNetScene scene, Vector3 position)
        {
            Vector2Int zone = GetZoneCoordinate(position);
            if (streamingReadyZones.Contains(zone)) return true;
            if (!scene.IsAreaReady(position)) return false;
            streamingReadyZones.Add(zone);
            return true;
        }

        /// <summary>
        /// Puts every node of the current island on hold. Nodes already holding keep the value they
        /// chose first.
        /// </summary>
        private void HoldStreamingIsland()
        {
            for (int index = 0; index < solveIsland.Count; index++)
            {
                IntegrityNode node;
                if (nodes.TryGetValue(solveIsland[index], out node)) BeginStreamingSupportHold(node);
            }
        }

        /// <summary>
        /// Uncached per-node version of the island check. The center of mass must be loaded, and
        /// when the bounds cross a zone border the four footprint corners must be loaded too. An
        /// exception counts as not ready.
        /// </summary>
        private static bool IsSupportNeighborhoodReady(IntegrityNode node)
        {
            if (node == null || node.Instance == null || ZNetScene.instance == null) return false;
            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (!scene.IsAreaReady(node.CenterOfMass)) return false;
                Bounds bounds = node.IsPrepared ? node.QueryBounds : new Bounds(node.Instance.transform.position, Vector3.one * 0.1f);
                Vector3 min = bounds.min, max = bounds.max;
                Vector2Int first = GetZoneCoordinate(min), second = GetZoneCoordinate(max);
                // When both extreme corners fall in the same zone, the center check above already
                // covers that zone.
                if (first.Equals(second)) return true;
                return scene.IsAreaReady(min) && scene.IsAreaReady(max) && scene.IsAreaReady(new Vector3(min.x, node.CenterOfMass.y, max.z)) && scene.IsAreaReady(new Vector3(max.x, node.CenterOfMass.y, min.z));
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes a node's graph support to its network object. It only runs in unfaulted Replace
        /// mode, after arming when arming is required, with ZDO writes enabled and no streaming
        /// hold. Between forced checks it waits for NextOwnershipCheckTime, and it attempts a write
        /// only on the first check since a reset or when ownership has changed.
        /// </summary>
        private void SynchronizeOwnerIfNeeded(IntegrityNode node, bool forceCheck)
        {
            if (!(Launch.RuntimeMode == IntegrityMode.Replace && !replacementFaulted) ||
                (cachedRequireInitialStableGraph && !replacementArmed) ||
                !cachedApplySupportToZdo || node == null || node.NView == null ||
                streamingSafetyActive && (node.StreamingHoldingSupport || !IsSupportNeighborhoodReady(node)))
            {
                return;
            }

            if (!forceCheck && currentRealtimeSinceStartup < node.NextOwnershipCheckTime)
            {
                return;
            }

            // A forced check, or a node not yet synced, counts as first, so its value is written
            // even if ownership has not changed.
            bool firstCheck = forceCheck || !node.OwnerSyncEstablished;
            node.NextOwnershipCheckTime = currentRealtimeSinceStartup + cachedOwnershipRecheckSeconds;
            bool isOwner;
            try
            {
                isOwner = node.NView.IsValid() && node.NView.IsOwner();
            }
            catch
            {
                isOwner = false;
            }

            // ownershipChanged is false on the very first observation, because there is no earlier
            // owner state to compare with.
            bool ownershipChanged = node.OwnershipKnown && isOwner != node.LastKnownOwner;
            node.OwnershipKnown = true;
            node.LastKnownOwner = isOwner;
            if (!isOwner)
            {
                node.OwnerSyncEstablished = false;
                if (diagnosticsEnabled)
                {
                    zdoWritesSkippedNotOwner++;
                }
                return;
            }

            if (!(firstCheck || ownershipChanged))
            {
                return;
            }

            ResetZdoWriteBudgetIfNeeded();
            // Whether the per-frame budget has room is passed into the writer, which reports the
            // outcome instead of failing.
            bool budgetAvailable = zdoWritesThisFrame < cachedMaximumSupportZdoWritesPerFrame;
            ZdoWriteResult result = WearNTearAccess.WriteSupportToZdo(
                node.Instance,
                node.NView,
                node.GraphSupport,
                node.Material,
                cachedNetworkAbsoluteEpsilon,
                cachedNetworkNormalizedEpsilon,
                ownershipChanged,
                budgetAvailable);
            if (result == ZdoWriteResult.Written)
            {
                zdoWritesThisFrame++;
                if (diagnosticsEnabled)
                {
                    zdoWrites++;
                }
            }
            else if (result == ZdoWriteResult.SkippedEpsilon)
            {
                if (diagnosticsEnabled)
                {
                    zdoWritesSkippedEpsilon++;
                }
            }
            else if (result == ZdoWriteResult.SkippedNotOwner)
            {
                if (diagnosticsEnabled)
                {
                    zdoWritesSkippedNotOwner++;
                }
            }
            else if (result == ZdoWriteResult.SkippedBudget)
            {
                // A budget skip retries this node 0.05 s later and pulls the next sweep forward,
                // so the retry does not wait a full recheck interval; a sweep's end keeps it.
                node.NextOwnershipCheckTime = currentRealtimeSinceStartup + 0.05f;
                nextOwnershipSweepTime = Math.Min(nextOwnershipSweepTime, node.NextOwnershipCheckTime);
                if (diagnosticsEnabled)
                {
                    zdoWritesDeferredBudget++;
                }
            }
            // Only a write, or an epsilon skip where the stored value is already close enough,
            // counts as synced. Any other result leaves the node to be tried again.
            node.OwnerSyncEstablished = result == ZdoWriteResult.Written ||
                                         result == ZdoWriteResult.SkippedEpsilon;
        }

        /// <summary>
        /// Opens the circuit breaker. Exceptions are counted on every call, but the fault state,
        /// the trip counters and the error log happen only on the first call, so later failures in
        /// the same session add only to the exception count. Disarming makes the non-frame query
        /// path fall back to the game.
        /// </summary>
        internal void DisableReplacementForSession(string reason, Exception exception)
        {
            if (exception != null)
            {
                replacementExceptions++;
                windowReplacementExceptions++;
            }

            if (replacementFaulted)
            {
                return;
            }

            replacementFaulted = true;
            replacementArmed = false;
            replacementCircuitTrips++;
            windowReplacementCircuitTrips++;
            replacementFaultReason = string.IsNullOrEmpty(reason) ? "Unknown replacement failure." : reason;
            string message = "Replacement circuit breaker opened for this world session. " + replacementFaultReason + (structuralModel == StructuralModel.FramePhysics ? " Last valid frame support is held; new nodes are protected until rebuild/reload." : " Vanilla integrity remains active until the world is reloaded or the graph is rebuilt.");
            if (exception == null)
            {
                log.LogError(message);
            }
            else
            {
                log.LogError(message + " Exception: " + exception);
            }
        }

        /// <summary>
        /// Diagnostics only. It compares the game's own result for a ready node with the graph
        /// value and feeds the benchmark. wouldSurvive uses the same rule as GraphStable, so
        /// stability mismatches compare like with like.
        /// </summary>
        internal void RecordVanillaResult(WearNTear instance, float vanillaSupport)
        {
            if (!diagnosticsEnabled || instance == null)
            {
                return;
            }

            IntegrityNode node;
            if (!nodes.TryGetValue(instance.GetInstanceID(), out node) || !node.IsReady)
            {
                return;
            }

            bool wouldSurvive = !node.RequiresSupport || vanillaSupport >= node.Material.MinSupport;
            // The visual threshold is clamped to 0..1 because it is compared against normalized
            // support.
            float visualThreshold = Mathf.Clamp01(config.VisualDifferenceThreshold.Value);
            Vector3 position = instance.transform.position;
            Vector2Int zone = GetZoneCoordinate(position);
            Vector3 referencePosition = ZNet.instance == null
                                            ? position
                                            : ZNet.instance.GetReferencePosition();
            float distance = Vector3.Distance(position, referencePosition);
            bool outsideActiveArea = IsOutsideActiveArea(instance);
            bool changed = benchmark.Record(
                node.RuntimeId,
                instance.name,
                WearNTearAccess.GetMaterialType(instance),
                node.Material,
                vanillaSupport,
                node.GraphSupport,
                wouldSurvive,
                node.GraphStable,
                visualThreshold,
                config.ComparisonChangeEpsilon.Value,
                position,
                zone.x,
                zone.y,
                distance,
                outsideActiveArea,
                node.Anchor,
                node.Links.Count);

            if (!changed)
            {
                return;
            }

            // Example with minimum 5 and maximum 105: a game value of 85 normalizes to 0.8 and a
            // graph value of 45 to 0.4, so the normalized difference is 0.4 while the absolute
            // difference is 40.
            float absoluteDifference = Math.Abs(vanillaSupport - node.GraphSupport);
            float normalizedDifference = Math.Abs(
                NormalizeSupport(vanillaSupport, node.Material) -
                NormalizeSupport(node.GraphSupport, node.Material));

            // A warning is written only when the benchmark reports a changed comparison, verbose
            // logging is on, and either difference reaches its threshold.
            if (config.VerboseLogging.Value &&
                (absoluteDifference >= Math.Max(0f, config.DifferenceWarning.Value) ||
                 normalizedDifference >= Mathf.Clamp01(config.NormalizedDifferenceWarning.Value)))
            {
                log.LogWarning(
                    "Support difference " + instance.name + "#" + node.RuntimeId +
                    ": vanilla=" + vanillaSupport.ToString("F2") + ", graph=" +
                    node.GraphSupport.ToString("F2") + ", normalized=" +
                    normalizedDifference.ToString("F3") + ", stable=" + wouldSurvive +
                    "/" + node.GraphStable + ", anchor=" + node.Anchor +
                    ", edges=" + node.Links.Count + ", colliders=" + node.Colliders.Length +
                    ", zone=" + zone.x + "/" + zone.y + ", distance=" + distance.ToString("F1") +
                    ", outside=" + outsideActiveArea + ", position=" + position +
                    ", material=" + WearNTearAccess.GetMaterialType(instance));
            }
        }

        /// <summary>
        /// Runs one frame of work. Options are reloaded first if marked dirty, Vanilla mode only
        /// logs stats, and a faulted session stops here. Otherwise the schedules may start a
        /// reconciliation or a sweep, then stages run one small step at a time until the budget is
        /// spent or nothing can progress. Afterwards, a settled graph that is not yet armed is
        /// validated once.
        /// </summary>
        internal void Tick(float realtimeSinceStartup)
        {
            currentRealtimeSinceStartup = realtimeSinceStartup;
            if (runtimeOptionsDirty)
            {
                RefreshRuntimeOptions(realtimeSinceStartup);
            }

            if (Launch.RuntimeMode == IntegrityMode.Vanilla)
            {
                if (diagnosticsEnabled && Launch.InformationLoggingEnabled)
                {
                    float interval = Math.Max(0f, config.StatsIntervalSeconds.Value);
                    if (interval > 0f && realtimeSinceStartup >= nextStatsTime)
                    {
                        nextStatsTime = realtimeSinceStartup + interval;
                        LogStats(realtimeSinceStartup);
                    }
                }
                return;
            }

            if (replacementFaulted)
            {
                return;
            }

            UpdateActiveAreaSchedule(realtimeSinceStartup);
            UpdateMaintenanceSchedule(realtimeSinceStartup);
            if (HasPendingWork())
            {
                // The budget is checked before each step, so one step that starts near the limit
                // can run past it.
                double budget = cachedWorkBudgetMilliseconds;
                workWatch.Restart();
                bool lastStepProducedWork = true;
                while (workWatch.Elapsed.TotalMilliseconds < budget)
                {
                    WorkStage stage = WorkStage.None;
                    // True when some other stage could run now. Solve only counts once the
                    // debounce time has passed.
                    bool reconciliationWaitingForWork =
                        prepareQueue.Count > 0 ||
                        currentRefreshNodeId != 0 ||
                        refreshQueue.Count > 0 ||
                        ((solvePhase != SolvePhase.None || solveQueue.Count > 0) &&
                         realtimeSinceStartup >= solveNotBefore) ||
                        HasPendingMaintenance();
                    double stageStart = detailedStageTimingEnabled ? workWatch.Elapsed.TotalMilliseconds : 0d;
                    bool produced;
                    // Reconciliation alternates with other work. It runs when the previous step
                    // was not a reconciliation step, or when nothing else is waiting. Example:
                    // with prepares queued the loop goes reconcile, prepare, reconcile, prepare,
                    // so neither one starves the other.
                    if (reconcilePhase != ReconcilePhase.None && (lastStepProducedWork || !reconciliationWaitingForWork))
                    {
                        stage = WorkStage.Reconcile;
                        produced = ProcessReconciliationStep();
                        lastStepProducedWork = false;
                    }
                    else if (prepareQueue.Count > 0)
                    {
                        // Below reconciliation, the order is fixed: prepare before refresh,
                        // refresh before solve, and maintenance last, so a solve only ever sees
                        // links from finished scans.
                        stage = WorkStage.Prepare;
                        produced = ProcessPrepare();
                        lastStepProducedWork = true;
                    }
                    else if (currentRefreshNodeId != 0 || refreshQueue.Count > 0)
                    {
                        stage = WorkStage.Refresh;
                        produced = ProcessRefreshStep();
                        lastStepProducedWork = true;
                    }
                    else if ((solvePhase != SolvePhase.None || solveQueue.Count > 0) &&
                        realtimeSinceStartup >= solveNotBefore)
                    {
                        stage = WorkStage.Solve;
                        produced = ProcessSolveStep();
                        lastStepProducedWork = true;
                    }
                    else if (HasPendingMaintenance())
                    {
                        stage = WorkStage.Maintenance;
                        produced = ProcessMaintenanceStep();
                        lastStepProducedWork = true;
                    }
                    else if (reconcilePhase != ReconcilePhase.None)
                    {
                        stage = WorkStage.Reconcile;
                        produced = ProcessReconciliationStep();
                        lastStepProducedWork = false;
                    }
                    else
                    {
                        break;
                    }

                    if (detailedStageTimingEnabled && stage != WorkStage.None)
                    {
                        double elapsed = Math.Max(0d, workWatch.Elapsed.TotalMilliseconds - stageStart);
                        RecordStageTiming(stage, elapsed);
                    }

                    // A step that made no progress ends the frame when nothing else is pending, or
                    // when a frame solve is still running on its task, since polling it again this
                    // frame cannot help.
                    if (!produced && (!HasPendingWork() ||
                        ((solvePhase == SolvePhase.FrameWait || solvePhase == SolvePhase.FrameSnapshot) && frameTask != null && !frameTask.IsCompleted)))
                    {
                        break;
                    }
                }

                workWatch.Stop();
                if (diagnosticsEnabled)
                {
                    lastWorkMilliseconds = workWatch.Elapsed.TotalMilliseconds;
                    maximumWorkMilliseconds = Math.Max(maximumWorkMilliseconds, lastWorkMilliseconds);
                    windowMaximumWorkMilliseconds = Math.Max(windowMaximumWorkMilliseconds, lastWorkMilliseconds);
                }
            }
            else if (diagnosticsEnabled)
            {
                lastWorkMilliseconds = 0d;
            }

            // Arming is tried on the first frame with no queued or active graph work.
            // ValidateGraphForReplacement must then find every live node ready with finite
            // support, or held with no pending work, otherwise the session is faulted instead.
            if (!replacementArmed && !replacementFaulted && IsGraphSettled())
            {
                string failure;
                if (ValidateGraphForReplacement(out failure))
                {
                    replacementArmed = true;
                    if (Launch.RuntimeMode == IntegrityMode.Replace && Launch.InformationLoggingEnabled)
                    {
                        log.LogInfo("Initial active-area graph is stable. Replacement is now armed for " +
                                    nodes.Count + " WearNTear nodes.");
                    }
                }
                else
                {
                    DisableReplacementForSession(failure, null);
                }
            }

            if (diagnosticsEnabled && Launch.InformationLoggingEnabled)
            {
                float statsInterval = Math.Max(0f, config.StatsIntervalSeconds.Value);
                if (statsInterval > 0f && realtimeSinceStartup >= nextStatsTime)
                {
                    nextStatsTime = realtimeSinceStartup + statsInterval;
                    LogStats(realtimeSinceStartup);
                }
            }
        }

        /// <summary>
        /// Dead nodes are ignored. A node under the streaming hold, and in the frame model a node
        /// held because its island lacked usable geometry, is also accepted, as long as it has no
        /// pending work. Every other live node must be prepared, ready, clean and unqueued, and
        /// must carry support within the material range.
        /// </summary>
        private bool ValidateGraphForReplacement(out string failure)
        {
            foreach (IntegrityNode node in nodes.Values)
            {
                if (!node.IsAlive)
                {
                    continue;
                }

                if (structuralModel == StructuralModel.FramePhysics && node.FrameGeometryHeld && node.IsPrepared &&
                    !node.GeometryDirty && !node.ContactsDirty && !node.PrepareQueued &&
                    !node.RefreshQueued && !node.SolveQueued && !node.IsReady && !node.SupportValid)
                {
                    continue;
                }

                if (node.StreamingHoldingSupport && !node.GeometryDirty && !node.ContactsDirty &&
                    !node.PrepareQueued && !node.RefreshQueued && !node.SolveQueued)
                {
                    continue;
                }

                if (!node.IsPrepared || !node.IsReady || node.GeometryDirty || node.ContactsDirty ||
                    node.PrepareQueued || node.RefreshQueued || node.SolveQueued)
                {
                    failure = "Graph settled with an unready node: " +
                              (node.Instance == null ? "<destroyed>" : node.Instance.name) +
                              "#" + node.RuntimeId + ".";
                    return false;
                }

                if (!node.SupportValid || !IsFiniteSupport(node.GraphSupport, node.Material))
                {
                    failure = "Graph settled with invalid support on " +
                              (node.Instance == null ? "<destroyed>" : node.Instance.name) +
                              "#" + node.RuntimeId + ": " + node.GraphSupport + ".";
                    return false;
                }
            }

            failure = string.Empty;
            return true;
        }

        /// <summary>
        /// Keeps the largest single-step time per stage, both for the current report window and for
        /// the session.
        /// </summary>
        private void RecordStageTiming(WorkStage stage, double milliseconds)
        {
            switch (stage)
            {
                case WorkStage.Prepare:
                    windowMaxPrepareMilliseconds = Math.Max(windowMaxPrepareMilliseconds, milliseconds);
                    lifetimeMaxPrepareMilliseconds = Math.Max(lifetimeMaxPrepareMilliseconds, milliseconds);
                    break;
                case WorkStage.Refresh:
                    windowMaxRefreshMilliseconds = Math.Max(windowMaxRefreshMilliseconds, milliseconds);
                    lifetimeMaxRefreshMilliseconds = Math.Max(lifetimeMaxRefreshMilliseconds, milliseconds);
                    break;
                case WorkStage.Solve:
                    windowMaxSolveMilliseconds = Math.Max(windowMaxSolveMilliseconds, milliseconds);
                    lifetimeMaxSolveMilliseconds = Math.Max(lifetimeMaxSolveMilliseconds, milliseconds);
                    break;
                case WorkStage.Reconcile:
                    windowMaxReconcileMilliseconds = Math.Max(windowMaxReconcileMilliseconds, milliseconds);
                    lifetimeMaxReconcileMilliseconds = Math.Max(lifetimeMaxReconcileMilliseconds, milliseconds);
                    break;
                case WorkStage.Maintenance:
                    windowMaxMaintenanceMilliseconds = Math.Max(windowMaxMaintenanceMilliseconds, milliseconds);
                    lifetimeMaxMaintenanceMilliseconds = Math.Max(lifetimeMaxMaintenanceMilliseconds, milliseconds);
                    break;
            }
        }

        /// <summary>
        /// Builds one stats line, then resets the diagnostic window. Calling GetStats also
        /// snapshots and resets the benchmark and profiler windows. The line is written only when
        /// idle logging is on, work is pending, counts changed since the last report, the window
        /// shows comparisons, lookups or faults, the profiler saw calls, or the heartbeat is due.
        /// Window counters are reset even when nothing is written.
        /// </summary>
        internal void LogStats(float realtimeSinceStartup)
        {
            if (!diagnosticsEnabled || !Launch.InformationLoggingEnabled)
            {
                return;
            }

            RuntimeStats stats = GetStats();
            ComparisonTotals lifetime = stats.Benchmark.Lifetime;
            ComparisonTotals window = stats.Benchmark.Window;
            IntegrityMode mode = Launch.RuntimeMode;
            bool workPending = stats.PrepareQueue > 0 || stats.RefreshQueue > 0 ||
                               stats.SolveQueue > 0 || stats.SolvePhase != "None" ||
                               stats.ReconcilePhase != "None";
            // A change in graph size, anchors or current mismatch counts since the last written
            // report makes this one worth writing.
            bool stateChanged = stats.Nodes != lastLoggedNodes ||
                                stats.Edges != lastLoggedEdges ||
                                stats.TerrainAnchors != lastLoggedTerrainAnchors ||
                                stats.StaticAnchors != lastLoggedStaticAnchors ||
                                stats.Benchmark.CurrentStabilityMismatchNodes != lastLoggedStableMismatches ||
                                stats.Benchmark.CurrentVisualMismatchNodes != lastLoggedVisualMismatches;
            // In Observe mode, any comparison or mismatch recorded in this window is worth
            // writing.
            bool hasWindowWarnings = mode == IntegrityMode.Observe &&
                                     ((window.Comparisons > 0L || window.StabilityMismatches > 0L) ||
                                      window.VisualMismatches > 0L);
            // In Replace mode, any lookup, invalid support, exception or circuit trip in this
            // window, or a fault still standing, is worth writing.
            bool hasReplacementProblems = mode == IntegrityMode.Replace &&
                                      ((stats.WindowReplacementRequests > 0L ||
                                        stats.WindowReplacementInvalidSupport > 0L ||
                                        stats.WindowReplacementExceptions > 0L ||
                                        stats.WindowReplacementCircuitTrips > 0L) ||
                                       stats.ReplacementFaulted);
            bool hasProfilerActivity = profilingEnabled && (stats.Profiler.ReplacementLookup.WindowCalls > 0L ||
                                        stats.Profiler.VanillaSupport.WindowCalls > 0L ||
                                        stats.Profiler.WearUpdater.WindowCalls > 0L);
            bool idleHeartbeatDue = realtimeSinceStartup >= nextIdleHeartbeatTime;
            bool shouldRecordStatisticsWindow =
                config.LogIdleStatistics.Value || workPending || stateChanged ||
                hasWindowWarnings || hasReplacementProblems || hasProfilerActivity || idleHeartbeatDue;

            if (shouldRecordStatisticsWindow)
            {
                string replacement = stats.ReplacementFaulted
                                         ? "Faulted"
                                         : (stats.ReplacementArmed ? "Armed" : "Warming");
                // Example: 200 requests with 150 hits gives a hit rate of 75.0. Zero requests
                // gives 0 instead of dividing by zero.
                double lookupHitRate = stats.ReplacementRequests <= 0
                                           ? 0d
                                           : 100d * stats.ReplacementHits / stats.ReplacementRequests;
                // One StringBuilder is reused by resetting its length, so a report does not
                // allocate a new buffer.
                statsBuilder.Length = 0;
                statsBuilder.Append("BetterBuild stats: mode=");
                statsBuilder.Append(mode);
                statsBuilder.Append(", nodes=");
                statsBuilder.Append(stats.Nodes);
                statsBuilder.Append(", prepared=");
                statsBuilder.Append(stats.PreparedNodes);
                statsBuilder.Append(", ready=");
                statsBuilder.Append(stats.ReadyNodes);
                statsBuilder.Append(", comparable=");
                statsBuilder.Append(stats.ComparableNodes);
                statsBuilder.Append(", edges=");
                statsBuilder.Append(stats.Edges);
                statsBuilder.Append(", anchors=");
                statsBuilder.Append(stats.TerrainAnchors);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.StaticAnchors);
                statsBuilder.Append(", queues=");
                statsBuilder.Append(stats.PrepareQueue);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.RefreshQueue);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.SolveQueue);
                statsBuilder.Append(", phase=");
                statsBuilder.Append(stats.SolvePhase);
                statsBuilder.Append(", reconcile=");
                statsBuilder.Append(stats.ReconcilePhase);
                statsBuilder.Append(", reconcileRemaining=");
                statsBuilder.Append(stats.ReconcileScanRemaining);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.ReconcilePruneRemaining);
                statsBuilder.Append(", reconciliations=");
                statsBuilder.Append(stats.Reconciliations);
                statsBuilder.Append("(zone=");
                statsBuilder.Append(stats.ZoneChangeReconciliations);
                statsBuilder.Append(",periodic=");
                statsBuilder.Append(stats.PeriodicReconciliations);
                statsBuilder.Append(",requested=");
                statsBuilder.Append(stats.RequestedReconciliations);
                statsBuilder.Append(",last=");
                statsBuilder.Append(stats.LastReconcileReason);
                statsBuilder.Append(')');
                statsBuilder.Append(", pruned=");
                statsBuilder.Append(stats.ReconciledPrunedNodes);
                statsBuilder.Append(", replace=");
                statsBuilder.Append(replacement);
                statsBuilder.Append(", islands=");
                statsBuilder.Append(stats.SolvedIslands);
                statsBuilder.Append(", solvedNodes=");
                statsBuilder.Append(stats.SolvedNodes);
                statsBuilder.Append(", relax=");
                statsBuilder.Append(stats.SupportRelaxations);
                statsBuilder.Append(", zdo=");
                statsBuilder.Append(stats.ZdoWrites);
                statsBuilder.Append("(eps=");
                statsBuilder.Append(stats.ZdoWritesSkippedEpsilon);
                statsBuilder.Append(",notOwner=");
                statsBuilder.Append(stats.ZdoWritesSkippedNotOwner);
                statsBuilder.Append(",budget=");
                statsBuilder.Append(stats.ZdoWritesDeferredBudget);
                statsBuilder.Append(')');
                statsBuilder.Append(", releasedCaches=");
                statsBuilder.Append(stats.VanillaCachesReleased);
                statsBuilder.Append(", allocations(nodes/remove/nodeLists/cellLists)=");
                statsBuilder.Append(stats.NodeAllocations);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.NodeRemovals);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.AllocatedNodeLists);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.SpatialAllocatedLists);
                statsBuilder.Append(", nodePools(link/dependent/discarded)=");
                statsBuilder.Append(stats.PooledLinkLists);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.PooledDependentLists);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.DiscardedNodeLists);
                statsBuilder.Append(", spatial(cells/pool/discarded/owners)=");
                statsBuilder.Append(stats.SpatialCells);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.SpatialPooledLists);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.SpatialDiscardedLists);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.ColliderOwnerCacheEntries);
                statsBuilder.Append(", staticCache=");
                statsBuilder.Append(stats.StaticColliderCacheEntries);
                statsBuilder.Append("(hit/miss=");
                statsBuilder.Append(stats.NegativeColliderCacheHits);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.NegativeColliderCacheMisses);
                statsBuilder.Append(')');
                statsBuilder.Append(", graphEst=");
                statsBuilder.Append((stats.EstimatedGraphBytes / 1024.0).ToString("F1"));
                statsBuilder.Append("KiB");
                statsBuilder.Append(", overlap=");
                statsBuilder.Append(stats.OverlapRetries);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.OverlapOverflows);
                statsBuilder.Append(" cap=");
                statsBuilder.Append(stats.OverlapCapacity);
                statsBuilder.Append(", work=");
                statsBuilder.Append(stats.LastWorkMilliseconds.ToString("F3"));
                statsBuilder.Append("ms, maxWindow=");
                statsBuilder.Append(stats.WindowMaximumWorkMilliseconds.ToString("F3"));
                statsBuilder.Append("ms, maxLifetime=");
                statsBuilder.Append(stats.MaximumWorkMilliseconds.ToString("F3"));
                statsBuilder.Append("ms, stageMaxWindow(p/r/s/c/m)=");
                statsBuilder.Append(stats.WindowMaxPrepareMilliseconds.ToString("F3"));
                statsBuilder.Append('/');
                statsBuilder.Append(stats.WindowMaxRefreshMilliseconds.ToString("F3"));
                statsBuilder.Append('/');
                statsBuilder.Append(stats.WindowMaxSolveMilliseconds.ToString("F3"));
                statsBuilder.Append('/');
                statsBuilder.Append(stats.WindowMaxReconcileMilliseconds.ToString("F3"));
                statsBuilder.Append('/');
                statsBuilder.Append(stats.WindowMaxMaintenanceMilliseconds.ToString("F3"));
                statsBuilder.Append("ms");

                if (mode == IntegrityMode.Replace)
                {
                    // Window misses add up the four fallback reasons. Invalid-support trips are
                    // reported separately, not counted here.
                    long windowMisses = stats.WindowReplacementMissNotArmed +
                                        stats.WindowReplacementMissNotReady +
                                        stats.WindowReplacementMissOutsideArea +
                                        stats.WindowReplacementMissFaulted;
                    double windowHitRate = stats.WindowReplacementRequests <= 0
                                               ? 0d
                                               : 100d * stats.WindowReplacementHits / stats.WindowReplacementRequests;
                    statsBuilder.Append(", replaceWindow=");
                    statsBuilder.Append(stats.WindowReplacementRequests);
                    statsBuilder.Append('/');
                    statsBuilder.Append(stats.WindowReplacementHits);
                    statsBuilder.Append('(');
                    statsBuilder.Append(windowHitRate.ToString("F1"));
                    statsBuilder.Append("%), windowMisses=");
                    statsBuilder.Append(windowMisses);
                    statsBuilder.Append("(arm=");
                    statsBuilder.Append(stats.WindowReplacementMissNotArmed);
                    statsBuilder.Append(",ready=");
                    statsBuilder.Append(stats.WindowReplacementMissNotReady);
                    statsBuilder.Append(",outside=");
                    statsBuilder.Append(stats.WindowReplacementMissOutsideArea);
                    statsBuilder.Append(",fault=");
                    statsBuilder.Append(stats.WindowReplacementMissFaulted);
                    statsBuilder.Append("), replaceLifetime=");
                    statsBuilder.Append(stats.ReplacementRequests);
                    statsBuilder.Append('/');
                    statsBuilder.Append(stats.ReplacementHits);
                    statsBuilder.Append('(');
                    statsBuilder.Append(lookupHitRate.ToString("F1"));
                    statsBuilder.Append("%), invalid=");
                    statsBuilder.Append(stats.ReplacementInvalidSupport);
                    statsBuilder.Append(", exceptions=");
                    statsBuilder.Append(stats.ReplacementExceptions);
                    statsBuilder.Append(", circuitTrips=");
                    statsBuilder.Append(stats.ReplacementCircuitTrips);
                    if (stats.ReplacementFaulted)
                    {
                        statsBuilder.Append(", faultReason=");
                        statsBuilder.Append(stats.ReplacementFaultReason);
                    }
                }
                else if (mode == IntegrityMode.Observe)
                {
                    statsBuilder.Append(", comparedUnique=");
                    statsBuilder.Append(stats.Benchmark.UniqueComparedNodes);
                    statsBuilder.Append(", waitingVanilla=");
                    // Ready load-bearing nodes not yet compared against a game result, floored at
                    // 0.
                    statsBuilder.Append(Math.Max(0, stats.ComparableNodes - stats.Benchmark.UniqueComparedNodes));
                    statsBuilder.Append(", compareCoverage=");
                    statsBuilder.Append(
                        stats.ComparableNodes <= 0
                            ? "0.0%"
                            : (100d * stats.Benchmark.UniqueComparedNodes / stats.ComparableNodes).ToString("F1") + "%");
                    statsBuilder.Append(", currentStableMismatch=");
                    statsBuilder.Append(stats.Benchmark.CurrentStabilityMismatchNodes);
                    statsBuilder.Append(", currentVisualMismatch=");
                    statsBuilder.Append(stats.Benchmark.CurrentVisualMismatchNodes);
                    statsBuilder.Append(", windowChanged=");
                    statsBuilder.Append(window.Comparisons);
                    statsBuilder.Append(", windowStableMismatch=");
                    statsBuilder.Append(window.StabilityMismatches);
                    statsBuilder.Append(", windowVisualMismatch=");
                    statsBuilder.Append(window.VisualMismatches);
                    statsBuilder.Append(", windowAvgNorm=");
                    statsBuilder.Append(window.AverageNormalizedDifference.ToString("F3"));
                    statsBuilder.Append(", windowMaxNorm=");
                    statsBuilder.Append(window.MaximumNormalizedDifference.ToString("F3"));
                    statsBuilder.Append(", lifetimeChanged=");
                    statsBuilder.Append(lifetime.Comparisons);
                    statsBuilder.Append(", lifetimeStableMismatch=");
                    statsBuilder.Append(lifetime.StabilityMismatches);
                    statsBuilder.Append(", lifetimeAvgNorm=");
                    statsBuilder.Append(lifetime.AverageNormalizedDifference.ToString("F3"));
                    statsBuilder.Append(", lifetimeMaxNorm=");
                    statsBuilder.Append(lifetime.MaximumNormalizedDifference.ToString("F3"));
                }

                if (profilingEnabled)
                {
                    AppendProfiler(statsBuilder, stats.Profiler);
                }

                log.LogInfo(statsBuilder.ToString());

                if (mode == IntegrityMode.Observe && config.LogMaterialBreakdown.Value &&
                    !string.IsNullOrEmpty(stats.Benchmark.MaterialSummary))
                {
                    log.LogInfo("BetterBuild materials: " + stats.Benchmark.MaterialSummary);
                }

                if (mode == IntegrityMode.Observe && !string.IsNullOrEmpty(stats.Benchmark.TopDifferences))
                {
                    log.LogInfo("BetterBuild top differences: " + stats.Benchmark.TopDifferences);
                }

                // Remembers what was written so the next call can detect a change, and pushes the
                // heartbeat out from this report.
                lastLoggedNodes = stats.Nodes;
                lastLoggedEdges = stats.Edges;
                lastLoggedTerrainAnchors = stats.TerrainAnchors;
                lastLoggedStaticAnchors = stats.StaticAnchors;
                lastLoggedStableMismatches = stats.Benchmark.CurrentStabilityMismatchNodes;
                lastLoggedVisualMismatches = stats.Benchmark.CurrentVisualMismatchNodes;
                float heartbeat = Math.Max(0f, config.IdleHeartbeatSeconds.Value);
                nextIdleHeartbeatTime = heartbeat > 0f
                                            ? realtimeSinceStartup + heartbeat
                                            : Mathf.Infinity;
            }

            // Resets the window whether or not a line was written, so each window covers one stats
            // interval.
            ResetDiagnosticWindow();
        }

        private static void AppendProfiler(StringBuilder builder, ProfilerSnapshot snapshot)
        {
            builder.Append(", profiler lookup=");
            AppendTiming(builder, snapshot.ReplacementLookup);
            builder.Append(", vanillaSupport=");
            AppendTiming(builder, snapshot.VanillaSupport);
            builder.Append(", wearUpdater=");
            AppendTiming(builder, snapshot.WearUpdater);
            builder.Append(", managed=");
            // Bytes divided by 1048576 give MiB. GC counts are listed for generations 0, 1 and 2
            // in that order.
            builder.Append((snapshot.ManagedBytes / 1048576.0).ToString("F1"));
            builder.Append("MiB, gc=");
            builder.Append(snapshot.Gen0Collections);
            builder.Append('/');
            builder.Append(snapshot.Gen1Collections);
            builder.Append('/');
            builder.Append(snapshot.Gen2Collections);
        }

        /// <summary>
        /// Writes call count, total time, average and maximum. The maximum is stored in
        /// milliseconds and printed in microseconds.
        /// </summary>
        private static void AppendTiming(StringBuilder builder, TimingSnapshot timing)
        {
            builder.Append(timing.WindowCalls);
            builder.Append(" calls/");
            builder.Append(timing.WindowMilliseconds.ToString("F3"));
            builder.Append("ms avg=");
            builder.Append(timing.WindowAverageMicroseconds.ToString("F2"));
            builder.Append("us max=");
            // Example: a maximum of 0.0125 ms becomes 12.5 and prints as 12.50us.
            builder.Append((timing.WindowMaximumMilliseconds * 1000.0).ToString("F2"));
            builder.Append("us");
        }

        /// <summary>
        /// Clears only the per-window maxima and replacement counters. Lifetime counters keep
        /// accumulating.
        /// </summary>
        private void ResetDiagnosticWindow()
        {
            windowMaximumWorkMilliseconds = 0d;
            windowMaxPrepareMilliseconds = 0d;
            windowMaxRefreshMilliseconds = 0d;
            windowMaxSolveMilliseconds = 0d;
            windowMaxReconcileMilliseconds = 0d;
            windowMaxMaintenanceMilliseconds = 0d;
            windowReplacementRequests = 0L;
            windowReplacementHits = 0L;
            windowReplacementMissNotArmed = 0L;
            windowReplacementMissNotReady = 0L;
            windowReplacementMissOutsideArea = 0L;
            windowReplacementMissFaulted = 0L;
            windowReplacementInvalidSupport = 0L;
            windowReplacementExceptions = 0L;
            windowReplacementCircuitTrips = 0L;
        }

        /// <summary>
        /// Does nothing while a reconciliation is running. On clients, the reference position's
        /// zone is checked every 0.25 s, and entering a new zone starts a reconciliation at once.
        /// Otherwise one starts when the periodic time arrives. Dedicated servers skip the zone
        /// check and rely on the periodic pass alone.
        /// </summary>
        private void UpdateActiveAreaSchedule(float realtimeSinceStartup)
        {
            if (reconcilePhase != ReconcilePhase.None)
            {
                return;
            }

            bool zoneChanged = false;
            if (!dedicatedServer && realtimeSinceStartup >= nextReferenceZoneCheckTime)
            {
                nextReferenceZoneCheckTime = realtimeSinceStartup + 0.25f;
                Vector2Int zone;
                if (TryGetReferenceZone(out zone))
                {
                    if (!hasReferenceZone || !zone.Equals(lastReferenceZone))
                    {
                        hasReferenceZone = true;
                        lastReferenceZone = zone;
                        zoneChanged = true;
                    }
                }
            }

            // The first successful zone read after a reset also counts as a change, because
            // hasReferenceZone starts false.
            if (zoneChanged || realtimeSinceStartup >= nextReconcileTime)
            {
                StartReconciliation(zoneChanged ? ReconcileReason.ZoneChange : ReconcileReason.PeriodicSafety);
            }
        }

        /// <summary>
        /// Starts an ownership sweep when ZDO writes are enabled and its time has come. With no
        /// nodes, it just schedules the next sweep. The cache release sweep also needs Replace mode
        /// and an armed, unfaulted session, and repeats every 5 s. Turning either feature off stops
        /// its sweep at once.
        /// </summary>
        private void UpdateMaintenanceSchedule(float realtimeSinceStartup)
        {
            if (cachedApplySupportToZdo && !ownerSweepActive &&
                realtimeSinceStartup >= nextOwnershipSweepTime)
            {
                ownerSweepActive = activeNodeIds.Count > 0;
                ownerSweepIndex = 0;
                nextOwnershipSweepTime = Mathf.Infinity;
                if (!ownerSweepActive)
                {
                    nextOwnershipSweepTime = realtimeSinceStartup + cachedOwnershipRecheckSeconds;
                }
            }
            else if (!cachedApplySupportToZdo)
            {
                ownerSweepActive = false;
                ownerSweepIndex = 0;
            }

            bool cacheReleaseEnabled = cachedReleaseVanillaCache &&
                                       Launch.RuntimeMode == IntegrityMode.Replace &&
                                       replacementArmed &&
                                       !replacementFaulted;
            if (cacheReleaseEnabled && !cacheReleaseSweepActive &&
                realtimeSinceStartup >= nextCacheReleaseSweepTime)
            {
                cacheReleaseSweepActive = activeNodeIds.Count > 0;
                cacheReleaseSweepIndex = 0;
                if (!cacheReleaseSweepActive)
                {
                    nextCacheReleaseSweepTime = realtimeSinceStartup + CacheReleaseSweepIntervalSeconds;
                }
            }
            else if (!cacheReleaseEnabled)
            {
                cacheReleaseSweepActive = false;
                cacheReleaseSweepIndex = 0;
            }
        }

        private bool HasPendingMaintenance()
        {
            return ownerSyncQueue.Count > 0 || ownerSweepActive || cacheReleaseSweepActive;
        }

        /// <summary>
        /// Does one unit of maintenance, in priority order: one queued owner sync, one node of the
        /// ownership sweep, or one node of the cache release sweep. Stale queue entries are skipped
        /// within the same call. Returns false only when this frame's release budget is spent or
        /// there is nothing to do.
        /// </summary>
        private bool ProcessMaintenanceStep()
        {
            while (ownerSyncQueue.Count > 0)
            {
                int id = ownerSyncQueue.Dequeue();
                IntegrityNode node;
                if (!nodes.TryGetValue(id, out node) || !node.IsAlive)
                {
                    continue;
                }

                node.OwnerSyncQueued = false;
                // A node dequeued while unready or invalid is dropped, not requeued. The next
                // commit queues it again.
                if (node.IsReady && node.SupportValid)
                {
                    SynchronizeOwnerIfNeeded(node, true);
                }
                return true;
            }

            if (ownerSweepActive)
            {
                if (ownerSweepIndex >= activeNodeIds.Count)
                {
                    ownerSweepActive = false;
                    ownerSweepIndex = 0;
                    nextOwnershipSweepTime = Math.Min(nextOwnershipSweepTime, currentRealtimeSinceStartup + cachedOwnershipRecheckSeconds);
                    return true;
                }

                int id = activeNodeIds[ownerSweepIndex++];
                IntegrityNode node;
                if (nodes.TryGetValue(id, out node) && node.IsAlive && node.IsReady && node.SupportValid)
                {
                    SynchronizeOwnerIfNeeded(node, false);
                }
                return true;
            }

            if (cacheReleaseSweepActive)
            {
                ResetCacheReleaseBudgetIfNeeded();
                // Budget spent: the sweep stops and a new one is allowed 0.05 s later. A new sweep
                // restarts at index 0, and nodes already released are passed over quickly by the
                // VanillaCacheReleased check.
                if (cacheReleasesThisFrame >= cachedMaximumVanillaCacheReleasesPerFrame)
                {
                    cacheReleaseSweepActive = false;
                    nextCacheReleaseSweepTime = currentRealtimeSinceStartup + 0.05f;
                    return false;
                }

                if (cacheReleaseSweepIndex >= activeNodeIds.Count)
                {
                    cacheReleaseSweepActive = false;
                    cacheReleaseSweepIndex = 0;
                    nextCacheReleaseSweepTime = currentRealtimeSinceStartup + CacheReleaseSweepIntervalSeconds;
                    return true;
                }

                int id = activeNodeIds[cacheReleaseSweepIndex++];
                IntegrityNode node;
                // A node qualifies once it is ready, valid and clean, its CacheReleaseEligibleTime
                // from the last commit has passed, and it has not fallen back to the game within
                // the cooldown.
                if (!nodes.TryGetValue(id, out node) || !node.IsAlive ||
                    node.VanillaCacheReleased || !node.IsReady || !node.SupportValid ||
                    node.GeometryDirty || node.ContactsDirty || node.PrepareQueued ||
                    node.RefreshQueued || node.SolveQueued ||
                    currentRealtimeSinceStartup < node.CacheReleaseEligibleTime ||
                    currentRealtimeSinceStartup <
                        node.LastVanillaFallbackTime + cachedVanillaCacheReleaseFallbackCooldownSeconds)
                {
                    return true;
                }

                if (WearNTearAccess.ReleaseVanillaSupportCache(node.Instance))
                {
                    node.VanillaCacheReleased = true;
                    cacheReleasesThisFrame++;
                    if (diagnosticsEnabled)
                    {
                        vanillaCachesReleased++;
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing when ZDO writes are off, so commits made then leave no entries behind.
        /// </summary>
        private void QueueOwnerSync(IntegrityNode node)
        {
            if (!cachedApplySupportToZdo || node == null || !node.IsAlive || node.OwnerSyncQueued)
            {
                return;
            }

            node.OwnerSyncQueued = true;
            ownerSyncQueue.Enqueue(node.RuntimeId);
        }

        /// <summary>
        /// The counter belongs to one Time.frameCount and is zeroed the first time it is checked in
        /// a new frame.
        /// </summary>
        private void ResetCacheReleaseBudgetIfNeeded()
        {
            int frame = Time.frameCount;
            if (frame == cacheReleaseBudgetFrame)
            {
                return;
            }

            cacheReleaseBudgetFrame = frame;
            cacheReleasesThisFrame = 0;
        }

        /// <summary>
        /// If a reconciliation is already running, the request is remembered and a new pass starts
        /// when the current one finishes, with the latest reason. A non-immediate request only
        /// pulls the periodic time to at most 0.05 s from now.
        /// </summary>
        private void RequestActiveAreaReconciliation(bool immediate, ReconcileReason reason)
        {
            if (Launch.RuntimeMode == IntegrityMode.Vanilla)
            {
                return;
            }

            if (reconcilePhase != ReconcilePhase.None)
            {
                reconcileRestartRequested = true;
                reconcileRestartReason = reason;
                return;
            }

            if (immediate)
            {
                StartReconciliation(reason);
            }
            else
            {
                nextReconcileTime = Math.Min(nextReconcileTime, Time.realtimeSinceStartup + 0.05f);
            }
        }

        /// <summary>
        /// Uses the game's list of all WearNTear instances as the scan source, which the scan then
        /// walks one entry per step. The static collider cache is cleared on world start and zone
        /// changes, because different terrain and static colliders may now be loaded.
        /// </summary>
        private void StartReconciliation(ReconcileReason reason)
        {
            if (reconcilePhase != ReconcilePhase.None || ZNetScene.instance == null ||
                ZoneSystem.instance == null)
            {
                return;
            }

            reconcileInstances = WearNTear.GetAllInstances();
            if (reason == ReconcileReason.ZoneChange || reason == ReconcileReason.WorldStart)
            {
                staticColliderCache.Clear();
            }
            reconcileInstanceIndex = 0;
            reconcileNodeIndex = 0;
            reconcileGraphChanged = false;
            reconcileRestartRequested = false;
            reconcileRestartReason = ReconcileReason.None;
            reconcileReason = reason;
            reconcilePhase = ReconcilePhase.ScanInstances;
        }

        /// <summary>
        /// ScanInstances registers one instance per call. PruneNodes checks one slot of
        /// activeNodeIds and removes nodes that died or left the managed area, without marking
        /// neighbours and leaving the revision bump to FinishReconciliation.
        /// </summary>
        private bool ProcessReconciliationStep()
        {
            if (reconcilePhase == ReconcilePhase.ScanInstances)
            {
                List<WearNTear> instances = reconcileInstances;
                if (instances != null && reconcileInstanceIndex < instances.Count)
                {
                    WearNTear instance = instances[reconcileInstanceIndex++];
                    Register(instance);
                    return true;
                }

                reconcilePhase = ReconcilePhase.PruneNodes;
                return true;
            }

            if (reconcilePhase == ReconcilePhase.PruneNodes)
            {
                if (reconcileNodeIndex < activeNodeIds.Count)
                {
                    int id = activeNodeIds[reconcileNodeIndex];
                    IntegrityNode node;
                    if (!nodes.TryGetValue(id, out node))
                    {
                        reconcileNodeIndex++;
                        return true;
                    }

                    if (!node.IsAlive || !ShouldManageNode(node))
                    {
                        if (RemoveNode(id, false, false) && diagnosticsEnabled)
                        {
                            reconciledPrunedNodes++;
                        }
                        // RemoveNode swap-removes from the same list. Do not advance,
                        // otherwise an alive node moved into the removed index can be skipped.
                    }
                    else
                    {
                        reconcileNodeIndex++;
                    }
                    return true;
                }

                FinishReconciliation();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts the pass by reason, bumps the revision once if pruning removed anything, and
        /// schedules the next periodic pass. A restart queued during the pass starts straight away,
        /// with RestartRequested as its reason when the request carried none.
        /// </summary>
        private void FinishReconciliation()
        {
            reconcileInstances = null;
            reconcileInstanceIndex = 0;
            reconcileNodeIndex = 0;
            reconcilePhase = ReconcilePhase.None;
            lastCompletedReconcileReason = reconcileReason;
            if (diagnosticsEnabled)
            {
                completedReconciliations++;
                if (reconcileReason == ReconcileReason.ZoneChange)
                {
                    zoneChangeReconciliations++;
                }
                else if (reconcileReason == ReconcileReason.PeriodicSafety)
                {
                    periodicReconciliations++;
                }
                else
                {
                    requestedReconciliations++;
                }
            }

            if (reconcileGraphChanged)
            {
                MutatedGraph();
            }
            reconcileGraphChanged = false;
            nextReconcileTime = currentRealtimeSinceStartup + cachedReconcileSeconds;

            if (reconcileRestartRequested)
            {
                reconcileRestartRequested = false;
                ReconcileReason restartReason = reconcileRestartReason == ReconcileReason.None
                                                    ? ReconcileReason.RestartRequested
                                                    : reconcileRestartReason;
                reconcileRestartReason = ReconcileReason.None;
                StartReconciliation(restartReason);
            }
        }

        private void CancelReconciliation()
        {
            reconcilePhase = ReconcilePhase.None;
            reconcileInstances = null;
            reconcileInstanceIndex = 0;
            reconcileNodeIndex = 0;
            reconcileGraphChanged = false;
            reconcileRestartRequested = false;
            reconcileReason = ReconcileReason.None;
            reconcileRestartReason = ReconcileReason.None;
        }

        /// <summary>
        /// Requires a scene and a runtime network view. A dedicated server manages every such
        /// instance, while clients manage only those inside the active area.
        /// </summary>
        private bool ShouldManageInstance(WearNTear instance, out ZNetView nview)
        {
            nview = null;
            if (ZNetScene.instance == null || !WearNTearAccess.TryGetRuntimeNView(instance, out nview))
            {
                return false;
            }

            if (dedicatedServer)
            {
                return true;
            }

            return !IsOutsideActiveArea(instance);
        }

        /// <summary>
        /// Same rule as ShouldManageInstance for a node already in the graph, and the node's
        /// network view must also still have a ZDO.
        /// </summary>
        private bool ShouldManageNode(IntegrityNode node)
        {
            if (node == null || !node.IsAlive || node.NView == null || node.NView.GetZDO() == null ||
                ZNetScene.instance == null)
            {
                return false;
            }

            if (dedicatedServer)
            {
                return true;
            }

            return !IsOutsideActiveArea(node.Instance);
        }

        /// <summary>
        /// A null instance or a missing scene counts as outside, but an exception from the scene
        /// check counts as inside.
        /// </summary>
        private static bool IsOutsideActiveArea(WearNTear instance)
        {
            if (instance == null || ZNetScene.instance == null)
            {
                return true;
            }

            try
            {
                return ZNetScene.instance.OutsideActiveArea(instance.transform.position);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsDedicatedServer()
        {
            try
            {
                return ZNet.instance != null && ZNet.instance.IsDedicated();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Zones are 64 units wide and centered on multiples of 64, which is why half a zone is
        /// added before flooring. Example: x = 31 gives floor(63/64) = 0, x = 33 gives floor(65/64)
        /// = 1, and x = -33 gives floor(-1/64) = -1.
        /// </summary>
        private static Vector2Int GetZoneCoordinate(Vector3 position)
        {
            const float zoneSize = 64f;
            const float halfZone = 32f;
            return new Vector2Int(
                Mathf.FloorToInt((position.x + halfZone) / zoneSize),
                Mathf.FloorToInt((position.z + halfZone) / zoneSize));
        }

        private static bool TryGetReferenceZone(out Vector2Int zone)
        {
            zone = default(Vector2Int);
            if (ZNet.instance == null || ZoneSystem.instance == null)
            {
                return false;
            }

            try
            {
                Vector3 referencePosition = ZNet.instance.GetReferencePosition();
                zone = GetZoneCoordinate(referencePosition);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike IsGraphSettled, this includes maintenance and ignores the solve debounce, so Tick
        /// enters its loop even while solves are still waiting.
        /// </summary>
        private bool HasPendingWork()
        {
            return reconcilePhase != ReconcilePhase.None ||
                   prepareQueue.Count > 0 ||
                   currentRefreshNodeId != 0 ||
                   refreshQueue.Count > 0 ||
                   solvePhase != SolvePhase.None ||
                   solveQueue.Count > 0 ||
                   HasPendingMaintenance();
        }

        /// <summary>
        /// Settled ignores maintenance, so owner syncs and cache release sweeps never delay arming.
        /// </summary>
        private bool IsGraphSettled()
        {
            return reconcilePhase == ReconcilePhase.None &&
                   prepareQueue.Count == 0 &&
                   currentRefreshNodeId == 0 &&
                   refreshQueue.Count == 0 &&
                   solvePhase == SolvePhase.None &&
                   solveQueue.Count == 0;
        }

        /// <summary>
        /// Takes one prepare entry. A stale entry returns false without doing work, and a node no
        /// longer managed is removed. Otherwise its geometry is rebuilt: old collider mappings are
        /// removed first because the collider set may change, new ones are registered, the spatial
        /// hash is updated, neighbours around the old and new bounds are refreshed, and the node's
        /// own refresh is queued.
        /// </summary>
        private bool ProcessPrepare()
        {
            int id = prepareQueue.Dequeue();
            IntegrityNode node;
            if (!nodes.TryGetValue(id, out node) || !node.IsAlive || !node.PrepareQueued)
            {
                return false;
            }

            if (!ShouldManageNode(node))
            {
                RemoveNode(id, false, true);
                return true;
            }

            node.PrepareQueued = false;
            try
            {
                Bounds previousBounds = node.QueryBounds;
                bool wasPrepared = node.IsPrepared;
                RemoveColliderMappings(node);
                node.PrepareGeometry(cachedContactPadding);
                RegisterColliderMappings(node);
                spatialHash.AddOrUpdate(node.RuntimeId, node.QueryBounds);
                if (wasPrepared)
                {
                    MarkNearbyContactsDirty(previousBounds, node.RuntimeId);
                }
                MarkNearbyContactsDirty(node.QueryBounds, node.RuntimeId);
                QueueRefresh(node);
            }
            catch (Exception exception)
            {
                // A failure here leaves PrepareQueued cleared and the node unready. Whether the
                // session is faulted depends on mode and config.
                HandleIntegrityException(id, exception);
            }

            return true;
        }

        /// <summary>
        /// Refresh runs in small steps: the first call picks a node, and each later call scans one
        /// collider. A node that carries no load commits at once with no links, and a node that
        /// turns out to need geometry goes back to prepare. Once every collider has been scanned,
        /// or an anchor was found, the pending links are committed.
        /// </summary>
        private bool ProcessRefreshStep()
        {
            if (currentRefreshNodeId == 0)
            {
                while (refreshQueue.Count > 0)
                {
                    int id = refreshQueue.Dequeue();
                    IntegrityNode candidate;
                    if (!nodes.TryGetValue(id, out candidate) || !candidate.IsAlive || !candidate.RefreshQueued)
                    {
                        continue;
                    }

                    if (!ShouldManageNode(candidate))
                    {
                        RemoveNode(id, false, true);
                        return true;
                    }

                    candidate.RefreshQueued = false;
                    if (!candidate.IsPrepared || candidate.GeometryDirty)
                    {
                        QueuePrepare(candidate);
                        return true;
                    }

                    if (!candidate.RequiresSupport)
                    {
                        pendingLinks.Clear();
                        currentPendingAnchor = AnchorKind.None;
                        CommitCurrentRefresh(candidate);
                        return true;
                    }

                    currentRefreshNodeId = id;
                    currentRefreshColliderIndex = 0;
                    currentPendingAnchor = AnchorKind.None;
                    pendingLinks.Clear();
                    break;
                }
            }

            if (currentRefreshNodeId == 0)
            {
                return false;
            }

            IntegrityNode node;
            if (!nodes.TryGetValue(currentRefreshNodeId, out node) || !node.IsAlive)
            {
                CancelCurrentRefresh();
                return false;
            }

            if (!ShouldManageNode(node))
            {
                int removedId = currentRefreshNodeId;
                CancelCurrentRefresh();
                RemoveNode(removedId, false, true);
                return true;
            }

            try
            {
                while (currentRefreshColliderIndex < node.Colliders.Length)
                {
                    Collider ownerCollider = node.Colliders[currentRefreshColliderIndex++];
                    // Trigger colliders and colliders on rigidbodies are not part of the fixed
                    // structure, so they are not scanned.
                    if (ownerCollider == null || ownerCollider.isTrigger ||
                        ownerCollider.attachedRigidbody != null)
                    {
                        continue;
                    }

                    // An anchor makes the remaining colliders irrelevant, so the index jumps to
                    // the end and the next call commits.
                    if (ScanCollider(node, ownerCollider))
                    {
                        currentRefreshColliderIndex = node.Colliders.Length;
                    }
                    return true;
                }

                CommitCurrentRefresh(node);
                CancelCurrentRefresh();
            }
            catch (Exception exception)
            {
                int failed = currentRefreshNodeId;
                CancelCurrentRefresh();
                HandleIntegrityException(failed, exception);
            }
            return true;
        }

        /// <summary>
        /// Queries overlaps around one collider and turns each hit into a pending link. Touching
        /// terrain, or any collider without a WearNTear parent, makes the node an anchor: all links
        /// are discarded and true is returned to stop the scan. Hits on the node's own colliders,
        /// on unregistered pieces and on pieces that cannot transmit support are skipped.
        /// </summary>
        private bool ScanCollider(IntegrityNode target, Collider ownerCollider)
        {
            int count = contactDetector.QueryCollider(
                ownerCollider,
                cachedContactPadding,
                cachedMaximumOverlapResults);
            try
            {
                for (int index = 0; index < count; index++)
                {
                    Collider other = contactDetector.GetResult(index);
                    if (other == null || other.isTrigger || other.attachedRigidbody != null ||
                        IsColliderOwnedByTarget(other, target.RuntimeId))
                    {
                        continue;
                    }

                    if (contactDetector.IsTerrain(other))
                    {
                        currentPendingAnchor = AnchorKind.Terrain;
                        pendingLinks.Clear();
                        return true;
                    }

                    bool belongsToWearNTear;
                    IntegrityNode source = ResolveColliderOwner(other, out belongsToWearNTear);
                    if (source == null)
                    {
                        if (!belongsToWearNTear)
                        {
                            currentPendingAnchor = AnchorKind.StaticWorld;
                            pendingLinks.Clear();
                            return true;
                        }
                        continue;
                    }

                    if (source.RuntimeId == target.RuntimeId || !source.CanTransmitSupport)
                    {
                        continue;
                    }

                    StructuralContact contact = contactDetector.CreateDirectionalContact(target, source, other);
                    AddOrMergePendingLink(target, source.RuntimeId, contact);
                }
            }
            finally
            {
                // The detector's result buffer is cleared even when an exception escapes the loop.
                contactDetector.ClearResults(count);
            }

            return false;
        }

        private bool IsColliderOwnedByTarget(Collider collider, int targetId)
        {
            if (collider == null)
            {
                return false;
            }

            ColliderOwnerCacheEntry cachedOwner;
            int colliderId = collider.GetInstanceID();
            return colliderOwners.TryGetValue(colliderId, out cachedOwner) &&
                   cachedOwner.Collider == collider && cachedOwner.OwnerId == targetId;
        }

        /// <summary>
        /// Keeps at most one link per source node. Further contacts with the same source are
        /// combined through MergeBest using the target's material. The list is searched linearly.
        /// </summary>
        private void AddOrMergePendingLink(IntegrityNode target, int sourceId, StructuralContact contact)
        {
            for (int index = 0; index < pendingLinks.Count; index++)
            {
                StructuralLink link = pendingLinks[index];
                if (link.OtherId != sourceId)
                {
                    continue;
                }

                link.Contact = link.Contact.MergeBest(contact, target.Material);
                pendingLinks[index] = link;
                return;
            }

            pendingLinks.Add(new StructuralLink(sourceId, contact));
        }

        /// <summary>
        /// An anchor takes priority over links. ReplaceLinks applies the new set and reports which
        /// sources were dropped and which were added, so the reverse dependent lists stay
        /// consistent with the links. The target is always queued to solve, but the revision is
        /// bumped only when the links or the anchor changed.
        /// </summary>
        private void CommitCurrentRefresh(IntegrityNode target)
        {
            if (currentPendingAnchor != AnchorKind.None)
            {
                pendingLinks.Clear();
            }

            LinkCommitResult result = target.ReplaceLinks(
                pendingLinks,
                currentPendingAnchor,
                removedSourceBuffer,
                addedSourceBuffer);

            for (int index = 0; index < removedSourceBuffer.Count; index++)
            {
                IntegrityNode source;
                if (nodes.TryGetValue(removedSourceBuffer[index], out source))
                {
                    source.RemoveDependent(target.RuntimeId);
                    if (structuralModel == StructuralModel.FramePhysics && source.FrameGeometryHeld) QueueSolve(source);
                }
            }

            for (int index = 0; index < addedSourceBuffer.Count; index++)
            {
                IntegrityNode source;
                if (nodes.TryGetValue(addedSourceBuffer[index], out source))
                {
                    source.AddDependent(target.RuntimeId);
                }
            }

            // With unchanged links, a newly queued solve still needs the debounce pushed forward,
            // which MutatedGraph would otherwise have done.
            bool enqueuedSolve = QueueSolve(target);
            if (result != LinkCommitResult.None)
            {
                MutatedGraph();
            }
            else if (enqueuedSolve)
            {
                DelaySolves();
            }
        }

        /// <summary>
        /// Finds the graph node behind a collider. belongsToWearNTear tells two null results apart:
        /// false means static world geometry, true means a WearNTear that is not in the graph.
        /// Lookup order is the negative cache, then the owner cache with a live node, then a parent
        /// component search whose result is cached either way.
        /// </summary>
        private IntegrityNode ResolveColliderOwner(Collider collider, out bool belongsToWearNTear)
        {
            belongsToWearNTear = false;
            int colliderId = collider.GetInstanceID();
            ColliderOwnerCacheEntry entry;
            Collider staticEntry;
            if (staticColliderCache.TryGetValue(colliderId, out staticEntry) && staticEntry == collider)
            {
                if (diagnosticsEnabled)
                {
                    negativeColliderCacheHits++;
                }
                return null;
            }
            if (colliderOwners.TryGetValue(colliderId, out entry) &&
                entry.Collider == collider)
            {
                IntegrityNode cachedNode;
                if (nodes.TryGetValue(entry.OwnerId, out cachedNode) && cachedNode.IsAlive)
                {
                    belongsToWearNTear = true;
                    return cachedNode;
                }
            }

            WearNTear owner = collider.GetComponentInParent<WearNTear>();
            if (owner == null)
            {
                if (staticColliderCache.Count < 32768)
                {
                    staticColliderCache[colliderId] = collider;
                }
                if (diagnosticsEnabled)
                {
                    // This intentionally measures cold lookup cost, not "cache efficiency".
                    negativeColliderCacheMisses++;
                }
                return null;
            }

            belongsToWearNTear = true;
            // A piece first found through contact is registered here, so structures spreading into
            // the area join the graph.
            Register(owner);
            int ownerId = owner.GetInstanceID();
            IntegrityNode node;
            if (!nodes.TryGetValue(ownerId, out node))
            {
                return null;
            }
            // A collider that now has an owner leaves the negative cache, so it cannot be taken
            // for static geometry.
            staticColliderCache.Remove(colliderId);
            colliderOwners[colliderId] = new ColliderOwnerCacheEntry
            {
                Collider = collider,
                OwnerId = ownerId
            };
            return node;
        }

        /// <summary>
        /// Starts the next solve if none is active, then advances the current phase by one unit of
        /// work.
        /// </summary>
        private bool ProcessSolveStep()
        {
            if (solvePhase == SolvePhase.None && !StartNextSolve())
            {
                return false;
            }

            // The graph changed since this solve began. It is abandoned and its seed requeued, so
            // the island is collected again from current links.
            if (solveGraphRevision != graphRevision)
            {
                int seed = solveSeedId;
                CancelActiveSolve();
                IntegrityNode node;
                if (nodes.TryGetValue(seed, out node))
                {
                    QueueSolve(node);
                }
                return true;
            }

            switch (solvePhase)
            {
                case SolvePhase.Collect:
                    return ProcessSolveCollect();
                case SolvePhase.Initialize:
                    return ProcessSolveInitialize();
                case SolvePhase.Relax:
                    return ProcessSolveRelax();
                case SolvePhase.Commit:
                    return ProcessSolveCommit();
                case SolvePhase.FrameSnapshot:
                    return ProcessFrameSnapshot();
                case SolvePhase.FrameWait:
                    return ProcessFrameWait();
                default:
                    return false;
            }
        }

        /// <summary>
        /// Skips stale and unmanaged entries, then seeds a fresh breadth-first collection from the
        /// first valid node, resetting all per-solve state.
        /// </summary>
        private bool StartNextSolve()
        {
            while (solveQueue.Count > 0)
            {
                int id = solveQueue.Dequeue();
                IntegrityNode node;
                if (!nodes.TryGetValue(id, out node) || !node.IsAlive || !node.SolveQueued)
                {
                    continue;
                }

                if (!ShouldManageNode(node))
                {
                    RemoveNode(id, false, true);
                    continue;
                }

                node.SolveQueued = false;
                solveSeedId = id;
                solveGraphRevision = graphRevision;
                solvePhase = SolvePhase.Collect;
                solveIsland.Clear();
                solveCollectQueue.Clear();
                solveVisited.Clear();
                relaxationQueue.Clear();
                solveInitializeIndex = 0;
                solveCommitIndex = 0;
                solveVisited.Add(id);
                solveCollectQueue.Enqueue(id);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Breadth-first walk from the seed over both links and dependents, one node per call, so
        /// the island holds every node connected in either direction. A node with pending geometry
        /// or contact work is requeued and stops the solve, since solving now would use links that
        /// are about to change. Once the frontier empties, limits and streaming readiness are
        /// checked before the island moves on.
        /// </summary>
        private bool ProcessSolveCollect()
        {
            if (solveCollectQueue.Count == 0)
            {
                int limit = cachedMaximumIslandNodes;
                if (solveIsland.Count > limit)
                {
                    if (structuralModel == StructuralModel.FramePhysics) DisableReplacementForSession("FramePhysics island exceeds the graph limit; existing support is held.", null);
                    log.LogWarning("Integrity island " + solveIsland.Count +
                                   " exceeds configured limit " + limit +
                                   (structuralModel == StructuralModel.FramePhysics ? ". Frame support is held." : ". Vanilla fallback remains active for this island."));
                    CancelActiveSolve();
                    return true;
                }

                if (streamingSafetyActive && structuralModel != StructuralModel.FramePhysics && !IsStreamingIslandReady())
                {
                    HoldStreamingIsland();
                    CancelActiveSolve();
                    return true;
                }

                if (structuralModel == StructuralModel.FramePhysics)
                {
                    // The configured body limit is clamped to 2..20000 before comparing.
                    int bodyLimit = Mathf.Clamp(config.FrameMaximumBodies.Value, 2, 20000);
                    if (solveIsland.Count > bodyLimit)
                    {
                        DisableReplacementForSession("FramePhysics body limit exceeded; choose another structural model or raise the tested limit.", null);
                        CancelActiveSolve();
                        return true;
                    }
                    // A new body array is allocated per solve, so a task still holding an older
                    // array is unaffected.
                    frameBodies = new FrameBody[solveIsland.Count];
                    frameIndex.Clear();
                    frameConnections.Clear();
                    frameEdgeKeys.Clear();
                    frameReadyZones.Clear();
                    frameSnapshotIndex = 0;
                    solvePhase = SolvePhase.FrameSnapshot;
                }
                else solvePhase = SolvePhase.Initialize;
                return true;
            }

            int id = solveCollectQueue.Dequeue();
            IntegrityNode node;
            if (!nodes.TryGetValue(id, out node) || !node.IsAlive)
            {
                return true;
            }

            if (!ShouldManageNode(node))
            {
                RemoveNode(id, false, true);
                CancelActiveSolve();
                return true;
            }

            // Note that this check leaves out SolveQueued, so a node waiting to solve may still
            // join another node's island.
            if (!node.IsPrepared || node.GeometryDirty || node.ContactsDirty ||
                node.PrepareQueued || node.RefreshQueued)
            {
                QueueSolve(node);
                CancelActiveSolve();
                return true;
            }

            // The size check also runs during collection, so an oversized island is abandoned
            // before its whole frontier is walked.
            solveIsland.Add(id);
            int maximumNodes = cachedMaximumIslandNodes;
            if (solveIsland.Count > maximumNodes)
            {
                log.LogWarning("Integrity island exceeded configured limit " + maximumNodes +
                               " during collection. Vanilla fallback remains active.");
                CancelActiveSolve();
                return true;
            }

            for (int index = 0; index < node.Links.Count; index++)
            {
                int other = node.Links[index].OtherId;
                if (solveVisited.Add(other))
                {
                    solveCollectQueue.Enqueue(other);
                }
            }
            for (int index = 0; index < node.Dependents.Count; index++)
            {
                int other = node.Dependents[index];
                if (solveVisited.Add(other))
                {
                    solveCollectQueue.Enqueue(other);
                }
            }
            return true;
        }

        /// <summary>
        /// Zeroes WorkingSupport for every island node and queues all of them, one per call.
        /// Starting from zero means relaxation can only raise values.
        /// </summary>
        private bool ProcessSolveInitialize()
        {
            if (solveInitializeIndex >= solveIsland.Count)
            {
                solvePhase = SolvePhase.Relax;
                return true;
            }

            IntegrityNode node = nodes[solveIsland[solveInitializeIndex++]];
            node.IsReady = false;
            node.RelaxQueued = true;
            node.WorkingSupport = 0f;
            relaxationQueue.Enqueue(node.RuntimeId);
            return true;
        }

        /// <summary>
        /// Recomputes one node from its sources' current WorkingSupport. A rise larger than
        /// SupportEpsilon is stored and queues the node's dependents. Example: if a source rises to
        /// 100 and the link keeps 0.8 of it, the dependent reaches 80 and its own dependents are
        /// queued; a later recompute giving 80.0005 stops there.
        /// </summary>
        private bool ProcessSolveRelax()
        {
            if (relaxationQueue.Count == 0)
            {
                solvePhase = SolvePhase.Commit;
                return true;
            }

            int id = relaxationQueue.Dequeue();
            IntegrityNode target;
            if (!nodes.TryGetValue(id, out target) || !target.IsAlive)
            {
                return true;
            }

            target.RelaxQueued = false;
            float newSupport = CalculateSupport(target);
            if (diagnosticsEnabled)
            {
                supportRelaxations++;
            }

            // This is a bounded upper-bound relaxation. Raising a source can raise its children,
            // but equal values stop propagation, so stable loops cannot oscillate indefinitely.
            if (newSupport <= target.WorkingSupport + SupportEpsilon)
            {
                return true;
            }

            target.WorkingSupport = newSupport;
            for (int index = 0; index < target.Dependents.Count; index++)
            {
                IntegrityNode dependent;
                if (nodes.TryGetValue(target.Dependents[index], out dependent) && !dependent.RelaxQueued)
                {
                    dependent.RelaxQueued = true;
                    relaxationQueue.Enqueue(dependent.RuntimeId);
                }
            }
            return true;
        }

        /// <summary>
        /// Pieces that need no support, and anchors, get the material maximum. Otherwise direct is
        /// the best single source value after its link's retained fraction, counting only live
        /// sources. Fast returns that value capped at the maximum. VanillaFlexible scales both losses
        /// by the Flexible Loss Multiplier and also feeds every contact point of each positive
        /// source into supportKernel, which combines them with direct.
        /// </summary>
        private float CalculateSupport(IntegrityNode target)
        {
            if (!target.RequiresSupport || target.IsAnchor) return target.Material.MaxSupport;
            float direct = 0f;
            bool blended = structuralModel == StructuralModel.VanillaFlexible;
            MaterialProfile material = target.Material;
            if (blended)
            {
                material.HorizontalLossPerMeter *= cachedFlexibleLossMultiplier;
                material.VerticalLossPerMeter *= cachedFlexibleLossMultiplier;
            }
            supportKernel.Clear();
            for (int index = 0; index < target.Links.Count; index++)
            {
                StructuralLink link = target.Links[index];
                IntegrityNode source;
                if (!nodes.TryGetValue(link.OtherId, out source) || !source.CanTransmitSupport) continue;
                float sourceSupport = source.WorkingSupport;
                if (source.IsAlive) direct = Mathf.Max(direct, sourceSupport * link.Contact.DirectRetainedFraction(material));
                if (!blended || sourceSupport <= 0f) continue;
                for (int point = 0; point < link.Contact.PointCount; point++)
                {
                    SupportPointData contactPoint = GetPoint(link.Contact, point);
                    supportKernel.Add(
                        contactPoint.X,
                        contactPoint.Z,
                        sourceSupport * contactPoint.RetainedFraction(material));
                }
            }
            return blended ? supportKernel.Evaluate(direct, target.Material.MaxSupport) : Mathf.Min(direct, target.Material.MaxSupport);
        }

        /// <summary>
        /// A contact has at most two points, so any index other than 0 selects PointB.
        /// </summary>
        private static SupportPointData GetPoint(StructuralContact contact, int index)
        {
            return index == 0 ? contact.PointA : contact.PointB;
        }

        /// <summary>
        /// Works in three stretches keyed on frameSnapshotIndex. With count nodes, indices
        /// 0..count-1 capture one body each, count..2·count-1 turn one node's links into undirected
        /// connections, and the next call launches the solver task. Example with count 3: calls at
        /// 0, 1 and 2 capture, calls at 3, 4 and 5 connect, and the call at 6 launches.
        /// </summary>
        private bool ProcessFrameSnapshot()
        {
            int count = solveIsland.Count;
            try
            {
                if (frameSnapshotIndex < count)
                {
                    int index = frameSnapshotIndex;
                    IntegrityNode node = nodes[solveIsland[index]];
                    Vector2s zone = ZoneSystem.GetZone(node.CenterOfMass);
                    if (!frameReadyZones.Contains(zone))
                    {
                        // An unloaded zone pauses the snapshot without advancing the index, and
                        // solveNotBefore holds the retry back by 1 s.
                        if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(node.CenterOfMass))
                        {
                            solveNotBefore = currentRealtimeSinceStartup + 1f;
                            return true;
                        }
                        frameReadyZones.Add(zone);
                    }
                    frameSnapshotIndex++;
                    node.IsReady = false;
                    frameIndex[node.RuntimeId] = index;
                    // A body that cannot be captured holds the whole island rather than solving it
                    // without that piece.
                    if (!FrameIntegration.TryCapture(node, config, out frameBodies[index]))
                    {
                        HoldFrameIslandForMissingGeometry(node);
                        CancelActiveSolve();
                        return true;
                    }
                    node.FrameMissingGeometryWarningLogged = false;
                    return true;
                }

                if (frameSnapshotIndex < count * 2)
                {
                    int index = frameSnapshotIndex++ - count;
                    IntegrityNode node = nodes[solveIsland[index]];
                    foreach (StructuralLink link in node.Links)
                    {
                        int other;
                        // Every link must point into the island that collection built. Any other
                        // target makes the snapshot fail through the catch below.
                        if (!frameIndex.TryGetValue(link.OtherId, out other)) throw new InvalidOperationException("Frame connection escaped its collected island.");
                        if (other == index) continue;
                        int first = Math.Min(index, other), second = Math.Max(index, other);
                        // Orders the pair and packs it into one long, so each undirected
                        // connection is added once. Example: nodes 7 and 3 give first 3 and second
                        // 7, so the key is 3·2^32 + 7 whichever way round the link was stored.
                        long key = ((long)first << 32) | (uint)second;
                        if (frameEdgeKeys.Add(key)) frameConnections.Add(new FrameConnection(first, second));
                    }
                    return true;
                }
                // An earlier task that is still running blocks this launch, and the call returns
                // false until it finishes.
                if (frameTask != null && !frameTask.IsCompleted) return false;
                if (frameTask != null) { frameTask.GetAwaiter().GetResult(); frameTask = null; }
                // Each launch gets a fresh token, so cancelling an old solve cannot stop the new
                // one.
                if (frameCancellation != null) frameCancellation.Dispose();
                frameCancellation = new CancellationTokenSource();
                CancellationToken token = frameCancellation.Token;
                // The lambda captures these locals, so later clearing or replacing frameBodies and
                // frameConnections does not change what the running task reads.
                FrameBody[] bodies = frameBodies;
                FrameConnection[] connections = frameConnections.ToArray();
                // Iterations are clamped to 10..10000 and the time limit to 10..10000 ms before
                // being passed to the solver.
                int iterations = Mathf.Clamp(config.FrameMaximumIterations.Value, 10, 10000);
                double maxMs = Mathf.Clamp(config.FrameMaximumMilliseconds.Value, 10f, 10000f);
                frameTask = Task.Run(() => FrameSolver.Solve(bodies, connections, iterations, 1e-7, maxMs, token));
                solvePhase = SolvePhase.FrameWait;
                return true;
            }
            catch (Exception exception)
            {
                DisableReplacementForSession("Frame snapshot failed. Existing support is held; no partial result is applied.", exception);
                CancelActiveSolve();
                return true;
            }
        }

        /// <summary>
        /// Marks every island node as held and invalid, but not ready. The warning is written once
        /// per missing node until that node captures successfully again.
        /// </summary>
        private void HoldFrameIslandForMissingGeometry(IntegrityNode missing)
        {
            for (int index = 0; index < solveIsland.Count; index++)
            {
                IntegrityNode node = nodes[solveIsland[index]];
                // Do not mark it Ready.
                node.FrameGeometryHeld = true;
                node.IsReady = false;
                node.SupportValid = false;
                node.SolveQueued = false;
                node.RelaxQueued = false;
                node.OwnerSyncEstablished = false;
            }
            if (!missing.FrameMissingGeometryWarningLogged)
            {
                missing.FrameMissingGeometryWarningLogged = true;
                log.LogWarning("FramePhysics: no supported structural geometry for " +
                               missing.Instance.name + "#" + missing.RuntimeId + " (colliders=" +
                               missing.Colliders.Length + ", requiresSupport=" + missing.RequiresSupport +
                               ", transmitsSupport=" + missing.CanTransmitSupport + "). Held island of " +
                               solveIsland.Count + " node(s); other islands remain active. Retry on geometry/contact changes or rebuild.");
            }
        }

        /// <summary>
        /// Returns false while the task is still running. A completed task either moves the solve
        /// to Commit or, on failure, faults the session and keeps the existing values.
        /// </summary>
        private bool ProcessFrameWait()
        {
            if (frameTask == null || !frameTask.IsCompleted) return false;
            try
            {
                frameResult = frameTask.GetAwaiter().GetResult();
                frameTask = null;
                if (!frameResult.Success) throw new InvalidOperationException(frameResult.Failure);
                lastFrameSolveMilliseconds = frameResult.Milliseconds;
                lastFrameIterations = frameResult.Iterations;
                if (Launch.InformationLoggingEnabled) log.LogInfo("Frame solve: bodies=" + solveIsland.Count + ", edges=" + frameConnections.Count + ", workerMs=" + lastFrameSolveMilliseconds.ToString("F3") + ", iterations=" + lastFrameIterations + ", residual=" + frameResult.RelativeResidual.ToString("G3") + ".");
                solveCommitIndex = 0;
                solvePhase = SolvePhase.Commit;
                return true;
            }
            catch (Exception exception)
            {
                DisableReplacementForSession("Frame solve failed. Existing support is held until rebuild/reload.", exception);
                CancelActiveSolve();
                return true;
            }
        }

        /// <summary>
        /// Frame model answer. It always succeeds for a registered node, returning committed
        /// support or, before any commit, the material maximum. It does not check fault or arming
        /// state, so a faulted session keeps serving the last committed values.
        /// </summary>
        private bool TryGetFrameSupport(WearNTear instance, out float support)
        {
            support = 0f;
            if (instance == null) return false;
            IntegrityNode node;
            if (!nodes.TryGetValue(instance.GetInstanceID(), out node))
            {
                Register(instance);
                if (!nodes.TryGetValue(instance.GetInstanceID(), out node)) return false;
            }
            support = node.FrameSupportCommitted ? node.GraphSupport : node.Material.MaxSupport;
            if (diagnosticsEnabled)
            {
                replacementHits++;
                windowReplacementHits++;
            }
            return true;
        }

        private bool ProcessSolveCommit()
        {
            // The streaming check runs once, before the first node is committed, so a non-frame
            // island is either committed in full or held in full.
            if (solveCommitIndex == 0 && streamingSafetyActive && structuralModel != StructuralModel.FramePhysics && !IsStreamingIslandReady())
            {
                HoldStreamingIsland();
                CancelActiveSolve();
                return true;
            }
            // In the frame model, nodes are staged one per call and all committed together at the
            // end, so a failure while staging leaves every node's committed value as it was.
            if (solveCommitIndex >= solveIsland.Count)
            {
                if (structuralModel == StructuralModel.FramePhysics) for (int index = 0; index < solveIsland.Count; index++) CommitSupport(nodes[solveIsland[index]]);
                if (diagnosticsEnabled)
                {
                    solvedIslands++;
                    solvedNodes += solveIsland.Count;
                }
                CancelActiveSolve();
                return true;
            }

            IntegrityNode node = nodes[solveIsland[solveCommitIndex++]];
            // Converts the solver's grounded flag and utilization for this slot into a support
            // value. A non-finite or out-of-range result throws instead of being staged.
            if (structuralModel == StructuralModel.FramePhysics && frameResult != null)
            {
                int frameResultIndex = solveCommitIndex - 1;
                double utilization = frameResult.Utilization[frameResultIndex];
                node.WorkingSupport = FrameIntegration.EncodeSupport(node, frameResult.Grounded[frameResultIndex], utilization);
                if (!IsFiniteSupport(node.WorkingSupport, node.Material)) throw new InvalidOperationException("Invalid staged frame support.");
                return true;
            }
            CommitSupport(node);
            return true;
        }

        /// <summary>
        /// With streaming protection on and unloaded surroundings, the node is held instead of
        /// committed. Otherwise WorkingSupport is clamped to 0..maximum, validated, marked ready,
        /// and queued for a network write. Cache release becomes possible only after the stable
        /// delay has passed.
        /// </summary>
        private void CommitSupport(IntegrityNode node)
        {
            if (streamingSafetyActive && !IsSupportNeighborhoodReady(node))
            {
                BeginStreamingSupportHold(node);
                node.IsReady = false;
                node.SolveQueued = false;
                node.RelaxQueued = false;
                return;
            }
            node.StreamingHoldingSupport = false;
            node.StreamingHeldSupport = 0f;
            // Example with minimum 5: a support of 4.9995 plus the 0.001 epsilon reaches 5, so the
            // node counts as stable.
            node.GraphSupport = Mathf.Clamp(node.WorkingSupport, 0f, Math.Max(0f, node.Material.MaxSupport));
            node.GraphStable = !node.RequiresSupport || node.GraphSupport + SupportEpsilon >= node.Material.MinSupport;
            node.SupportValid = IsFiniteSupport(node.GraphSupport, node.Material);
            node.IsReady = node.SupportValid;
            if (structuralModel == StructuralModel.FramePhysics) node.FrameSupportCommitted = node.SupportValid;
            if (node.SupportValid) node.FrameGeometryHeld = false;
            node.SolveQueued = false;
            node.RelaxQueued = false;
            node.OwnerSyncEstablished = false;
            node.NextOwnershipCheckTime = 0f;
            // Any later fallback or requeue before this time passes blocks release of the game's
            // cached value.
            node.CacheReleaseEligibleTime = currentRealtimeSinceStartup + cachedVanillaCacheReleaseStableSeconds;
            QueueOwnerSync(node);
        }

        /// <summary>
        /// Marks everything that depends on geometry as stale and enqueues the node once. Returns
        /// whether an entry was added. Every queue call also pushes the solve debounce forward.
        /// </summary>
        private bool QueuePrepare(IntegrityNode node)
        {
            if (node == null || !node.IsAlive || node.PrepareQueued)
            {
                return false;
            }

            node.GeometryDirty = true;
            node.ContactsDirty = true;
            node.IsReady = false;
            node.SupportValid = false;
            node.PrepareQueued = true;
            node.VanillaCacheReleased = false;
            node.OwnerSyncEstablished = false;
            node.NextOwnershipCheckTime = 0f;
            prepareQueue.Enqueue(node.RuntimeId);
            DelaySolves();
            return true;
        }

        /// <summary>
        /// Like QueuePrepare, but keeps the geometry and only marks the contacts stale.
        /// </summary>
        private bool QueueRefresh(IntegrityNode node)
        {
            if (node == null || !node.IsAlive || node.RefreshQueued)
            {
                return false;
            }

            node.ContactsDirty = true;
            node.IsReady = false;
            node.SupportValid = false;
            node.RefreshQueued = true;
            node.VanillaCacheReleased = false;
            node.OwnerSyncEstablished = false;
            node.NextOwnershipCheckTime = 0f;
            refreshQueue.Enqueue(node.RuntimeId);
            DelaySolves();
            return true;
        }

        /// <summary>
        /// The node is marked unready even when it is already queued. The return value is true only
        /// for a new entry.
        /// </summary>
        private bool QueueSolve(IntegrityNode node)
        {
            if (node == null || !node.IsAlive)
            {
                return false;
            }

            node.IsReady = false;
            node.SupportValid = false;
            bool queued = false;
            if (!node.SolveQueued)
            {
                node.SolveQueued = true;
                solveQueue.Enqueue(node.RuntimeId);
                queued = true;
            }
            DelaySolves();
            return queued;
        }

        /// <summary>
        /// Every registered node whose bounds meet the given box is queued to rescan its contacts,
        /// except the excluded node.
        /// </summary>
        private void MarkNearbyContactsDirty(Bounds bounds, int excludedId)
        {
            spatialHash.Query(bounds, queryBuffer);
            foreach (int otherId in queryBuffer)
            {
                if (otherId == excludedId)
                {
                    continue;
                }

                IntegrityNode other;
                if (nodes.TryGetValue(otherId, out other))
                {
                    QueueRefresh(other);
                }
            }
        }

        /// <summary>
        /// Swap-removes a node from activeNodeIds in constant time, falling back to a linear search
        /// when the stored slot is out of date.
        /// </summary>
        private void RemoveFromActiveNodeList(IntegrityNode node)
        {
            int index = node.ActiveListIndex;
            if (index < 0 || index >= activeNodeIds.Count || activeNodeIds[index] != node.RuntimeId)
            {
                index = activeNodeIds.IndexOf(node.RuntimeId);
                if (index < 0)
                {
                    node.ActiveListIndex = -1;
                    return;
                }
            }

            // Each active cursor that lies past the removed slot is moved back by one, because the
            // list shrinks by one entry.
            if (reconcilePhase == ReconcilePhase.PruneNodes && index < reconcileNodeIndex)
            {
                reconcileNodeIndex--;
            }
            if (ownerSweepActive && index < ownerSweepIndex)
            {
                ownerSweepIndex--;
            }
            if (cacheReleaseSweepActive && index < cacheReleaseSweepIndex)
            {
                cacheReleaseSweepIndex--;
            }

            // The last ID fills the removed slot, and its node's ActiveListIndex is updated unless
            // the removed slot was itself the last one.
            int lastIndex = activeNodeIds.Count - 1;
            int movedId = activeNodeIds[lastIndex];
            activeNodeIds[index] = movedId;
            activeNodeIds.RemoveAt(lastIndex);
            node.ActiveListIndex = -1;

            if (index < activeNodeIds.Count)
            {
                IntegrityNode moved;
                if (nodes.TryGetValue(movedId, out moved))
                {
                    moved.ActiveListIndex = index;
                }
            }
        }

        /// <summary>
        /// Maps every non-null collider of the node to it, replacing any earlier mapping for the
        /// same collider ID.
        /// </summary>
        private void RegisterColliderMappings(IntegrityNode node)
        {
            for (int index = 0; index < node.Colliders.Length; index++)
            {
                Collider collider = node.Colliders[index];
                if (collider == null)
                {
                    continue;
                }
                colliderOwners[collider.GetInstanceID()] = new ColliderOwnerCacheEntry
                {
                    Collider = collider,
                    OwnerId = node.RuntimeId
                };
            }
        }

        /// <summary>
        /// Removes a mapping only when it still stores this exact collider reference, so an entry
        /// written later for a different collider under that ID is left in place.
        /// </summary>
        private void RemoveColliderMappings(IntegrityNode node)
        {
            for (int index = 0; index < node.Colliders.Length; index++)
            {
                Collider collider = node.Colliders[index];
                if (collider == null)
                {
                    continue;
                }
                int colliderId = collider.GetInstanceID();
                ColliderOwnerCacheEntry current;
                if (colliderOwners.TryGetValue(colliderId, out current) && current.Collider == collider)
                {
                    colliderOwners.Remove(colliderId);
                }
            }
        }

        /// <summary>
        /// Drops a scan in progress. Pending links are discarded and the node's RefreshQueued flag
        /// is left as it is.
        /// </summary>
        private void CancelCurrentRefresh()
        {
            currentRefreshNodeId = 0;
            currentRefreshColliderIndex = 0;
            currentPendingAnchor = AnchorKind.None;
            pendingLinks.Clear();
        }

        /// <summary>
        /// Abandons the solve. It cancels any running frame task, drops all staging, clears
        /// RelaxQueued on island nodes so later solves can queue them, and returns to None. Nodes
        /// keep whatever readiness and support they had.
        /// </summary>
        private void CancelActiveSolve()
        {
            if (frameCancellation != null) frameCancellation.Cancel();
            frameBodies = null; frameResult = null; frameIndex.Clear(); frameConnections.Clear(); frameEdgeKeys.Clear(); frameReadyZones.Clear();
            streamingReadyZones.Clear();
            for (int index = 0; index < solveIsland.Count; index++)
            {
                IntegrityNode node;
                if (nodes.TryGetValue(solveIsland[index], out node))
                {
                    node.RelaxQueued = false;
                }
            }
            solvePhase = SolvePhase.None;
            solveSeedId = 0;
            solveGraphRevision = 0;
            solveInitializeIndex = 0;
            solveCommitIndex = 0;
            solveIsland.Clear();
            solveCollectQueue.Clear();
            solveVisited.Clear();
            relaxationQueue.Clear();
        }

        /// <summary>
        /// Bumps graphRevision so an active solve is abandoned at its next step, cancels any
        /// running frame task, marks island nodes unready at once, and restarts the solve debounce.
        /// </summary>
        private void MutatedGraph()
        {
            graphRevision++;
            if (frameCancellation != null) frameCancellation.Cancel();
            if (solvePhase != SolvePhase.None)
            {
                for (int index = 0; index < solveIsland.Count; index++)
                {
                    IntegrityNode node;
                    if (nodes.TryGetValue(solveIsland[index], out node))
                    {
                        node.IsReady = false;
                    }
                }
            }
            DelaySolves();
        }

        /// <summary>
        /// Example: with a 250 ms debounce, edits at 10.0 s and 10.2 s mean no solve starts before
        /// 10.45 s, so a burst of edits is solved once.
        /// </summary>
        private void DelaySolves()
        {
            solveNotBefore = currentRealtimeSinceStartup + cachedSolveDebounceSeconds;
        }

        /// <summary>
        /// Reads the structural model, falling back to VanillaFlexible for an undefined value, and
        /// clamps every option into a fixed range. Dedicated servers reconcile no more often than
        /// every 120 s. Pool limits are pushed to the pools and the spatial hash, and sweep times
        /// are pulled earlier when the new interval would make them due sooner.
        /// </summary>
        private void RefreshRuntimeOptions(float realtimeSinceStartup)
        {
            structuralModel = config.Model.Value;
            if (!Enum.IsDefined(typeof(StructuralModel), structuralModel)) structuralModel = StructuralModel.VanillaFlexible;
            currentRealtimeSinceStartup = realtimeSinceStartup;
            cachedWorkBudgetMilliseconds = Math.Max(0.1, Math.Min(25d, config.WorkBudgetMilliseconds.Value));
            cachedContactPadding = Mathf.Clamp(config.ContactPadding.Value, 0f, 1f);
            cachedFlexibleLossMultiplier = Mathf.Clamp(config.FlexibleLossMultiplier.Value, 0.05f, 10f);
            cachedMaximumOverlapResults = Math.Max(128, Math.Min(16384, config.MaximumOverlapResults.Value));
            cachedMaximumIslandNodes = Math.Max(100, Math.Min(500000, config.MaximumIslandNodes.Value));
            // The debounce is configured in milliseconds and stored in seconds. Example: 250
            // becomes 0.25, and 9000 is clamped to 5000 and becomes 5.
            cachedSolveDebounceSeconds = Mathf.Clamp(config.SolveDebounceMilliseconds.Value, 0, 5000) / 1000f;
            cachedReconcileSeconds = Mathf.Clamp(config.ActiveAreaReconcileSeconds.Value, 30f, 600f);
            if (dedicatedServer)
            {
                cachedReconcileSeconds = Math.Max(cachedReconcileSeconds, 120f);
            }
            cachedRequireInitialStableGraph = config.RequireInitialStableGraphBeforeReplace.Value;
            cachedReleaseVanillaCache = config.ReleaseVanillaSupportCache.Value;
            // ZDO writes are switched off outside Replace mode, whatever the config says.
            cachedApplySupportToZdo = Launch.RuntimeMode == IntegrityMode.Replace && config.ApplySupportToZdo.Value;
            cachedNetworkAbsoluteEpsilon = Mathf.Clamp(
                config.NetworkWriteEpsilon.Value,
                0.0001f,
                100f);
            cachedNetworkNormalizedEpsilon = Mathf.Clamp01(config.NetworkNormalizedWriteEpsilon.Value);
            cachedOwnershipRecheckSeconds = Mathf.Clamp(config.OwnershipRecheckSeconds.Value, 0.5f, 60f);
            cachedMaximumSupportZdoWritesPerFrame = Mathf.Clamp(
                config.MaximumSupportZdoWritesPerFrame.Value,
                1,
                4096);
            cachedMaximumPooledNodeLists = Mathf.Clamp(config.MaximumPooledNodeLists.Value, 0, 65536);
            cachedMaximumRetainedNodeListCapacity = Mathf.Clamp(
                config.MaximumRetainedNodeListCapacity.Value,
                6,
                512);
            cachedMaximumPooledSpatialCellLists = Mathf.Clamp(
                config.MaximumPooledSpatialCellLists.Value,
                0,
                65536);
            cachedVanillaCacheReleaseStableSeconds = Mathf.Clamp(
                config.VanillaCacheReleaseStableSeconds.Value,
                5f,
                600f);
            cachedVanillaCacheReleaseFallbackCooldownSeconds = Mathf.Clamp(
                config.VanillaCacheReleaseFallbackCooldownSeconds.Value,
                5f,
                600f);
            cachedMaximumVanillaCacheReleasesPerFrame = Mathf.Clamp(
                config.MaximumVanillaCacheReleasesPerFrame.Value,
                1,
                1024);
            linkListPool.SetLimits(cachedMaximumPooledNodeLists, cachedMaximumRetainedNodeListCapacity);
            dependentListPool.SetLimits(cachedMaximumPooledNodeLists, cachedMaximumRetainedNodeListCapacity);
            spatialHash.SetPoolLimit(cachedMaximumPooledSpatialCellLists);
            nextOwnershipSweepTime = Math.Min(
                nextOwnershipSweepTime,
                realtimeSinceStartup + cachedOwnershipRecheckSeconds);
            nextCacheReleaseSweepTime = Math.Min(nextCacheReleaseSweepTime, realtimeSinceStartup + CacheReleaseSweepIntervalSeconds);
            runtimeOptionsDirty = false;
        }

        /// <summary>
        /// The counter belongs to one Time.frameCount and is zeroed the first time it is checked in
        /// a new frame.
        /// </summary>
        private void ResetZdoWriteBudgetIfNeeded()
        {
            int frame = Time.frameCount;
            if (frame == zdoWriteBudgetFrame)
            {
                return;
            }

            zdoWriteBudgetFrame = frame;
            zdoWritesThisFrame = 0;
        }

        private float GetSpatialCellSize()
        {
            return Mathf.Clamp(config.SpatialCellSize.Value, 0.5f, 64f);
        }

        /// <summary>
        /// Copies counters into a snapshot and walks every node for prepared, ready, edge and
        /// anchor counts. In Observe mode it snapshots and resets the benchmark window, and with
        /// profiling on the profiler window too, so each call starts a new window for those.
        /// </summary>
        private RuntimeStats GetStats()
        {
            RuntimeStats stats = new RuntimeStats();
            stats.Nodes = nodes.Count;
            stats.PrepareQueue = prepareQueue.Count;
            // A node being scanned counts as queued for refresh, and an active solve counts as one
            // queued solve.
            stats.RefreshQueue = refreshQueue.Count + (currentRefreshNodeId == 0 ? 0 : 1);
            stats.SolveQueue = solveQueue.Count + (solvePhase == SolvePhase.None ? 0 : 1);
            stats.SolvePhase = solvePhase.ToString();
            stats.ReconcilePhase = reconcilePhase.ToString();
            stats.ReconcileScanRemaining = reconcilePhase == ReconcilePhase.ScanInstances &&
                                            reconcileInstances != null
                                                ? Math.Max(0, reconcileInstances.Count - reconcileInstanceIndex)
                                                : 0;
            stats.ReconcilePruneRemaining = reconcilePhase == ReconcilePhase.PruneNodes
                                                ? Math.Max(0, activeNodeIds.Count - reconcileNodeIndex)
                                                : 0;
            stats.Reconciliations = completedReconciliations;
            stats.ZoneChangeReconciliations = zoneChangeReconciliations;
            stats.PeriodicReconciliations = periodicReconciliations;
            stats.RequestedReconciliations = requestedReconciliations;
            stats.LastReconcileReason = lastCompletedReconcileReason.ToString();
            stats.ReconciledPrunedNodes = reconciledPrunedNodes;
            stats.ReplacementArmed = replacementArmed;
            stats.ReplacementFaulted = replacementFaulted;
            stats.ReplacementFaultReason = replacementFaultReason;
            stats.ReplacementRequests = replacementRequests;
            stats.ReplacementHits = replacementHits;
            stats.ReplacementMissNotArmed = replacementMissNotArmed;
            stats.ReplacementMissNotReady = replacementMissNotReady;
            stats.ReplacementMissOutsideArea = replacementMissOutsideArea;
            stats.ReplacementMissFaulted = replacementMissFaulted;
            stats.ReplacementInvalidSupport = replacementInvalidSupport;
            stats.ReplacementExceptions = replacementExceptions;
            stats.ReplacementCircuitTrips = replacementCircuitTrips;
            stats.WindowReplacementRequests = windowReplacementRequests;
            stats.WindowReplacementHits = windowReplacementHits;
            stats.WindowReplacementMissNotArmed = windowReplacementMissNotArmed;
            stats.WindowReplacementMissNotReady = windowReplacementMissNotReady;
            stats.WindowReplacementMissOutsideArea = windowReplacementMissOutsideArea;
            stats.WindowReplacementMissFaulted = windowReplacementMissFaulted;
            stats.WindowReplacementInvalidSupport = windowReplacementInvalidSupport;
            stats.WindowReplacementExceptions = windowReplacementExceptions;
            stats.WindowReplacementCircuitTrips = windowReplacementCircuitTrips;
            stats.SolvedIslands = solvedIslands;
            stats.SolvedNodes = solvedNodes;
            stats.SupportRelaxations = supportRelaxations;
            stats.ZdoWrites = zdoWrites;
            stats.ZdoWritesSkippedEpsilon = zdoWritesSkippedEpsilon;
            stats.ZdoWritesSkippedNotOwner = zdoWritesSkippedNotOwner;
            stats.ZdoWritesDeferredBudget = zdoWritesDeferredBudget;
            stats.VanillaCachesReleased = vanillaCachesReleased;
            stats.NodeAllocations = nodeAllocations;
            stats.NodeRemovals = nodeRemovals;
            stats.PooledLinkLists = linkListPool.Count;
            stats.PooledDependentLists = dependentListPool.Count;
            stats.AllocatedNodeLists = linkListPool.Allocated + dependentListPool.Allocated;
            stats.DiscardedNodeLists = linkListPool.Discarded + dependentListPool.Discarded;
            stats.SpatialCells = spatialHash.CellCount;
            stats.SpatialPooledLists = spatialHash.PooledListCount;
            stats.SpatialAllocatedLists = spatialHash.AllocatedListCount;
            stats.SpatialDiscardedLists = spatialHash.DiscardedListCount;
            stats.ColliderOwnerCacheEntries = colliderOwners.Count;
            stats.StaticColliderCacheEntries = staticColliderCache.Count;
            stats.NegativeColliderCacheHits = negativeColliderCacheHits;
            stats.NegativeColliderCacheMisses = negativeColliderCacheMisses;
            stats.OverlapCapacity = contactDetector.OverlapCapacity;
            stats.OverlapRetries = contactDetector.OverlapRetries;
            stats.OverlapOverflows = contactDetector.OverlapOverflows;
            stats.LastWorkMilliseconds = lastWorkMilliseconds;
            stats.MaximumWorkMilliseconds = maximumWorkMilliseconds;
            stats.WindowMaximumWorkMilliseconds = windowMaximumWorkMilliseconds;
            stats.WindowMaxPrepareMilliseconds = windowMaxPrepareMilliseconds;
            stats.WindowMaxRefreshMilliseconds = windowMaxRefreshMilliseconds;
            stats.WindowMaxSolveMilliseconds = windowMaxSolveMilliseconds;
            stats.WindowMaxReconcileMilliseconds = windowMaxReconcileMilliseconds;
            stats.WindowMaxMaintenanceMilliseconds = windowMaxMaintenanceMilliseconds;
            stats.LifetimeMaxPrepareMilliseconds = lifetimeMaxPrepareMilliseconds;
            stats.LifetimeMaxRefreshMilliseconds = lifetimeMaxRefreshMilliseconds;
            stats.LifetimeMaxSolveMilliseconds = lifetimeMaxSolveMilliseconds;
            stats.LifetimeMaxReconcileMilliseconds = lifetimeMaxReconcileMilliseconds;
            stats.LifetimeMaxMaintenanceMilliseconds = lifetimeMaxMaintenanceMilliseconds;
            if (Launch.RuntimeMode == IntegrityMode.Observe)
            {
                stats.Benchmark = benchmark.SnapshotAndResetWindow(
                    Mathf.Clamp(config.TopDifferencesPerReport.Value, 0, 20));
            }

            if (profilingEnabled)
            {
                stats.Profiler = profiler.SnapshotAndResetWindow();
            }

            // The byte figure is a rough estimate built from fixed per-entry sizes plus list
            // capacities, not a measurement.
            long estimatedBytes = nodes.Count * 256L;
            estimatedBytes += activeNodeIds.Capacity * 4L;
            estimatedBytes += nodes.Count * 40L;
            estimatedBytes += colliderOwners.Count * 40L;
            estimatedBytes += staticColliderCache.Count * (40L + IntPtr.Size);
            estimatedBytes += spatialHash.EstimateManagedBytes();

            foreach (IntegrityNode node in nodes.Values)
            {
                if (node.IsPrepared)
                {
                    stats.PreparedNodes++;
                }
                if (node.IsReady)
                {
                    stats.ReadyNodes++;
                    if (node.RequiresSupport)
                    {
                        stats.ComparableNodes++;
                    }
                }
                stats.Edges += node.Links.Count;
                estimatedBytes += 96L; // IntegrityNode + queue + dictionary slots (approx.)
                estimatedBytes += node.Links.Capacity * 56L; // StructuralLink slot (approx.)
                estimatedBytes += node.Dependents.Capacity * 4L;
                estimatedBytes += node.Colliders.Length * IntPtr.Size;
                if (node.Anchor == AnchorKind.Terrain)
                {
                    stats.TerrainAnchors++;
                }
                else if (node.Anchor == AnchorKind.StaticWorld)
                {
                    stats.StaticAnchors++;
                }
            }

            stats.EstimatedGraphBytes = estimatedBytes;
            return stats;
        }

        /// <summary>
        /// Valid support is a real number from 0 up to the material maximum, with 0.1 of slack
        /// above it. Example: a maximum of 100 accepts 100.05 but rejects 100.2, and a negative
        /// maximum is treated as 0.
        /// </summary>
        private static bool IsFiniteSupport(float support, MaterialProfile material)
        {
            if (float.IsNaN(support) || float.IsInfinity(support) || support < 0f)
            {
                return false;
            }

            float maximum = Math.Max(0f, material.MaxSupport);
            return support <= maximum + 0.1f;
        }

        /// <summary>
        /// Maps support onto 0..1 across the material's range. Example: minimum 5, maximum 105 and
        /// support 55 give 50/100 = 0.5. A range of 0.0001 or less becomes a step at the minimum.
        /// </summary>
        private static float NormalizeSupport(float support, MaterialProfile material)
        {
            float range = material.MaxSupport - material.MinSupport;
            if (range <= 0.0001f)
            {
                return support >= material.MinSupport ? 1f : 0f;
            }
            return Mathf.Clamp01((support - material.MinSupport) / range);
        }

        /// <summary>
        /// In Replace mode with fallback on error, the failure faults the session. Otherwise it is
        /// only logged, and the node stays unready until something queues it again.
        /// </summary>
        private void HandleIntegrityException(int id, Exception exception)
        {
            string message = "Integrity processing failed for node " + id + ".";
            if (Launch.RuntimeMode == IntegrityMode.Replace && config.FallbackToVanillaOnError.Value)
            {
                DisableReplacementForSession(message, exception);
            }
            else
            {
                log.LogError(message + " Exception: " + exception);
            }
        }

        /// <summary>
        /// Cache value for colliderOwners. Keeping the collider reference lets a read confirm that
        /// the ID still belongs to the same collider.
        /// </summary>
        private struct ColliderOwnerCacheEntry
        {
            internal Collider Collider;
            internal int OwnerId;
        }

        private enum ReconcilePhase : byte
        {
            None = 0,
            ScanInstances = 1,
            PruneNodes = 2,
        }

        private enum ReconcileReason : byte
        {
            None = 0,
            WorldStart = 1,
            ZoneChange = 2,
            PeriodicSafety = 3,
            LifecycleRequest = 4,
            RestartRequested = 5,
        }

        /// <summary>
        /// Graph models run Collect, Initialize, Relax, Commit; the frame model runs Collect,
        /// FrameSnapshot, FrameWait, Commit.
        /// </summary>
        private enum SolvePhase : byte
        {
            None = 0,
            Collect = 1,
            Initialize = 2,
            Relax = 3,
            Commit = 4,
            FrameSnapshot = 5,
            FrameWait = 6,
        }

        /// <summary>
        /// Labels which stage a Tick step ran, used only for per-stage timing.
        /// </summary>
        private enum WorkStage : byte
        {
            None = 0,
            Prepare = 1,
            Refresh = 2,
            Solve = 3,
            Reconcile = 4,
            Maintenance = 5,
        }
    }
}
