/*
 * Declares every setting of the structural-integrity replacement. The constructor registers each
 * setting through the plugin's SyncedConfig helper, passing section, key, default, description and
 * a trailing flag, and stores the returned ConfigEntry in a matching property. Values are not
 * copied: callers read each entry's Value, so later edits to the configuration are seen without
 * rebuilding this object. The numeric section prefixes, from 0 General to 9 Diagnostics, put the
 * groups in that order when sections are sorted by name. The trailing flag is false only for the
 * three list-pooling limits and for every diagnostics entry; all general, contact, material and
 * networking entries pass true.
 */
#nullable enable annotations

using BepInEx.Configuration;

namespace TelmeVia.Config
{
    /// <summary>
    /// Only the constructor assigns the properties, so an instance is fully populated as soon as it
    /// exists and needs no further setup call.
    /// </summary>
    internal sealed class BetterBuildConfig
    {
        internal BetterBuildConfig(Launch plugin)
        {
            // Defaults to true, so a fresh configuration starts with server enforcement switched
            // on.
            LockConfiguration = plugin.SyncedConfig("0 General", "Lock Configuration", true, "When enabled, the server enforces synchronized TelmeVia settings.", true);
            // Replace still waits for the initial graph while
            // RequireInitialStableGraphBeforeReplace keeps its default of true.
            Mode = plugin.SyncedConfig("0 General", "Integrity Mode", IntegrityMode.Replace, "Vanilla: original solver. Observe: calculate both and keep vanilla gameplay. Replace: use the cached event-driven solver when ready. New test configurations default to Replace; existing cfg files retain their saved value.", true);
            // At 60 frames per second a frame lasts about 16.7 ms, so the 2.0 ms default lets this
            // work use roughly 12 percent of each frame.
            WorkBudgetMilliseconds = plugin.SyncedConfig("1 Performance", "Work Budget Milliseconds", 2.0f, "Maximum contact, graph and relaxation work performed per frame.", true);
            SpatialCellSize = plugin.SyncedConfig("1 Performance", "Spatial Cell Size", 4.0f, "Cell size used by the structural spatial hash.", true);
            MaximumIslandNodes = plugin.SyncedConfig("1 Performance", "Maximum Island Nodes", 100000, "Safety limit for one connected structural island.", true);
            // At 60 frames per second, the 150 ms default is about nine frames of quiet after the
            // last topology change before a solve starts.
            SolveDebounceMilliseconds = plugin.SyncedConfig("1 Performance", "Solve Debounce Milliseconds", 150, "Delay after topology changes before an island solve begins. Prevents repeated solves while a location streams in.", true);
            // The 180 s default is above both clamps named in the description, 30 s for stationary
            // clients and 120 s for dedicated servers, so it stands unchanged on both. A value of
            // 60 would stand on a client but be raised to 120 on a server.
            ActiveAreaReconcileSeconds = plugin.SyncedConfig("1 Performance", "Active Area Reconcile Seconds", 180.0f, "Low-frequency stale-reference safety sweep. Zone changes, teleports and lifecycle events trigger immediate reconciliation; stationary clients are clamped to at least 30 seconds and dedicated servers to at least 120 seconds.", true);
            RequireInitialStableGraphBeforeReplace = plugin.SyncedConfig("1 Performance", "Require Initial Stable Graph Before Replace", true, "Keep vanilla support active until the initial active-area graph has finished preparing, refreshing and solving.", true);
            // With both defaults, at most 2048 pooled node lists of capacity 16 are kept, which
            // bounds the retained slots at 32,768.
            MaximumPooledNodeLists = plugin.SyncedConfig("1 Performance", "Maximum Pooled Node Lists", 2048, "Maximum number of cleared per-node link/dependent lists retained for reuse after streaming or teleportation. Lower values release more memory; higher values reduce future allocations.", false);
            MaximumRetainedNodeListCapacity = plugin.SyncedConfig("1 Performance", "Maximum Retained Node List Capacity", 16, "Maximum capacity retained by a pooled per-node list. Lists that grew larger are trimmed before returning to the pool.", false);
            // This pool is counted separately from the node-list pool, so at the defaults the two
            // pools together may hold up to 4096 lists.
            MaximumPooledSpatialCellLists = plugin.SyncedConfig("1 Performance", "Maximum Pooled Spatial Cell Lists", 2048, "Maximum number of empty spatial-hash cell lists kept for reuse after leaving a large location.", false);
            // The expansion is applied on each side, so with the default 0.15 a probe 2 m wide
            // grows to 2.3 m.
            ContactPadding = plugin.SyncedConfig("2 Contacts", "Support Probe Expansion", 0.15f, "Per-collider expansion. Valheim uses 0.15 m on each side of the support probe.", true);
            // Sets the capacity of a reused overlap buffer. When one probe touches more colliders
            // than this, OverlapBoxNonAlloc fills only this many results.
            MaximumOverlapResults = plugin.SyncedConfig("2 Contacts", "Maximum Overlap Results", 4096, "Maximum cached Physics.OverlapBoxNonAlloc result capacity for extremely dense locations.", true);
            // The four Custom multipliers below take effect only under the Custom preset. Each
            // defaults to 1.0, so switching to Custom without editing them leaves the material
            // values unscaled.
            MaterialPreset = plugin.SyncedConfig("3 Materials", "Material Balance Preset", MaterialBalancePreset.VanillaCompatible, "VanillaCompatible uses current game material values. Forgiving and Generous reduce structural losses. Custom uses the multipliers below.", true);
            CustomMaxSupportMultiplier = plugin.SyncedConfig("3 Materials", "Custom Max Support Multiplier", 1.0f, "Custom preset multiplier for material maximum support.", true);
            CustomMinSupportMultiplier = plugin.SyncedConfig("3 Materials", "Custom Minimum Support Multiplier", 1.0f, "Custom preset multiplier for minimum support. Values below 1 are more forgiving.", true);
            // Example: 0.5 halves the horizontal loss value and 2.0 doubles it.
            CustomHorizontalLossMultiplier = plugin.SyncedConfig("3 Materials", "Custom Horizontal Loss Multiplier", 1.0f, "Custom preset multiplier for horizontal loss. Values below 1 allow longer spans.", true);
            CustomVerticalLossMultiplier = plugin.SyncedConfig("3 Materials", "Custom Vertical Loss Multiplier", 1.0f, "Custom preset multiplier for vertical loss. Values below 1 allow taller structures.", true);
            ApplySupportToZdo = plugin.SyncedConfig("4 Networking", "Write Support To ZDO", true, "The current ZDO owner writes committed support into Valheim's original support field for multiplayer synchronization.", true);
            // The larger of the two thresholds applies. For a material whose support range is
            // 1000, the normalized 0.0025 gives 2.5, which beats 0.01. For a range of 2 it gives
            // 0.005, so the absolute 0.01 decides.
            NetworkWriteEpsilon = plugin.SyncedConfig("4 Networking", "Network Absolute Write Epsilon", 0.01f, "Absolute minimum support change required before writing a new ZDO value. The normalized epsilon below is also applied and the larger threshold wins.", true);
            NetworkNormalizedWriteEpsilon = plugin.SyncedConfig("4 Networking", "Network Normalized Write Epsilon", 0.0025f, "Minimum support change as a fraction of the material support range. 0.0025 equals 0.25 percent. Stability-threshold crossings are always written.", true);
            // At the 15 s default, the maintenance sweep rechecks ownership about four times per
            // minute.
            OwnershipRecheckSeconds = plugin.SyncedConfig("4 Networking", "Ownership Recheck Seconds", 15.0f, "How often the budgeted ownership maintenance sweep rechecks ZDO ownership. Structural changes still request immediate synchronization; lower values react faster but perform more ZNetView checks.", true);
            // Example: a backlog of 1000 non-critical writes, with no new ones arriving, drains in
            // 32 frames at the default of 32 per frame, since 1000 / 32 = 31.25 rounds up.
            MaximumSupportZdoWritesPerFrame = plugin.SyncedConfig("4 Networking", "Maximum Support ZDO Writes Per Frame", 32, "Maximum non-critical support synchronization writes per frame. Stability-threshold crossings and ownership changes bypass this budget; excess non-critical updates are deferred without allocation.", true);
            // Off by default; the three settings that follow only matter once this is turned on.
            ReleaseVanillaSupportCache = plugin.SyncedConfig("4 Networking", "Release Vanilla Support Cache (Experimental)", false, "In Replace mode, release redundant vanilla support caches only after the node has remained stable for the configured delay. Cooldowns and per-frame limits prevent rebuild/allocation thrashing.", true);
            VanillaCacheReleaseStableSeconds = plugin.SyncedConfig("4 Networking", "Vanilla Cache Release Stable Seconds", 60.0f, "When experimental cache release is enabled, a node must remain solved and ready for this long before vanilla support caches may be released.", true);
            // The stable delay and this cooldown are separate 60 s defaults. A node that fell back
            // must meet the cooldown as well as the stability requirement before its caches are
            // released.
            VanillaCacheReleaseFallbackCooldownSeconds = plugin.SyncedConfig("4 Networking", "Vanilla Cache Release Fallback Cooldown Seconds", 60.0f, "After any fallback to Vanilla, wait this long before releasing that node's vanilla caches again. Prevents allocation/rebuild thrashing.", true);
            MaximumVanillaCacheReleasesPerFrame = plugin.SyncedConfig("4 Networking", "Maximum Vanilla Cache Releases Per Frame", 16, "Maximum number of eligible vanilla support caches released in one frame. The operation is maintenance-only and disabled unless experimental cache release is enabled.", true);
            FallbackToVanillaOnError = plugin.SyncedConfig("4 Networking", "Fallback To Vanilla On Error", true, "Open a local session circuit breaker and safely use Vanilla if replacement processing throws an exception.", true);
            // Defaults to Off. The statistics interval below only reports when this level and
            // EnableInformationLogging are both raised, and Detailed Stage Timing needs the
            // Profiling level.
            Diagnostics = plugin.SyncedConfig("9 Diagnostics", "Runtime Diagnostics Level", DiagnosticsLevel.Off, "Off: no periodic statistics and no hot-path diagnostic counters. Summary: compact graph and replacement statistics. Profiling: Summary plus direct UpdateSupport, WearNTearUpdater, GC and managed-memory measurements.", false);
            EnableInformationLogging = plugin.SyncedConfig("9 Diagnostics", "Enable Information Logging", false, "Master switch for TelmeVia informational messages and statistics. Errors and safety warnings remain enabled. This does not suppress Valheim or other mods' Unity logs such as Placed or Spawned.", false);
            // The 0.0 default turns periodic reports off. A value such as 30 would report every 30
            // seconds once both switches are on.
            StatsIntervalSeconds = plugin.SyncedConfig("9 Diagnostics", "Statistics Interval Seconds", 0.0f, "Local interval for graph statistics when diagnostics and information logging are enabled. Set to 0 to disable periodic reports.", false);
            DifferenceWarning = plugin.SyncedConfig("9 Diagnostics", "Difference Warning", 15.0f, "Local raw Observe-mode support difference threshold used by verbose logging.", false);
            NormalizedDifferenceWarning = plugin.SyncedConfig("9 Diagnostics", "Normalized Difference Warning", 0.2f, "Local normalized support difference threshold used by verbose logging. Range 0-1.", false);
            VisualDifferenceThreshold = plugin.SyncedConfig("9 Diagnostics", "Visual Difference Threshold", 0.2f, "Local threshold for counting a visible integrity-color mismatch. Range 0-1.", false);
            // The stated 0-20 range is not enforced here; the entry accepts any int.
            TopDifferencesPerReport = plugin.SyncedConfig("9 Diagnostics", "Top Differences Per Report", 5, "Number of unique WearNTear elements included in the compact top-difference report. Range 0-20.", false);
            LogMaterialBreakdown = plugin.SyncedConfig("9 Diagnostics", "Log Material Breakdown", true, "Log a compact current unique-node comparison summary per MaterialType in Observe mode.", false);
            // At the 0.001 default, a support value that moves from 10.0 to 10.0005 records no new
            // sample, while a move to 10.002 does.
            ComparisonChangeEpsilon = plugin.SyncedConfig("9 Diagnostics", "Comparison Change Epsilon", 0.001f, "Observe mode records a new diagnostic sample only when vanilla or graph support changes by at least this amount.", false);
            LogIdleStatistics = plugin.SyncedConfig("9 Diagnostics", "Log Idle Statistics", false, "When disabled, unchanged idle reports are suppressed. A low-frequency heartbeat can still be emitted.", false);
            // Example: with 300, an idle session emits each heartbeat no more than five minutes
            // after the previous one.
            IdleHeartbeatSeconds = plugin.SyncedConfig("9 Diagnostics", "Idle Heartbeat Seconds", 0.0f, "Maximum time between idle diagnostic heartbeats when idle logging is disabled. Set to 0 to suppress idle heartbeats entirely.", false);
            DetailedTimingDiagnostics = plugin.SyncedConfig("9 Diagnostics", "Detailed Stage Timing", false, "When Runtime Diagnostics Level is Profiling, track maximum prepare, refresh, solve, reconciliation and network-sync step times.", false);
            VerboseLogging = plugin.SyncedConfig("9 Diagnostics", "Verbose Logging", false, "Log large per-piece differences and additional graph details.", false);
        }

