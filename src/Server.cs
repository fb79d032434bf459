/*
 * Serves a single-page phone remote over plain HTTP on all IPv4 interfaces. Start binds a listener
 * and starts a background accept loop. Each connection is handled on a thread-pool thread that
 * reads the request head, routes it and writes one response before closing. Route serves the page
 * without a PIN. The /state, /cmd and /ptr paths pass a per-address lockout and a PIN check, then
 * call the Cmd, State, Ptr and Seen delegates. The host has to set those delegates before requests
 * arrive, and they run on pool threads.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace QuaneTix
{
    /// <summary>
    /// スマホ向けの小さなWebサーバー。同じWi-Fi上のスマホから開いて使う。
    /// </summary>
    public class Server
    {
        /// <summary>
        /// Holds the bound listener after a successful Start and null after a failed bind attempt.
        /// Loop and Stop both use it.
        /// </summary>
        TcpListener listener;
        /// <summary>
        /// One instance shared by every pool thread that handles a request. It counts PIN failures
        /// keyed by remote address.
        /// </summary>
        readonly Guard guard = new Guard();

        /// <summary>実際に使えたポート番号。8796 が取れなければ次々に試す。</summary>
        public int Port;
        /// <summary>スマホの4けたの番号</summary>
        public string PinCode = "";

        /// <summary>スマホのボタン操作を実行する（"next"／"prev"／"start"／"end"／...）</summary>
        public Func<string, string> Cmd;
        /// <summary>スマホ画面に出す現在の状態（スライド番号・ノート・接続中の相手）をJSONで返す</summary>
        public Func<string> State;
        /// <summary>スマホでなぞったポインターの位置（0〜1。x<0はなぞり終わり）</summary>
        public Action<double, double> Ptr;
        /// <summary>誰かがつないできたとき、相手の住所と使っている機器名を知らせる</summary>
        public Action<string, string> Seen;

        /// <summary>
        /// The page reads the PIN from the URL fragment after #, and asks for it when the fragment
        /// is empty or when any call returns 403. It polls /state every 2 seconds while visible and
        /// also when visibility changes. Buttons send POST /cmd?c=name, and pad moves go to /ptr at
        /// most every 40 ms, with x=-1 on release. The timer runs only in the browser, so it keeps
        /// counting while the connection is down.
        /// </summary>
        const string Html =
            "<!doctype html><html lang=ja><head><meta charset=utf-8>\r\n" +
            "<meta name=viewport content='width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no'>\r\n" +
            "<meta name=theme-color content='#121212'><title>ネコスライドリモコン</title>\r\n" +
            "<style>\r\n" +
            "*{box-sizing:border-box;-webkit-tap-highlight-color:transparent;user-select:none;-webkit-user-select:none}\r\n" +
            "html,body{margin:0;height:100%;background:#121212;color:#fff;font-family:system-ui,-apple-system,'Hiragino Sans',sans-serif}\r\n" +
            "body{display:flex;flex-direction:column;gap:8px;padding:10px env(safe-area-inset-right) calc(10px + env(safe-area-inset-bottom)) env(safe-area-inset-left)}\r\n" +
            ".row{display:flex;gap:8px;padding:0 10px}\r\n" +
            "button{font:inherit;border:0;border-radius:14px;background:#2a2a2a;color:#fff;padding:12px 6px;flex:1;touch-action:manipulation}\r\n" +
            "button:active{filter:brightness(1.5)}\r\n" +
            "#top{display:flex;align-items:center;gap:8px;padding:0 10px;font-size:14px;color:#bbb}\r\n" +
            "#dot{width:10px;height:10px;border-radius:50%;background:#ef4444;flex:none}#dot.on{background:#22c55e}\r\n" +
            "#where{flex:1;overflow:hidden;white-space:nowrap;text-overflow:ellipsis}#num{font-weight:700;color:#fff}\r\n" +
            "#timer{margin:0 10px;border-radius:14px;background:#1d1d1d;padding:8px 12px;display:flex;align-items:center;gap:10px}\r\n" +
            "#time{font:700 40px/1 ui-monospace,Menlo,Consolas,monospace;flex:1}#sub{font-size:12px;color:#aaa}\r\n" +
            "#timer.warn{background:#a16207}#timer.last{background:#b91c1c}#timer.over{background:#7f1d1d;animation:b 1s infinite}\r\n" +
            "@keyframes b{50%{opacity:.6}}\r\n" +
            "#timer button{flex:none;padding:10px 12px}\r\n" +
            "#next{flex:3;font-size:30px;font-weight:800;background:#f59e0b;color:#121212;margin:0 10px;border-radius:20px;min-height:120px}\r\n" +
            "#pad{flex:2;margin:0 10px;border-radius:14px;background:#1d1d1d;position:relative;display:none;touch-action:none;min-height:100px}\r\n" +
            "#pad span{position:absolute;inset:0;display:flex;align-items:center;justify-content:center;color:#777;font-size:14px;pointer-events:none}\r\n" +
            "body.ptr #pad{display:block}body.ptr #next{flex:1;min-height:70px}\r\n" +
            "#notes{margin:0 10px;max-height:22vh;overflow:auto;font-size:15px;line-height:1.5;color:#ddd;background:#1d1d1d;border-radius:12px;padding:8px 10px;display:none;white-space:pre-wrap;user-select:text;-webkit-user-select:text}\r\n" +
            "#msg{margin:0 10px;font-size:13px;color:#fbbf24;display:none}#msg:after{content:'  ×';color:#888}\r\n" +
            "#pinbox{position:fixed;inset:0;background:#121212;display:none;flex-direction:column;align-items:center;justify-content:center;gap:12px;padding:20px}\r\n" +
            "#pinbox input{font:700 36px monospace;width:7ch;text-align:center;border-radius:12px;border:0;padding:8px}\r\n" +
            ".on2{background:#f59e0b!important;color:#121212!important}\r\n" +
            "</style></head><body>\r\n" +
            "<div id=top><span id=dot></span><span id=where>つないでいます…</span><span id=num></span></div>\r\n" +
            "<div id=timer><div style=flex:1><div id=time>0:00</div><div id=sub>タイマー（▶で開始）</div></div>\r\n" +
            "<button id=tset>⏱</button><button id=tgo>▶</button><button id=treset>↺</button></div>\r\n" +
            "<div id=msg></div>\r\n" +
            "<div id=notes></div>\r\n" +
            "<button id=next>次へ ▶</button>\r\n" +
            "<div id=pad><span>ここをなぞると、画面に赤い点が出ます</span></div>\r\n" +
            "<div class=row><button id=prev style=flex:2>◀ 前へ</button><button id=black>黒い画面</button><button id=ptrb>● 点</button></div>\r\n" +
            "<div class=row><button id=first>最初へ<small style='display:block;font-size:11px;color:#aaa'>長押し</small></button><button id=start>発表を始める</button><button id=end>終わる</button></div>\r\n" +
            "<div id=pinbox><div>パソコンの画面に出ている4けたの番号</div><input id=pin inputmode=numeric maxlength=4><button id=pinok style=flex:none;padding:12px 30px>つなぐ</button></div>\r\n" +
            "<script>\r\n" +
            "var pin=(location.hash||'').slice(1),$=function(i){return document.getElementById(i)},ok=false,err=false,fails=0,aspect=16/9;\r\n" +
            "function vib(p){try{navigator.vibrate&&navigator.vibrate(p)}catch(e){}}\r\n" +
            "function msg(t){$('msg').textContent=t||'';$('msg').style.display=t?'block':'none'}\r\n" +
            "function send(c,extra){return fetch('/cmd?c='+c+'&pin='+pin+(extra||''),{method:'POST',cache:'no-store'}).then(function(r){\r\n" +
            " if(r.status==403){ask();throw 0}return r.json()}).then(function(s){show(s);return s}).catch(function(e){if(e!==0)lost()})}\r\n" +
            "function show(s){ok=true;fails=0;$('dot').className='on';if(err){msg('');err=false}\r\n" +
            " $('where').textContent=s.title?'送り先: '+s.title:'つながっています';\r\n" +
            " $('num').textContent=s.total?s.slide+' / '+s.total:'';\r\n" +
            " var n=$('notes');if(s.notes){n.textContent=s.notes;n.style.display='block'}else n.style.display='none';\r\n" +
            " if(s.w&&s.h)aspect=s.w/s.h}\r\n" +
            "function lost(){fails++;$('dot').className='';if(fails>1){err=true;msg('パソコンにつながりません。同じ Wi-Fi か、パソコンのネコアプリが動いているか確かめてください（自動でつなぎ直します）')}}\r\n" +
            "function poll(){if(document.hidden)return;fetch('/state?pin='+pin,{cache:'no-store'}).then(function(r){if(r.status==403){ask();throw 0}return r.json()}).then(show).catch(function(e){if(e!==0)lost()})}\r\n" +
            "function ask(){$('pinbox').style.display='flex';$('pin').value='';$('pin').focus()}\r\n" +
            "$('msg').onclick=function(){msg('')};\r\n" +
            "$('pinok').onclick=function(){pin=$('pin').value.trim();location.hash=pin;$('pinbox').style.display='none';poll()};\r\n" +
            "function tap(id,c){$(id).addEventListener('click',function(){vib(15);send(c)})}\r\n" +
            "tap('next','next');tap('prev','prev');tap('black','black');tap('start','start');tap('end','end');\r\n" +
            "// 「最初へ」は長押し（うっかり押しても戻らない）\r\n" +
            "var lp;$('first').addEventListener('pointerdown',function(){lp=setTimeout(function(){vib(40);send('first')},700)});\r\n" +
            "['pointerup','pointerleave','pointercancel'].forEach(function(e){$('first').addEventListener(e,function(){clearTimeout(lp)})});\r\n" +
            "// ポインター\r\n" +
            "$('ptrb').onclick=function(){document.body.classList.toggle('ptr');this.classList.toggle('on2')};\r\n" +
            "var last=0,pad=$('pad');\r\n" +
            "function ptr(e,up){var r=pad.getBoundingClientRect(),x=(e.clientX-r.left)/r.width,y=(e.clientY-r.top)/r.height;\r\n" +
            " var now=Date.now();if(!up&&now-last<40)return;last=now;\r\n" +
            " fetch('/ptr?pin='+pin+'&x='+(up?-1:Math.max(0,Math.min(1,x)).toFixed(4))+'&y='+Math.max(0,Math.min(1,y)).toFixed(4),{method:'POST',cache:'no-store'}).catch(function(){})}\r\n" +
            "pad.addEventListener('pointerdown',function(e){pad.setPointerCapture(e.pointerId);ptr(e)});\r\n" +
            "pad.addEventListener('pointermove',function(e){if(e.buttons||e.pointerType=='touch')ptr(e)});\r\n" +
            "pad.addEventListener('pointerup',function(e){ptr(e,true)});\r\n" +
            "// タイマー（スマホの中で数える。パソコンとつながらなくても止まらない）\r\n" +
            "var plan=+(localStorage.getItem('nsr-min')||0),run=false,t0=0,acc=0,warned={};\r\n" +
            "function el(){return acc+(run?(Date.now()-t0)/1000:0)}\r\n" +
            "function fmt(s){var n=s<0;s=Math.abs(Math.floor(s));return(n?'-':'')+Math.floor(s/60)+':'+('0'+s%60).slice(-2)}\r\n" +
            "function tick(){var e=el(),t=$('timer');\r\n" +
            " if(plan>0){var left=plan*60-e;$('time').textContent=fmt(left);$('sub').textContent='のこり（'+plan+'分）・経過 '+fmt(e);\r\n" +
            "  t.className=left<=0?'over':left<=60?'last':left<=300?'warn':'';\r\n" +
            "  [[300,[200]],[60,[200,100,200]],[0,[500,200,500]]].forEach(function(w){if(run&&left<=w[0]&&!warned[w[0]]){warned[w[0]]=1;vib(w[1])}})}\r\n" +
            " else{$('time').textContent=fmt(e);$('sub').textContent=run?'経過':'タイマー（▶で開始・⏱で時間を決める）';t.className=''}}\r\n" +
            "setInterval(tick,250);\r\n" +
            "$('tgo').onclick=function(){if(run){acc=el();run=false;this.textContent='▶'}else{t0=Date.now();run=true;this.textContent='⏸'}tick()};\r\n" +
            "$('treset').onclick=function(){run=false;acc=0;warned={};$('tgo').textContent='▶';tick()};\r\n" +
            "$('tset').onclick=function(){var m=prompt('発表の時間（分）。0 なら経過だけ',plan||10);if(m===null)return;plan=Math.max(0,Math.min(600,parseInt(m,10)||0));localStorage.setItem('nsr-min',plan);warned={};tick()};\r\n" +
            "if(!pin)ask();else poll();\r\n" +
            "setInterval(poll,2000);document.addEventListener('visibilitychange',poll);\r\n" +
            "if(!localStorage.getItem('nsr-tip')){localStorage.setItem('nsr-tip',1);msg('発表中に画面が消えないよう、スマホの「自動ロック」を「なし」にしておくと安心です')}\r\n" +
            "</script></body></html>";

        /// <summary>使える場所まで進む（希望のポート→8796→…→8805→空いている場所）</summary>
        public bool Start(int want)
        {
            // Example: want=8796 gives the sequence 8796, then 8796 to 8805, then 0. The first
            // port that binds wins, and port 0 lets the system assign any free port. A wanted port
            // inside that range is simply tried again.
            var ports = new[] { want }.Concat(Enumerable.Range(8796, 10)).Concat(new[] { 0 });
            foreach (var p in ports)
            {
                try
                {
                    // A SocketException, such as a port already in use, clears the listener and
                    // moves on to the next port. Any other exception leaves Start.
                    listener = new TcpListener(IPAddress.Any, p);
                    listener.Start(16);
                    // Read back from the endpoint so that a port-0 bind reports the real port the
                    // system assigned.
                    Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    // A background thread, so the accept loop does not keep the process alive
                    // after the main window closes and Main returns.
                    new Thread(Loop) { IsBackground = true }.Start();
                    return true;
                }
                catch (SocketException) { listener = null; }
            }
            return false;
        }

        void Loop()
        {
            while (true)
            {
                TcpClient c;
                // AcceptTcpClient throws once Stop closes the listener, and that ends the loop and
                // its thread.
                try { c = listener.AcceptTcpClient(); }
                catch { break; }
                // Handling on the pool keeps a slow phone from blocking new accepts. The variable
                // c is declared inside the loop, so each closure captures its own client.
                ThreadPool.QueueUserWorkItem(_ => Handle(c));
            }
        }

        // 空行（CRLF CRLF）が来るまでは「まだ全部届いていない」とみなす
        static int HeadEnd(byte[] b, int n)
        {
            // Scans for CR LF CR LF and returns the index where it starts, which is the length of
            // the head without the blank line. Example: "GET / HTTP/1.1\r\n\r\n" has n=18; the
            // match ends at i=17, so 14 is returned. Starting at 3 avoids indexing before the
            // buffer, and n below 4 gives -1.
            for (int i = 3; i < n; i++)
                if (b[i - 3] == 13 && b[i - 2] == 10 && b[i - 1] == 13 && b[i] == 10)
                    return i - 3;
            return -1;
        }

        void Handle(TcpClient c)
        {
            using (c)
            {
                // Any failure while reading, routing or writing is swallowed. The using block
                // still closes the client.
                try
                {
                    // Five-second timeouts bound how long a silent or stalled phone can hold a
                    // pool thread. A timed-out Read or Write throws into the catch.
                    c.ReceiveTimeout = 5000;
                    c.SendTimeout = 5000;
                    c.NoDelay = true;
                    var s = c.GetStream();

                    // HTTPリクエストは1つのTCPパケットにまとまって来るとは限らない。空行まで読むまで待つ。
                    var buf = new byte[8192];
                    int n = 0, head = -1;
                    // Keeps reading until the blank line is found, the peer closes, or 8192 bytes
                    // are filled. A head that never ends within the buffer gets no reply and the
                    // connection is closed.
                    while (n < buf.Length && head < 0)
                    {
                        int k = s.Read(buf, n, buf.Length - n);
                        if (k <= 0) break;
                        n += k;
                        head = HeadEnd(buf, n);
                    }
                    if (head < 0) return;

                    // Only the head is decoded, so any body bytes after the blank line are not
                    // passed to Request.Parse.
                    var req = Request.Parse(Encoding.UTF8.GetString(buf, 0, head));
                    var who = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString();
                    // A null parse result gets a 400. Otherwise the remote IP becomes the key for
                    // the lockout and for Seen.
                    var reply = req == null
                        ? Response.Text(400, "bad", "text/plain; charset=utf-8")
                        : Route(req, who);
                    s.Write(reply, 0, reply.Length);
                }
                catch (Exception) { }
            }
        }

        byte[] Route(Request q, string who)
        {
            // The page itself needs no PIN, so a phone can open the address and then type the PIN
            // into the page.
            if (q.Method == "GET" && q.Path == "/")
                return Response.Make(200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Html), true);

            // Any other path gets 404 before the lockout and PIN checks, and so does a non-GET
            // request to "/".
            if (q.Path != "/state" && q.Path != "/cmd" && q.Path != "/ptr")
                return Response.Text(404, "", "text/plain; charset=utf-8");

            // 番号の連続当てはめを防ぐため、間違え続けた相手は少し休ませる
            var now = DateTime.Now;
            // The lockout is checked before the PIN, so a locked address gets 403 "wait" even with
            // the right PIN. The page treats every 403 as a prompt to re-enter the PIN.
            if (guard.Locked(who, now))
                return Response.Text(403, "wait", "text/plain; charset=utf-8");
            if (!Pin.Same(q.Param("pin"), PinCode))
            {
                guard.Fail(who, now);
                return Response.Text(403, "pin", "text/plain; charset=utf-8"); // 番号違いは403
            }

            // パソコン側の画面に「つないだよ」と出すのはUIスレッドに任せる
            if (Seen != null) Seen(who, q.Header("User-Agent"));

            // 状態の確認は何度でもして構わない
            if (q.Path == "/state")
                return Response.Text(200, State(), "application/json; charset=utf-8");

            // 動かす（/cmd と /ptr）は POST のときだけ受け付ける
            if (q.Method != "POST") return Response.Text(400, "post", "text/plain; charset=utf-8");

            // Cmd's string is returned unchanged, and the page passes it to the same display code
            // as /state, so it is read as a state object.
            if (q.Path == "/cmd")
                return Response.Text(200, Cmd(q.Param("c")), "application/json; charset=utf-8");

            // ポインター。返事は中身のないJSON。
            double x, y;
            // Invariant culture makes "0.5000" parse the same on machines whose locale uses a
            // comma decimal separator.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // If either coordinate is missing or unparsable, Ptr is skipped but the reply is still
            // 200. Values are not clamped here. The page sends 0 to 1, or x=-1 when the finger
            // lifts.
            if (double.TryParse(q.Param("x"), System.Globalization.NumberStyles.Float, inv, out x)
                && double.TryParse(q.Param("y"), System.Globalization.NumberStyles.Float, inv, out y))
                Ptr(x, y);
            return Response.Text(200, "{}", "application/json; charset=utf-8");
        }

        public void Stop()
        {
            // Closing the listener makes the blocked accept in Loop throw, which ends that thread.
            // Errors here are ignored, including a listener that was never set.
            try { listener.Stop(); } catch { }
        }
    }
}
