/*
 * Checks which addresses Net.Rank drops and the order it keeps.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace QuaneTix.Tests
{
    public class NetTests
    {
        static NetCandidate C(string ip, string type, bool gw)
        {
            return new NetCandidate { Name = ip, Type = type, Ip = ip, HasGateway = gw };
        }

        [Fact]
        public void Rank_drops_unreachable_and_puts_gateway_then_wifi_first()
        {
            var list = new List<NetCandidate>
            {
                C("127.0.0.1", "Loopback", false),
                C("10.0.0.1", "Ethernet", false),
                C("10.0.0.2", "Tunnel", true),
                C("169.254.3.4", "Wireless80211", true),
                C("10.0.0.3", "Ethernet", true),
                C("10.0.0.4", "Wireless80211", true),
                C("10.0.0.5", "Ethernet", true),
                C("10.0.0.6", "Wireless80211", false),
            };
            Assert.Equal(new[] { "10.0.0.4", "10.0.0.3", "10.0.0.5", "10.0.0.2", "10.0.0.6", "10.0.0.1" },
                Net.Rank(list).Select(c => c.Ip));
        }
    }
}