        /// <summary>
        /// Each property is assigned once by the constructor, so the null! initializer is always
        /// overwritten before construction finishes.
        /// </summary>
        internal ConfigEntry<bool> LockConfiguration { get; private set; } = null!;
        internal ConfigEntry<IntegrityMode> Mode { get; private set; } = null!;
        internal ConfigEntry<float> WorkBudgetMilliseconds { get; private set; } = null!;
        internal ConfigEntry<float> SpatialCellSize { get; private set; } = null!;
        internal ConfigEntry<int> MaximumIslandNodes { get; private set; } = null!;
        internal ConfigEntry<int> SolveDebounceMilliseconds { get; private set; } = null!;
        internal ConfigEntry<float> ActiveAreaReconcileSeconds { get; private set; } = null!;
        internal ConfigEntry<bool> RequireInitialStableGraphBeforeReplace { get; private set; } = null!;
        internal ConfigEntry<int> MaximumPooledNodeLists { get; private set; } = null!;
        internal ConfigEntry<int> MaximumRetainedNodeListCapacity { get; private set; } = null!;
        internal ConfigEntry<int> MaximumPooledSpatialCellLists { get; private set; } = null!;
        internal ConfigEntry<float> ContactPadding { get; private set; } = null!;
        internal ConfigEntry<int> MaximumOverlapResults { get; private set; } = null!;
        /// <summary>
        /// Typed by the MaterialBalancePreset enum, so the file holds the preset name rather than a
        /// number.
        /// </summary>
        internal ConfigEntry<MaterialBalancePreset> MaterialPreset { get; private set; } = null!;
        internal ConfigEntry<float> CustomMaxSupportMultiplier { get; private set; } = null!;
        internal ConfigEntry<float> CustomMinSupportMultiplier { get; private set; } = null!;
        internal ConfigEntry<float> CustomHorizontalLossMultiplier { get; private set; } = null!;
        internal ConfigEntry<float> CustomVerticalLossMultiplier { get; private set; } = null!;
        internal ConfigEntry<bool> ApplySupportToZdo { get; private set; } = null!;
        internal ConfigEntry<float> NetworkWriteEpsilon { get; private set; } = null!;
        internal ConfigEntry<float> NetworkNormalizedWriteEpsilon { get; private set; } = null!;
        internal ConfigEntry<float> OwnershipRecheckSeconds { get; private set; } = null!;
        internal ConfigEntry<int> MaximumSupportZdoWritesPerFrame { get; private set; } = null!;
        internal ConfigEntry<bool> ReleaseVanillaSupportCache { get; private set; } = null!;
        internal ConfigEntry<float> VanillaCacheReleaseStableSeconds { get; private set; } = null!;
        internal ConfigEntry<float> VanillaCacheReleaseFallbackCooldownSeconds { get; private set; } = null!;
        internal ConfigEntry<int> MaximumVanillaCacheReleasesPerFrame { get; private set; } = null!;
        internal ConfigEntry<bool> FallbackToVanillaOnError { get; private set; } = null!;
        internal ConfigEntry<DiagnosticsLevel> Diagnostics { get; private set; } = null!;
        internal ConfigEntry<bool> EnableInformationLogging { get; private set; } = null!;
        internal ConfigEntry<float> StatsIntervalSeconds { get; private set; } = null!;
        internal ConfigEntry<float> DifferenceWarning { get; private set; } = null!;
        internal ConfigEntry<float> NormalizedDifferenceWarning { get; private set; } = null!;
        internal ConfigEntry<float> VisualDifferenceThreshold { get; private set; } = null!;
        internal ConfigEntry<int> TopDifferencesPerReport { get; private set; } = null!;
        internal ConfigEntry<bool> LogMaterialBreakdown { get; private set; } = null!;
        internal ConfigEntry<float> ComparisonChangeEpsilon { get; private set; } = null!;
        internal ConfigEntry<bool> LogIdleStatistics { get; private set; } = null!;
        internal ConfigEntry<float> IdleHeartbeatSeconds { get; private set; } = null!;
        internal ConfigEntry<bool> DetailedTimingDiagnostics { get; private set; } = null!;
        internal ConfigEntry<bool> VerboseLogging { get; private set; } = null!;
    }
}
