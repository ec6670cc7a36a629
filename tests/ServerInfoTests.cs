/*
 * Tests that ServerInfo.SetPerm yields the full-control text only for the exact, case-sensitive
 * "FULL" and read-only text otherwise, including for "full" and null, and that UncPath builds
 * \\IP\ShareName from those two properties.
 */
using Xunit;

namespace FolderShareClient.Tests
{
    public class ServerInfoTests
    {
        [Fact]
        public void SetPerm_OnlyExactFullIsFullControl()
        {
            var info = new ServerInfo();
            info.SetPerm("FULL");
            Assert.Equal("完全控制", info.PermText);
            info.SetPerm("full");
            Assert.Equal("只读", info.PermText);
            info.SetPerm(null);
            Assert.Equal("只读", info.PermText);
        }

        [Fact]
        public void UncPath_IsIpThenShareName()
        {
            var info = new ServerInfo { IP = "192.168.1.20", ShareName = "资料" };
            Assert.Equal(@"\\192.168.1.20\资料", info.UncPath);
        }
    }
}
