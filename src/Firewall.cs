/*
 * Adds and checks an inbound Windows Firewall rule for this executable by running netsh. Allowed
 * runs a hidden, unelevated "show rule" query and treats exit code 0 as present. Allow runs an
 * elevated "add rule" through the shell and then queries again.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace QuaneTix
{
    /// <summary>
    /// Windows のファイアウォールに、スマホからの接続を通す設定を入れる。
    /// 入っているかどうかは netsh の結果で確かめる。
    /// </summary>
    internal static class Firewall
    {
        public const string Rule = "QuaneTix";

        /// <summary>
        /// Returns netsh's exit code. Only the unelevated path can redirect and read output,
        /// because the elevated path goes through the shell.
        /// </summary>
        static int Netsh(string args, bool admin)
        {
            var si = new ProcessStartInfo("netsh", args)
            {
                UseShellExecute = admin,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // 「リダイレクトするとき UseShellExecute を true にできない」で出ないよう、
            // 管理者権限で動かすときは画面の確認を出す設定に合わせる
            if (admin) si.Verb = "runas";
            else si.RedirectStandardOutput = true;
            using (var p = Process.Start(si))
            {
                if (!admin) p.StandardOutput.ReadToEnd(); // 読み切らないと固まることがある
                p.WaitForExit(30000);
                return p.ExitCode;
            }
        }

        /// <summary>この道具の通し道が入っているか</summary>
        public static bool Allowed()
        {
            try { return Netsh("advfirewall firewall show rule name=" + Rule, false) == 0; }
            catch { return false; }
        }

        /// <summary>手で通し道を入れる（管理者の確認が出る）</summary>
        public static bool Allow()
        {
            try
            {
                Netsh("advfirewall firewall add rule name=" + Rule + " dir=in action=allow " +
                      "protocol=TCP profile=any program=\"" + Application.ExecutablePath + "\" enable=yes", true);
            }
            catch { return false; }
            // The add's own exit code is ignored, so success means the rule now shows up in the
            // query.
            return Allowed();
        }
    }
}
