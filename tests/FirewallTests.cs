/*
 * Checks that Firewall.Allow adds a rule that Allowed then finds. Rules go to a temp file named by
 * NETSH_RULES.
 */
using System;
using System.IO;
using Xunit;

namespace QuaneTix.Tests
{
    public class FirewallTests
    {
        [Fact]
        public void Allow_adds_the_rule_that_Allowed_then_finds()
        {
            // Runs stubs/netsh, which the test command puts first on PATH.
            var rules = Path.Combine(Path.GetTempPath(), "quanetix-rules-" + Guid.NewGuid());
            // A new file name per run means no rule exists at first, so Allowed must start false.
            Environment.SetEnvironmentVariable("NETSH_RULES", rules);
            Assert.False(Firewall.Allowed());
            Assert.True(Firewall.Allow());
            Assert.True(Firewall.Allowed());
            Assert.StartsWith("QuaneTix\tdir=in action=allow protocol=TCP", File.ReadAllText(rules));
        }
    }
}
