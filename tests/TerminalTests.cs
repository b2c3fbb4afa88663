using Alsaren.vCloud.Protocol.Infrastructures;
using Xunit;

namespace Alsaren.vCloud.Common.Terminal.Tests
{
    public class TerminalTests
    {
        [Fact]
        public void ConnectRegistersAnUnknownAccountAndLogsIn()
        {
            using (var server = new TestServer())
            using (var terminal = server.Builder("device-001").Connect())
            {
                Assert.Equal(TerminalStatus.Logon, terminal.Status);
                Assert.Equal(server.Server.FindTerminal("device-001").Id, terminal.Id);
                Assert.Equal("Riverside Hospital", terminal.GetOrganizationName());
            }
        }
    }
}
