/*
 * Checks that the handler reads server names from an ini file in the given folder, filtering and
 * trimming its lines, and that the node singleton fails with
 * MissingRoleEnvironmentVariableException in the test process.
 */
using System;
using System.IO;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.Exceptions;
using Xunit;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    public class NodeInfoIniFileHandlerTests
    {
        [Fact]
        public void NodesReadsTheServerNamesOfTheSecondaryFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "NodeInfoIniFileHandler." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The lines mix two comment styles, blank and space-only lines, padded and
                // repeated names, an invalid name, and IPv4 and IPv6 addresses.
                File.WriteAllLines(Path.Combine(folder, "RSN.ini"), new string[]
                {
                    "; Revit Server nodes", "// by level", "", "  rs-host1.example.com  ", "   ",
                    "10.1.2.3", "rs-host1.example.com", "bad name!", "fe80::1", "RSHOST2"
                });

                using (INodeInfoIniFileHandler handler = new NodeInfoIniFileHandler(folder))
                {
                    // Expected result: comments and blank lines dropped, padding trimmed, the
                    // repeated name kept once at its first position, the invalid name rejected,
                    // and addresses kept as written.
                    Assert.Equal(new object[] { "rs-host1.example.com", "10.1.2.3", "fe80::1", "RSHOST2" }, handler.Nodes().ToArray());
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void NodeWithoutTheRoleMachineVariableIsMissingItsRoles()
        {
            // The test process is expected to lack the role setting, so reading Node.Instance
            // throws.
            Assert.Throws<MissingRoleEnvironmentVariableException>(() => Node.Instance);
        }
    }
}
