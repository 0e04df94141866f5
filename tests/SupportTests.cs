/*
 * Tests of the support value the game reads for each piece under the integrity modes, structural
 * models and material presets, and as pieces are placed, removed, damaged or reset. Most tests run
 * BeamWorld, settle, and then check Support, NetworkSupport or the log text. Comparisons between
 * two configurations build one Host, read a baseline, and dispose that Host before building the
 * next. Failure cases check both the logged message and the held support value.
 */
using System.Reflection;
using Xunit;

namespace TelmeVia.Tests
{
    /// <summary>
    /// Support as the game sees it under each mode, model and preset, and as the building changes.
    /// </summary>
    public sealed class SupportTests
    {
        /// <summary>
        /// A post standing on the ground, a beam whose underside at height 2.0 meets the top of the
        /// post, and a cloud ten units up that touches nothing. There is no "settle", so each test
        /// decides when the world settles.
        /// </summary>
        private static readonly string[] BeamWorld =
        {
            "ground 0",
            "piece post Wood 0 1 0 0.4 2 0.4",
            "piece beam Wood 1.2 2.1 0 2 0.2 0.2",
            "piece cloud Wood 0 10 0 1 1 1"
        };

        [Fact]
        public void ReplaceModeGivesGroundPiecesTheirMaximumAndLessAwayFromTheGround()
        {
            using Host host = new Host();
            host.Run(BeamWorld);
            host.Run("settle");

            // With no settings text, the grounded post gets 100, the beam gets less, and the
            // unsupported cloud gets zero.
            Assert.Equal(100f, host.World.Support("post"));
            Assert.InRange(host.World.Support("beam"), 10f, 99f);
            Assert.Equal(0f, host.World.Support("cloud"));
        }

        [Theory]
        [InlineData("Fast")]
        [InlineData("VanillaFlexible")]
        public void GraphSupportReachesTheGameOnlyOnceTheFirstSettledGraphIsArmed(string model)
        {
            using Host host = new Host("[0 General]\nStructural Model = " + model + "\n");
            host.Run(BeamWorld);
            // After loading and two frames, but before a settle, the cloud still shows the game's
            // own 100.
            host.World.LoadWorld();
            host.World.RunFrames(2);
            Assert.Equal(100f, host.World.Support("cloud"));

            host.World.Settle();
            // Only Settle replaces the cloud's value with the graph result of zero.
            Assert.Equal(0f, host.World.Support("cloud"));
        }

        [Fact]
        public void FramePhysicsTakesSupportFromTheFrameSolve()
        {
            Host fast = new Host("[0 General]\nStructural Model = Fast\n");
            fast.Run(BeamWorld);
            fast.Run("settle");
            float fastBeam = fast.World.Support("beam");
            // The Fast host is disposed by hand before the FramePhysics host is built, so only one
            // Host is alive at a time.
            fast.Dispose();

            using Host frame = new Host("[0 General]\nStructural Model = FramePhysics\n");
            frame.Run(BeamWorld);
            frame.Run("settle");
            Assert.Equal(100f, frame.World.Support("post"));
            Assert.InRange(frame.World.Support("beam"), 10f, 99.9f);
            // Precision 1 means the two beam values must differ at the first decimal place.
            Assert.NotEqual(fastBeam, frame.World.Support("beam"), 1);
            Assert.Equal(0f, frame.World.Support("cloud"));
        }

        /// <summary>
        /// An island over the body limit, or a solve that does not converge within the iteration
        /// limit, opens the breaker; the frame model then holds support and protects new pieces.
        /// </summary>
        [Theory]
        [InlineData("Maximum Bodies = 2", "FramePhysics body limit exceeded")]
        [InlineData("Maximum Iterations = 10", "Frame solve failed")]
        public void FramePhysicsFailureOpensTheBreakerAndHoldsSupport(string limit, string failure)
        {
            using Host host = new Host("[0 General]\nStructural Model = FramePhysics\n[5 Frame Physics]\n" + limit + "\n");
            host.Run("ground 0", "piece post Wood 0 1 0 0.4 2 0.4");
            // Twelve beams, each two long and spaced two apart, run from x = 1.2 out to 1.2 + 2 ×
            // 11 = 23.2. This gives one long island from a single post, which is enough to trip
            // either limit.
            for (int index = 0; index < 12; index++) host.Run("piece beam" + index + " Wood " + (1.2f + 2 * index) + " 2.1 0 2 0.2 0.2");
            host.Run("settle");

            Assert.Contains("Replacement circuit breaker opened for this world session. " + failure, host.Log);
            // After the breaker opens, the first beam is held at 100 instead of being solved.
            Assert.Equal(100f, host.World.Support("beam0"));
        }

