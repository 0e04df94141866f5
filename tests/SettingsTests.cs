/*
 * Each test builds a Host from a settings text made of numbered section headers and key lines,
 * runs scripted world commands, and reads the solved support of named pieces. Solve gives each
 * structural model and loss multiplier its own short-lived Host over BracedWorld, so results can
 * be compared across runs. The other tests change a setting on a world that is already running and
 * call Settle again, showing the new value is used. The last test reads the spatial cell count
 * back out of the statistics text in the log.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TelmeVia.Config;
using Xunit;

namespace TelmeVia.Tests
{
    /// <summary>
    /// The structural model, the Flexible Loss Multiplier and settings changed before or while a
    /// world runs.
    /// </summary>
    public sealed class SettingsTests
    {
        /// <summary>
        /// A span held by posts on opposite sides, and an arm that leans on one post only.
        /// </summary>
        private static readonly string[] BracedWorld =
        {
            "ground 0",
            "piece left Wood 0 1 0 0.4 2 0.4",
            "piece right Wood 4 1 0 0.4 2 0.4",
            "piece span Wood 2 2.1 0 4.4 0.2 0.2",
            "piece arm Wood 6 2.1 0 3.6 0.2 0.2",
            "settle"
        };

        /// <summary>
        /// Each call creates and disposes its own Host, so two calls share no world state and their
        /// results can be compared directly.
        /// </summary>
        private static (float Span, float Arm) Solve(string model, string lossMultiplier)
        {
            using Host host = new Host("[0 General]\nStructural Model = " + model +
                                       "\n[3 Materials]\nFlexible Loss Multiplier = " + lossMultiplier + "\n");
            // BracedWorld ends with "settle", so the returned values are read from a settled
            // world.
            host.Run(BracedWorld);
            // Returns the span's and the arm's support in that order, matching the tuple's field
            // names.
            return (host.World.Support("span"), host.World.Support("arm"));
        }

        [Fact]
        public void BracingBetweenOppositeSupportsCountsUnderVanillaFlexibleOnly()
        {
            (float Span, float Arm) fast = Solve("Fast", "1");
            (float Span, float Arm) flexible = Solve("VanillaFlexible", "1");

            // The span must gain more than one point under VanillaFlexible. The arm, which rests
            // on one post only, must match Fast to two decimal places.
            Assert.True(flexible.Span > fast.Span + 1f, flexible.Span + " against " + fast.Span);
            Assert.Equal(fast.Arm, flexible.Arm, 2);
        }

        [Fact]
        public void FlexibleLossMultiplierScalesLossUnderVanillaFlexibleOnly()
        {
            // Halving the multiplier must raise the arm's support by more than one point under
            // VanillaFlexible, and must leave it unchanged under Fast.
            Assert.True(Solve("VanillaFlexible", "0.5").Arm > Solve("VanillaFlexible", "1").Arm + 1f);
            Assert.Equal(Solve("Fast", "1").Arm, Solve("Fast", "0.5").Arm, 2);
        }

        [Fact]
        public void ModelAndLossMultiplierChangedWhileTheWorldRunsRebuildTheGraph()
        {
            using Host host = new Host("[0 General]\nStructural Model = Fast\n[3 Materials]\nFlexible Loss Multiplier = 1\n");
            host.Run(BracedWorld);
            float fastSpan = host.World.Support("span");
            float arm = host.World.Support("arm");

            // Settle after each change is what brings the new value into the graph; the assertions
            // compare against support read before the change.
            host.Settings.Model.Value = StructuralModel.VanillaFlexible;
            host.World.Settle();
            Assert.True(host.World.Support("span") > fastSpan + 1f);

            host.Settings.FlexibleLossMultiplier.Value = 0.5f;
            host.World.Settle();
            Assert.True(host.World.Support("arm") > arm + 1f);
        }

        [Fact]
        public void UnreadyZoneProtectionSwitchedOnWhileTheWorldRunsHoldsSupport()
        {
            using Host host = new Host("[1 Performance]\nProtect Unready Zone Support = false\n");
            host.Run(BracedWorld);
            // The zone at the origin is put into the loading set before the protection is switched
            // on, so the setting only takes effect at runtime.
            host.World.Scene.LoadingZones.Add(ZoneSystem.GetZone(UnityEngine.Vector3.zero));

            host.Settings.ProtectUnreadyZoneSupport.Value = true;
            host.Run("remove left", "remove right", "settle");
            // Both posts have been removed, so the span stays above 10 only because its support is
            // held.
            Assert.True(host.World.Support("span") > 10f);
        }

        [Fact]
        public void ModeChosenBeforeTheWorldLoadsIsTheModeTheWorldRunsIn()
        {
            using Host host = new Host();
            // The mode is set before Run loads any piece, so the whole world runs in Vanilla.
            host.Settings.Mode.Value = IntegrityMode.Vanilla;
            host.Run("ground 0", "piece cloud Wood 0 10 0 1 1 1", "settle");

            // The cloud floats ten units up with nothing beneath it, yet it keeps 100 here.
            Assert.Equal(100f, host.World.Support("cloud"));
        }

        [Fact]
        public void SpatialCellSizeChangeTakesEffectWhenTheGraphIsRebuilt()
        {
            using Host host = new Host("[9 Diagnostics]\nRuntime Diagnostics Level = Summary\nEnable Information Logging = true\nStatistics Interval Seconds = 0.5\nLog Idle Statistics = true\n");
            host.Run("ground 0", "piece long Wood 0 1 0 40 2 0.4", "settle");
            // The piece is 40 long, so at the starting cell size it covers several cells; this
            // count is the baseline.
            int smallCells = LastSpatialCellCount(host.Log);

            // Larger cells mean fewer of them, once Settle rebuilds the graph.
            host.Settings.SpatialCellSize.Value = 64f;
            host.World.Settle();
            Assert.True(LastSpatialCellCount(host.Log) < smallCells);
        }

        private static int LastSpatialCellCount(string log)
        {
            // The log holds repeated statistics lines, so the last match is the current one. The
            // group captures the first number after the equals sign, the cell count. If there is
            // no match, Last throws InvalidOperationException.
            return int.Parse(Regex.Matches(log, @"spatial\(cells/pool/discarded/owners\)=(\d+)").Last().Groups[1].Value);
        }
    }
}
