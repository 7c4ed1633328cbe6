using System.IO;
using Xunit;

namespace FenmeZa.Tests
{
    public class CheckTests
    {
        // Source 3 with each proxy type: a malformed line, the live proxy of the test world and a dead port, checked one at a time.
        [Theory]
        [InlineData("1", "HTTP/S", "\n")]
        [InlineData("2", "Socks4", "\n")]
        [InlineData("3", "Socks5", "[^\\d\\n]")]
        public void OwnFileFindsTheLiveProxyOfEachType(string type, string label, string afterDead)
        {
            string live = World.Proxies[label];
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "bozuk", live, World.Dead });

            var run = World.Run("{}", "1", "5", "3", type, file);

            Assert.Contains("Proxy miktarı: Gecikme Süresi: ", run.Output);
            Assert.Contains("Açık - " + live + " - " + label + "\n", run.Output);
            Assert.Contains("Kapalı - bozuk", run.Output);
            Assert.Matches("Kapalı - " + World.Dead + afterDead, run.Output);
            Assert.Equal(new[] { live }, run.Working);
        }

        // Threads that the parallel check refuses stop it, and the program says why.
        [Fact]
        public void ZeroThreadsShowsTheError()
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { World.Proxies["HTTP/S"] });

            var run = World.Run("{}", "0", "5", "3", "1", file);

            Assert.Contains("MaxDegreeOfParallelism", run.Output);
        }
    }
}
