/*
 * Keeps an incremental support graph of WearNTear building pieces and computes their structural
 * support in small steps within a per-frame time budget, optionally answering support lookups in
 * place of the vanilla calculation. Register and the Mark methods put node ids on prepare, refresh
 * and solve queues, and Tick drains them. Prepare builds collider geometry and spatial-hash
 * entries. Refresh scans overlapping colliders into links or a terrain or static-world anchor. A
 * solve collects a connected island, relaxes support outward from anchors and commits it.
 * Reconciliation registers every instance and prunes unmanaged nodes, and maintenance writes
 * committed support to owned network objects and releases vanilla caches. Every structural change
 * bumps graphRevision, which restarts an in-flight solve. TryGetCachedSupport answers only after
 * the settled graph has validated and armed replacement, and a session-wide circuit breaker turns
 * it off on invalid support or errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Logging;
using TelmeVia.Config;
using TelmeVia.Core;
using UnityEngine;

namespace TelmeVia.Runtime
{
    /// <summary>
    /// No member takes a lock; the entry points and Tick read and change the same dictionaries,
    /// queues and cursors below directly.
    /// </summary>
    internal sealed class IntegrityService
    {
        /// <summary>
        /// Tolerance used in two places: relaxation ignores a rise no larger than this, and commit
        /// allows this much shortfall against MinSupport when deciding stability.
        /// </summary>
        private const float SupportEpsilon = 0.001f;
        /// <summary>
        /// Cosine threshold for braced point pairs in CalculateSupport. Because it is negative,
        /// only pairs whose horizontal directions are more than a right angle apart qualify.
        /// </summary>
        private const float VanillaBraceCosine = -0.17364818f;
        /// <summary>
        /// Seconds between full vanilla cache release sweeps, and the delay before the first sweep
        /// after BeginWorldSession.
        /// </summary>
        private const float CacheReleaseSweepIntervalSeconds = 5f;

        /// <summary>
        /// Keeps the collider object next to its owner id so a lookup by instance ID can be checked
        /// against the queried collider before the entry is trusted.
        /// </summary>
        private struct ColliderOwnerCacheEntry
        {
            internal Collider Collider;
            internal int OwnerId;
        }

        /// <summary>
        /// Stages of the single in-flight island solve, each advanced one unit per
        /// ProcessSolveStep; None means no solve is running.
        /// </summary>
        private enum SolvePhase : byte
        {
            None,
            Collect,
            Initialize,
            Relax,
            Commit
        }

        /// <summary>
        /// Only labels which stage a Tick step ran, so its duration can be filed by
        /// RecordStageTiming.
        /// </summary>
        private enum WorkStage : byte
        {
            None,
            Prepare,
            Refresh,
            Solve,
            Reconcile,
            Maintenance
        }

        /// <summary>
        /// A reconciliation first registers every instance (scan), then walks the node list
        /// removing nodes that are no longer managed (prune).
        /// </summary>
        private enum ReconcilePhase : byte
        {
            None,
            ScanInstances,
            PruneNodes
        }

        /// <summary>
        /// Kept for stats: FinishReconciliation counts ZoneChange and PeriodicSafety separately and
        /// every other reason as requested.
        /// </summary>
        private enum ReconcileReason : byte
        {
            None,
            WorldStart,
            ZoneChange,
            PeriodicSafety,
            LifecycleRequest,
            RestartRequested
        }

        private readonly ManualLogSource log;
        private readonly BetterBuildConfig config;
        /// <summary>
        /// Graph nodes keyed by WearNTear.GetInstanceID(). Each node holds a Links list and a
        /// Dependents list rented from the pools below; both go back to the pools only through
        /// RemoveNode or Reset, so a node dropped from this map any other way keeps its lists.
        /// </summary>
        private readonly Dictionary<int, IntegrityNode> nodes = new Dictionary<int, IntegrityNode>();
        /// <summary>
        /// Maps a collider's instance ID to the node that owns it. Filled when a node is prepared
        /// and when ResolveColliderOwner finds an owner; ScanCollider uses it to skip a target's
        /// own colliders and to resolve neighbours without walking the hierarchy.
        /// </summary>
        private readonly Dictionary<int, ColliderOwnerCacheEntry> colliderOwners = new Dictionary<int, ColliderOwnerCacheEntry>();
        /// <summary>
        /// Negative cache of colliders with no WearNTear parent, which ScanCollider treats as
        /// static-world anchors. Capped at 32768 entries and cleared by world-start and zone-change
        /// reconciliations, ForceFullRebuild and Reset.
        /// </summary>
        private readonly Dictionary<int, Collider> staticColliderCache = new Dictionary<int, Collider>();
        private readonly ContactDetector contactDetector = new ContactDetector();
        private readonly BoundedListPool<StructuralLink> linkListPool;
        private readonly BoundedListPool<int> dependentListPool;
        /// <summary>
        /// Indexes each prepared node's QueryBounds so a change to one node can find overlapping
        /// neighbours whose contacts must be rescanned.
        /// </summary>
        private readonly SpatialHash spatialHash;
        /// <summary>
        /// Queues of node ids. Each has a matching flag on the node (PrepareQueued, RefreshQueued,
        /// SolveQueued, OwnerSyncQueued) that prevents duplicate entries; a dequeued id whose node
        /// is gone or whose flag was cleared is treated as stale and skipped.
        /// </summary>
        private readonly Queue<int> prepareQueue = new Queue<int>();
        private readonly Queue<int> refreshQueue = new Queue<int>();
        private readonly Queue<int> solveQueue = new Queue<int>();
        private readonly Queue<int> ownerSyncQueue = new Queue<int>();
        /// <summary>
        /// Scratch buffers reused across calls: spatial query results, the link differences
        /// reported by ReplaceLinks, and the links gathered for the node under refresh.
        /// </summary>
        private readonly HashSet<int> queryBuffer = new HashSet<int>();
        private readonly List<int> removedSourceBuffer = new List<int>(8);
        private readonly List<int> addedSourceBuffer = new List<int>(8);
        private readonly List<StructuralLink> pendingLinks = new List<StructuralLink>(8);
        /// <summary>
        /// Cursor for a refresh spread over several Tick steps, one collider per step. An id of 0
        /// means no refresh is in progress; currentPendingAnchor holds a terrain or static-world
        /// hit found so far.
        /// </summary>
        private int currentRefreshNodeId;
        private int currentRefreshColliderIndex;
        private AnchorKind currentPendingAnchor = AnchorKind.None;
        /// <summary>
        /// Ownership sweep state: while active, maintenance walks activeNodeIds at ownerSweepIndex,
        /// one node per step, checking whether support must be written to the network object.
        /// </summary>
        private bool ownerSweepActive;
        private int ownerSweepIndex;
        private float nextOwnershipSweepTime;
        /// <summary>
        /// Vanilla cache release sweep state, plus a release counter keyed to Time.frameCount so
        /// releases per frame stay within cachedMaximumVanillaCacheReleasesPerFrame.
        /// </summary>
        private bool cacheReleaseSweepActive;
        private int cacheReleaseSweepIndex;
        private float nextCacheReleaseSweepTime;
        private int cacheReleaseBudgetFrame = -1;
        private int cacheReleasesThisFrame;
        /// <summary>
        /// State of the in-flight island solve. solveGraphRevision is the graphRevision seen when
        /// the solve started; any later MutatedGraph call makes them differ and ProcessSolveStep
        /// restarts from solveSeedId.
        /// </summary>
        private SolvePhase solvePhase = SolvePhase.None;
        private int solveSeedId;
        private int solveGraphRevision;
        private int graphRevision;
        /// <summary>
        /// solveIsland lists collected ids in visit order, solveCollectQueue and solveVisited drive
        /// the breadth-first collection, and relaxationQueue holds nodes whose support must be
        /// recomputed.
        /// </summary>
        private readonly List<int> solveIsland = new List<int>(256);
        private readonly Queue<int> solveCollectQueue = new Queue<int>();
        private readonly HashSet<int> solveVisited = new HashSet<int>();
        private readonly Queue<int> relaxationQueue = new Queue<int>();
        /// <summary>
        /// Dense list of all node ids for index-based sweeps and pruning. Each node's
        /// ActiveListIndex mirrors its position here, kept in step by RemoveFromActiveNodeList's
        /// swap-remove.
        /// </summary>
        private readonly List<int> activeNodeIds = new List<int>(512);
        private int solveInitializeIndex;
        private int solveCommitIndex;
        private readonly BenchmarkRecorder benchmark = new BenchmarkRecorder();
        private readonly PerformanceProfiler profiler = new PerformanceProfiler();
        private readonly Stopwatch workWatch = new Stopwatch();
        private readonly StringBuilder statsBuilder = new StringBuilder(1024);
        private ReconcilePhase reconcilePhase = ReconcilePhase.None;
        /// <summary>
        /// The list from WearNTear.GetAllInstances, walked one entry per step during the scan
        /// phase; null when no reconciliation runs.
        /// </summary>
        private List<WearNTear> reconcileInstances;
        private int reconcileInstanceIndex;
        private int reconcileNodeIndex;
        /// <summary>
        /// Set when pruning removes nodes without bumping graphRevision, so FinishReconciliation
        /// can call MutatedGraph once for the whole pass.
        /// </summary>
        private bool reconcileGraphChanged;
        /// <summary>
        /// A request arriving while a reconciliation runs is remembered here and started when the
        /// current pass finishes; only the latest reason is kept.
        /// </summary>
        private bool reconcileRestartRequested;
        private ReconcileReason reconcileReason = ReconcileReason.None;
        private ReconcileReason reconcileRestartReason = ReconcileReason.None;
        private ReconcileReason lastCompletedReconcileReason = ReconcileReason.None;
        /// <summary>
        /// Times of the next periodic reconciliation and of the next poll of the reference zone.
        /// </summary>
        private float nextReconcileTime;
        private float nextReferenceZoneCheckTime;
        private bool hasReferenceZone;
        private Vector2Int lastReferenceZone;
        /// <summary>
        /// Reconciliation counters, updated in FinishReconciliation only while diagnostics are
        /// enabled.
        /// </summary>
        private long completedReconciliations;
        private long zoneChangeReconciliations;
        private long periodicReconciliations;
        private long requestedReconciliations;
        private long reconciledPrunedNodes;
        /// <summary>
        /// replacementArmed becomes true once the graph first settles and validates.
        /// replacementFaulted opens the breaker until Reset or ForceFullRebuild; while open,
        /// TryGetCachedSupport misses on every call.
        /// </summary>
        private bool replacementArmed;
        private bool replacementFaulted;
        private string replacementFaultReason = string.Empty;
        /// <summary>
        /// Replacement lookup counters. Most grow only while diagnostics are enabled; the exception
        /// and circuit-trip counters are incremented by DisableReplacementForSession regardless.
        /// The window copies are zeroed by ResetDiagnosticWindow after each stats report.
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
        /// Diagnostic switches read from Launch in RefreshDiagnosticMode; detailed stage timing
        /// requires profiling as well.
        /// </summary>
        private bool diagnosticsEnabled;
        private bool profilingEnabled;
        private bool detailedStageTimingEnabled;
        private bool runtimeOptionsDirty;
        /// <summary>
        /// On a dedicated server every instance with a runtime network view is managed regardless
        /// of area, zone polling is skipped and periodic reconciliation is spaced at least 120
        /// seconds apart.
        /// </summary>
        private bool dedicatedServer;
        /// <summary>
        /// Time passed to the latest Tick, BeginWorldSession or RefreshRuntimeOptions; methods
        /// without a time argument schedule from it.
        /// </summary>
        private float currentRealtimeSinceStartup;
        /// <summary>
        /// Configuration values clamped and cached by RefreshRuntimeOptions, so the per-step code
        /// does not read config entries.
        /// </summary>
        private double cachedWorkBudgetMilliseconds;
        private float cachedContactPadding;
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
        /// <summary>
        /// Per-frame network write budget: zdoWritesThisFrame is zeroed once Time.frameCount moves
        /// past zdoWriteBudgetFrame.
        /// </summary>
        private int zdoWriteBudgetFrame = -1;
        private int zdoWritesThisFrame;
        private long zdoWritesSkippedEpsilon;
        private long zdoWritesSkippedNotOwner;
        private long zdoWritesDeferredBudget;
        private long nodeAllocations;
        private long nodeRemovals;
        private long negativeColliderCacheHits;
        private long negativeColliderCacheMisses;
        private int cachedMaximumPooledNodeLists;
        private int cachedMaximumRetainedNodeListCapacity;
        private int cachedMaximumPooledSpatialCellLists;
        private float cachedVanillaCacheReleaseStableSeconds;
        private float cachedVanillaCacheReleaseFallbackCooldownSeconds;
        private int cachedMaximumVanillaCacheReleasesPerFrame;
        private float nextStatsTime;
        private float nextIdleHeartbeatTime;
        /// <summary>
        /// Solves neither start nor advance before this time. DelaySolves pushes it forward on
        /// every queue or graph change, debouncing bursts of edits.
        /// </summary>
        private float solveNotBefore;
        private long solvedIslands;
        private long solvedNodes;
        private long supportRelaxations;
        private long zdoWrites;
        private long vanillaCachesReleased;
        /// <summary>
        /// Work timing in milliseconds: the last Tick's total, lifetime and window maxima, and
        /// per-stage maxima filled by RecordStageTiming.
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
        /// Values printed by the last stats report, compared in LogStats to detect topology
        /// changes; -1 makes the first report count as a change.
        /// </summary>
        private int lastLoggedNodes = -1;
        private int lastLoggedEdges = -1;
        private int lastLoggedTerrainAnchors = -1;
        private int lastLoggedStaticAnchors = -1;
        private int lastLoggedStableMismatches = -1;
        private int lastLoggedVisualMismatches = -1;

        /// <summary>
        /// Creates the pools and spatial hash before RefreshRuntimeOptions runs, since that method
        /// applies pool limits to them. This first options refresh uses time 0; BeginWorldSession
        /// refreshes again with the real time.
        /// </summary>
        internal IntegrityService(ManualLogSource logger, BetterBuildConfig settings)
        {
            log = logger;
            config = settings;
            linkListPool = new BoundedListPool<StructuralLink>(6, 2048, 16);
            dependentListPool = new BoundedListPool<int>(6, 2048, 16);
            // Cell size is read from config only here and in ForceFullRebuild;
            // RefreshRuntimeOptions does not change it.
            spatialHash = new SpatialHash(GetSpatialCellSize());
            RefreshDiagnosticMode();
            RefreshRuntimeOptions(0f);
        }

        /// <summary>
        /// Copies the diagnostic switches from Launch. Turning profiling on or off resets the
        /// profiler so timings from before the switch do not show in the next report.
        /// </summary>
        internal void RefreshDiagnosticMode()
        {
            bool wasProfiling = profilingEnabled;
            diagnosticsEnabled = Launch.RuntimeStatisticsEnabled;
            profilingEnabled = Launch.ProfilingEnabled;
            detailedStageTimingEnabled = profilingEnabled && config.DetailedTimingDiagnostics.Value;
            if (wasProfiling != profilingEnabled)
                profiler.Reset();
        }

        /// <summary>
        /// Only sets a flag; the next Tick re-reads and clamps the configuration through
        /// RefreshRuntimeOptions.
        /// </summary>
        internal void MarkRuntimeOptionsDirty()
        {
            runtimeOptionsDirty = true;
        }

        /// <summary>
        /// Records one support-call duration, split by whether the vanilla path ran; a no-op unless
        /// profiling is enabled.
        /// </summary>
        internal void RecordUpdateSupportTiming(bool vanillaPath, long elapsedTicks)
        {
            if (profilingEnabled)
                profiler.RecordSupportCall(vanillaPath, elapsedTicks);
        }

        /// <summary>
        /// Records one wear updater duration; a no-op unless profiling is enabled.
        /// </summary>
        internal void RecordWearUpdaterTiming(long elapsedTicks)
        {
            if (profilingEnabled)
                profiler.RecordWearUpdater(elapsedTicks);
        }

        /// <summary>
        /// Clears all graph state, then computes dedicatedServer before RefreshRuntimeOptions
        /// because the reconcile interval floor depends on it. The first Tick afterwards starts a
        /// reconciliation, a zone poll and an ownership sweep at once, while vanilla cache release
        /// waits CacheReleaseSweepIntervalSeconds.
        /// </summary>
        internal void BeginWorldSession(float realtimeSinceStartup)
        {
            Reset();
            currentRealtimeSinceStartup = realtimeSinceStartup;
            dedicatedServer = IsDedicatedServer();
            RefreshDiagnosticMode();
            RefreshRuntimeOptions(realtimeSinceStartup);

            float statsInterval = Math.Max(0f, config.StatsIntervalSeconds.Value);
            nextStatsTime = realtimeSinceStartup + statsInterval;
            float idleHeartbeat = Math.Max(0f, config.IdleHeartbeatSeconds.Value);
            // An idle heartbeat of 0 or less disables heartbeat reports by scheduling them at
            // infinity. Example: heartbeat 300 at time 12 gives 312.
            nextIdleHeartbeatTime = idleHeartbeat > 0f
                ? realtimeSinceStartup + idleHeartbeat
                : float.PositiveInfinity;
            nextReconcileTime = realtimeSinceStartup;
            nextReferenceZoneCheckTime = realtimeSinceStartup;
            nextOwnershipSweepTime = realtimeSinceStartup;
            nextCacheReleaseSweepTime = realtimeSinceStartup + CacheReleaseSweepIntervalSeconds;
        }

        /// <summary>
        /// Starts a world-start reconciliation instead of registering instances here; Tick then
        /// registers them one per step. Vanilla mode ignores it, and a running reconciliation turns
        /// it into a restart.
        /// </summary>
        internal void RegisterExistingInstances()
        {
            RequestActiveAreaReconciliation(true, ReconcileReason.WorldStart);
        }

        /// <summary>
        /// Returns every node's pooled lists before clearing the map, then trims all pools to zero
        /// so the session's lists are released. Cached configuration, dedicatedServer and the
        /// diagnostic switches are left as they are; BeginWorldSession refreshes them afterwards.
        /// </summary>
        internal void Reset()
        {
            foreach (IntegrityNode node in nodes.Values)
            {
                node.ReleaseManagedCaches();
                linkListPool.Return(node.Links);
                dependentListPool.Return(node.Dependents);
            }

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
            // Runs after the node map is cleared, so CancelActiveSolve finds no island nodes and
            // only resets the solve cursors and buffers.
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
        /// Adds a node for a WearNTear instance. Ignored in Vanilla mode, for null or already
        /// registered instances, for instances without a runtime network view or, off a dedicated
        /// server, outside the active area, and for pieces that neither require nor transmit
        /// support. The new node starts unready and is queued for prepare.
        /// </summary>
        internal void Register(WearNTear instance)
        {
            if (Launch.RuntimeMode == IntegrityMode.Vanilla || instance == null)
                return;

            int id = instance.GetInstanceID();
            IntegrityNode existing;
            if (nodes.TryGetValue(id, out existing))
                return;

            ZNetView nview;
            if (!ShouldManageInstance(instance, out nview))
                return;

            bool supportRequired = WearNTearAccess.RequiresSupport(instance);
            bool canSend = WearNTearAccess.CanTransmitSupport(instance);
            if (!supportRequired && !canSend)
                return;

            IntegrityNode node = new IntegrityNode(instance, nview, linkListPool.Rent(), dependentListPool.Rent());
            // Seeds graph support with the instance's current value so GraphStable and stats have
            // a starting point before the first solve; ProcessSolveInitialize later resets
            // WorkingSupport to 0.
            node.GraphSupport = WearNTearAccess.ReadSupport(instance);
            node.WorkingSupport = node.GraphSupport;
            // Stable when support is not required or the seeded value reaches the material
            // minimum; with MinSupport 10, support 12 is stable and 8 is not.
            node.GraphStable = !node.RequiresSupport || node.GraphSupport >= node.Material.MinSupport;
            node.IsReady = false;
            // ActiveListIndex is the position the id is about to take in activeNodeIds, which
            // RemoveFromActiveNodeList relies on for its constant-time removal.
            node.ActiveListIndex = activeNodeIds.Count;
            nodes.Add(id, node);
            activeNodeIds.Add(id);
            if (diagnosticsEnabled)
                nodeAllocations += 1;
            QueuePrepare(node);
        }

        /// <summary>
        /// Removes the node at once, queues refreshes for neighbours around its old bounds and
        /// bumps the graph revision.
        /// </summary>
        internal void Unregister(WearNTear instance)
        {
            if (instance == null)
                return;
            RemoveNode(instance.GetInstanceID(), true, true);
        }

        /// <summary>
        /// Detaches a node and releases its resources; returns false for an unknown id. Each source
        /// in its Links drops it as a dependent, and each dependent drops the link to it and is
        /// queued for a new solve, so no surviving node refers to the removed id. markNearby queues
        /// neighbour refreshes around the old bounds; mutateImmediately false defers the revision
        /// bump to FinishReconciliation through reconcileGraphChanged.
        /// </summary>
        private bool RemoveNode(int id, bool markNearby, bool mutateImmediately)
        {
            IntegrityNode node;
            if (!nodes.TryGetValue(id, out node))
                return false;

            // Bounds and prepared state are captured before teardown; neighbour marking later uses
            // them and only applies to a node whose geometry had been prepared.
            Bounds oldBounds = node.QueryBounds;
            bool wasPrepared = node.IsPrepared;
            RemoveColliderMappings(node);
            for (int i = 0; i < node.Links.Count; i++)
            {
                IntegrityNode other;
                if (nodes.TryGetValue(node.Links[i].OtherId, out other))
                    other.RemoveDependent(id);
            }
            for (int i = 0; i < node.Dependents.Count; i++)
            {
                IntegrityNode dependent;
                if (nodes.TryGetValue(node.Dependents[i], out dependent))
                {
                    dependent.RemoveLink(id);
                    QueueSolve(dependent);
                }
            }
            spatialHash.Remove(id);
            RemoveFromActiveNodeList(node);
            nodes.Remove(id);
            if (diagnosticsEnabled)
                nodeRemovals += 1;
            benchmark.RemoveNode(id);
            // A node under refresh or inside the in-flight island invalidates that work. The solve
            // is cancelled because ProcessSolveInitialize and ProcessSolveCommit index nodes
            // directly and would throw on a removed id.
            if (currentRefreshNodeId == id)
                CancelCurrentRefresh();
            if (solvePhase != SolvePhase.None && solveVisited.Contains(id))
                CancelActiveSolve();
            if (markNearby && wasPrepared)
                MarkNearbyContactsDirty(oldBounds, id);
            // Pooled lists go back only after every step above has read Links and Dependents.
            node.ReleaseManagedCaches();
            linkListPool.Return(node.Links);
            dependentListPool.Return(node.Dependents);
            if (mutateImmediately)
                MutatedGraph();
            else
                reconcileGraphChanged = true;
            return true;
        }

        /// <summary>
        /// Handles a change to an instance's shape or placement: registers it if needed, queues
        /// refreshes for neighbours around its old bounds, invalidates the node and queues a full
        /// prepare. The revision is bumped unless the node was already pending and nothing new was
        /// queued.
        /// </summary>
        internal void MarkGeometryDirty(WearNTear instance)
        {
            Register(instance);
            IntegrityNode node;
            if (instance == null || !nodes.TryGetValue(instance.GetInstanceID(), out node))
                return;

            if (node.IsPrepared)
                MarkNearbyContactsDirty(node.QueryBounds, node.RuntimeId);
            // wasValid is false only when both dirty flags are set and the node is unready, that
            // is, it is already pending. Trace for a node Register just added: its QueuePrepare
            // set both flags and IsReady false, so wasValid is false, the QueuePrepare below
            // returns false, and the revision is left alone.
            bool wasValid = !(node.GeometryDirty && node.ContactsDirty) || node.IsReady;

            node.GeometryDirty = true;
            node.ContactsDirty = true;
            node.IsReady = false;
            node.SupportValid = false;
            node.OwnerSyncEstablished = false;
            node.NextOwnershipCheckTime = 0f;
            node.VanillaCacheReleased = false;
            // A refresh in progress for this node holds links from the old geometry; they are
            // discarded and the change always counts as a mutation.
            if (currentRefreshNodeId == node.RuntimeId)
            {
                CancelCurrentRefresh();
                wasValid = true;
            }

            bool changed = QueuePrepare(node);
            if (wasValid || changed)
                MutatedGraph();
        }

        /// <summary>
        /// Handles a change to support inputs without a geometry change: a node with valid geometry
        /// only gets its contacts rescanned, otherwise it gets a full prepare. The revision is
        /// bumped only when something was newly queued.
        /// </summary>
        internal void MarkSupportDirty(WearNTear instance)
        {
            Register(instance);
            IntegrityNode node;
            if (instance == null || !nodes.TryGetValue(instance.GetInstanceID(), out node))
                return;

            bool changed;
            if (!node.IsPrepared || node.GeometryDirty)
                changed = QueuePrepare(node);
            else
                changed = QueueRefresh(node);
            if (changed)
                MutatedGraph();
        }

        /// <summary>
        /// Rebuilds the graph from scratch while keeping node objects and their pooled lists.
        /// Material profiles, collider caches and the spatial hash, with a freshly read cell size,
        /// are cleared, all queues and in-flight work are dropped, and the breaker is closed and
        /// disarmed so replacement re-arms once the rebuilt graph settles.
        /// </summary>
        internal void ForceFullRebuild()
        {
            MaterialProfiles.Invalidate();
            colliderOwners.Clear();
            staticColliderCache.Clear();
            spatialHash.Clear();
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

            // Queue flags are cleared first because QueuePrepare rejects nodes still marked as
            // queued. Dead nodes get no prepare and stay until a reconciliation prunes them.
            foreach (IntegrityNode node in nodes.Values)
            {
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
                node.OwnerSyncQueued = false;
                if (node.IsAlive)
                    QueuePrepare(node);
            }
            MutatedGraph();

            if (Launch.InformationLoggingEnabled)
                log.LogInfo("Forced integrity graph rebuild for " + nodes.Count.ToString() + " registered WearNTear instances.");
        }

        /// <summary>
        /// Replacement lookup: returns the graph support for an instance, or false so the caller
        /// uses the vanilla value. Checks run in order: breaker open, null instance, unknown
        /// instance (one Register attempt), not armed when arming is required, node unready or with
        /// pending work, invalid support. A node Register has just created is still unready, so the
        /// lookup that creates it misses.
        /// </summary>
        internal bool TryGetCachedSupport(WearNTear instance, out float support)
        {
            support = 0f;
            if (diagnosticsEnabled)
            {
                replacementRequests += 1;
                windowReplacementRequests += 1;
            }
            if (replacementFaulted)
            {
                if (diagnosticsEnabled)
                {
                    replacementMissFaulted += 1;
                    windowReplacementMissFaulted += 1;
                }
                return false;
            }
            if (instance == null)
            {
                if (diagnosticsEnabled)
                {
                    replacementMissOutsideArea += 1;
                    windowReplacementMissOutsideArea += 1;
                }
                return false;
            }

            int id = instance.GetInstanceID();
            IntegrityNode node;
            if (!nodes.TryGetValue(id, out node))
            {
                Register(instance);
                if (!nodes.TryGetValue(id, out node))
                {
                    if (diagnosticsEnabled)
                    {
                        replacementMissOutsideArea += 1;
                        windowReplacementMissOutsideArea += 1;
                    }
                    return false;
                }
            }

            if (cachedRequireInitialStableGraph && !replacementArmed)
            {
                if (diagnosticsEnabled)
                {
                    replacementMissNotArmed += 1;
                    windowReplacementMissNotArmed += 1;
                }
                return false;
            }
            if (node == null || !node.IsReady || !node.IsPrepared || node.GeometryDirty ||
                node.ContactsDirty || node.PrepareQueued || node.RefreshQueued || node.SolveQueued)
            {
                // Recording the fallback time and clearing VanillaCacheReleased makes the release
                // sweep wait the fallback cooldown before releasing this instance's vanilla cache
                // again.
                if (cachedReleaseVanillaCache && node != null)
                {
                    node.LastVanillaFallbackTime = currentRealtimeSinceStartup;
                    node.VanillaCacheReleased = false;
                }
                if (diagnosticsEnabled)
                {
                    replacementMissNotReady += 1;
                    windowReplacementMissNotReady += 1;
                }
                return false;
            }
            // A ready node with invalid support trips the breaker for the whole session, not just
            // for this node.
            if (!node.SupportValid)
            {
                if (diagnosticsEnabled)
                {
                    replacementInvalidSupport += 1;
                    windowReplacementInvalidSupport += 1;
                }
                DisableReplacementForSession("Invalid graph support for " + instance.name + "#" + node.RuntimeId.ToString() + ": " + node.GraphSupport.ToString() + ".", null);
                return false;
            }

            support = node.GraphSupport;
            if (diagnosticsEnabled)
            {
                replacementHits += 1;
                windowReplacementHits += 1;
            }
            return true;
        }

        /// <summary>
        /// Writes the node's graph support into its network object when this peer owns it. Skipped
        /// when the option is off or the view is missing, and rate-limited by
        /// NextOwnershipCheckTime unless forceCheck is set. A write is attempted only when forced,
        /// when the node is not yet synchronized, or when ownership was gained since the last
        /// check.
        /// </summary>
        private void SynchronizeOwnerIfNeeded(IntegrityNode node, bool forceCheck)
        {
            if (!cachedApplySupportToZdo || node == null || node.NView == null)
                return;
            if (!forceCheck && currentRealtimeSinceStartup < node.NextOwnershipCheckTime)
                return;

            // The local established means a write is wanted; the node field of the same name is
            // set only after a write succeeded or was skipped as too small a change.
            bool established = forceCheck || !node.OwnerSyncEstablished;
            node.NextOwnershipCheckTime = currentRealtimeSinceStartup + cachedOwnershipRecheckSeconds;
            bool isOwner;
            try
            {
                // Any exception from the ownership check counts as not owning.
                isOwner = node.NView.IsValid() && node.NView.IsOwner();
            }
            catch
            {
                isOwner = false;
            }

            // The first observation only records ownership, so becameOwner stays false. Later a
            // change in either direction sets it, but it is used below only when this peer now
            // owns the object, that is, ownership was gained.
            bool becameOwner = node.OwnershipKnown && isOwner != node.LastKnownOwner;
            node.OwnershipKnown = true;
            node.LastKnownOwner = isOwner;
            // Non-owners drop their synchronized state so a later gain of ownership leads to a
            // write.
            if (!isOwner)
            {
                node.OwnerSyncEstablished = false;
                if (diagnosticsEnabled)
                    zdoWritesSkippedNotOwner += 1;
                return;
            }
            if (!established && !becameOwner)
                return;

            ResetZdoWriteBudgetIfNeeded();
            // The budget flag goes to WriteSupportToZdo, which decides whether to write or report
            // SkippedBudget.
            bool budgetAvailable = zdoWritesThisFrame < cachedMaximumSupportZdoWritesPerFrame;
            ZdoWriteResult result = WearNTearAccess.WriteSupportToZdo(
                node.Instance,
                node.NView,
                node.GraphSupport,
                node.Material,
                cachedNetworkAbsoluteEpsilon,
                cachedNetworkNormalizedEpsilon,
                becameOwner,
                budgetAvailable);
            if (result == ZdoWriteResult.Written)
            {
                zdoWritesThisFrame += 1;
                if (diagnosticsEnabled)
                    zdoWrites += 1;
            }
            else if (result == ZdoWriteResult.SkippedEpsilon)
            {
                if (diagnosticsEnabled)
                    zdoWritesSkippedEpsilon += 1;
            }
            else if (result == ZdoWriteResult.SkippedNotOwner)
            {
                if (diagnosticsEnabled)
                    zdoWritesSkippedNotOwner += 1;
            }
            else if (result == ZdoWriteResult.SkippedBudget)
            {
                // A deferred node is retried 0.05 s later, and the ownership sweep is pulled
                // forward to that time if it was due later.
                node.NextOwnershipCheckTime = currentRealtimeSinceStartup + 0.05f;
                nextOwnershipSweepTime = Math.Min(
                    nextOwnershipSweepTime,
                    node.NextOwnershipCheckTime);
                if (diagnosticsEnabled)
                    zdoWritesDeferredBudget += 1;
            }
            // Only a write or an epsilon skip marks the node synchronized; a budget or ownership
            // skip leaves it open so a later check tries again.
            node.OwnerSyncEstablished = result == ZdoWriteResult.Written ||
                                        result == ZdoWriteResult.SkippedEpsilon;
        }

        /// <summary>
        /// Opens the replacement breaker for the session. Exceptions are counted on every call, but
        /// the breaker trips, disarms and logs only on the first call; later reasons are dropped.
        /// It closes again only through Reset or ForceFullRebuild.
        /// </summary>
        internal void DisableReplacementForSession(string reason, Exception exception)
        {
            if (exception != null)
            {
                replacementExceptions += 1;
                windowReplacementExceptions += 1;
            }
            if (replacementFaulted)
                return;

            replacementFaulted = true;
            replacementArmed = false;
            replacementCircuitTrips += 1;
            windowReplacementCircuitTrips += 1;
            // A null or empty reason becomes a fixed message so the stats report always has a
            // reason to show.
            replacementFaultReason = string.IsNullOrEmpty(reason) ? "Unknown replacement failure." : reason;
            string message = "Replacement circuit breaker opened for this world session. " + replacementFaultReason +
                             " Vanilla integrity remains active until the world is reloaded or the graph is rebuilt.";
            if (exception == null)
                log.LogError(message);
            else
                log.LogError(message + " Exception: " + exception);
        }

        /// <summary>
        /// Diagnostics only: compares a vanilla support result with the graph value of a ready node
        /// through the benchmark recorder. When the recorder reports the sample as taken and
        /// verbose logging is on, a warning is logged if the absolute or the normalized difference
        /// reaches its threshold.
        /// </summary>
        internal void RecordVanillaResult(WearNTear instance, float vanillaSupport)
        {
            if (!diagnosticsEnabled || instance == null)
                return;
            IntegrityNode node;
            if (!nodes.TryGetValue(instance.GetInstanceID(), out node) || !node.IsReady)
                return;

            // Vanilla stability uses the same rule as GraphStable but without the solver's epsilon
            // tolerance.
            bool vanillaStable = !node.RequiresSupport || vanillaSupport >= node.Material.MinSupport;
            float visualThreshold = Mathf.Clamp01(config.VisualDifferenceThreshold.Value);
            Vector3 position = instance.transform.position;
            Vector2Int zone = GetZoneCoordinate(position);
            // Without a network instance the reference position is the piece's own position, so
            // the distance is 0.
            Vector3 referencePosition = ZNet.instance == null ? position : ZNet.instance.GetReferencePosition();
            float referenceDistance = Vector3.Distance(position, referencePosition);
            bool outside = IsOutsideActiveArea(instance);
            bool sampled = benchmark.Record(
                node.RuntimeId,
                instance.name,
                WearNTearAccess.GetMaterialType(instance),
                node.Material,
                vanillaSupport,
                node.GraphSupport,
                vanillaStable,
                node.GraphStable,
                visualThreshold,
                config.ComparisonChangeEpsilon.Value,
                position,
                zone.x,
                zone.y,
                referenceDistance,
                outside,
                node.Anchor,
                node.Links.Count);
            if (!sampled)
                return;

            // Example with MinSupport 0 and MaxSupport 100: vanilla 60 and graph 45 give a delta
            // of 15 and a normalized delta of 0.15.
            float delta = Math.Abs(vanillaSupport - node.GraphSupport);
            float normalizedDelta = Math.Abs(NormalizeSupport(vanillaSupport, node.Material) - NormalizeSupport(node.GraphSupport, node.Material));
            if (config.VerboseLogging.Value &&
                (delta >= Math.Max(0f, config.DifferenceWarning.Value) || normalizedDelta >= Mathf.Clamp01(config.NormalizedDifferenceWarning.Value)))
            {
                log.LogWarning("Support difference " + instance.name + "#" + node.RuntimeId.ToString() +
                    ": vanilla=" + vanillaSupport.ToString("F2") + ", graph=" + node.GraphSupport.ToString("F2") +
                    ", normalized=" + normalizedDelta.ToString("F3") +
                    ", stable=" + vanillaStable.ToString() + "/" + node.GraphStable.ToString() +
                    ", anchor=" + node.Anchor.ToString() + ", edges=" + node.Links.Count.ToString() +
                    ", colliders=" + node.Colliders.Length.ToString() +
                    ", zone=" + zone.x.ToString() + "/" + zone.y.ToString() +
                    ", distance=" + referenceDistance.ToString("F1") + ", outside=" + outside.ToString() +
                    ", position=" + position.ToString() +
                    ", material=" + WearNTearAccess.GetMaterialType(instance));
            }
        }

        /// <summary>
        /// Per-frame driver. In Vanilla mode it only emits stats. Otherwise it schedules
        /// reconciliation and maintenance, runs small work steps until the time budget is spent or
        /// nothing runnable is left, tries to arm replacement, and emits stats when due.
        /// </summary>
        internal void Tick(float realtimeSinceStartup)
        {
            currentRealtimeSinceStartup = realtimeSinceStartup;
            // Deferred option changes are applied before any work so this frame's budget and
            // limits already use them.
            if (runtimeOptionsDirty)
                RefreshRuntimeOptions(realtimeSinceStartup);
            if (Launch.RuntimeMode == IntegrityMode.Vanilla)
            {
                if (diagnosticsEnabled && Launch.InformationLoggingEnabled)
                {
                    float statsInterval = Math.Max(0f, config.StatsIntervalSeconds.Value);
                    if (statsInterval > 0f && realtimeSinceStartup >= nextStatsTime)
                    {
                        nextStatsTime = realtimeSinceStartup + statsInterval;
                        LogStats(realtimeSinceStartup);
                    }
                }
                return;
            }

            UpdateActiveAreaSchedule(realtimeSinceStartup);
            UpdateMaintenanceSchedule(realtimeSinceStartup);
            if (HasPendingWork())
            {
                // The budget is clamped to at least 0.1 ms, so a frame with pending work normally
                // runs at least one step.
                double budget = cachedWorkBudgetMilliseconds;
                workWatch.Restart();
                // solvePreferred alternates reconciliation with other work: after a reconcile step
                // it is false, so the next step goes to prepare, refresh, solve or maintenance if
                // any is pending, and after such a step it is true again. Example with both
                // pending: reconcile, prepare, reconcile, prepare. Among the others the order is
                // prepare, refresh, solve once the debounce has passed, then maintenance.
                bool solvePreferred = true;
                while (workWatch.Elapsed.TotalMilliseconds < budget)
                {
                    bool worked;
                    WorkStage stage = WorkStage.None;
                    // Mirrors the conditions of the branches below; a solve counts only after
                    // solveNotBefore, so a debounced solve does not hold reconciliation back.
                    bool otherWorkPending = prepareQueue.Count > 0 || currentRefreshNodeId != 0 || refreshQueue.Count > 0 ||
                                            ((solvePhase != SolvePhase.None || solveQueue.Count > 0) && realtimeSinceStartup >= solveNotBefore) ||
                                            HasPendingMaintenance();
                    // The stage start is sampled only when detailed timing is on; otherwise the
                    // value is unused.
                    double stageStartMilliseconds = detailedStageTimingEnabled ? workWatch.Elapsed.TotalMilliseconds : 0d;
                    if (reconcilePhase != ReconcilePhase.None && (solvePreferred || !otherWorkPending))
                    {
                        stage = WorkStage.Reconcile;
                        worked = ProcessReconciliationStep();
                        solvePreferred = false;
                    }
                    else if (prepareQueue.Count > 0)
                    {
                        stage = WorkStage.Prepare;
                        worked = ProcessPrepare();
                        solvePreferred = true;
                    }
                    else if (currentRefreshNodeId != 0 || refreshQueue.Count > 0)
                    {
                        stage = WorkStage.Refresh;
                        worked = ProcessRefreshStep();
                        solvePreferred = true;
                    }
                    else if ((solvePhase != SolvePhase.None || solveQueue.Count > 0) && realtimeSinceStartup >= solveNotBefore)
                    {
                        stage = WorkStage.Solve;
                        worked = ProcessSolveStep();
                        solvePreferred = true;
                    }
                    else if (HasPendingMaintenance())
                    {
                        stage = WorkStage.Maintenance;
                        worked = ProcessMaintenanceStep();
                        solvePreferred = true;
                    }
                    else if (reconcilePhase != ReconcilePhase.None)
                    {
                        stage = WorkStage.Reconcile;
                        worked = ProcessReconciliationStep();
                        solvePreferred = false;
                    }
                    else
                    {
                        // Nothing is runnable this frame, for instance when only a debounced solve
                        // is waiting.
                        break;
                    }
                    if (detailedStageTimingEnabled && stage != WorkStage.None)
                    {
                        double stageDuration = Math.Max(
                            0d,
                            workWatch.Elapsed.TotalMilliseconds - stageStartMilliseconds);
                        RecordStageTiming(stage, stageDuration);
                    }

                    // A step that did no work, such as dequeuing a stale id, ends the loop only
                    // when no work remains; otherwise the next iteration tries again within the
                    // budget.
                    if (!worked && !HasPendingWork()) break;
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

            // Arming is tried whenever the graph is settled and neither armed nor faulted, in any
            // mode but Vanilla. A failed validation trips the breaker, so arming happens at most
            // once until Reset or ForceFullRebuild clears the flags.
            if (!replacementArmed && !replacementFaulted && IsGraphSettled())
            {
                string failure;
                if (ValidateGraphForReplacement(out failure))
                {
                    replacementArmed = true;
                    if (Launch.RuntimeMode == IntegrityMode.Replace && Launch.InformationLoggingEnabled)
                        log.LogInfo("Initial active-area graph is stable. Replacement is now armed for " + nodes.Count.ToString() + " WearNTear nodes.");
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
        /// Checks every live node for pending work and for finite support within its material
        /// range; dead nodes are skipped. Returns at the first failure with a message naming that
        /// node.
        /// </summary>
        private bool ValidateGraphForReplacement(out string failure)
        {
            foreach (IntegrityNode node in nodes.Values)
            {
                if (!node.IsAlive)
                    continue;
                if (!node.IsPrepared || !node.IsReady || node.GeometryDirty || node.ContactsDirty ||
                    node.PrepareQueued || node.RefreshQueued || node.SolveQueued)
                {
                    failure = "Graph settled with an unready node: " + node.Instance.name + "#" + node.RuntimeId.ToString() + ".";
                    return false;
                }
                if (!node.SupportValid || !IsFiniteSupport(node.GraphSupport, node.Material))
                {
                    failure = "Graph settled with invalid support on " + node.Instance.name + "#" + node.RuntimeId.ToString() + ": " + node.GraphSupport.ToString() + ".";
                    return false;
                }
            }
            failure = string.Empty;
            return true;
        }

        /// <summary>
        /// Keeps both the per-report window maximum and the session maximum for each stage;
        /// WorkStage.None is ignored.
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
        /// Builds and logs one stats line. GetStats snapshots and resets the benchmark and profiler
        /// windows, so a report that is then suppressed still consumes them, and the work and
        /// replacement windows are reset either way. A report is suppressed only when idle logging
        /// is off and none holds: work active, topology changed, mode-specific activity, profiler
        /// calls in the window, or the idle heartbeat due.
        /// </summary>
        internal void LogStats(float realtimeSinceStartup)
        {
            if (!diagnosticsEnabled || !Launch.InformationLoggingEnabled)
                return;
            RuntimeStats stats = GetStats();
            ComparisonTotals lifetime = stats.Benchmark.Lifetime;
            ComparisonTotals window = stats.Benchmark.Window;
            IntegrityMode mode = Launch.RuntimeMode;
            // A refresh or solve in progress counts here because GetStats adds the active item to
            // the queue counts.
            bool workActive = stats.PrepareQueue > 0 || stats.RefreshQueue > 0 || stats.SolveQueue > 0 ||
                              stats.SolvePhase != "None" || stats.ReconcilePhase != "None";
            bool topologyChanged = stats.Nodes != lastLoggedNodes ||
                                   stats.Edges != lastLoggedEdges ||
                                   stats.TerrainAnchors != lastLoggedTerrainAnchors ||
                                   stats.StaticAnchors != lastLoggedStaticAnchors ||
                                   stats.Benchmark.CurrentStabilityMismatchNodes != lastLoggedStableMismatches ||
                                   stats.Benchmark.CurrentVisualMismatchNodes != lastLoggedVisualMismatches;
            bool observeAttention = mode == IntegrityMode.Observe &&
                                   (window.Comparisons > 0 || window.StabilityMismatches > 0 || window.VisualMismatches > 0);
            bool replaceAttention = mode == IntegrityMode.Replace &&
                                   (stats.WindowReplacementRequests > 0 || stats.WindowReplacementInvalidSupport > 0 ||
                                    stats.WindowReplacementExceptions > 0 || stats.WindowReplacementCircuitTrips > 0 ||
                                    stats.ReplacementFaulted);
            bool profilingAttention = profilingEnabled &&
                                      (stats.Profiler.ReplacementLookup.WindowCalls > 0 ||
                                       stats.Profiler.VanillaSupport.WindowCalls > 0 ||
                                       stats.Profiler.WearUpdater.WindowCalls > 0);
            bool heartbeatDue = realtimeSinceStartup >= nextIdleHeartbeatTime;
            if (!(config.LogIdleStatistics.Value || workActive || topologyChanged || observeAttention ||
                  replaceAttention || profilingAttention || heartbeatDue))
            {
                ResetDiagnosticWindow();
                return;
            }
            string replacementState = stats.ReplacementFaulted ? "Faulted" : (stats.ReplacementArmed ? "Armed" : "Warming");
            // Example: 300 requests with 240 hits give 80.0%; with no requests the rate is 0
            // instead of a division by zero.
            double replacementHitPercent = stats.ReplacementRequests <= 0L ? 0d :
                100d * stats.ReplacementHits / stats.ReplacementRequests;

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
            statsBuilder.Append(replacementState);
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
            statsBuilder.Append((stats.EstimatedGraphBytes / 1024d).ToString("F1"));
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
                // Invalid-support misses are not part of this sum; they are printed separately as
                // invalid.
                long windowMisses = stats.WindowReplacementMissNotArmed + stats.WindowReplacementMissNotReady +
                                    stats.WindowReplacementMissOutsideArea + stats.WindowReplacementMissFaulted;
                double windowHitPercent = stats.WindowReplacementRequests <= 0L ? 0d :
                    100d * stats.WindowReplacementHits / stats.WindowReplacementRequests;
                statsBuilder.Append(", replaceWindow=");
                statsBuilder.Append(stats.WindowReplacementRequests);
                statsBuilder.Append('/');
                statsBuilder.Append(stats.WindowReplacementHits);
                statsBuilder.Append('(');
                statsBuilder.Append(windowHitPercent.ToString("F1"));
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
                statsBuilder.Append(replacementHitPercent.ToString("F1"));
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
                // Clamped at 0 in case unique compared nodes exceed the currently comparable
                // count.
                statsBuilder.Append(Math.Max(0, stats.ComparableNodes - stats.Benchmark.UniqueComparedNodes));
                statsBuilder.Append(", compareCoverage=");
                statsBuilder.Append(stats.ComparableNodes <= 0 ? "0.0%" :
                    (100d * stats.Benchmark.UniqueComparedNodes / stats.ComparableNodes).ToString("F1") + "%");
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
                AppendProfiler(statsBuilder, stats.Profiler);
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
            // Remembered for the next report's topology-change test.
            lastLoggedNodes = stats.Nodes;
            lastLoggedEdges = stats.Edges;
            lastLoggedTerrainAnchors = stats.TerrainAnchors;
            lastLoggedStaticAnchors = stats.StaticAnchors;
            lastLoggedStableMismatches = stats.Benchmark.CurrentStabilityMismatchNodes;
            lastLoggedVisualMismatches = stats.Benchmark.CurrentVisualMismatchNodes;
            // Any printed report pushes the idle heartbeat back by a full interval.
            float heartbeat = Math.Max(0f, config.IdleHeartbeatSeconds.Value);
            nextIdleHeartbeatTime = heartbeat > 0f
                ? realtimeSinceStartup + heartbeat
                : float.PositiveInfinity;
            ResetDiagnosticWindow();
        }

        /// <summary>
        /// Appends the three timing groups, managed memory in MiB (bytes divided by 1048576) and
        /// garbage collection counts per generation.
        /// </summary>
        private static void AppendProfiler(
            StringBuilder builder,
            ProfilerSnapshot snapshot)
        {
            builder.Append(", profiler lookup=");
            AppendTiming(builder, snapshot.ReplacementLookup);
            builder.Append(", vanillaSupport=");
            AppendTiming(builder, snapshot.VanillaSupport);
            builder.Append(", wearUpdater=");
            AppendTiming(builder, snapshot.WearUpdater);
            builder.Append(", managed=");
            builder.Append((snapshot.ManagedBytes / (1024d * 1024d)).ToString("F1"));
            builder.Append("MiB, gc=");
            builder.Append(snapshot.Gen0Collections);
            builder.Append('/');
            builder.Append(snapshot.Gen1Collections);
            builder.Append('/');
            builder.Append(snapshot.Gen2Collections);
        }

        /// <summary>
        /// The window maximum is kept in milliseconds and printed in microseconds; 0.25 ms prints
        /// as 250.00us.
        /// </summary>
        private static void AppendTiming(
            StringBuilder builder,
            TimingSnapshot timing)
        {
            builder.Append(timing.WindowCalls);
            builder.Append(" calls/");
            builder.Append(timing.WindowMilliseconds.ToString("F3"));
            builder.Append("ms avg=");
            builder.Append(timing.WindowAverageMicroseconds.ToString("F2"));
            builder.Append("us max=");
            builder.Append((timing.WindowMaximumMilliseconds * 1000d).ToString("F2"));
            builder.Append("us");
        }

        /// <summary>
        /// Clears only the per-report window values; lifetime maxima and counters are kept.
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
        /// Starts a reconciliation when the reference zone changes or the periodic time has passed;
        /// does nothing while one runs. Off a dedicated server the zone is polled every 0.25 s and
        /// the first successful poll counts as a change. If StartReconciliation refuses because the
        /// scene or zone system is missing, the due condition stays true and it is retried next
        /// Tick.
        /// </summary>
        private void UpdateActiveAreaSchedule(float realtimeSinceStartup)
        {
            if (reconcilePhase != ReconcilePhase.None)
                return;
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

            if (zoneChanged || realtimeSinceStartup >= nextReconcileTime)
            {
                StartReconciliation(zoneChanged ? ReconcileReason.ZoneChange : ReconcileReason.PeriodicSafety);
            }
        }

        /// <summary>
        /// Starts the ownership and cache release sweeps when due. While an ownership sweep runs
        /// its next time is infinity, so only the sweep's end, or an earlier budget deferral
        /// through Math.Min, sets a new time. With no nodes the sweep is skipped and rescheduled
        /// one recheck interval later. Turning an option off stops its sweep at once.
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
                    nextOwnershipSweepTime = realtimeSinceStartup + cachedOwnershipRecheckSeconds;
            }
            else if (!cachedApplySupportToZdo)
            {
                ownerSweepActive = false;
                ownerSweepIndex = 0;
            }

            // Vanilla caches are released only in Replace mode, after arming, while the breaker is
            // closed.
            bool releaseEnabled = cachedReleaseVanillaCache &&
                                  Launch.RuntimeMode == IntegrityMode.Replace &&
                                  replacementArmed && !replacementFaulted;
            if (releaseEnabled && !cacheReleaseSweepActive &&
                realtimeSinceStartup >= nextCacheReleaseSweepTime)
            {
                cacheReleaseSweepActive = activeNodeIds.Count > 0;
                cacheReleaseSweepIndex = 0;
                if (!cacheReleaseSweepActive)
                    nextCacheReleaseSweepTime = realtimeSinceStartup + CacheReleaseSweepIntervalSeconds;
            }
            else if (!releaseEnabled)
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
        /// Runs one unit of maintenance: a queued owner sync with a forced check, else one
        /// ownership sweep node, else one cache release candidate. Stale owner sync entries are
        /// skipped inside the loop without ending the step. Returns false when nothing was done or
        /// this frame's release budget is spent.
        /// </summary>
        private bool ProcessMaintenanceStep()
        {
            while (ownerSyncQueue.Count > 0)
            {
                int id = ownerSyncQueue.Dequeue();
                IntegrityNode node;
                if (!nodes.TryGetValue(id, out node) || !node.IsAlive)
                    continue;
                node.OwnerSyncQueued = false;
                if (node.IsReady && node.SupportValid)
                    SynchronizeOwnerIfNeeded(node, true);
                return true;
            }
            if (ownerSweepActive)
            {
                if (ownerSweepIndex >= activeNodeIds.Count)
                {
                    ownerSweepActive = false;
                    ownerSweepIndex = 0;
                    // Math.Min keeps an earlier time already set by a budget deferral during the
                    // sweep.
                    nextOwnershipSweepTime = Math.Min(nextOwnershipSweepTime, currentRealtimeSinceStartup + cachedOwnershipRecheckSeconds);
                    return true;
                }

                int id = activeNodeIds[ownerSweepIndex++];
                IntegrityNode node;
                if (nodes.TryGetValue(id, out node) && node.IsAlive && node.IsReady && node.SupportValid)
                    SynchronizeOwnerIfNeeded(node, false);
                return true;
            }
            if (cacheReleaseSweepActive)
            {
                ResetCacheReleaseBudgetIfNeeded();
                // With this frame's release budget spent the sweep stops and is due again 0.05 s
                // later; UpdateMaintenanceSchedule then restarts it from index 0, where already
                // released nodes are passed over one per step.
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
                // Eligible nodes are live, not yet released, solved with valid support, free of
                // pending work, past the stable delay after their last commit and past the
                // cooldown after their last vanilla fallback. Example with stable 30 s and
                // cooldown 20 s: committed at 100 and fallen back at 120 gives eligibility from
                // 140.
                if (!nodes.TryGetValue(id, out node) || !node.IsAlive || node.VanillaCacheReleased ||
                    !node.IsReady || !node.SupportValid || node.GeometryDirty || node.ContactsDirty ||
                    node.PrepareQueued || node.RefreshQueued || node.SolveQueued ||
                    currentRealtimeSinceStartup < node.CacheReleaseEligibleTime ||
                    currentRealtimeSinceStartup < node.LastVanillaFallbackTime + cachedVanillaCacheReleaseFallbackCooldownSeconds)
                {
                    return true;
                }
                // Only a successful release counts against the frame budget; skipped candidates
                // still use a step.
                if (WearNTearAccess.ReleaseVanillaSupportCache(node.Instance))
                {
                    node.VanillaCacheReleased = true;
                    cacheReleasesThisFrame += 1;
                    if (diagnosticsEnabled)
                        vanillaCachesReleased += 1;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Queues a forced ownership check at most once per node, and only while writing to network
        /// objects is enabled.
        /// </summary>
        private void QueueOwnerSync(IntegrityNode node)
        {
            if (!cachedApplySupportToZdo || node == null || !node.IsAlive || node.OwnerSyncQueued)
                return;
            node.OwnerSyncQueued = true;
            ownerSyncQueue.Enqueue(node.RuntimeId);
        }

        /// <summary>
        /// Zeroes the release counter on the first call in each new frame.
        /// </summary>
        private void ResetCacheReleaseBudgetIfNeeded()
        {
            int frame = Time.frameCount;
            if (frame == cacheReleaseBudgetFrame)
                return;
            cacheReleaseBudgetFrame = frame;
            cacheReleasesThisFrame = 0;
        }

        /// <summary>
        /// Vanilla mode ignores requests. While a reconciliation runs, the request becomes a
        /// restart with this reason, replacing any earlier one. Otherwise it starts now, or pulls
        /// the periodic time to 0.05 s from now, read from Time directly rather than the cached
        /// tick time.
        /// </summary>
        private void RequestActiveAreaReconciliation(bool immediate, ReconcileReason reason)
        {
            if (Launch.RuntimeMode == IntegrityMode.Vanilla)
                return;
            if (reconcilePhase != ReconcilePhase.None)
            {
                reconcileRestartRequested = true;
                reconcileRestartReason = reason;
                return;
            }
            if (immediate)
                StartReconciliation(reason);
            else
                nextReconcileTime = Math.Min(nextReconcileTime, Time.realtimeSinceStartup + 0.05f);
        }

        /// <summary>
        /// Begins a scan of every WearNTear instance followed by a prune of the node list. Does
        /// nothing while one runs or when the scene or zone system is absent. World-start and
        /// zone-change passes also clear the static collider cache so colliders cached as unowned
        /// are resolved again.
        /// </summary>
        private void StartReconciliation(ReconcileReason reason)
        {
            if (reconcilePhase != ReconcilePhase.None || ZNetScene.instance == null || ZoneSystem.instance == null)
                return;
            reconcileInstances = WearNTear.GetAllInstances();
            if (reason == ReconcileReason.ZoneChange || reason == ReconcileReason.WorldStart)
                staticColliderCache.Clear();
            reconcileInstanceIndex = 0;
            reconcileNodeIndex = 0;
            reconcileGraphChanged = false;
            reconcileRestartRequested = false;
            reconcileRestartReason = ReconcileReason.None;
            reconcileReason = reason;
            reconcilePhase = ReconcilePhase.ScanInstances;
        }

        /// <summary>
        /// Does one unit of reconciliation per call: registers one instance during the scan, or
        /// checks one node during the prune. Returns false only when no reconciliation runs.
        /// </summary>
        private bool ProcessReconciliationStep()
        {
            if (reconcilePhase == ReconcilePhase.ScanInstances)
            {
                List<WearNTear> instances = reconcileInstances;
                // A null instance list goes straight to pruning.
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
                        reconcileNodeIndex += 1;
                        return true;
                    }
                    // On removal the index is not advanced: the swap-remove moves the last id into
                    // this slot, and since the removed index equals reconcileNodeIndex rather than
                    // lying before it, the cursor is left alone and the moved id is checked next.
                    // Removal passes mutateImmediately false, deferring the revision bump.
                    if (!node.IsAlive || !ShouldManageNode(node))
                    {
                        if (RemoveNode(id, false, false) && diagnosticsEnabled)
                            reconciledPrunedNodes += 1;
                    }
                    else
                    {
                        reconcileNodeIndex += 1;
                    }
                    return true;
                }
                FinishReconciliation();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ends a pass: records and counts its reason, bumps the graph revision once if pruning
        /// changed the graph, and schedules the next periodic pass. A restart requested during the
        /// pass starts right after, with reason RestartRequested if none was given.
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
                completedReconciliations += 1L;
                if (reconcileReason == ReconcileReason.ZoneChange)
                    zoneChangeReconciliations += 1L;
                else if (reconcileReason == ReconcileReason.PeriodicSafety)
                    periodicReconciliations += 1L;
                else
                    requestedReconciliations += 1L;
            }
            if (reconcileGraphChanged)
                MutatedGraph();
            reconcileGraphChanged = false;
            nextReconcileTime = currentRealtimeSinceStartup + cachedReconcileSeconds;
            if (reconcileRestartRequested)
            {
                reconcileRestartRequested = false;
                ReconcileReason nextReason = reconcileRestartReason == ReconcileReason.None
                    ? ReconcileReason.RestartRequested
                    : reconcileRestartReason;
                reconcileRestartReason = ReconcileReason.None;
                StartReconciliation(nextReason);
            }
        }

        /// <summary>
        /// Drops the current pass without counting it; the periodic schedule is left unchanged.
        /// </summary>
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
        /// Requires a scene and a runtime network view; on a dedicated server that is enough,
        /// otherwise the instance must also be inside the active area.
        /// </summary>
        private bool ShouldManageInstance(WearNTear instance, out ZNetView nview)
        {
            nview = null;
            if (ZNetScene.instance == null || !WearNTearAccess.TryGetRuntimeNView(instance, out nview))
                return false;
            if (dedicatedServer)
                return true;
            return !IsOutsideActiveArea(instance);
        }

        /// <summary>
        /// Same rule for an existing node, with an extra check that its view still has a ZDO.
        /// </summary>
        private bool ShouldManageNode(IntegrityNode node)
        {
            if (node == null || !node.IsAlive || node.NView == null || node.NView.GetZDO() == null || ZNetScene.instance == null)
                return false;
            if (dedicatedServer)
                return true;
            return !IsOutsideActiveArea(node.Instance);
        }

        /// <summary>
        /// A null instance or missing scene counts as outside, but an exception from the area check
        /// counts as inside, so a throwing check keeps nodes managed.
        /// </summary>
        private static bool IsOutsideActiveArea(WearNTear instance)
        {
            if (instance == null || ZNetScene.instance == null)
                return true;
            try
            {
                return ZNetScene.instance.OutsideActiveArea(instance.transform.position);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any exception counts as not dedicated.
        /// </summary>
        private static bool IsDedicatedServer()
        {
            try { return ZNet.instance != null && ZNet.instance.IsDedicated(); }
            catch { return false; }
        }

        /// <summary>
        /// Maps a world position to integer zone coordinates by adding 32 and flooring over 64.
        /// Example: x 100 gives floor(132/64) = 2, x -40 gives floor(-8/64) = -1, x 31.9 gives 0.
        /// </summary>
        private static Vector2Int GetZoneCoordinate(Vector3 position)
        {
            return new Vector2Int(
                Mathf.FloorToInt((position.x + 32f) / 64f),
                Mathf.FloorToInt((position.z + 32f) / 64f));
        }

        /// <summary>
        /// Returns false when the network or zone system is absent or reading the reference
        /// position throws.
        /// </summary>
        private static bool TryGetReferenceZone(out Vector2Int zone)
        {
            zone = default(Vector2Int);
            if (ZNet.instance == null || ZoneSystem.instance == null)
                return false;
            try
            {
                zone = GetZoneCoordinate(ZNet.instance.GetReferencePosition());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counts a queued solve as pending even while debounced, unlike the solve branch in Tick.
        /// </summary>
        private bool HasPendingWork()
        {
            return reconcilePhase != ReconcilePhase.None || prepareQueue.Count > 0 || currentRefreshNodeId != 0 ||
                   refreshQueue.Count > 0 || solvePhase != SolvePhase.None || solveQueue.Count > 0 ||
                   HasPendingMaintenance();
        }

        /// <summary>
        /// Settled means no reconciliation, prepare, refresh or solve remains; maintenance and the
        /// debounce are not considered.
        /// </summary>
        private bool IsGraphSettled()
        {
            return reconcilePhase == ReconcilePhase.None && prepareQueue.Count == 0 && currentRefreshNodeId == 0 && refreshQueue.Count == 0 &&
                   solvePhase == SolvePhase.None && solveQueue.Count == 0;
        }

        /// <summary>
        /// Prepares one node from the queue; stale entries return false and unmanaged nodes are
        /// removed. Old collider mappings are removed before PrepareGeometry replaces the collider
        /// set, then the new ones are registered, the spatial hash is updated, neighbours around
        /// both the old and new bounds are queued for refresh, and the node itself is queued for
        /// refresh.
        /// </summary>
        private bool ProcessPrepare()
        {
            int id = prepareQueue.Dequeue();
            IntegrityNode node;
            if (!nodes.TryGetValue(id, out node) || !node.IsAlive || !node.PrepareQueued)
                return false;
            if (!ShouldManageNode(node))
            {
                RemoveNode(id, false, true);
                return true;
            }

            // The flag is cleared before the work, so a failure below leaves the node off the
            // queue rather than retried every step.
            node.PrepareQueued = false;
            try
            {
                Bounds previousBounds = node.QueryBounds;
                bool hadPreviousGeometry = node.IsPrepared;
                RemoveColliderMappings(node);
                node.PrepareGeometry(cachedContactPadding);
                RegisterColliderMappings(node);
                spatialHash.AddOrUpdate(node.RuntimeId, node.QueryBounds);
                if (hadPreviousGeometry)
                    MarkNearbyContactsDirty(previousBounds, node.RuntimeId);
                MarkNearbyContactsDirty(node.QueryBounds, node.RuntimeId);
                QueueRefresh(node);
                return true;
            }
            catch (Exception exception)
            {
                // Exceptions are reported and the step still counts as work so Tick moves on to
                // other items.
                HandleIntegrityException(id, exception);
                return true;
            }
        }

        /// <summary>
        /// Advances one node's refresh per call. With none in progress it takes the next valid id;
        /// a node with invalid geometry goes back to prepare, and one that needs no support commits
        /// at once with no links and no anchor. Otherwise each call scans one usable collider, and
        /// when all are done or an anchor is found the collected links are committed. Returns false
        /// only when the queue held nothing usable.
        /// </summary>
        private bool ProcessRefreshStep()
        {
            IntegrityNode target;
            if (currentRefreshNodeId == 0)
            {
                while (refreshQueue.Count > 0)
                {
                    int id = refreshQueue.Dequeue();
                    if (!nodes.TryGetValue(id, out target) || !target.IsAlive || !target.RefreshQueued)
                        continue;
                    if (!ShouldManageNode(target))
                    {
                        RemoveNode(id, false, true);
                        return true;
                    }
                    target.RefreshQueued = false;
                    if (!target.IsPrepared || target.GeometryDirty)
                    {
                        QueuePrepare(target);
                        return true;
                    }
                    if (!target.RequiresSupport)
                    {
                        pendingLinks.Clear();
                        currentPendingAnchor = AnchorKind.None;
                        CommitCurrentRefresh(target);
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
                return false;
            if (!nodes.TryGetValue(currentRefreshNodeId, out target) || !target.IsAlive)
            {
                CancelCurrentRefresh();
                return false;
            }
            if (!ShouldManageNode(target))
            {
                int id = currentRefreshNodeId;
                CancelCurrentRefresh();
                RemoveNode(id, false, true);
                return true;
            }

            try
            {
                // Null, trigger and rigidbody-attached colliders are skipped within the same call,
                // so one step scans exactly one usable collider or commits.
                while (currentRefreshColliderIndex < target.Colliders.Length)
                {
                    Collider ownerCollider = target.Colliders[currentRefreshColliderIndex++];
                    if (ownerCollider == null || ownerCollider.isTrigger || ownerCollider.attachedRigidbody != null)
                        continue;
                    // An anchor ends the scan: moving the index to the end makes the next call
                    // commit.
                    if (ScanCollider(target, ownerCollider))
                        currentRefreshColliderIndex = target.Colliders.Length;
                    return true;
                }
                CommitCurrentRefresh(target);
                CancelCurrentRefresh();
                return true;
            }
            catch (Exception exception)
            {
                int id = currentRefreshNodeId;
                CancelCurrentRefresh();
                HandleIntegrityException(id, exception);
                return true;
            }
        }

        /// <summary>
        /// Queries colliders overlapping one of the target's colliders and adds a pending link for
        /// each supporting neighbour. Returns true as soon as an anchor is found, either terrain or
        /// a collider with no WearNTear parent, after clearing pending links. Colliders of
        /// WearNTear pieces without a node are ignored rather than treated as anchors. The
        /// detector's results are cleared in the finally block even when an exception escapes.
        /// </summary>
        private bool ScanCollider(IntegrityNode target, Collider ownerCollider)
        {
            int foundCount = contactDetector.QueryCollider(ownerCollider, cachedContactPadding, cachedMaximumOverlapResults);
            try
            {
                for (int i = 0; i < foundCount; i++)
                {
                    Collider otherCollider = contactDetector.GetResult(i);
                    if (otherCollider == null || otherCollider.isTrigger || otherCollider.attachedRigidbody != null)
                        continue;
                    if (IsColliderOwnedByTarget(otherCollider, target.RuntimeId))
                        continue;
                    if (contactDetector.IsTerrain(otherCollider))
                    {
                        currentPendingAnchor = AnchorKind.Terrain;
                        pendingLinks.Clear();
                        return true;
                    }
                    bool belongsToWearNTear;
                    IntegrityNode other = ResolveColliderOwner(otherCollider, out belongsToWearNTear);
                    if (other == null)
                    {
                        if (!belongsToWearNTear)
                        {
                            currentPendingAnchor = AnchorKind.StaticWorld;
                            pendingLinks.Clear();
                            return true;
                        }
                        continue;
                    }
                    // Neighbours that cannot transmit support never become sources, so they never
                    // appear in the target's links.
                    if (other.RuntimeId == target.RuntimeId || !other.CanTransmitSupport)
                        continue;
                    StructuralContact contact = contactDetector.CreateDirectionalContact(target, other, otherCollider);
                    AddOrMergePendingLink(target, other.RuntimeId, contact);
                }
            }
            finally
            {
                contactDetector.ClearResults(foundCount);
            }
            return false;
        }

        /// <summary>
        /// True only when the cached entry still holds this exact collider and names the target as
        /// its owner.
        /// </summary>
        private bool IsColliderOwnedByTarget(Collider collider, int targetId)
        {
            if (collider == null)
                return false;
            ColliderOwnerCacheEntry entry;
            int colliderKey = collider.GetInstanceID();
            return colliderOwners.TryGetValue(colliderKey, out entry) && entry.Collider == collider && entry.OwnerId == targetId;
        }

        /// <summary>
        /// Keeps at most one pending link per source: another contact with the same source is
        /// merged through MergeBest with the target's material, and the result is written back into
        /// the list.
        /// </summary>
        private void AddOrMergePendingLink(IntegrityNode target, int sourceId, StructuralContact contact)
        {
            for (int i = 0; i < pendingLinks.Count; i++)
            {
                StructuralLink existing = pendingLinks[i];
                if (existing.OtherId != sourceId)
                    continue;
                existing.Contact = existing.Contact.MergeBest(contact, target.Material);
                pendingLinks[i] = existing;
                return;
            }
            pendingLinks.Add(new StructuralLink(sourceId, contact));
        }

        /// <summary>
        /// Commits a refresh. An anchor replaces all links. ReplaceLinks reports which sources were
        /// removed and added, and their Dependents lists are updated so reverse edges match. The
        /// node is then queued for solve; a changed link set bumps the graph revision, while an
        /// unchanged one only restarts the debounce if the node was newly queued.
        /// </summary>
        private void CommitCurrentRefresh(IntegrityNode target)
        {
            if (currentPendingAnchor != AnchorKind.None)
                pendingLinks.Clear();
            LinkCommitResult linkResult = target.ReplaceLinks(pendingLinks, currentPendingAnchor, removedSourceBuffer, addedSourceBuffer);
            for (int i = 0; i < removedSourceBuffer.Count; i++)
            {
                IntegrityNode other;
                if (nodes.TryGetValue(removedSourceBuffer[i], out other))
                    other.RemoveDependent(target.RuntimeId);
            }
            for (int i = 0; i < addedSourceBuffer.Count; i++)
            {
                IntegrityNode other;
                if (nodes.TryGetValue(addedSourceBuffer[i], out other))
                    other.AddDependent(target.RuntimeId);
            }
            bool enqueuedSolve = QueueSolve(target);
            if (linkResult != LinkCommitResult.Unchanged)
                MutatedGraph();
            else if (enqueuedSolve)
                DelaySolves();
        }

        /// <summary>
        /// Finds the node that owns a collider: negative cache first, then the owner cache if its
        /// node is alive, then the transform hierarchy. An unowned collider is cached as static and
        /// yields null with belongsToWearNTear false. An owned one registers its owner if needed;
        /// if that registration is refused, null comes back with belongsToWearNTear true, which
        /// ScanCollider skips.
        /// </summary>
        private IntegrityNode ResolveColliderOwner(Collider collider, out bool belongsToWearNTear)
        {
            belongsToWearNTear = false;
            int colliderKey = collider.GetInstanceID();

            ColliderOwnerCacheEntry cacheEntry;
            Collider cachedCollider;
            if (staticColliderCache.TryGetValue(colliderKey, out cachedCollider) && cachedCollider == collider)
            {
                if (diagnosticsEnabled)
                    negativeColliderCacheHits += 1;
                return null;
            }
            if (colliderOwners.TryGetValue(colliderKey, out cacheEntry) && cacheEntry.Collider == collider)
            {
                IntegrityNode cachedNode;
                if (nodes.TryGetValue(cacheEntry.OwnerId, out cachedNode) && cachedNode.IsAlive)
                {
                    belongsToWearNTear = true;
                    return cachedNode;
                }
            }

            WearNTear owner = collider.GetComponentInParent<WearNTear>();
            if (owner == null)
            {
                // New negative entries stop once the cache holds 32768; lookups beyond that still
                // work, just without caching.
                if (staticColliderCache.Count < 32768)
                    staticColliderCache[colliderKey] = collider;
                if (diagnosticsEnabled)
                    negativeColliderCacheMisses += 1;
                return null;
            }
            belongsToWearNTear = true;
            Register(owner);
            int ownerId = owner.GetInstanceID();
            IntegrityNode ownerNode;
            if (!nodes.TryGetValue(ownerId, out ownerNode))
                return null;
            // A collider now known to have an owner is removed from the negative cache, which is
            // checked first.
            staticColliderCache.Remove(colliderKey);
            colliderOwners[colliderKey] = new ColliderOwnerCacheEntry { Collider = collider, OwnerId = ownerId };
            return ownerNode;
        }

        /// <summary>
        /// Advances the single in-flight solve by one unit, starting the next from the solve queue
        /// when idle. Any graph mutation since the solve began cancels it and re-queues its seed,
        /// which also restarts the debounce through QueueSolve.
        /// </summary>
        private bool ProcessSolveStep()
        {
            if (solvePhase == SolvePhase.None)
            {
                if (!StartNextSolve())
                    return false;
            }
            if (solveGraphRevision != graphRevision)
            {
                int seedId = solveSeedId;
                CancelActiveSolve();
                IntegrityNode seed;
                if (nodes.TryGetValue(seedId, out seed))
                    QueueSolve(seed);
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
            }
            return false;
        }

        /// <summary>
        /// Takes the next valid seed, removing seeds no longer managed, and resets all island
        /// buffers. The seed is marked visited before collection so it is never enqueued twice.
        /// </summary>
        private bool StartNextSolve()
        {
            while (solveQueue.Count > 0)
            {
                int id = solveQueue.Dequeue();
                IntegrityNode node;
                if (!nodes.TryGetValue(id, out node) || !node.IsAlive || !node.SolveQueued)
                    continue;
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
        /// Collects the connected island breadth-first, one node per step, following both links
        /// (supporters) and dependents (supported nodes). A node with pending geometry or contact
        /// work aborts the solve and is queued for its own solve after the debounce. An island over
        /// the configured limit is dropped with a warning and its nodes are left to vanilla. Dead
        /// nodes are skipped without joining the island.
        /// </summary>
        private bool ProcessSolveCollect()
        {
            if (solveCollectQueue.Count == 0)
            {
                int limit = cachedMaximumIslandNodes;
                if (solveIsland.Count > limit)
                {
                    log.LogWarning("Integrity island " + solveIsland.Count.ToString() + " exceeds configured limit " + limit.ToString() + ". Vanilla fallback remains active for this island.");
                    CancelActiveSolve();
                    return true;
                }
                solvePhase = SolvePhase.Initialize;
                return true;
            }

            int current = solveCollectQueue.Dequeue();
            IntegrityNode node;
            if (!nodes.TryGetValue(current, out node) || !node.IsAlive)
                return true;
            if (!ShouldManageNode(node))
            {
                RemoveNode(current, false, true);
                CancelActiveSolve();
                return true;
            }
            if (!node.IsPrepared || node.GeometryDirty || node.ContactsDirty || node.PrepareQueued || node.RefreshQueued)
            {
                QueueSolve(node);
                CancelActiveSolve();
                return true;
            }

            // The limit is checked on each addition, so an oversize island is abandoned as soon as
            // it crosses the limit rather than after a full walk.
            solveIsland.Add(current);
            int islandLimit = cachedMaximumIslandNodes;
            if (solveIsland.Count > islandLimit)
            {
                log.LogWarning("Integrity island exceeded configured limit " + islandLimit.ToString() + " during collection. Vanilla fallback remains active.");
                CancelActiveSolve();
                return true;
            }
            for (int i = 0; i < node.Links.Count; i++)
            {
                int otherId = node.Links[i].OtherId;
                if (!solveVisited.Add(otherId))
                    continue;
                solveCollectQueue.Enqueue(otherId);
            }
            for (int i = 0; i < node.Dependents.Count; i++)
            {
                int dependentId = node.Dependents[i];
                if (!solveVisited.Add(dependentId))
                    continue;
                solveCollectQueue.Enqueue(dependentId);
            }
            return true;
        }

        /// <summary>
        /// One node per step: marks it unready, zeroes its working support and queues it for
        /// relaxation. The direct dictionary index relies on RemoveNode cancelling the solve
        /// whenever a visited node is removed.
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
        /// Recomputes one node's support from its sources' current working values. A rise of more
        /// than SupportEpsilon is stored and every dependent not already queued is queued; a
        /// smaller change stops propagation there. Values start at 0 and only rise, so support
        /// spreads outward from anchors. Example: anchor A yields 100, beam B with a direct
        /// fraction of 0.8 to A then gets 80, and B's dependents are queued.
        /// </summary>
        private bool ProcessSolveRelax()
        {
            if (relaxationQueue.Count == 0)
            {
                solvePhase = SolvePhase.Commit;
                return true;
            }

            int id = relaxationQueue.Dequeue();
            IntegrityNode node;
            if (!nodes.TryGetValue(id, out node) || !node.IsAlive)
                return true;
            node.RelaxQueued = false;
            float support = CalculateSupport(node);
            if (diagnosticsEnabled)
                supportRelaxations += 1;
            // Example: working support 40.0 and a new value of 40.0008 differ by less than 0.001,
            // so the new value is dropped.
            if (support <= node.WorkingSupport + SupportEpsilon)
                return true;

            node.WorkingSupport = support;
            for (int i = 0; i < node.Dependents.Count; i++)
            {
                IntegrityNode dependent;
                if (nodes.TryGetValue(node.Dependents[i], out dependent) && !dependent.RelaxQueued)
                {
                    dependent.RelaxQueued = true;
                    relaxationQueue.Enqueue(dependent.RuntimeId);
                }
            }
            return true;
        }

        /// <summary>
        /// Computes a node's support from its sources. Pieces that need no support, and anchors,
        /// get their material's MaxSupport. Otherwise the result is the best of two candidate
        /// kinds: one link's source support times its direct retained fraction, and the average
        /// incoming load of two contact points whose horizontal directions lie far enough apart.
        /// The result is capped at MaxSupport.
        /// </summary>
        private float CalculateSupport(IntegrityNode target)
        {
            if (!target.RequiresSupport || target.IsAnchor)
                return target.Material.MaxSupport;

            float best = 0f;
            for (int linkIndex = 0; linkIndex < target.Links.Count; linkIndex++)
            {
                StructuralLink link = target.Links[linkIndex];
                IntegrityNode source;
                if (!nodes.TryGetValue(link.OtherId, out source) || !source.IsAlive || !source.CanTransmitSupport)
                    continue;

                float sourceSupport = source.WorkingSupport;
                float directLoadFraction = link.Contact.DirectRetainedFraction(target.Material);
                best = Mathf.Max(best, sourceSupport * directLoadFraction);
            }

            // Each contact has PointCount points read through GetPoint. The nested loops visit
            // every unordered pair of points across all links once: the second loop starts at the
            // same link, and within that link at the next point, so no point pairs with itself.
            for (int firstLinkIndex = 0; firstLinkIndex < target.Links.Count; firstLinkIndex++)
            {
                StructuralLink firstLink = target.Links[firstLinkIndex];
                IntegrityNode source;
                if (!nodes.TryGetValue(firstLink.OtherId, out source) || !source.CanTransmitSupport || source.WorkingSupport <= 0f)
                    continue;

                for (int firstPointIndex = 0; firstPointIndex < firstLink.Contact.PointCount; firstPointIndex++)
                {
                    SupportPointData first = GetPoint(firstLink.Contact, firstPointIndex);
                    float firstIncomingLoad = source.WorkingSupport * first.RetainedFraction(target.Material);

                    for (int secondLinkIndex = firstLinkIndex; secondLinkIndex < target.Links.Count; secondLinkIndex++)
                    {
                        StructuralLink secondLink = target.Links[secondLinkIndex];
                        IntegrityNode secondSource;
                        if (!nodes.TryGetValue(secondLink.OtherId, out secondSource) || !secondSource.CanTransmitSupport || secondSource.WorkingSupport <= 0f)
                            continue;

                        int startSecondPoint = secondLinkIndex == firstLinkIndex ? firstPointIndex + 1 : 0;
                        for (int secondPointIndex = startSecondPoint; secondPointIndex < secondLink.Contact.PointCount; secondPointIndex++)
                        {
                            SupportPointData second = GetPoint(secondLink.Contact, secondPointIndex);
                            Vector3 firstHorizontal = first.RelativePoint;
                            Vector3 secondHorizontal = second.RelativePoint;
                            firstHorizontal.y = 0f;
                            secondHorizontal.y = 0f;
                            float firstLengthSqr = firstHorizontal.sqrMagnitude;
                            float secondLengthSqr = secondHorizontal.sqrMagnitude;
                            // Points with a near-zero horizontal offset have no usable direction
                            // and are skipped.
                            if (firstLengthSqr <= 0.000001f || secondLengthSqr <= 0.000001f)
                                continue;

                            // A pair is kept only when the cosine of the angle between its
                            // horizontal offsets is at most VanillaBraceCosine; scaling the
                            // threshold by both lengths avoids normalizing. Example: offsets
                            // (1,0,0) and (-1,0,0) give a dot of -1, below the threshold, so they
                            // count; perpendicular offsets give 0 and are skipped.
                            float oppositeThreshold = VanillaBraceCosine *
                                Mathf.Sqrt(firstLengthSqr * secondLengthSqr);
                            if (Vector3.Dot(firstHorizontal, secondHorizontal) > oppositeThreshold)
                                continue;

                            float secondIncomingLoad = secondSource.WorkingSupport *
                                second.RetainedFraction(target.Material);
                            // Example: incoming loads 60 and 40 give a pair value of 50, which
                            // wins only if no single link already gave more.
                            best = Mathf.Max(best,
                                (firstIncomingLoad + secondIncomingLoad) * 0.5f);
                        }
                    }
                }
            }

            return Mathf.Min(best, target.Material.MaxSupport);
        }

        /// <summary>
        /// Index 0 reads PointA and any other index reads PointB.
        /// </summary>
        private static SupportPointData GetPoint(StructuralContact contact, int index)
        {
            return index == 0 ? contact.PointA : contact.PointB;
        }

        /// <summary>
        /// Commits one island node per step, then on completion counts the island and clears the
        /// solve state through CancelActiveSolve. Support is clamped to the material range,
        /// stability allows SupportEpsilon of tolerance, and the node becomes ready only if the
        /// value is finite and within range. Committed nodes restart their cache release delay and
        /// are queued for a forced ownership sync.
        /// </summary>
        private bool ProcessSolveCommit()
        {
            if (solveCommitIndex >= solveIsland.Count)
            {
                if (diagnosticsEnabled)
                {
                    solvedIslands += 1;
                    solvedNodes += solveIsland.Count;
                }
                CancelActiveSolve();
                return true;
            }

            IntegrityNode node = nodes[solveIsland[solveCommitIndex++]];
            node.GraphSupport = Mathf.Clamp(node.WorkingSupport, 0f, Math.Max(0f, node.Material.MaxSupport));
            // Example: MinSupport 10 and support 9.9995 count as stable because 9.9995 + 0.001 is
            // at least 10.
            node.GraphStable = !node.RequiresSupport || node.GraphSupport + SupportEpsilon >= node.Material.MinSupport;
            node.SupportValid = IsFiniteSupport(node.GraphSupport, node.Material);
            node.IsReady = node.SupportValid;
            node.SolveQueued = false;
            node.RelaxQueued = false;
            node.OwnerSyncEstablished = false;
            node.NextOwnershipCheckTime = 0f;
            node.CacheReleaseEligibleTime = currentRealtimeSinceStartup + cachedVanillaCacheReleaseStableSeconds;
            QueueOwnerSync(node);
            return true;
        }

        /// <summary>
        /// Queues a full prepare and invalidates the node; returns false without changing anything
        /// when the node is dead or already queued. Also restarts the solve debounce.
        /// </summary>
        private bool QueuePrepare(IntegrityNode node)
        {
            if (node == null || !node.IsAlive || node.PrepareQueued)
                return false;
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
        /// Like QueuePrepare but keeps the geometry: only contacts are marked dirty.
        /// </summary>
        private bool QueueRefresh(IntegrityNode node)
        {
            if (node == null || !node.IsAlive || node.RefreshQueued)
                return false;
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
        /// Unlike the other queue helpers it always invalidates a live node and restarts the
        /// debounce, even when already queued; the result tells whether it was newly enqueued,
        /// which CommitCurrentRefresh uses.
        /// </summary>
        private bool QueueSolve(IntegrityNode node)
        {
            if (node == null || !node.IsAlive)
                return false;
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
        /// Queues a contact refresh for every other node whose indexed bounds overlap the given
        /// bounds; excludedId is the node that caused the change.
        /// </summary>
        private void MarkNearbyContactsDirty(Bounds bounds, int excludedId)
        {
            spatialHash.Query(bounds, queryBuffer);
            foreach (int nearbyId in queryBuffer)
            {
                if (nearbyId == excludedId)
                    continue;
                IntegrityNode nearby;
                if (nodes.TryGetValue(nearbyId, out nearby))
                    QueueRefresh(nearby);
            }
        }

        /// <summary>
        /// Removes a node's id from activeNodeIds in constant time by moving the last id into its
        /// slot. A stale ActiveListIndex falls back to a linear search, and an id not found just
        /// clears the index. Each active cursor (prune, ownership sweep, cache release sweep) is
        /// decremented by one when the removed slot lies before it; a slot equal to the cursor
        /// leaves it unchanged, so the moved id is visited there next.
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
            if (reconcilePhase == ReconcilePhase.PruneNodes && index < reconcileNodeIndex)
                reconcileNodeIndex -= 1;
            if (ownerSweepActive && index < ownerSweepIndex)
                ownerSweepIndex -= 1;
            if (cacheReleaseSweepActive && index < cacheReleaseSweepIndex)
                cacheReleaseSweepIndex -= 1;
            int lastIndex = activeNodeIds.Count - 1;
            int movedId = activeNodeIds[lastIndex];
            activeNodeIds[index] = movedId;
            activeNodeIds.RemoveAt(lastIndex);
            node.ActiveListIndex = -1;
            // When the removed id was last, nothing moved and no other index needs updating.
            if (index < activeNodeIds.Count)
            {
                IntegrityNode moved;
                if (nodes.TryGetValue(movedId, out moved))
                    moved.ActiveListIndex = index;
            }
        }

        /// <summary>
        /// Maps each non-null collider of the node to its id, overwriting any earlier owner of that
        /// collider.
        /// </summary>
        private void RegisterColliderMappings(IntegrityNode node)
        {
            for (int i = 0; i < node.Colliders.Length; i++)
            {
                Collider collider = node.Colliders[i];
                if (collider == null)
                    continue;
                colliderOwners[collider.GetInstanceID()] = new ColliderOwnerCacheEntry
                {
                    Collider = collider,
                    OwnerId = node.RuntimeId
                };
            }
        }

        /// <summary>
        /// Removes mappings only where the cached entry still holds the same collider object; the
        /// owner id is not compared.
        /// </summary>
        private void RemoveColliderMappings(IntegrityNode node)
        {
            for (int i = 0; i < node.Colliders.Length; i++)
            {
                Collider collider = node.Colliders[i];
                if (collider == null)
                    continue;
                int colliderKey = collider.GetInstanceID();
                ColliderOwnerCacheEntry entry;
                if (colliderOwners.TryGetValue(colliderKey, out entry) && entry.Collider == collider)
                    colliderOwners.Remove(colliderKey);
            }
        }

        /// <summary>
        /// Only clears the refresh cursor and pending results; the node is not re-queued.
        /// </summary>
        private void CancelCurrentRefresh()
        {
            currentRefreshNodeId = 0;
            currentRefreshColliderIndex = 0;
            currentPendingAnchor = AnchorKind.None;
            pendingLinks.Clear();
        }

        /// <summary>
        /// Clears the in-flight solve and its buffers. Island nodes get RelaxQueued cleared so a
        /// later solve can queue them again; nodes left unready by ProcessSolveInitialize stay
        /// unready until another solve commits them. Also serves as the normal end of a completed
        /// solve.
        /// </summary>
        private void CancelActiveSolve()
        {
            for (int i = 0; i < solveIsland.Count; i++)
            {
                IntegrityNode node;
                if (nodes.TryGetValue(solveIsland[i], out node))
                    node.RelaxQueued = false;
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
        /// Records a structural change: the new graphRevision makes an in-flight solve restart at
        /// its next step, its island nodes are marked unready at once so lookups miss, and solves
        /// are debounced.
        /// </summary>
        private void MutatedGraph()
        {
            graphRevision += 1;
            if (solvePhase != SolvePhase.None)
            {
                for (int i = 0; i < solveIsland.Count; i++)
                {
                    IntegrityNode node;
                    if (nodes.TryGetValue(solveIsland[i], out node))
                        node.IsReady = false;
                }
            }
            DelaySolves();
        }

        /// <summary>
        /// Every call moves the deadline forward, so a steady stream of edits keeps postponing
        /// solves. Example: with a 250 ms debounce, an edit at time 10.0 holds solves until 10.25.
        /// </summary>
        private void DelaySolves()
        {
            solveNotBefore = currentRealtimeSinceStartup + cachedSolveDebounceSeconds;
        }

        /// <summary>
        /// Re-reads every tunable and clamps it to a fixed range, then applies pool limits and
        /// pulls the sweep times earlier when the new intervals are shorter; it never pushes them
        /// later. Example: a work budget of 40 becomes 25 and one of 0.01 becomes 0.1.
        /// </summary>
        private void RefreshRuntimeOptions(float realtimeSinceStartup)
        {
            currentRealtimeSinceStartup = realtimeSinceStartup;
            cachedWorkBudgetMilliseconds = Math.Max(0.1d, Math.Min(25d, config.WorkBudgetMilliseconds.Value));
            cachedContactPadding = Mathf.Clamp(config.ContactPadding.Value, 0f, 1f);
            cachedMaximumOverlapResults = Math.Max(128, Math.Min(16384, config.MaximumOverlapResults.Value));
            cachedMaximumIslandNodes = Math.Max(100, Math.Min(500000, config.MaximumIslandNodes.Value));
            // The clamp works on whole milliseconds before the float division, so 250 becomes 0.25
            // s and 7000 becomes 5 s.
            cachedSolveDebounceSeconds = Mathf.Clamp(config.SolveDebounceMilliseconds.Value, 0, 5000) / 1000f;
            cachedReconcileSeconds = Mathf.Clamp(config.ActiveAreaReconcileSeconds.Value, 30f, 600f);
            // A dedicated server raises a configured 60 seconds to 120.
            if (dedicatedServer)
                cachedReconcileSeconds = Math.Max(cachedReconcileSeconds, 120f);
            cachedRequireInitialStableGraph = config.RequireInitialStableGraphBeforeReplace.Value;
            cachedReleaseVanillaCache = config.ReleaseVanillaSupportCache.Value;
            cachedApplySupportToZdo = config.ApplySupportToZdo.Value;
            cachedNetworkAbsoluteEpsilon = Mathf.Clamp(config.NetworkWriteEpsilon.Value, 0.0001f, 100f);
            cachedNetworkNormalizedEpsilon = Mathf.Clamp01(config.NetworkNormalizedWriteEpsilon.Value);
            cachedOwnershipRecheckSeconds = Mathf.Clamp(config.OwnershipRecheckSeconds.Value, 0.5f, 60f);
            cachedMaximumSupportZdoWritesPerFrame = Mathf.Clamp(config.MaximumSupportZdoWritesPerFrame.Value, 1, 4096);
            cachedMaximumPooledNodeLists = Mathf.Clamp(config.MaximumPooledNodeLists.Value, 0, 65536);
            cachedMaximumRetainedNodeListCapacity = Mathf.Clamp(config.MaximumRetainedNodeListCapacity.Value, 6, 512);
            cachedMaximumPooledSpatialCellLists = Mathf.Clamp(config.MaximumPooledSpatialCellLists.Value, 0, 65536);
            cachedVanillaCacheReleaseStableSeconds = Mathf.Clamp(config.VanillaCacheReleaseStableSeconds.Value, 5f, 600f);
            cachedVanillaCacheReleaseFallbackCooldownSeconds = Mathf.Clamp(config.VanillaCacheReleaseFallbackCooldownSeconds.Value, 5f, 600f);
            cachedMaximumVanillaCacheReleasesPerFrame = Mathf.Clamp(config.MaximumVanillaCacheReleasesPerFrame.Value, 1, 1024);
            linkListPool.SetLimits(cachedMaximumPooledNodeLists, cachedMaximumRetainedNodeListCapacity);
            dependentListPool.SetLimits(cachedMaximumPooledNodeLists, cachedMaximumRetainedNodeListCapacity);
            spatialHash.SetPoolLimit(cachedMaximumPooledSpatialCellLists);
            nextOwnershipSweepTime = Math.Min(nextOwnershipSweepTime,
                realtimeSinceStartup + cachedOwnershipRecheckSeconds);
            nextCacheReleaseSweepTime = Math.Min(nextCacheReleaseSweepTime,
                realtimeSinceStartup + CacheReleaseSweepIntervalSeconds);
            runtimeOptionsDirty = false;
        }

        /// <summary>
        /// Zeroes the per-frame write counter on the first call in each new frame.
        /// </summary>
        private void ResetZdoWriteBudgetIfNeeded()
        {
            int frame = Time.frameCount;
            if (frame == zdoWriteBudgetFrame)
                return;
            zdoWriteBudgetFrame = frame;
            zdoWritesThisFrame = 0;
        }

        /// <summary>
        /// Clamped between 0.5 and 64; a configured 100 becomes 64.
        /// </summary>
        private float GetSpatialCellSize()
        {
            return Mathf.Clamp(config.SpatialCellSize.Value, 0.5f, 64f);
        }

        /// <summary>
        /// Gathers counters into a RuntimeStats snapshot for LogStats. Queue counts include the
        /// item in progress, so a running refresh or solve adds one. In Observe mode the benchmark
        /// window, and with profiling the profiler window, are snapshotted and reset here.
        /// </summary>
        private RuntimeStats GetStats()
        {
            RuntimeStats stats = new RuntimeStats();
            stats.Nodes = nodes.Count;
            stats.PrepareQueue = prepareQueue.Count;
            stats.RefreshQueue = refreshQueue.Count + (currentRefreshNodeId == 0 ? 0 : 1);
            stats.SolveQueue = solveQueue.Count + (solvePhase == SolvePhase.None ? 0 : 1);
            stats.SolvePhase = solvePhase.ToString();
            stats.ReconcilePhase = reconcilePhase.ToString();
            stats.ReconcileScanRemaining = reconcilePhase == ReconcilePhase.ScanInstances && reconcileInstances != null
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
                stats.Benchmark = benchmark.SnapshotAndResetWindow(Mathf.Clamp(config.TopDifferencesPerReport.Value, 0, 20));
            if (profilingEnabled)
                stats.Profiler = profiler.SnapshotAndResetWindow();
            // Rough size figure for the log only: fixed per-entry constants multiplied by entry
            // counts and list capacities, plus the spatial hash's own estimate.
            long graphBytes = nodes.Count * 256L;
            graphBytes += activeNodeIds.Capacity * 4L;
            graphBytes += nodes.Count * 40L;
            graphBytes += colliderOwners.Count * 40L;
            graphBytes += staticColliderCache.Count * (40L + IntPtr.Size);
            graphBytes += spatialHash.EstimateManagedBytes();
            foreach (IntegrityNode node in nodes.Values)
            {
                if (node.IsPrepared) stats.PreparedNodes += 1;
                if (node.IsReady)
                {
                    stats.ReadyNodes += 1;
                    if (node.RequiresSupport) stats.ComparableNodes += 1;
                }
                stats.Edges += node.Links.Count;
                graphBytes += 96L;
                graphBytes += node.Links.Capacity * 56L;
                graphBytes += node.Dependents.Capacity * 4L;
                graphBytes += node.Colliders.Length * IntPtr.Size;
                if (node.Anchor == AnchorKind.Terrain)
                {
                    stats.TerrainAnchors += 1;
                }
                else if (node.Anchor == AnchorKind.StaticWorld)
                {
                    stats.StaticAnchors += 1;
                }
            }
            stats.EstimatedGraphBytes = graphBytes;
            return stats;
        }

        /// <summary>
        /// Valid support is finite, non-negative and at most 0.1 above MaxSupport, with a negative
        /// MaxSupport treated as 0. Example with MaxSupport 100: 100.05 passes, while 100.2 and NaN
        /// fail.
        /// </summary>
        private static bool IsFiniteSupport(float support, MaterialProfile material)
        {
            if (float.IsNaN(support) || float.IsInfinity(support) || support < 0f)
                return false;
            float max = Math.Max(0f, material.MaxSupport);
            return support <= max + 0.1f;
        }

        /// <summary>
        /// Maps support onto 0 to 1 over the material's range. Example: Min 10, Max 110 and support
        /// 60 give 0.5. A range of 0.0001 or less becomes a step: 1 at or above MinSupport,
        /// otherwise 0.
        /// </summary>
        private static float NormalizeSupport(float support, MaterialProfile material)
        {
            float range = material.MaxSupport - material.MinSupport;
            if (range <= 0.0001f) return support >= material.MinSupport ? 1f : 0f;
            return Mathf.Clamp01((support - material.MinSupport) / range);
        }

        /// <summary>
        /// Reports a processing failure for one node. In Replace mode with fallback enabled it
        /// trips the breaker, which logs the exception; otherwise it only logs. The node stays
        /// registered either way.
        /// </summary>
        private void HandleIntegrityException(int id, Exception exception)
        {
            string message = "Integrity processing failed for node " + id.ToString() + ".";
            if (Launch.RuntimeMode == IntegrityMode.Replace && config.FallbackToVanillaOnError.Value)
            {
                DisableReplacementForSession(message, exception);
            }
            else
            {
                log.LogError(message + " Exception: " + exception);
            }
        }
    }
}
