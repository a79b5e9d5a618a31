extern alias mod;
using System;
using System.IO;
using Xunit;
using ClientSettings = mod::WKRace.Client.ClientSettings;

namespace WKRace.Tests
{
    // HOME is the process's, as the plug-in test's is, so these run in the same collection.
    [Collection("Engine")]
    public class ClientSettingsTests
    {
        /// <summary>The player's identity survives a restart; a damaged file is kept aside and a new player starts.</summary>
        [Fact]
        public void IdentityIsKeptAndADamagedFileIsNeverOverwritten()
        {
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Path.GetTempPath(), "wkrace-settings-" + Guid.NewGuid().ToString("N")));
            var first = ClientSettings.Load("t");
            var again = ClientSettings.Load("t");
            Assert.True(first.IsNew);
            Assert.False(again.IsNew);
            Assert.Equal(first.PlayerId, again.PlayerId);
            Assert.Equal(first.Token, again.Token);

            File.WriteAllText(first.FilePath, "{ not json");
            var damaged = ClientSettings.Load("t");
            Assert.NotNull(damaged.LoadProblem);
            Assert.NotEqual(first.PlayerId, damaged.PlayerId);
            Assert.Equal("{ not json", File.ReadAllText(damaged.DamagedCopy));
            Assert.Equal("{ not json", File.ReadAllText(first.FilePath));
        }
    }
}
