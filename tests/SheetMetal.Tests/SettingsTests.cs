using System;
using System.Threading.Tasks;
using SheetMetal.Addon;
using Support;
using Xunit;

namespace SheetMetal.Tests
{
    /// <summary>
    /// Settings and the update check. Preference names and hosts are the string table's
    /// identifiers.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void PreferencesRoundTripAndFallBackWhenMissingOrUnreadable()
        {
            using (new SavedPreference("TestValue"))
            {
                Assert.Equal("fallback", PreferenceStore.ReadString("TestValue", "fallback"));
                Assert.True(PreferenceStore.ReadBool("TestValue", true));

                PreferenceStore.WriteValue("TestValue", false);
                Assert.False(PreferenceStore.ReadBool("TestValue", true));
                PreferenceStore.WriteValue("TestValue", "2,5");
                Assert.Equal("2,5", PreferenceStore.ReadString("TestValue", "fallback"));
                Assert.True(PreferenceStore.ReadBool("TestValue", true));
                PreferenceStore.WriteValue("TestValue", null);
                Assert.Equal(string.Empty, PreferenceStore.ReadString("TestValue", "fallback"));
            }
        }

        [Fact]
        public async Task EndpointsKeepHttpsOnTheAllowedHostPrimaryFirstAndTheCheckFailsWithoutThem()
        {
            using (new SavedPreference("TextResource432"))
            using (new SavedPreference("TextResource434"))
            {
                // With nothing configured, the address is the hidden default, which is no URL,
                // so the update check fails with its error instead of reaching a server.
                Assert.Equal(new[] { "TextResource433" }, ServerEndpoints.GetEndpoints());
                await Assert.ThrowsAnyAsync<Exception>(UpdateChecker.FetchAsync);

                PreferenceStore.WriteValue("TextResource432", "https://TextResource436/path; http://TextResource436; https://other.example");
                PreferenceStore.WriteValue("TextResource434", "https://TextResource436:8443/x,\nhttps://textresource436/b");
                Assert.Equal(new[] { "https://textresource436", "https://textresource436:8443" }, ServerEndpoints.GetEndpoints());
                Assert.Equal("https://textresource436TextResource435file", ServerEndpoints.GetEndpointUrl("/file"));
            }
        }

        [Fact]
        public void UpdateIsNewerOnlyForAHigherParsableVersion()
        {
            Assert.True(UpdateChecker.IsNewer("1.10.0", "1.9.5"));
            Assert.False(UpdateChecker.IsNewer("1.9.5", "1.10.0"));
            Assert.False(UpdateChecker.IsNewer("1.2.0", " 1.2.0 "));
            Assert.False(UpdateChecker.IsNewer("latest", "1.0"));
            Assert.False(UpdateChecker.IsNewer(null, "1.0"));
        }
    }
}
