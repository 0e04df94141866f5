/*
 * Builds every setting once, in the constructor, by calling the plugin's SyncedConfig with a
 * section, key, default, description and a final flag. Each resulting ConfigEntry goes into a
 * property that only this class can set. The final flag is true for the general, performance,
 * contact, material and networking entries, and false for the three pool limits and every
 * diagnostics entry. Several descriptions make one entry take effect only under another's value,
 * mostly the structural model, the material preset or the diagnostics level.
 */
using BepInEx.Configuration;
using ServerSync;

namespace TelmeVia.Config;

internal sealed class BetterBuildConfig
{
    /// <summary>
    /// Takes the plugin instance because every entry is created through its SyncedConfig method;
    /// each call's result goes to exactly one property, and no call reads another entry.
    /// </summary>
    internal BetterBuildConfig(Launch plugin)
    {
        // Defaults to true; by its description, this switch decides whether the server enforces
        // its values for the entries below whose final flag is true.
        LockConfiguration = plugin.SyncedConfig(
            "0 General",
            "Lock Configuration",
            true,
            "When enabled, the server enforces synchronized TelmeVia settings.",
            true
        );
        // Defaults to Replace; the description states that saved choices are kept, so the default
        // only reaches configurations that do not yet have this key.
        Mode = plugin.SyncedConfig(
            "0 General",
            "Integrity Mode",
            IntegrityMode.Replace,
            "Vanilla: opt out and use the original solver. Observe: developer comparison mode. Replace: enabled by default for new configurations; use the cached solver when ready. Saved choices are preserved. On multiplayer servers this gameplay setting follows the server configuration.",
            true
        );
        // Defaults to VanillaFlexible; per the descriptions, FlexibleLossMultiplier applies only
        // under VanillaFlexible and the 5 Frame Physics entries only under FramePhysics.
        Model = plugin.SyncedConfig(
            "0 General",
            "Structural Model",
            StructuralModel.VanillaFlexible,
            "Server policy: Fast = direct support paths without opposite-side bracing; VanillaFlexible = optimized vanilla-style bracing and configurable loss; FramePhysics = experimental elastic 3D frame under piece self-weight (rigid joints, approximate sections; not masonry contact or player/cart loads).",
            true
        );

        // Created in the 3 Materials section despite sitting beside the model entries. At the
        // default 0.9, a preset loss of 10 per meter becomes 9, while 1 keeps it at 10.
        FlexibleLossMultiplier = plugin.SyncedConfig(
            "3 Materials",
            "Flexible Loss Multiplier",
            0.9f,
            "VanillaFlexible only: multiply horizontal and vertical support loss. 1 preserves material preset losses; 0.90 permits modestly longer spans. Server synchronized.",
            true
        );

        // An integer count per solve; by the description, a structure above the default 5000
        // bodies opens the session circuit breaker instead of being solved.
        FrameMaximumBodies = plugin.SyncedConfig(
            "5 Frame Physics",
            "Maximum Bodies",
            5000,
            "Maximum bodies per frame solve. Exceeding the limit opens the session circuit breaker; select Fast or VanillaFlexible for larger structures.",
            true
        );
        // Caps the worker's PCG iterations at a default of 2000; a solve that hits the cap without
        // converging publishes no partial stress, so lowering the cap trades results for time.
        FrameMaximumIterations = plugin.SyncedConfig(
            "5 Frame Physics",
            "Maximum Iterations",
            2000,
            "Worker PCG iteration limit; non-convergence never publishes partial stress.",
            true
        );
        // A float in milliseconds, unlike the integer debounce below; it is checked only between
        // iterations or steps, so one long step can overrun it.
        FrameMaximumMilliseconds = plugin.SyncedConfig(
            "5 Frame Physics",
            "Maximum Worker Milliseconds",
            2000f,
            "Worker watchdog, checked between iterations/steps. This is not a main-thread frame budget.",
            true
        );
        FrameStrengthMultiplier = plugin.SyncedConfig(
            "5 Frame Physics",
            "Strength Multiplier",
            1f,
            "Server-wide multiplier for prototype material strength. Material values and collider-derived sections require gameplay calibration.",
            true
        );
        // Scales self-weight, the only load this model version applies; at 1.5, a piece counted at
        // 20 would weigh 30 in the solve.
        FrameWeightMultiplier = plugin.SyncedConfig(
            "5 Frame Physics",
            "Weight Multiplier",
            1f,
            "Server-wide self-weight multiplier. No inventory, player, cart or snow live loads in this model version.",
            true
        );

        // A default of 2 ms per frame on the main thread; because the budget is soft, one
        // indivisible step such as a physics query can still push a frame past it.
        WorkBudgetMilliseconds = plugin.SyncedConfig(
            "1 Performance",
            "Work Budget Milliseconds",
            2f,
            "Soft main-thread work budget per frame. Individual physics queries and atomic FramePhysics publication can exceed this budget; profile stage maxima.",
            true
        );
        // Edge length, default 4, of the cells in the structural spatial hash; smaller cells mean
        // more cells for the same area, and larger cells put more pieces in each one.
        SpatialCellSize = plugin.SyncedConfig(
            "1 Performance",
            "Spatial Cell Size",
            4f,
            "Cell size used by the structural spatial hash.",
            true
        );
        MaximumIslandNodes = plugin.SyncedConfig(
            "1 Performance",
            "Maximum Island Nodes",
            100000,
            "Safety limit for one connected structural island.",
            true
        );
        // An integer number of milliseconds, default 150; each topology change waits this long
        // before the island solve starts, so a burst of changes leads to fewer solves.
        SolveDebounceMilliseconds = plugin.SyncedConfig(
            "1 Performance",
            "Solve Debounce Milliseconds",
            150,
            "Delay after topology changes before an island solve begins. Prevents repeated solves while a location streams in.",
            true
        );
        // A float in seconds, default 180; per the description, values below 30 on stationary
        // clients and below 120 on dedicated servers are raised, so 10 behaves as 30 or 120.
        ActiveAreaReconcileSeconds = plugin.SyncedConfig(
            "1 Performance",
            "Active Area Reconcile Seconds",
            180f,
            "Low-frequency stale-reference safety sweep. Zone changes, teleports and lifecycle events trigger immediate reconciliation; stationary clients are clamped to at least 30 seconds and dedicated servers to at least 120 seconds.",
            true
        );
        ProtectUnreadyZoneSupport = plugin.SyncedConfig(
            "1 Performance",
            "Protect Unready Zone Support",
            true,
            "Server-synchronized safety: hold the last valid structural support for an entire island while any required neighbouring zone is still loading. Protects mixed client-only FarLands setups and vanilla zone streaming; releases the hold after a fresh complete solve.",
            true
        );
        RequireInitialStableGraphBeforeReplace = plugin.SyncedConfig(
            "1 Performance",
            "Require Initial Stable Graph Before Replace",
            true,
            "Fast/VanillaFlexible: keep vanilla support active until the initial graph settles. FramePhysics instead holds prior support (or protects new nodes) until a complete result is available.",
            true
        );
        // Final flag false, as for the two pool limits that follow; 2048 is a count of retained
        // lists, not of nodes.
        MaximumPooledNodeLists = plugin.SyncedConfig(
            "1 Performance",
            "Maximum Pooled Node Lists",
            2048,
            "Maximum number of cleared per-node link/dependent lists retained for reuse after streaming or teleportation. Lower values release more memory; higher values reduce future allocations.",
            false
        );
        // A capacity, not a count: with the default 16, a list that grew to 64 entries is trimmed
        // to 16 before it goes back to the pool.
        MaximumRetainedNodeListCapacity = plugin.SyncedConfig(
            "1 Performance",
            "Maximum Retained Node List Capacity",
            16,
            "Maximum capacity retained by a pooled per-node list. Lists that grew larger are trimmed before returning to the pool.",
            false
        );
        MaximumPooledSpatialCellLists = plugin.SyncedConfig(
            "1 Performance",
            "Maximum Pooled Spatial Cell Lists",
            2048,
            "Maximum number of empty spatial-hash cell lists kept for reuse after leaving a large location.",
            false
        );

        // Added on each side of each collider's probe, so at the default 0.15 a box 2 m wide is
        // probed as 2.3 m.
        ContactPadding = plugin.SyncedConfig(
            "2 Contacts",
            "Support Probe Expansion",
            0.15f,
            "Per-collider expansion. Valheim uses 0.15 m on each side of the support probe.",
            true
        );
        // Physics.OverlapBoxNonAlloc never writes past its buffer's length, so a buffer of this
        // size, default 4096, caps how many colliders one probe can report.
        MaximumOverlapResults = plugin.SyncedConfig(
            "2 Contacts",
            "Maximum Overlap Results",
            4096,
            "Maximum cached Physics.OverlapBoxNonAlloc result capacity for extremely dense locations.",
            true
        );

        // Defaults to VanillaCompatible, which keeps the game's material values; the four Custom
        // multipliers that follow only apply when this is set to Custom.
        MaterialPreset = plugin.SyncedConfig(
            "3 Materials",
            "Material Balance Preset",
            MaterialBalancePreset.VanillaCompatible,
            "VanillaCompatible uses current game material values. Forgiving and Generous reduce structural losses. Custom uses the multipliers below.",
            true
        );
        CustomMaxSupportMultiplier = plugin.SyncedConfig(
            "3 Materials",
            "Custom Max Support Multiplier",
            1f,
            "Custom preset multiplier for material maximum support.",
            true
        );
        // Multiplies minimum support; lowering it is the forgiving direction, so 0.5 turns a
        // minimum of 10 into 5.
        CustomMinSupportMultiplier = plugin.SyncedConfig(
            "3 Materials",
            "Custom Minimum Support Multiplier",
            1f,
            "Custom preset multiplier for minimum support. Values below 1 are more forgiving.",
            true
        );
        // Scales horizontal loss per meter; 0.5 turns a loss of 10 per meter into 5.
        CustomHorizontalLossMultiplier = plugin.SyncedConfig(
            "3 Materials",
            "Custom Horizontal Loss Multiplier",
            1f,
            "Custom preset multiplier for horizontal loss. Values below 1 allow longer spans.",
            true
        );
        CustomVerticalLossMultiplier = plugin.SyncedConfig(
            "3 Materials",
            "Custom Vertical Loss Multiplier",
            1f,
            "Custom preset multiplier for vertical loss. Values below 1 allow taller structures.",
            true
        );

        ApplySupportToZdo = plugin.SyncedConfig(
            "4 Networking",
            "Write Support To ZDO",
            true,
            "The current ZDO owner writes committed support into Valheim's original support field for multiplayer synchronization.",
            true
        );
        // Works with the normalized epsilon below: for a material whose support range is 100, the
        // normalized threshold gives 0.25, which beats this default of 0.01, so smaller changes
        // are not written.
        NetworkWriteEpsilon = plugin.SyncedConfig(
            "4 Networking",
            "Network Absolute Write Epsilon",
            0.01f,
            "Absolute minimum support change required before writing a new ZDO value. The normalized epsilon below is also applied and the larger threshold wins.",
            true
        );
        // A fraction of the material's support range, not an absolute amount; changes that cross
        // the stability threshold are written regardless of either epsilon.
        NetworkNormalizedWriteEpsilon = plugin.SyncedConfig(
            "4 Networking",
            "Network Normalized Write Epsilon",
            0.0025f,
            "Minimum support change as a fraction of the material support range. 0.0025 equals 0.25 percent. Stability-threshold crossings are always written.",
            true
        );
        OwnershipRecheckSeconds = plugin.SyncedConfig(
            "4 Networking",
            "Ownership Recheck Seconds",
            15f,
            "How often the budgeted ownership maintenance sweep rechecks ZDO ownership. Structural changes still request immediate synchronization; lower values react faster but perform more ZNetView checks.",
            true
        );
        // An integer budget, default 32, for non-critical writes only; with 50 pending in one
        // frame, 32 go out and 18 are deferred, while threshold crossings bypass the budget.
        MaximumSupportZdoWritesPerFrame = plugin.SyncedConfig(
            "4 Networking",
            "Maximum Support ZDO Writes Per Frame",
            32,
            "Maximum non-critical support synchronization writes per frame. Stability-threshold crossings and ownership changes bypass this budget; excess non-critical updates are deferred without allocation.",
            true
        );
        // Off by default and effective only in Replace mode; the three entries that follow set its
        // stability delay, its post-fallback cooldown and its per-frame cap.
        ReleaseVanillaSupportCache = plugin.SyncedConfig(
            "4 Networking",
            "Release Vanilla Support Cache (Experimental)",
            false,
            "In Replace mode, release redundant vanilla support caches only after the node has remained stable for the configured delay. Cooldowns and per-frame limits prevent rebuild/allocation thrashing.",
            true
        );
        VanillaCacheReleaseStableSeconds = plugin.SyncedConfig(
            "4 Networking",
            "Vanilla Cache Release Stable Seconds",
            60f,
            "When experimental cache release is enabled, a node must remain solved and ready for this long before vanilla support caches may be released.",
            true
        );
        // Starts after any fallback to Vanilla for that node; at the default of 60, a node that
        // falls back waits at least 60 seconds before its caches can be released again.
        VanillaCacheReleaseFallbackCooldownSeconds = plugin.SyncedConfig(
            "4 Networking",
            "Vanilla Cache Release Fallback Cooldown Seconds",
            60f,
            "After any fallback to Vanilla, wait this long before releasing that node's vanilla caches again. Prevents allocation/rebuild thrashing.",
            true
        );
        MaximumVanillaCacheReleasesPerFrame = plugin.SyncedConfig(
            "4 Networking",
            "Maximum Vanilla Cache Releases Per Frame",
            16,
            "Maximum number of eligible vanilla support caches released in one frame. The operation is maintenance-only and disabled unless experimental cache release is enabled.",
            true
        );
        // Defaults to true; what the opened circuit breaker does depends on Model, since
        // FramePhysics holds prior support instead of switching to vanilla laws.
        FallbackToVanillaOnError = plugin.SyncedConfig(
            "4 Networking",
            "Fallback To Vanilla On Error",
            true,
            "Open a local session circuit breaker on processing errors. Fast/VanillaFlexible use vanilla fallback. FramePhysics holds prior support (new nodes are protected) until rebuild/reload; it does not switch structural laws after a failure.",
            true
        );

        // Final flag false here and for every diagnostics entry below; at the default Off, per the
        // description, the hot-path counters are also skipped, so Summary and Profiling add cost.
        Diagnostics = plugin.SyncedConfig(
            "9 Diagnostics",
            "Runtime Diagnostics Level",
            DiagnosticsLevel.Off,
            "Off: no periodic statistics and no hot-path diagnostic counters. Summary: compact graph and replacement statistics. Profiling: Summary plus direct UpdateSupport, WearNTearUpdater, GC and managed-memory measurements.",
            false
        );
        EnableInformationLogging = plugin.SyncedConfig(
            "9 Diagnostics",
            "Enable Information Logging",
            false,
            "Master switch for TelmeVia informational messages and statistics. Errors and safety warnings remain enabled. This does not suppress Valheim or other mods' Unity logs such as Placed or Spawned.",
            false
        );
        // Defaults to 0, so periodic reports stay off even when diagnostics and information
        // logging are both enabled, until a positive interval is set.
        StatsIntervalSeconds = plugin.SyncedConfig(
            "9 Diagnostics",
            "Statistics Interval Seconds",
            0f,
            "Local interval for graph statistics when diagnostics and information logging are enabled. Set to 0 to disable periodic reports.",
            false
        );
        // A raw support difference, default 15, used in Observe mode; its normalized counterpart
        // below uses a 0 to 1 scale instead.
        DifferenceWarning = plugin.SyncedConfig(
            "9 Diagnostics",
            "Difference Warning",
            15f,
            "Local raw Observe-mode support difference threshold used by verbose logging.",
            false
        );
        // Defaults to 0.2 on a 0 to 1 scale, so the check stays comparable across materials whose
        // raw support ranges differ.
        NormalizedDifferenceWarning = plugin.SyncedConfig(
            "9 Diagnostics",
            "Normalized Difference Warning",
            0.2f,
            "Local normalized support difference threshold used by verbose logging. Range 0-1.",
            false
        );
        VisualDifferenceThreshold = plugin.SyncedConfig(
            "9 Diagnostics",
            "Visual Difference Threshold",
            0.2f,
            "Local threshold for counting a visible integrity-color mismatch. Range 0-1.",
            false
        );
        // An integer, default 5, counting unique WearNTear elements, so a piece with several large
        // differences fills only one slot.
        TopDifferencesPerReport = plugin.SyncedConfig(
            "9 Diagnostics",
            "Top Differences Per Report",
            5,
            "Number of unique WearNTear elements included in the compact top-difference report. Range 0-20.",
            false
        );
        LogMaterialBreakdown = plugin.SyncedConfig(
            "9 Diagnostics",
            "Log Material Breakdown",
            true,
            "Log a compact current unique-node comparison summary per MaterialType in Observe mode.",
            false
        );
        // A sample filter, default 0.001: a change from 50.0 to 50.0005 in both vanilla and graph
        // support records nothing, while 50.0 to 50.002 in either one does.
        ComparisonChangeEpsilon = plugin.SyncedConfig(
            "9 Diagnostics",
            "Comparison Change Epsilon",
            0.001f,
            "Observe mode records a new diagnostic sample only when vanilla or graph support changes by at least this amount.",
            false
        );
        LogIdleStatistics = plugin.SyncedConfig(
            "9 Diagnostics",
            "Log Idle Statistics",
            false,
            "When disabled, unchanged idle reports are suppressed. A low-frequency heartbeat can still be emitted.",
            false
        );
        // The default of 0 suppresses heartbeats entirely; 600 would allow at most ten minutes
        // between idle heartbeats.
        IdleHeartbeatSeconds = plugin.SyncedConfig(
            "9 Diagnostics",
            "Idle Heartbeat Seconds",
            0f,
            "Maximum time between idle diagnostic heartbeats when idle logging is disabled. Set to 0 to suppress idle heartbeats entirely.",
            false
        );
        DetailedTimingDiagnostics = plugin.SyncedConfig(
            "9 Diagnostics",
            "Detailed Stage Timing",
            false,
            "When Runtime Diagnostics Level is Profiling, track maximum prepare, refresh, solve, reconciliation and network-sync step times.",
            false
        );
        VerboseLogging = plugin.SyncedConfig(
            "9 Diagnostics",
            "Verbose Logging",
            false,
            "Log large per-piece differences and additional graph details.",
            false
        );
    }

