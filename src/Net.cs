using System.Collections.Generic;
using System.Linq;

namespace QuaneTix
{
    internal static class Net
    {
        /// <summary>
        /// 同じWi-Fiのスマホから届く住所だけを、よさそうな順に並べる。
        /// Loopback and link-local addresses are dropped; a gateway comes first, then Wi-Fi before
        /// Ethernet before the rest, and otherwise the order found stays (OrderBy is stable).
        /// </summary>
        public static List<NetCandidate> Rank(List<NetCandidate> list)
        {
            return list.Where(c => !c.Ip.StartsWith("127.") && !c.Ip.StartsWith("169.254."))
                       .OrderBy(c => c.HasGateway ? 0 : 1)
                       .ThenBy(c => c.Type == "Wireless80211" ? 0 : c.Type == "Ethernet" ? 1 : 2)
                       .ToList();
        }
    }
}
