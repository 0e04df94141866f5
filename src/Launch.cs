/*
 * Runs as the BepInEx plugin entry point and owns the lifetime of the integrity runtime. Awake
 * builds the settings and computes the static mode and logging flags. It then initializes the
 * WearNTear access layer, material profiles and IntegrityService, falling back to Vanilla mode
 * with no service if any of them throws. After that it wires config events and applies Harmony
 * patches. Each frame, Update starts a world session once the ZNetScene, ZDOMan and ZoneSystem
 * singletons all exist, ticks the service while they do, and resets it when any disappears.
 * OnDestroy undoes all of this.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using TelmeVia.Config;
using TelmeVia.Runtime;
using HarmonyLib;
using ServerSync;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelmeVia
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class Launch : BaseUnityPlugin
    {
        public const string PluginGuid = "brivovel.beldevio.TelmeVia";
        public const string PluginName = "TelmeVia";
        public const string PluginVersion = "0.1.1";

        /// <summary>
        /// Settings registered here are shared through ServerSync. Because the minimum required
        /// version equals the current one, a peer reporting an older plugin version is not
        /// accepted.
        /// </summary>
        internal static readonly ConfigSync ConfigSync = new ConfigSync(PluginGuid)
        {
            DisplayName = PluginName,
            CurrentVersion = PluginVersion,
            MinimumRequiredVersion = PluginVersion
        };

        /// <summary>
        /// Harmony instance keyed by the plugin GUID. UnpatchSelf in OnDestroy removes only the
        /// patches made under this id.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PluginGuid);
        /// <summary>
        /// Static handles are published in Awake so other runtime code can reach the plugin, and
        /// all three are cleared in OnDestroy.
        /// </summary>
        internal static Launch Instance;
        internal static Harmony Harmony;
        /// <summary>
        /// Null when validation in Awake failed, and again after teardown. Update and every handler
        /// check for null before use.
        /// </summary>
        internal static IntegrityService Integrity;
        /// <summary>
        /// Per-instance flag, true between BeginWorldSession and EndWorldSession.
        /// </summary>
        private bool worldSessionActive;
        internal static IntegrityMode RuntimeMode { get; private set; }
        internal static DiagnosticsLevel RuntimeDiagnostics { get; private set; }
        internal static bool InformationLoggingEnabled { get; private set; }
        /// <summary>
        /// Becomes false when Awake's validation throws. RefreshRuntimeFlags then forces Vanilla
        /// regardless of the configured mode.
        /// </summary>
        internal static bool RuntimeApiCompatible { get; private set; }
        /// <summary>
        /// Both derived flags also require information logging, e.g. Diagnostics=Profiling with
        /// logging off yields false for both. With logging on, Profiling enables both, while any
        /// other non-Off level enables only statistics.
        /// </summary>
        internal static bool RuntimeStatisticsEnabled => InformationLoggingEnabled && RuntimeDiagnostics != DiagnosticsLevel.Off;
        internal static bool ProfilingEnabled => InformationLoggingEnabled && RuntimeDiagnostics == DiagnosticsLevel.Profiling;

        internal BetterBuildConfig Settings { get; private set; }
        internal static bool WorldSessionActive => Instance != null && Instance.worldSessionActive;

        /// <summary>
        /// Binds the entry in the plugin's config file and registers it with ConfigSync.
        /// synchronizedSetting decides whether the server's value overrides the local one. The
        /// returned value is the local ConfigEntry that callers read and subscribe to.
        /// </summary>
        internal ConfigEntry<T> SyncedConfig<T>(string section, string key, T defaultValue, string description, bool synchronizedSetting)
        {
            ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, new ConfigDescription(description));
            SyncedConfigEntry<T> synced = ConfigSync.AddConfigEntry(entry);
            synced.SynchronizedConfig = synchronizedSetting;
            return entry;
        }

        internal static void LogInfo(object message)
        {
            // Information messages are dropped while logging is off. Before Awake or after
            // OnDestroy, Instance is null and messages go to Unity's log with the plugin name as a
            // prefix.
            if (!InformationLoggingEnabled) return;
            if (Instance != null) Instance.Logger.LogInfo(message);
            else UnityEngine.Debug.Log("[" + PluginName + "] " + message);
        }

        internal static void LogWarning(object message)
        {
            // Warnings and errors are never gated by the logging setting.
            if (Instance != null) Instance.Logger.LogWarning(message);
            else UnityEngine.Debug.LogWarning("[" + PluginName + "] " + message);
        }

        internal static void LogError(object message)
        {
            if (Instance != null) Instance.Logger.LogError(message);
            else UnityEngine.Debug.LogError("[" + PluginName + "] " + message);
        }

        private void Awake()
        {
            Instance = this;
            Harmony = harmony;
            // Settings must exist before RefreshRuntimeFlags runs, because a null Settings reports
            // Vanilla, Off and no logging.
            Settings = new BetterBuildConfig(this);
            // Compatibility is assumed so the first refresh reads the configured mode. The catch
            // below clears it if validation fails.
            RuntimeApiCompatible = true;
            RefreshRuntimeFlags();
            // Registers the lock setting with ConfigSync, which uses it to decide whether the
            // server's synchronized values are enforced on clients.
            ConfigSync.AddLockingConfigEntry(Settings.LockConfiguration);
            // If any of the three initializers throws, the service is dropped and the flags are
            // refreshed so RuntimeMode falls back to Vanilla. Loading continues, and the patches
            // below are still applied.
            try
            {
                WearNTearAccess.Initialize(Logger, Settings);
                MaterialProfiles.Initialize(Settings);
                Integrity = new IntegrityService(Logger, Settings);
            }
            catch (Exception exception)
            {
                RuntimeApiCompatible = false;
                Integrity = null;
                RefreshRuntimeFlags();
                Logger.LogError("TelmeVia disabled its structural replacement because the current Valheim WearNTear API contract could not be validated. Vanilla support remains active. " + exception);
            }
            // Events are subscribed even when Integrity is null, since diagnostic changes still
            // refresh the static flags.
            SubscribeConfigEvents();
            HarmonyCompat.PatchAssembly(harmony, typeof(Launch).Assembly, Logger);
            LogInfo("TelmeVia " + PluginVersion + " loaded. Mode=" + RuntimeMode + ", diagnostics=" + RuntimeDiagnostics + ".");
            // RuntimeMode already reflects the validation result here, so a failed check never
            // logs the replacement warning.
            if (RuntimeMode == IntegrityMode.Replace)
            {
                Logger.LogWarning("Integrity replacement is active with safety arming and a session circuit breaker. Test on a copied world first. Vanilla support cache release is " + (Settings.ReleaseVanillaSupportCache.Value ? "ENABLED." : "disabled."));
            }
            else
            {
                LogInfo("Plugin loaded. Integrity runtime will remain dormant until a world is active.");
            }
        }

        private void Update()
        {
            // Without a service there is nothing to start or tick. worldSessionActive only becomes
            // true through BeginWorldSession, which needs a service.
            if (Integrity == null) return;
            // Losing any of the three world singletons ends the session. The next frame in which
            // all three exist starts a new one.
            if (!IsWorldRuntimeReady())
            {
                if (worldSessionActive) EndWorldSession();
                return;
            }

            if (!worldSessionActive) BeginWorldSession();
            // The tick uses real time since startup, which keeps advancing regardless of the
            // game's time scale.
            Integrity.Tick(Time.realtimeSinceStartup);
        }

        /// <summary>
        /// Lets a caller start the session as soon as the scene wakes instead of waiting for the
        /// next Update. It does nothing while Instance is null.
        /// </summary>
        internal static void NotifyZNetSceneAwake()
        {
            if (Instance != null) Instance.TryBeginWorldSession();
        }

        private void TryBeginWorldSession()
        {
            // Applies the same readiness and not-yet-active checks as Update, so a session is not
            // begun twice.
            if (Integrity != null && !worldSessionActive && IsWorldRuntimeReady())
            {
                BeginWorldSession();
            }
        }

        private void BeginWorldSession()
        {
            if (Integrity == null) return;
            worldSessionActive = true;
            Integrity.BeginWorldSession(Time.realtimeSinceStartup);
            // Existing WearNTear instances are registered only outside Vanilla mode. In Vanilla
            // the session still begins but stays empty.
            if (RuntimeMode != IntegrityMode.Vanilla)
            {
                Integrity.RegisterExistingInstances();
            }
            if (InformationLoggingEnabled)
            {
                // The count is the size of the game's list of all WearNTear instances, not the
                // number registered, so it is reported even in Vanilla mode.
                Logger.LogInfo("Integrity world session started. Mode=" + RuntimeMode + ", discovered=" + WearNTear.GetAllInstances().Count + ".");
            }
        }

        private void EndWorldSession()
        {
            worldSessionActive = false;
            if (Integrity != null) Integrity.Reset();
        }

        private static bool IsWorldRuntimeReady()
        {
            // All three singletons must exist at the same time for the world to count as ready.
            return ZNetScene.instance != null && ZDOMan.instance != null && ZoneSystem.instance != null;
        }

        private void OnDestroy()
        {
            UnsubscribeConfigEvents();
            // The session is ended and the service reset before unpatching. The second Reset runs
            // unconditionally, so a service that never had an active session is cleared too.
            if (worldSessionActive && Integrity != null) EndWorldSession();
            if (Harmony != null) Harmony.UnpatchSelf();
            if (Integrity != null) Integrity.Reset();
            // Statics are cleared last so that logging during teardown can still reach this
            // plugin's logger.
            Integrity = null;
            Harmony = null;
            Instance = null;
        }

        /// <summary>
        /// There are three groups: graph settings rebuild the session, runtime settings only mark
        /// options dirty, and diagnostic settings refresh the logging flags. A new setting must be
        /// added here and in UnsubscribeConfigEvents with the same handler, or the handler stays
        /// attached after destruction.
        /// </summary>
        private void SubscribeConfigEvents()
        {
            Settings.Mode.SettingChanged += OnGraphConfigChanged;
            Settings.Model.SettingChanged += OnGraphConfigChanged;
            Settings.FlexibleLossMultiplier.SettingChanged += OnGraphConfigChanged;
            Settings.SpatialCellSize.SettingChanged += OnGraphConfigChanged;
            Settings.ContactPadding.SettingChanged += OnGraphConfigChanged;
            Settings.MaximumOverlapResults.SettingChanged += OnGraphConfigChanged;
            Settings.MaximumIslandNodes.SettingChanged += OnGraphConfigChanged;
            Settings.SolveDebounceMilliseconds.SettingChanged += OnGraphConfigChanged;
            Settings.MaterialPreset.SettingChanged += OnGraphConfigChanged;
            Settings.CustomMaxSupportMultiplier.SettingChanged += OnGraphConfigChanged;
            Settings.CustomMinSupportMultiplier.SettingChanged += OnGraphConfigChanged;
            Settings.CustomHorizontalLossMultiplier.SettingChanged += OnGraphConfigChanged;
            Settings.CustomVerticalLossMultiplier.SettingChanged += OnGraphConfigChanged;
            Settings.WorkBudgetMilliseconds.SettingChanged += OnRuntimeConfigChanged;
            Settings.ActiveAreaReconcileSeconds.SettingChanged += OnRuntimeConfigChanged;
            Settings.ProtectUnreadyZoneSupport.SettingChanged += OnRuntimeConfigChanged;
            Settings.RequireInitialStableGraphBeforeReplace.SettingChanged += OnRuntimeConfigChanged;
            Settings.MaximumPooledNodeLists.SettingChanged += OnRuntimeConfigChanged;
            Settings.MaximumRetainedNodeListCapacity.SettingChanged += OnRuntimeConfigChanged;
            Settings.MaximumPooledSpatialCellLists.SettingChanged += OnRuntimeConfigChanged;
            Settings.ApplySupportToZdo.SettingChanged += OnRuntimeConfigChanged;
            Settings.NetworkWriteEpsilon.SettingChanged += OnRuntimeConfigChanged;
            Settings.NetworkNormalizedWriteEpsilon.SettingChanged += OnRuntimeConfigChanged;
            Settings.OwnershipRecheckSeconds.SettingChanged += OnRuntimeConfigChanged;
            Settings.MaximumSupportZdoWritesPerFrame.SettingChanged += OnRuntimeConfigChanged;
            Settings.ReleaseVanillaSupportCache.SettingChanged += OnRuntimeConfigChanged;
            Settings.VanillaCacheReleaseStableSeconds.SettingChanged += OnRuntimeConfigChanged;
            Settings.VanillaCacheReleaseFallbackCooldownSeconds.SettingChanged += OnRuntimeConfigChanged;
            Settings.MaximumVanillaCacheReleasesPerFrame.SettingChanged += OnRuntimeConfigChanged;
            Settings.Diagnostics.SettingChanged += OnDiagnosticConfigChanged;
            Settings.EnableInformationLogging.SettingChanged += OnDiagnosticConfigChanged;
            Settings.DetailedTimingDiagnostics.SettingChanged += OnDiagnosticConfigChanged;
        }

        private void UnsubscribeConfigEvents()
        {
            // Settings is null only if Awake never constructed it, and then there is nothing to
            // detach.
            if (Settings == null) return;
            Settings.Mode.SettingChanged -= OnGraphConfigChanged;
            Settings.Model.SettingChanged -= OnGraphConfigChanged;
            Settings.FlexibleLossMultiplier.SettingChanged -= OnGraphConfigChanged;
            Settings.SpatialCellSize.SettingChanged -= OnGraphConfigChanged;
            Settings.ContactPadding.SettingChanged -= OnGraphConfigChanged;
            Settings.MaximumOverlapResults.SettingChanged -= OnGraphConfigChanged;
            Settings.MaximumIslandNodes.SettingChanged -= OnGraphConfigChanged;
            Settings.SolveDebounceMilliseconds.SettingChanged -= OnGraphConfigChanged;
            Settings.MaterialPreset.SettingChanged -= OnGraphConfigChanged;
            Settings.CustomMaxSupportMultiplier.SettingChanged -= OnGraphConfigChanged;
            Settings.CustomMinSupportMultiplier.SettingChanged -= OnGraphConfigChanged;
            Settings.CustomHorizontalLossMultiplier.SettingChanged -= OnGraphConfigChanged;
            Settings.CustomVerticalLossMultiplier.SettingChanged -= OnGraphConfigChanged;
            Settings.WorkBudgetMilliseconds.SettingChanged -= OnRuntimeConfigChanged;
            Settings.ActiveAreaReconcileSeconds.SettingChanged -= OnRuntimeConfigChanged;
            Settings.ProtectUnreadyZoneSupport.SettingChanged -= OnRuntimeConfigChanged;
            Settings.RequireInitialStableGraphBeforeReplace.SettingChanged -= OnRuntimeConfigChanged;
            Settings.MaximumPooledNodeLists.SettingChanged -= OnRuntimeConfigChanged;
            Settings.MaximumRetainedNodeListCapacity.SettingChanged -= OnRuntimeConfigChanged;
            Settings.MaximumPooledSpatialCellLists.SettingChanged -= OnRuntimeConfigChanged;
            Settings.ApplySupportToZdo.SettingChanged -= OnRuntimeConfigChanged;
            Settings.NetworkWriteEpsilon.SettingChanged -= OnRuntimeConfigChanged;
            Settings.NetworkNormalizedWriteEpsilon.SettingChanged -= OnRuntimeConfigChanged;
            Settings.OwnershipRecheckSeconds.SettingChanged -= OnRuntimeConfigChanged;
            Settings.MaximumSupportZdoWritesPerFrame.SettingChanged -= OnRuntimeConfigChanged;
            Settings.ReleaseVanillaSupportCache.SettingChanged -= OnRuntimeConfigChanged;
            Settings.VanillaCacheReleaseStableSeconds.SettingChanged -= OnRuntimeConfigChanged;
            Settings.VanillaCacheReleaseFallbackCooldownSeconds.SettingChanged -= OnRuntimeConfigChanged;
            Settings.MaximumVanillaCacheReleasesPerFrame.SettingChanged -= OnRuntimeConfigChanged;
            Settings.Diagnostics.SettingChanged -= OnDiagnosticConfigChanged;
            Settings.EnableInformationLogging.SettingChanged -= OnDiagnosticConfigChanged;
            Settings.DetailedTimingDiagnostics.SettingChanged -= OnDiagnosticConfigChanged;
        }

        private void OnGraphConfigChanged(object sender, EventArgs eventArgs)
        {
            // Mode is one of the settings routed here, so the flags are refreshed first. Outside a
            // session only the flags change.
            RefreshRuntimeFlags();
            if (Integrity == null || !worldSessionActive) return;
            Integrity.MarkRuntimeOptionsDirty();
            LogInfo("Integrity configuration changed. Rebuilding graph. Mode=" + RuntimeMode + ".");
            // Restarts the session in place with the new settings, then registers existing pieces
            // again unless the new mode is Vanilla.
            Integrity.BeginWorldSession(Time.realtimeSinceStartup);
            if (RuntimeMode != IntegrityMode.Vanilla)
            {
                Integrity.RegisterExistingInstances();
            }
        }

        private void OnRuntimeConfigChanged(object sender, EventArgs eventArgs)
        {
            // There is no rebuild and no session check: the service is only told that its options
            // changed, even outside a session.
            if (Integrity != null) Integrity.MarkRuntimeOptionsDirty();
        }

        private void OnDiagnosticConfigChanged(object sender, EventArgs eventArgs)
        {
            RefreshRuntimeFlags();
            // The flags are refreshed before the service re-reads its diagnostic mode, so any
            // static flags it reads are already current.
            if (Integrity != null) Integrity.RefreshDiagnosticMode();
        }

        private void RefreshRuntimeFlags()
        {
            // A null Settings yields the quietest state: Vanilla mode, diagnostics off and no
            // information logging.
            if (Settings == null)
            {
                RuntimeMode = IntegrityMode.Vanilla;
                RuntimeDiagnostics = DiagnosticsLevel.Off;
                InformationLoggingEnabled = false;
                return;
            }

            // Example: Mode=Replace with RuntimeApiCompatible false gives RuntimeMode=Vanilla,
            // while diagnostics and logging still follow the config.
            RuntimeMode = RuntimeApiCompatible ? Settings.Mode.Value : IntegrityMode.Vanilla;
            RuntimeDiagnostics = Settings.Diagnostics.Value;
            InformationLoggingEnabled = Settings.EnableInformationLogging.Value;
        }
    }
}