    /// <summary>
    /// Each property is set once in the constructor and, with a private setter, cannot be replaced
    /// from outside; callers keep the same ConfigEntry objects while their Value changes.
    /// </summary>
    internal ConfigEntry<StructuralModel> Model { get; private set; }
    internal ConfigEntry<float> FlexibleLossMultiplier { get; private set; }
    internal ConfigEntry<int> FrameMaximumBodies { get; private set; }
    internal ConfigEntry<int> FrameMaximumIterations { get; private set; }
    internal ConfigEntry<float> FrameMaximumMilliseconds { get; private set; }
    internal ConfigEntry<float> FrameStrengthMultiplier { get; private set; }
    internal ConfigEntry<float> FrameWeightMultiplier { get; private set; }
    internal ConfigEntry<bool> LockConfiguration { get; private set; }
    internal ConfigEntry<IntegrityMode> Mode { get; private set; }
    internal ConfigEntry<float> WorkBudgetMilliseconds { get; private set; }
    internal ConfigEntry<float> SpatialCellSize { get; private set; }
    internal ConfigEntry<int> MaximumIslandNodes { get; private set; }
    internal ConfigEntry<int> SolveDebounceMilliseconds { get; private set; }
    internal ConfigEntry<float> ActiveAreaReconcileSeconds { get; private set; }
    internal ConfigEntry<bool> ProtectUnreadyZoneSupport { get; private set; }
    internal ConfigEntry<bool> RequireInitialStableGraphBeforeReplace { get; private set; }
    internal ConfigEntry<int> MaximumPooledNodeLists { get; private set; }
    internal ConfigEntry<int> MaximumRetainedNodeListCapacity { get; private set; }
    internal ConfigEntry<int> MaximumPooledSpatialCellLists { get; private set; }
    internal ConfigEntry<float> ContactPadding { get; private set; }
    internal ConfigEntry<int> MaximumOverlapResults { get; private set; }
    internal ConfigEntry<MaterialBalancePreset> MaterialPreset { get; private set; }
    internal ConfigEntry<float> CustomMaxSupportMultiplier { get; private set; }
    internal ConfigEntry<float> CustomMinSupportMultiplier { get; private set; }
    internal ConfigEntry<float> CustomHorizontalLossMultiplier { get; private set; }
    internal ConfigEntry<float> CustomVerticalLossMultiplier { get; private set; }
    internal ConfigEntry<bool> ApplySupportToZdo { get; private set; }
    internal ConfigEntry<float> NetworkWriteEpsilon { get; private set; }
    internal ConfigEntry<float> NetworkNormalizedWriteEpsilon { get; private set; }
    internal ConfigEntry<float> OwnershipRecheckSeconds { get; private set; }
    internal ConfigEntry<int> MaximumSupportZdoWritesPerFrame { get; private set; }
    internal ConfigEntry<bool> ReleaseVanillaSupportCache { get; private set; }
    internal ConfigEntry<float> VanillaCacheReleaseStableSeconds { get; private set; }
    internal ConfigEntry<float> VanillaCacheReleaseFallbackCooldownSeconds { get; private set; }
    internal ConfigEntry<int> MaximumVanillaCacheReleasesPerFrame { get; private set; }
    internal ConfigEntry<bool> FallbackToVanillaOnError { get; private set; }
    internal ConfigEntry<DiagnosticsLevel> Diagnostics { get; private set; }
    internal ConfigEntry<bool> EnableInformationLogging { get; private set; }
    internal ConfigEntry<float> StatsIntervalSeconds { get; private set; }
    internal ConfigEntry<float> DifferenceWarning { get; private set; }
    internal ConfigEntry<float> NormalizedDifferenceWarning { get; private set; }
    internal ConfigEntry<float> VisualDifferenceThreshold { get; private set; }
    internal ConfigEntry<int> TopDifferencesPerReport { get; private set; }
    internal ConfigEntry<bool> LogMaterialBreakdown { get; private set; }
    internal ConfigEntry<float> ComparisonChangeEpsilon { get; private set; }
    internal ConfigEntry<bool> LogIdleStatistics { get; private set; }
    internal ConfigEntry<float> IdleHeartbeatSeconds { get; private set; }
    internal ConfigEntry<bool> DetailedTimingDiagnostics { get; private set; }
    internal ConfigEntry<bool> VerboseLogging { get; private set; }
}
