/*
 * Covers loading the plug-in and the world session. It checks that the cfg file is written with
 * every default, that each setting is registered for ServerSync with the right sync flag, and that
 * Harmony patches come and go with the Host. It also checks that HarmonyCompat skips a patch class
 * whose target is missing and that the session follows the game's singletons. Reflection lists the
 * config properties and reads IntegrityService's private node table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using TelmeVia.Config;
using TelmeVia.Runtime;
using Xunit;

namespace TelmeVia.Tests
{
    /// <summary>
    /// Loading the plug-in, and the world session that the game's singletons start and end.
    /// </summary>
    public sealed class LoadTests
    {
        /// <summary>
        /// Serves as a probe method: whether the plug-in still patches the game shows in its patch
        /// owners.
        /// </summary>
        private static readonly MethodInfo UpdateSupport = AccessTools.Method(typeof(WearNTear), "UpdateSupport");

        [Fact]
        public void ConfigurationFileGetsEveryDefaultAndKeepsWhatTheFileAlreadyHolds()
        {
            using Host host = new Host("[0 General]\nIntegrity Mode = Observe\n");
            // The Host constructor has already loaded the plug-in, so the file now holds the given
            // line plus the written defaults.
            string[] lines = File.ReadAllLines(host.ConfigFile);

            Assert.Equal(IntegrityMode.Observe, host.Settings.Mode.Value);
            Assert.Contains("Integrity Mode = Observe", lines);
            Assert.Contains("Structural Model = VanillaFlexible", lines);
            Assert.Contains("Release Vanilla Support Cache (Experimental) = false", lines);
            // BepInEx writes one "# Setting type:" line per entry, so the count must equal the
            // number of entry properties.
            Assert.Equal(SettingEntries(host.Settings).Count(), lines.Count(line => line.StartsWith("# Setting type:")));
        }

        [Fact]
        public void SettingsAreRegisteredForServerSyncWithTheirFlagAndTheLockingEntry()
        {
            using Host host = new Host();
            // Properties that must stay local; every other entry must be synchronized.
            string[] local =
            {
                "MaximumPooledNodeLists", "MaximumRetainedNodeListCapacity", "MaximumPooledSpatialCellLists",
                "Diagnostics", "EnableInformationLogging", "StatsIntervalSeconds", "DifferenceWarning",
                "NormalizedDifferenceWarning", "VisualDifferenceThreshold", "TopDifferencesPerReport",
                "LogMaterialBreakdown", "ComparisonChangeEpsilon", "LogIdleStatistics", "IdleHeartbeatSeconds",
                "DetailedTimingDiagnostics", "VerboseLogging"
            };

            foreach (KeyValuePair<string, ConfigEntryBase> setting in SettingEntries(host.Settings))
            {
                // Single fails if an entry is registered twice or not at all.
                OwnConfigEntryBase synced = Launch.ConfigSync.ConfigEntries.Single(entry => entry.BaseConfig == setting.Value);
                // SynchronizedConfig must be true exactly when the name is missing from the local
                // list.
                Assert.True(synced.SynchronizedConfig != local.Contains(setting.Key), setting.Key);
            }
            Assert.Same(host.Settings.LockConfiguration, Launch.ConfigSync.LockingConfigEntry.BaseConfig);
        }

        [Fact]
        public void GameMethodsArePatchedAndUnloadingThePluginRemovesThePatches()
        {
            // No using here: the Host is disposed partway through so the patches can be checked
            // afterwards.
            Host host = new Host();
            Assert.Contains(Launch.PluginGuid, Harmony.GetPatchInfo(UpdateSupport).Owners);

            host.Dispose();
            HarmonyLib.Patches left = Harmony.GetPatchInfo(UpdateSupport);
            // GetPatchInfo can return null once no patches remain on the method.
            Assert.True(left == null || !left.Owners.Contains(Launch.PluginGuid));
        }

        [Fact]
        public void PatchClassWithMissingTargetIsSkippedWithAnErrorWhileTheOthersApply()
        {
            // A separate Harmony id lets the finally block remove only this test's patches.
            Harmony harmony = new Harmony("telmevia.tests.compat");
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                // Patches this test assembly, which holds both nested patch classes below.
                HarmonyCompat.PatchAssembly(harmony, typeof(LoadTests).Assembly, new ManualLogSource("test"));
                Assert.Contains("Skipped incompatible Harmony patch class " + typeof(MissingTargetPatch).FullName, log.ToString());
                // The class with a present target is still applied despite the skipped one.
                Assert.Contains(harmony.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(WearNTear), "OnPlaced")).Owners);
            }
            finally
            {
                // Restores the console and removes the patches so later tests see the unpatched
                // method.
                harmony.UnpatchAll(harmony.Id);
                Console.SetOut(console);
            }
        }

        [Fact]
        public void WorldSessionStartsWithTheSceneRegistersExistingPiecesAndEndsWhenTheWorldUnloads()
        {
            using Host host = new Host();
            host.Run("ground 0", "piece cloud Wood 0 10 0 1 1 1");
            // Pieces placed before LoadWorld do not start a session.
            Assert.False(Launch.WorldSessionActive);

            host.World.LoadWorld();
            Assert.True(Launch.WorldSessionActive);
            host.World.Settle();
            // The session picks up the floating cloud placed before load and solves it to 0.
            Assert.Equal(0f, host.World.Support("cloud"));

            UnityEngine.Object.Destroy(host.World.Scene);
            host.World.RunFrames(1);
            // Destroying the scene ends the session after one frame and empties the node table.
            Assert.False(Launch.WorldSessionActive);
            Assert.Empty(Nodes(Launch.Integrity));
        }

        [Fact]
        public void WorldSessionBeginsOnTheNextUpdateOnceEverySingletonExists()
        {
            using Host host = new Host();
            host.World.LoadWorld();
            // Without ZoneSystem the session must not begin.
            UnityEngine.Object.Destroy(ZoneSystem.instance);
            host.World.RunFrames(1);
            Assert.False(Launch.WorldSessionActive);

            UnityEngine.GameObject zoneSystem = new UnityEngine.GameObject("_ZoneSystem");
            zoneSystem.AddComponent<ZoneSystem>();
            // A new ZoneSystem is enough for the session to begin on the next frame.
            host.World.RunFrames(1);
            Assert.True(Launch.WorldSessionActive);
            UnityEngine.Object.Destroy(zoneSystem);
        }

        private static IEnumerable<KeyValuePair<string, ConfigEntryBase>> SettingEntries(BetterBuildConfig settings)
        {
            // Only non-public instance properties whose value is a ConfigEntryBase count as
            // settings; their names match the local list above.
            foreach (PropertyInfo property in typeof(BetterBuildConfig).GetProperties(BindingFlags.Instance | BindingFlags.NonPublic))
                if (property.GetValue(settings) is ConfigEntryBase entry) yield return new KeyValuePair<string, ConfigEntryBase>(property.Name, entry);
        }

        private static System.Collections.IDictionary Nodes(IntegrityService integrity)
        {
            return (System.Collections.IDictionary)typeof(IntegrityService).GetField("nodes", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(integrity);
        }

        /// <summary>
        /// The target method does not exist, so HarmonyCompat must skip this class.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "NoSuchMethod")]
        private static class MissingTargetPatch
        {
            private static void Postfix() { }
        }

        [HarmonyPatch(typeof(WearNTear), "OnPlaced")]
        private static class PresentTargetPatch
        {
            private static void Postfix() { }
        }
    }
}
