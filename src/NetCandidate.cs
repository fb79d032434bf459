/*
 * One local address that might reach a phone, ranked by Net.Rank.
 */
namespace QuaneTix
{
    /// <summary>スマホから開くときに使えそうな住所ひとつ</summary>
    internal class NetCandidate
    {
        public string Name;
        /// <summary>Wireless80211、Ethernet など</summary>
        public string Type;
        public string Ip;
        public bool HasGateway;
    }
}
