using Xunit;

namespace TelmeVia.Tests
{
    public sealed class SupportTests
    {
        [Fact]
        public void ReplaceModeGivesGroundPiecesTheirMaximumAndLessAwayFromTheGround()
        {
            using Host host = new Host();
            host.Run(
                "ground 0",
                "piece post Wood 0 1 0 0.4 2 0.4",
                "piece beam Wood 1.2 2.1 0 2 0.2 0.2",
                "piece cloud Wood 0 10 0 1 1 1",
                "settle");

            Assert.Equal(100f, host.World.Support("post"));
            Assert.InRange(host.World.Support("beam"), 10f, 99f);
            Assert.Equal(0f, host.World.Support("cloud"));
        }
    }
}
