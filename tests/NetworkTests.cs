/*
 * Covers writing support to the network and how ownership, the active area and loading zones
 * affect it. Support reads the plug-in's local value, while NetworkSupport reads the piece's ZDO
 * and gives NaN when nothing was written. BeamWorld is a post on the ground with a beam resting
 * against its side at the top.
 */
using System;
using System.Linq;
using Xunit;

namespace TelmeVia.Tests
{
    /// <summary>
    /// Networked support, ownership, the active area and zones that are still loading.
    /// </summary>
    public sealed class NetworkTests
    {
        /// <summary>
        /// The post spans x -0.2 to 0.2 and height 0 to 2, and the beam spans x 0.2 to 2.2 and
        /// height 2.0 to 2.2.
        /// </summary>
        private static readonly string[] BeamWorld =
        {
            "ground 0",
            "piece post Wood 0 1 0 0.4 2 0.4",
            "piece beam Wood 1.2 2.1 0 2 0.2 0.2"
        };

        [Fact]
        public void OwnerWritesSupportAndOnlyChangesPastTheEpsilonOrAcrossTheMinimum()
        {
            using Host host = new Host("[4 Networking]\nOwnership Recheck Seconds = 0.5\nNetwork Absolute Write Epsilon = 100\n");
            host.Run(BeamWorld);
            host.Run("settle");
            // The first solve writes the value to the ZDO as it is.
            float written = host.World.Support("beam");
            Assert.Equal(written, host.World.NetworkSupport("beam"));

            host.Settings.MaterialPreset.Value = Config.MaterialBalancePreset.Generous;
            host.World.Settle();
            // The Generous preset raises local support by more than 1 but less than the epsilon of
            // 100, so the ZDO keeps the old value.
            Assert.True(host.World.Support("beam") > written + 1f);
            Assert.Equal(written, host.World.NetworkSupport("beam"));

            host.Run("remove post", "settle");
            // Removing the post drops support to 0; this crosses the minimum and is written
            // despite the epsilon.
            Assert.Equal(0f, host.World.NetworkSupport("beam"));
        }

        [Fact]
        public void OnlyTheOwnerWritesAndRegainedOwnershipWritesAtOnce()
        {
            using Host host = new Host("[4 Networking]\nOwnership Recheck Seconds = 0.5\nNetwork Absolute Write Epsilon = 50\n");
            host.Run(BeamWorld);
            ZDO beam = host.World.Piece("beam").GetComponent<ZNetView>().GetZDO();
            // With the beam's ZDO not owned, the beam gets no write (NaN) while the owned post
            // gets 100.
            beam.Owned = false;
            host.Run("settle");
            Assert.True(float.IsNaN(host.World.NetworkSupport("beam")));
            Assert.Equal(100f, host.World.NetworkSupport("post"));

            // A difference of 9 is under the epsilon of 50, so equality after regaining ownership
            // shows that the owner writes at once.
            beam.Set(ZDOVars.s_support, host.World.Support("beam") - 9f);
            beam.Owned = true;
            host.World.RunFrames(60);
            Assert.Equal(host.World.Support("beam"), host.World.NetworkSupport("beam"));
        }

