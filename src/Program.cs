/*
 * Starts the app as a single instance. It loads settings and starts the phone-facing server on the
 * saved port or a fallback, then writes back whichever port it got. It runs the main window until
 * that window closes, then stops the server. Addresses lists the IPv4 addresses on running
 * interfaces, ordered by Net.Rank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace QuaneTix
{
    internal static class Program
    {
        /// <summary>この機械がつながっているネットワーク</summary>
        public static List<NetCandidate> Addresses()
        {
            var list = new List<NetCandidate>();
            // An exception partway through keeps the entries already added, and those entries are
            // still ranked and returned.
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    var p = nic.GetIPProperties();
                    // True when the interface has any IPv4 gateway other than 0.0.0.0. Every
                    // address on that interface shares this flag.
                    bool gw = p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                    foreach (var u in p.UnicastAddresses)
                    {
                        // Each IPv4 unicast address becomes its own entry, so an interface with
                        // two addresses gives two candidates.
                        if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        list.Add(new NetCandidate
                        {
                            Name = nic.Name + " " + nic.Description,
                            Type = nic.NetworkInterfaceType.ToString(),
                            Ip = u.Address.ToString(), // 10.0.0.5 のような4つの番号
                            HasGateway = gw,
                        });
                    }
                }
            }
            catch { }
            return Net.Rank(list);
        }

        [STAThread]
        static void Main()
        {
            Win.SetProcessDPIAware(); // Windowsで150%表示に設定している人でもボタンの位置を合わせる

            // 同じものを2つ動かさない（ボタンが2つ並ぶと迷う）
            bool created;
            // The mutex is held for the whole run. A second launch sees created as false, shows a
            // message and exits.
            using (var mutex = new Mutex(true, "QuaneTix.SingleInstance", out created))
            {
                if (!created)
                {
                    MessageBox.Show("ネコスライドリモコンは、もう動いています（タスクバーを見てください）。", "ネコスライドリモコン");
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                var cfg = Settings.Load();
                var server = new Server { PinCode = cfg.PinCode }; // 4けたの番号が、スマホから開くときの合図
                if (!server.Start(cfg.Port))
                {
                    MessageBox.Show("通信の準備ができませんでした。パソコンを立ち上げ直してから、もう一度開いてください。",
                        "ネコスライドリモコン");
                    return;
                }
                // Example: if saved port 8796 is busy and 8797 is free, server.Port is 8797, and
                // that is saved so the next launch asks for 8797 first.
                if (server.Port != cfg.Port) cfg.Port = server.Port; // 使えたポートを覚えておく

                // Runs on every successful start, so a PIN that Load just generated is also
                // written to disk.
                cfg.Save();
                Application.Run(new MainForm(cfg, server));
                server.Stop();
            }
        }
    }
}
