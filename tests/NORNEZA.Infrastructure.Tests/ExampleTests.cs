/*
 * Drives the example back end over HTTP: it adds a root organisation and one child under the same
 * ORG_ID, reads each back to check IS_LEAF, then asks for the tree and expects exactly one root
 * node holding exactly that child.
 */
using System;
using System.Linq;
using Xunit;

namespace NORNEZA.Infrastructure.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void ExampleStartsAndServesTheTree()
        {
            var client = ExampleHost.Client();
            var root = Guid.NewGuid();
            // The root's own ID doubles as ORG_ID, which makes it a root organisation; the child
            // reuses it so both land in one tree.
            var org = root;
            var child = Guid.NewGuid();
            var added = client.Post("/api/Organization/Add", new { ID = root, ORG_ID = org, CODE = "R", NAME = "root" });
            Assert.True((bool)added["IsSuccessful"], (string)added["ErrorMessage"]);
            Assert.True((bool)client.Post("/api/Organization/Add", new { ID = child, ORG_ID = org, PARENT_ID = root, CODE = "C", NAME = "child" })["IsSuccessful"]);

            var rootBack = client.Get("/api/Organization/Get?id=" + root)["Data"];
            Assert.Equal("root", (string)rootBack["NAME"]);
            Assert.False((bool)rootBack["IS_LEAF"]);
            Assert.True((bool)client.Get("/api/Organization/Get?id=" + child)["Data"]["IS_LEAF"]);

            var tree = client.Post("/api/Organization/Tree", new { OrgId = org });
            Assert.True((bool)tree["IsSuccessful"], (string)tree["ErrorMessage"]);
            var node = Assert.Single(tree["Data"]);
            Assert.Equal(root, (Guid)node["Node"]["ID"]);
            Assert.Equal(child, (Guid)Assert.Single(node["Children"])["Node"]["ID"]);
        }
    }
}
