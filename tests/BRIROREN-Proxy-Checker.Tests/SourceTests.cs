using System.IO;
using Xunit;

namespace FenmeZa.Tests
{
    public class SourceTests
    {
        // Sources 1 and 2 download the list from their own key, the other key pointing at a dead port, and check it.
        [Theory]
        [InlineData("1", "HTTP_Working_Proxies.txt")]
        [InlineData("2", "HTTPProxies.txt")]
        public void SourceDownloadsItsListAndChecksIt(string source, string download)
        {
            string list = "http://" + World.Lists + "/", dead = "http://" + World.Dead + "/";

            var run = World.Run(Config(source == "2" ? list : dead, source == "1" ? list : dead), "1", "5", source, "1");

            Assert.Contains("Açık - " + World.Proxies["HTTP/S"] + " - HTTP/S", run.Output);
            Assert.Contains("Kapalı - " + World.Dead, run.Output);
            Assert.True(File.Exists(Path.Combine(run.Folder, download)));
        }

        // A Config.json without the source's key stops the program, before it downloads anything.
        [Theory]
        [InlineData("1")]
        [InlineData("2")]
        public void ConfigWithoutTheKeyStops(string source)
        {
            var run = World.Run("{}", "1", "5", source, "1");

            Assert.Contains("Yüklenemedi config.json!", run.Output);
            Assert.Equal(0, run.ExitCode);
        }

        private static string Config(string scrapeUrl, string checkUrl)
        {
            return "{\n  \"ScrapeUrl\": \"" + scrapeUrl + "\",\n  \"CheckUrl\": \"" + checkUrl + "\"\n}\n";
        }
    }
}
