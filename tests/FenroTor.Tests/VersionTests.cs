using FenroTor.Data.Classes;
using Xunit;

namespace FenroTor.Tests
{
    // The launcher update check: VersionManager parses the remote version with TryParse and
    // offers the update when it compares above the running one.
    public class VersionTests
    {
        [Fact]
        public void UpdateCheckComparesPartByPart()
        {
            Assert.True(Version.TryParse("1.10", out Version l_Remote));
            Assert.True(l_Remote > new Version("1.9.5"));

            Assert.True(Version.TryParse("1.2", out l_Remote));
            Assert.False(l_Remote > new Version(1, 2, 0, 0));
            Assert.Equal(new Version("1.2.0.0"), l_Remote);
        }

        [Theory]
        [InlineData("1..2")]
        [InlineData("v2")]
        [InlineData("1.2.3.4.5")]
        [InlineData("1.-2")]
        [InlineData("2147483648")]
        [InlineData(null)]
        public void MalformedRemoteVersionDoesNotParse(string p_Remote)
        {
            Assert.False(Version.TryParse(p_Remote, out Version l_Result));
            Assert.Null(l_Result);
        }
    }
}
