/*
 * Keeps the PIN, port and pointer mode in a key=value text file and reads them back at startup.
 * Load starts from defaults, takes each valid line and skips the rest, then generates a PIN if
 * none was accepted. Save rewrites the whole file. The folder comes from an environment variable
 * when that is set, otherwise a folder under the roaming AppData.
 */
using System;
using System.IO;
using System.Linq;

namespace QuaneTix
{
    /// <summary>
    /// 覚えておく 設定（使っているポート番号・スマホに入力する4けたの番号・なぞったら出す印の形）。
    /// 保存先は %AppData%\QuaneTix。環境変数 SOLSAVIK_SLIDEREMOTE_DIR で上書きするとこに保存する。
    /// </summary>
    public class Settings
    {
        /// <summary>設定を置くフォルダ</summary>
        public static string Dir
        {
            get
            {
                var d = Environment.GetEnvironmentVariable("SOLSAVIK_SLIDEREMOTE_DIR");
                if (string.IsNullOrEmpty(d))
                    d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaneTix");
                // Created on each access, before any file in it is read or written.
                Directory.CreateDirectory(d);
                return d;
            }
        }

        static string FilePath { get { return Path.Combine(Dir, "settings.txt"); } }

        public string PinCode = "";
        public int Port = 8796;

        /// <summary>
        /// スマホでなぞったところに合わせて出す印。
        /// arrow＝矢印（発表レーザー相当）、page＝ページ端から走る線
        /// </summary>
        public string Mode = "arrow";

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    // Only the value is trimmed, so a key written as "pin " does not match. A
                    // later valid line with the same key overrides an earlier one.
                    string k = line.Substring(0, i), v = line.Substring(i + 1).Trim();
                    int p;
                    // Example: "port=80" fails the above-1024 check and the default 8796 stays.
                    // "pin=12a4" fails the digit check and is skipped.
                    if (k == "pin" && v.Length == 4 && v.All(char.IsDigit)) s.PinCode = v;
                    else if (k == "port" && int.TryParse(v, out p) && p > 1024 && p < 65536) s.Port = p;
                    else if (k == "mode") { if (v == "arrow" || v == "page") s.Mode = v; }
                }
            }
            catch { }
            // A missing file, an unreadable file and an invalid pin line all end here. The fresh
            // PIN comes from a Random seeded with four bytes from the cryptographic generator.
            if (s.PinCode == "")
            {
                var seed = new byte[4];
                using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) rng.GetBytes(seed);
                s.PinCode = Pin.Make(new Random(BitConverter.ToInt32(seed, 0)));
            }
            return s;
        }

        public void Save()
        {
            try
            {
                File.WriteAllText(FilePath,
                    "pin=" + PinCode + "\n" +
                    "port=" + Port + "\n" +
                    "mode=" + Mode + "\n");
            }
            catch { }
        }
    }
}