        [Fact]
        public void WritesDeferredInAnOwnershipSweepAreRetriedWithinMoments()
        {
            using Host host = new Host("[4 Networking]\nOwnership Recheck Seconds = 10\nMaximum Support ZDO Writes Per Frame = 1\n");
            host.Run("ground 0");
            for (int index = 0; index < 4; index++)
            {
                // Four post-and-beam pairs 3 units apart; for index 1 the beam's x is "4" plus
                // ".2", that is 4.2.
                host.Run("piece post" + index + " Wood " + index * 3 + " 1 0 0.4 2 0.4",
                         "piece beam" + index + " Wood " + (index * 3 + 1) + ".2 2.1 0 2 0.2 0.2");
            }
            string[] names = Enumerable.Range(0, 4).SelectMany(index => new[] { "post" + index, "beam" + index }).ToArray();
            host.World.LoadWorld();

            int written = 0, firstFrame = -1, frame = 0;
            for (; frame < 900 && written < names.Length; frame++)
            {
                host.World.RunFrames(1);
                int now = names.Count(name => !float.IsNaN(host.World.NetworkSupport(name)));
                Assert.InRange(now - written, 0, 1);
                if (written == 0 && now > 0) firstFrame = frame;
                written = now;
            }
            Assert.Equal(names.Length, written);
            // All eight writes, one per frame, must finish within 60 frames of the first, well
            // inside the 10-second recheck.
            Assert.InRange(frame - firstFrame, 0, 60);
        }

        [Theory]
        [InlineData(false, 100f)]
        [InlineData(true, 0f)]
        public void ClientsManageOnlyTheActiveAreaWhileADedicatedServerManagesAll(bool dedicated, float farSupport)
        {
            using Host host = new Host();
            host.World.Net.Dedicated = dedicated;
            // The far piece at x 1000 is outside a client's active area, so a client leaves it at
            // 100 and only a dedicated server solves it to 0.
            host.Run("ground 0", "piece near Wood 0 10 0 1 1 1", "piece far Wood 1000 10 0 1 1 1", "settle");

            Assert.Equal(0f, host.World.Support("near"));
            Assert.Equal(farSupport, host.World.Support("far"));
        }

        [Fact]
        public void PiecesLeftBehindArePrunedWhenThePlayerMovesAway()
        {
            using Host host = new Host("[9 Diagnostics]\nRuntime Diagnostics Level = Summary\nEnable Information Logging = true\n" +
                                       "Statistics Interval Seconds = 0.5\n");
            host.Run(BeamWorld);
            host.Run("settle");
            Assert.Contains("pruned=0", host.Log);

            // Moving the reference position 1000 units away leaves both BeamWorld pieces behind,
            // hence pruned=2.
            host.World.Net.ReferencePosition = new UnityEngine.Vector3(1000f, 0f, 0f);
            host.World.RunFrames(120);
            Assert.Contains("pruned=2", host.Log);
        }

        [Fact]
        public void ALoadingZoneAtWorldLoadOpensNoBreakerAndIsSolvedOnceReady()
        {
            using Host host = new Host();
            host.Run(BeamWorld);
            host.Run("piece beam2 Wood 3.2 2.1 0 2 0.2 0.2");
            host.World.LoadWorld();
            // The zone at the origin holds all three pieces and is marked loading right after
            // load.
            host.World.Scene.LoadingZones.Add(ZoneSystem.GetZone(UnityEngine.Vector3.zero));
            host.World.RunFrames(120);

            host.World.Scene.LoadingZones.Clear();
            host.Run("settle", "remove post", "settle");
            Assert.DoesNotContain("breaker opened", host.Log);
            Assert.Equal(0f, host.World.Support("beam"));
            // Once the zone is ready, both beams solve to 0 after the post is removed, and no
            // breaker opened while it was loading.
            Assert.Equal(0f, host.World.Support("beam2"));
        }

        [Fact]
        public void IslandTouchingALoadingZoneKeepsItsHeldSupportUntilTheZoneIsReady()
        {
            using Host host = new Host();
            host.Run(BeamWorld);
            host.Run("settle");
            float held = host.World.Support("beam");
            // The loading zone keeps the beam's island on its held value when the post is removed;
            // clearing the zone lets it fall to 0.
            host.World.Scene.LoadingZones.Add(ZoneSystem.GetZone(UnityEngine.Vector3.zero));

            host.Run("remove post", "settle");
            Assert.Equal(held, host.World.Support("beam"));

            host.World.Scene.LoadingZones.Clear();
            host.World.Settle();
            Assert.Equal(0f, host.World.Support("beam"));
        }
    }
}
