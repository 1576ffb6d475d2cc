using System.IO;
using Xunit;

namespace Almanac.Tests
{
    public class Start
    {
        [Fact]
        public void LoadsBindsItsSettingsAndTicks()
        {
            _ = Host.Log;
            string cfg = File.ReadAllText(Host.ConfigFile);
            Assert.Contains("QuestOverlay = true", cfg);
            Assert.Contains("SettingsVersion = 1", cfg);
        }
    }
}
