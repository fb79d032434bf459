/*
 * Builds the desktop window that shows the phone addresses, the PIN and the connection state, and
 * joins the server's callbacks to it. State and Cmd both answer with the JSON from State, and Cmd
 * runs its command first. Seen and Ptr change controls, so they go through BeginInvoke to run on
 * the window's thread. The radio buttons save the mark shape to settings, and ShowMark reads that
 * mode again each time it places the mark.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace QuaneTix
{
    /// <summary>
    /// パソコン側の画面。スマホで開く住所と4けたの番号を出し、スマホからの操作を PowerPoint につなぐ。
    /// </summary>
    internal class MainForm : Form
    {
        readonly Settings cfg;
        /// <summary>なぞったところに出す印</summary>
        public readonly Mark Pointer = new Mark();

        /// <summary>最後につないできたスマホ</summary>
        public Label Seen;
        /// <summary>ファイアウォールの通し道が入っているか</summary>
        public Label FirewallLabel;
        /// <summary>なぞったときの印の形</summary>
        public RadioButton Arrow, Page;

        public MainForm(Settings cfg, Server server)
        {
            this.cfg = cfg;
            Text = "ネコスライドリモコン";
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var box = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(16),
            };
            Controls.Add(box);

            box.Controls.Add(Line("スマホのブラウザで、この住所を開いてください（同じ Wi-Fi で）", 10));
            // The first address is drawn at size 22 and the others at 12. With no address, a hint
            // to join a network is shown instead.
            var list = Program.Addresses();
            if (list.Count == 0)
                box.Controls.Add(Line("ネットワークが見つかりません。Wi-Fi につないでから開き直してください。", 12));
            for (int i = 0; i < list.Count; i++)
                box.Controls.Add(Line("http://" + list[i].Ip + ":" + server.Port + "/", i == 0 ? 22 : 12));
            box.Controls.Add(Line("スマホに入力する4けたの番号", 10));
            box.Controls.Add(Line(cfg.PinCode, 28));
            box.Controls.Add(Seen = Line("まだスマホはつながっていません", 10));

            box.Controls.Add(Line("なぞったときに出す印", 10));
            // A button starts checked only when the saved mode matches it, so any other saved mode
            // leaves both unchecked.
            Arrow = new RadioButton { Text = "矢印（レーザーポインターのように）", AutoSize = true, Checked = cfg.Mode == "arrow" };
            Page = new RadioButton { Text = "ページの左端から走る線", AutoSize = true, Checked = cfg.Mode == "page" };
            // CheckedChanged fires on the button that turns on and on the one that turns off.
            // Choose ignores the second, so each switch saves once.
            Arrow.CheckedChanged += (s, e) => Choose(Arrow, "arrow");
            Page.CheckedChanged += (s, e) => Choose(Page, "page");
            box.Controls.Add(Arrow);
            box.Controls.Add(Page);

            box.Controls.Add(FirewallLabel = Line("", 10));
            var allow = new Button { Text = "ファイアウォールで通す（管理者の確認が出ます）", AutoSize = true };
            allow.Click += (s, e) => ShowFirewall(Firewall.Allow());
            box.Controls.Add(allow);
            // The label first shows the current rule state. After that, the button overwrites it
            // with whatever Allow reports.
            ShowFirewall(Firewall.Allowed());

            server.State = State;
            // The command runs before the state is read, so the phone gets back the slide it just
            // moved to.
            server.Cmd = c => { Ppt.Do(c); return State(); };
            server.Seen = (who, ua) => BeginInvoke((Action)(() => Seen.Text = "つないだスマホ: " + who + "（" + Device(ua) + "）"));
            server.Ptr = (x, y) => BeginInvoke((Action)(() => ShowMark(x, y)));
        }

        /// <summary>
        /// Only sizes above 12 are bold, so the first address (22) and the PIN (28) stand out while
        /// the 10 and 12 point lines stay regular.
        /// </summary>
        static Label Line(string text, float size)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font(SystemFonts.DefaultFont.FontFamily, size, size > 12 ? FontStyle.Bold : FontStyle.Regular),
            };
        }

        void Choose(RadioButton b, string mode)
        {
            if (!b.Checked) return;
            cfg.Mode = mode;
            cfg.Save();
        }

        void ShowFirewall(bool allowed)
        {
            FirewallLabel.Text = allowed
                ? "ファイアウォール: スマホからの接続を通す設定が入っています"
                : "ファイアウォール: 通す設定がありません（スマホからつながらないときは下のボタン）";
        }

        /// <summary>スマホに出す今の状態。発表していなければ {}</summary>
        static string State()
        {
            string name, notes;
            int slide, total;
            IntPtr hwnd;
            // When Info reports false, the phone gets "{}", meaning connected but with no slide.
            if (!Ppt.Info(out name, out slide, out total, out notes, out hwnd)) return "{}";
            // An unknown window gives an empty rectangle, so w and h come out as 0.
            return Json(name, slide, total, notes, Win.WindowRect(hwnd).Size);
        }

        /// <summary>スマホのページが読むJSON（w, h は発表の窓の大きさ）</summary>
        internal static string Json(string name, int slide, int total, string notes, Size size)
        {
            return "{\"title\":" + Quote(name) + ",\"slide\":" + slide + ",\"total\":" + total +
                   ",\"notes\":" + Quote(notes) + ",\"w\":" + size.Width + ",\"h\":" + size.Height + "}";
        }

        /// <summary>JSONの文字列にする（PowerPoint の改行 \r は \n に）</summary>
        static string Quote(string s)
        {
            var b = new StringBuilder("\"");
            // Line ends are made uniform first: "\r\n", then any lone "\r", becomes "\n". So
            // "one\rtwo\r\nthree" is escaped as one\ntwo\nthree, with one escape per break.
            foreach (char ch in s.Replace("\r\n", "\n").Replace('\r', '\n'))
            {
                if (ch == '"' || ch == '\\') b.Append('\\').Append(ch);
                else if (ch == '\n') b.Append("\\n");
                else if (ch < ' ') b.Append("\\u").Append(((int)ch).ToString("x4"));
                else b.Append(ch);
            }
            return b.Append('"').ToString();
        }

        /// <summary>User-Agent の最初の（）の中。なければ全部</summary>
        static string Device(string ua)
        {
            // Example: "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0) Safari" gives "iPhone; CPU iPhone
            // OS 17_0". With no "(", or no ")" after it, b is negative and the whole string is
            // returned.
            int a = ua.IndexOf('('), b = a < 0 ? -1 : ua.IndexOf(')', a);
            return b < 0 ? ua : ua.Substring(a + 1, b - a - 1);
        }

        /// <summary>なぞった位置に印を出す（x&lt;0 で消す）。発表の窓がなければ画面全体に合わせる</summary>
        void ShowMark(double x, double y)
        {
            if (x < 0) { Pointer.Hide(); return; }
            string name, notes;
            int slide, total;
            IntPtr hwnd;
            // Only the window handle is used here; the Info result is ignored. A zero or unknown
            // handle yields an empty rectangle, so the primary screen is used instead.
            Ppt.Info(out name, out slide, out total, out notes, out hwnd);
            var r = Win.WindowRect(hwnd);
            if (r.IsEmpty) r = Screen.PrimaryScreen.Bounds;
            Pointer.Put(r, x, y, cfg.Mode);
        }
    }
}
