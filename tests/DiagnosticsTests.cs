/*
 * Checks the plug-in's statistics reports, its overlap circuit breaker and its release of the
 * game's support caches. Each test builds a Host from cfg text, drives the world with script lines
 * and frame steps, and then reads either the captured console log or the game's pieces. Reports
 * and breaker openings are counted with regular expressions over the log. A piece's cache counts
 * as released when reflection finds its private m_colliders field null.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TelmeVia.Config;
using TelmeVia.Runtime;
using Xunit;

namespace TelmeVia.Tests
{
    /// <summary>
    /// Statistics reports, the session circuit breaker and the release of the game's caches.
    /// </summary>
    public sealed class DiagnosticsTests
    {
        /// <summary>
        /// Turns on information logging with a 0.5-second interval but sets no level; tests append
        /// a level line, or leave the default, which produces no reports.
        /// </summary>
        private const string Statistics = "[9 Diagnostics]\nEnable Information Logging = true\nStatistics Interval Seconds = 0.5\n";

        /// <summary>
        /// Reads the game's private collider cache on WearNTear; Released treats a null value as a
        /// released cache.
        /// </summary>
        private static readonly FieldInfo GameColliders = typeof(WearNTear).GetField("m_colliders", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// With idle logging off and no heartbeat, a world holding only ground reports exactly
        /// once. Idle logging gives 9 to 11 reports over 300 frames, and a 2-second heartbeat gives
        /// 2 or 3.
        /// </summary>
        [Theory]
        [InlineData("false", "0", 1, 1)]
        [InlineData("true", "0", 9, 11)]
        [InlineData("false", "2", 2, 3)]
        public void SummaryReportsAtTheIntervalAndIdleReportsOnlyWhenAskedFor(string logIdle, string heartbeat, int least, int most)
        {
            using Host host = new Host(Statistics + "Runtime Diagnostics Level = Summary\nLog Idle Statistics = " + logIdle +
                                       "\nIdle Heartbeat Seconds = " + heartbeat + "\n");
            // The ground exists before LoadWorld, so the session starts with no pieces and every
            // later report is an idle one.
            host.Run("ground 0");
            host.World.LoadWorld();
            host.World.RunFrames(300);

            Assert.InRange(Regex.Matches(host.Log, "BetterBuild stats:").Count, least, most);
        }

        [Fact]
        public void ProfilingAddsUpdateSupportAndUpdaterTimings()
        {
            using Host host = new Host(Statistics + "Runtime Diagnostics Level = Profiling\n");
            host.Run("ground 0", "piece post Wood 0 1 0 0.4 2 0.4", "settle");

            // Both counts must be nonzero, and the lookup timing must come before the wearUpdater
            // timing in the log.
            Assert.Matches(@"profiler lookup=[1-9]\d* calls/.*wearUpdater=[1-9]\d* calls/", host.Log);
        }

        [Fact]
        public void DiagnosticsSwitchedOnWhileTheWorldRunsStartsTheReports()
        {
            using Host host = new Host(Statistics);
            host.Run("ground 0", "piece post Wood 0 1 0 0.4 2 0.4", "settle");
            // Without a level line the default level writes no report, even after settling.
            Assert.DoesNotContain("BetterBuild stats:", host.Log);

            // The level changes on the live entry with no reload, and a report must appear within
            // 60 frames.
            host.Settings.Diagnostics.Value = DiagnosticsLevel.Summary;
            host.World.RunFrames(60);
            Assert.Contains("BetterBuild stats:", host.Log);
        }

        /// <summary>
        /// More pieces on one spot than the overlap buffer may hold.
        /// </summary>
        [Fact]
        public void SaturatedOverlapBufferOpensTheBreakerOnceAndLeavesSupportToTheGame()
        {
            using Host host = new Host("[2 Contacts]\nMaximum Overlap Results = 128\n");
            // The cloud floats well away from the stack, so only the breaker's outcome decides its
            // support.
            host.Run("ground 0", "piece cloud Wood 10 10 0 1 1 1");
            // 130 pieces on one spot, two more than the 128-result buffer.
            for (int index = 0; index < 130; index++) host.Run("piece stack" + index + " Wood 0 0.5 0 1 1 1");
            host.Run("settle");

            Assert.Contains("Integrity processing failed for node", host.Log);
            Assert.Contains("Structural overlap buffer saturated at 128 results", host.Log);
            // Single fails if later frames reopen the breaker, so it must open only once.
            Assert.Single(Regex.Matches(host.Log, "Replacement circuit breaker opened"));
            // Once the breaker is open, a floating piece that the plug-in would set to 0 keeps
            // 100.
            Assert.Equal(100f, host.World.Support("cloud"));
        }

        [Fact]
        public void GameCachesAreReleasedAfterTheStableDelayWithinTheFrameCapAndNotDuringTheFallbackCooldown()
        {
            // Without the zone protection's hold, a piece with pending work falls back to the game.
            using Host host = new Host("[1 Performance]\nProtect Unready Zone Support = false\n" +
                                       "[4 Networking]\nRelease Vanilla Support Cache (Experimental) = true\n" +
                                       "Vanilla Cache Release Stable Seconds = 5\nVanilla Cache Release Fallback Cooldown Seconds = 15\n" +
                                       "Maximum Vanilla Cache Releases Per Frame = 1\n");
            // The game's accessors keep the settings of the first plug-in loaded in this process.
            BetterBuildConfig accessSettings = (BetterBuildConfig)typeof(WearNTearAccess).GetField("config", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            accessSettings.ReleaseVanillaSupportCache.Value = true;
            // A post with two beams in a row, so beam2 reaches the post only through beam.
            host.Run("ground 0", "piece post Wood 0 1 0 0.4 2 0.4", "piece beam Wood 1.2 2.1 0 2 0.2 0.2", "piece beam2 Wood 3.2 2.1 0 2 0.2 0.2");
            // A piece that never fell back counts from the clock's start, so the game has run a
            // cooldown's length before its world loads.
            while (UnityEngine.Time.realtimeSinceStartup < 15f) host.World.RunFrames(60);
            host.World.LoadWorld();
            host.World.RunFrames(480);
            // Nothing may be released in the first 480 frames after load.
            Assert.Equal(0, Released(host));

            int released = 0;
            // Each frame may release at most one cache, matching the limit of one release per
            // frame; all three must be gone within 600 frames.
            for (int frame = 0; frame < 600 && released < 3; frame++)
            {
                host.World.RunFrames(1);
                Assert.InRange(Released(host) - released, 0, 1);
                released = Released(host);
            }
            Assert.Equal(3, released);

            // After OnPlaced, the beam's colliders must still be present 720 frames later, inside
            // the 15-second fallback cooldown, and gone after 600 more.
            host.World.Piece("beam").OnPlaced();
            host.World.RunFrames(720);
            Assert.NotNull(GameColliders.GetValue(host.World.Piece("beam")));
            host.World.RunFrames(600);
            Assert.Null(GameColliders.GetValue(host.World.Piece("beam")));
        }

        private static int Released(Host host)
        {
            return new[] { "post", "beam", "beam2" }.Count(name => GameColliders.GetValue(host.World.Piece(name)) == null);
        }
    }
}
