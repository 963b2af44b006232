/*
 * Pins the assembly version at 1.0.0 and checks that only a strictly greater version counts as
 * new, while null and unparsable strings do not.
 */
using Xunit;

namespace QuaveZo.Tests
{
    public class VersionInfoTests
    {
        [Fact]
        public void OnlyAGreaterVersionIsNew()
        {
            Assert.Equal("1.0.0", VersionInfo.GetCurrentVersion());
            Assert.True(VersionInfo.IsNewVersionAvailable("1.0.1"));
            Assert.False(VersionInfo.IsNewVersionAvailable("1.0.0"));
            Assert.False(VersionInfo.IsNewVersionAvailable("0.9.9"));
            Assert.False(VersionInfo.IsNewVersionAvailable(null));
            Assert.False(VersionInfo.IsNewVersionAvailable("最新版"));
        }
    }
}