        [Fact]
        public void FramePhysicsHoldsAnIslandWithoutStructuralGeometryWhileOtherIslandsSolve()
        {
            using Host host = new Host("[0 General]\nStructural Model = FramePhysics\n");
            host.Run(BeamWorld);
            // Turning the beam's box collider into a trigger leaves that island without geometry
            // the frame model can use.
            host.World.Piece("beam").GetComponent<UnityEngine.BoxCollider>().isTrigger = true;
            host.Run("settle");

            Assert.Contains("FramePhysics: no supported structural geometry for beam#", host.Log);
            // The failure stays with that one island: no breaker opens, the beam is held at 100,
            // and the cloud's island still solves to zero.
            Assert.DoesNotContain("circuit breaker opened", host.Log);
            Assert.Equal(100f, host.World.Support("beam"));
            Assert.Equal(0f, host.World.Support("cloud"));
        }

        [Fact]
        public void ObserveModeLeavesTheGameItsValueAndReportsTheDifferences()
        {
            using Host host = new Host("[0 General]\nIntegrity Mode = Observe\n[9 Diagnostics]\nRuntime Diagnostics Level = Summary\n" +
                                       "Enable Information Logging = true\nStatistics Interval Seconds = 0.5\nVerbose Logging = true\n");
            host.Run(BeamWorld);
            host.Run("settle");

            // In Observe mode the game keeps its 100 and no network value is set (NaN). The log
            // pairs the game's 100.0 with the graph's 0.0 for the cloud.
            Assert.Equal(100f, host.World.Support("cloud"));
            Assert.True(float.IsNaN(host.World.NetworkSupport("cloud")));
            Assert.Matches(@"BetterBuild top differences: .*cloud#\d+\[Wood\]:v=100\.0,g=0\.0", host.Log);
            Assert.Contains("Support difference cloud#", host.Log);
        }

        [Fact]
        public void PlacedPiecesJoinAndRemovedSupportsLowerOrZeroWhatLeanedOnThem()
        {
            using Host host = new Host();
            host.Run(BeamWorld);
            // beam2 continues the beam outward from x = 2.2 to 4.2, so it must get less support
            // than the beam it hangs from.
            host.Run("piece beam2 Wood 3.2 2.1 0 2 0.2 0.2", "settle");
            float beam2 = host.World.Support("beam2");
            Assert.InRange(beam2, 10f, host.World.Support("beam") - 1f);

            // A second post under beam2's far end must raise beam2 by more than a point.
            host.Run("piece post2 Wood 4 1 0 0.4 2 0.4", "settle");
            Assert.True(host.World.Support("beam2") > beam2 + 1f);

            float beam = host.World.Support("beam");
            host.Run("remove post", "settle");
            // Without the first post the beam is still held through beam2 and post2, but at a
            // lower value. Removing post2 as well leaves beam2 with nothing to stand on.
            Assert.InRange(host.World.Support("beam"), 10f, beam - 1f);
            host.Run("remove post2", "settle");
            Assert.Equal(0f, host.World.Support("beam2"));
        }

        [Fact]
        public void DamageDoesNotMarkAPieceDirtyWhileClearingItsCachedSupportDoes()
        {
            using Host host = new Host();
            host.Run(BeamWorld);
            host.Run("settle");
            WearNTear beam = host.World.Piece("beam");
            float held = host.World.Support("beam");
            // Moving the beam six units up takes it off its post without telling the world
            // anything changed.
            beam.transform.position = new UnityEngine.Vector3(1.2f, 6f, 0f);

            // The private health-change handler is called by reflection with a sender of 1 and a
            // health of 50, as damage would call it.
            typeof(WearNTear).GetMethod("RPC_HealthChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(beam, new object[] { 1L, 50f });
            host.World.Settle();
            // Settle leaves the held value unchanged, so damage did not trigger a new solve.
            Assert.Equal(held, host.World.Support("beam"));

            // Clearing the cached support does trigger one, and the lifted beam now solves to
            // zero.
            beam.ClearCachedSupport();
            host.World.Settle();
            Assert.Equal(0f, host.World.Support("beam"));
        }

        [Theory]
        [InlineData("Forgiving")]
        [InlineData("Generous")]
        [InlineData("Custom")]
        public void MaterialPresetsChangeTheSolvedSupport(string preset)
        {
            Host compatible = new Host();
            compatible.Run(BeamWorld);
            compatible.Run("settle");
            // The baseline beam value comes from a Host with default settings.
            float beam = compatible.World.Support("beam");
            compatible.Dispose();

            using Host host = new Host("[3 Materials]\nMaterial Balance Preset = " + preset + "\nCustom Horizontal Loss Multiplier = 0.5\n" +
                                       "Custom Vertical Loss Multiplier = 0.5\n");
            host.Run(BeamWorld);
            host.Run("settle");
            Assert.True(host.World.Support("beam") > beam + 1f, preset + ": " + host.World.Support("beam") + " against " + beam);
        }
    }
}
