/*
 * Serves a single self-contained HTML page, held as a constant string, that a phone browser loads
 * to use as a slide remote. The page's script takes a PIN from the URL hash, POSTs button commands
 * to /cmd and touch positions to /ptr, and polls /state every 2 seconds. It shows the title, slide
 * count, notes and connection dot from each JSON reply. A 403 reply opens the PIN box; other
 * failures are counted, and the warning appears only after two in a row. The talk timer counts
 * entirely on the phone, so it keeps running when the connection drops.
 */
using System;
namespace QuaneTix
{
    // スマホに配るページ。
    internal static class Phone
    {
        /// <summary>
        /// This is a verbatim literal, so any double quote would end it; the page quotes attributes
        /// with single quotes or none. Pad touches are sent as fractions of the pad box, clamped to
        /// 0–1, and moves are throttled to one per 40 ms; lifting the finger sends x=-1. The
        /// first-slide button fires only after a 700 ms hold. With a 10-minute plan and 545 s
        /// elapsed, 55 s are left, shown as 0:55 in the 'last' style. Each 300, 60 and 0 s mark
        /// vibrates once while running, until reset or a new plan. The plan is clamped to 0–600
        /// minutes and kept in localStorage.
        /// </summary>
        public const string Html =
@"<!doctype html><html lang=ja><head><meta charset=utf-8>
<meta name=viewport content='width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no'>
<meta name=theme-color content='#121212'><title>ネコスライドリモコン</title>
<style>
*{box-sizing:border-box;-webkit-tap-highlight-color:transparent;user-select:none;-webkit-user-select:none}
html,body{margin:0;height:100%;background:#121212;color:#fff;font-family:system-ui,-apple-system,'Hiragino Sans',sans-serif}
body{display:flex;flex-direction:column;gap:8px;padding:10px env(safe-area-inset-right) calc(10px + env(safe-area-inset-bottom)) env(safe-area-inset-left)}
.row{display:flex;gap:8px;padding:0 10px}
button{font:inherit;border:0;border-radius:14px;background:#2a2a2a;color:#fff;padding:12px 6px;flex:1;touch-action:manipulation}
button:active{filter:brightness(1.5)}
#top{display:flex;align-items:center;gap:8px;padding:0 10px;font-size:14px;color:#bbb}
#dot{width:10px;height:10px;border-radius:50%;background:#ef4444;flex:none}#dot.on{background:#22c55e}
#where{flex:1;overflow:hidden;white-space:nowrap;text-overflow:ellipsis}#num{font-weight:700;color:#fff}
#timer{margin:0 10px;border-radius:14px;background:#1d1d1d;padding:8px 12px;display:flex;align-items:center;gap:10px}
#time{font:700 40px/1 ui-monospace,Menlo,Consolas,monospace;flex:1}#sub{font-size:12px;color:#aaa}
#timer.warn{background:#a16207}#timer.last{background:#b91c1c}#timer.over{background:#7f1d1d;animation:b 1s infinite}
@keyframes b{50%{opacity:.6}}
#timer button{flex:none;padding:10px 12px}
#next{flex:3;font-size:30px;font-weight:800;background:#f59e0b;color:#121212;margin:0 10px;border-radius:20px;min-height:120px}
#pad{flex:2;margin:0 10px;border-radius:14px;background:#1d1d1d;position:relative;display:none;touch-action:none;min-height:100px}
#pad span{position:absolute;inset:0;display:flex;align-items:center;justify-content:center;color:#777;font-size:14px;pointer-events:none}
body.ptr #pad{display:block}body.ptr #next{flex:1;min-height:70px}
#notes{margin:0 10px;max-height:22vh;overflow:auto;font-size:15px;line-height:1.5;color:#ddd;background:#1d1d1d;border-radius:12px;padding:8px 10px;display:none;white-space:pre-wrap;user-select:text;-webkit-user-select:text}
#msg{margin:0 10px;font-size:13px;color:#fbbf24;display:none}#msg:after{content:'  ×';color:#888}
#pinbox{position:fixed;inset:0;background:#121212;display:none;flex-direction:column;align-items:center;justify-content:center;gap:12px;padding:20px}
#pinbox input{font:700 36px monospace;width:7ch;text-align:center;border-radius:12px;border:0;padding:8px}
.on2{background:#f59e0b!important;color:#121212!important}
</style></head><body>
<div id=top><span id=dot></span><span id=where>つないでいます…</span><span id=num></span></div>
<div id=timer><div style=flex:1><div id=time>0:00</div><div id=sub>タイマー（▶で開始）</div></div>
<button id=tset>⏱</button><button id=tgo>▶</button><button id=treset>↺</button></div>
<div id=msg></div>
<div id=notes></div>
<button id=next>次へ ▶</button>
<div id=pad><span>ここをなぞると、画面に赤い点が出ます</span></div>
<div class=row><button id=prev style=flex:2>◀ 前へ</button><button id=black>黒い画面</button><button id=ptrb>● 点</button></div>
<div class=row><button id=first>最初へ<small style='display:block;font-size:11px;color:#aaa'>長押し</small></button><button id=start>発表を始める</button><button id=end>終わる</button></div>
<div id=pinbox><div>パソコンの画面に出ている4けたの番号</div><input id=pin inputmode=numeric maxlength=4><button id=pinok style=flex:none;padding:12px 30px>つなぐ</button></div>
<script>
var pin=(location.hash||'').slice(1),$=function(i){return document.getElementById(i)},ok=false,err=false,fails=0,aspect=16/9;
function vib(p){try{navigator.vibrate&&navigator.vibrate(p)}catch(e){}}
function msg(t){$('msg').textContent=t||'';$('msg').style.display=t?'block':'none'}
function send(c,extra){return fetch('/cmd?c='+c+'&pin='+pin+(extra||''),{method:'POST',cache:'no-store'}).then(function(r){
 if(r.status==403){ask();throw 0}return r.json()}).then(function(s){show(s);return s}).catch(function(e){if(e!==0)lost()})}
function show(s){ok=true;fails=0;$('dot').className='on';if(err){msg('');err=false}
 $('where').textContent=s.title?'送り先: '+s.title:'つながっています';
 $('num').textContent=s.total?s.slide+' / '+s.total:'';
 var n=$('notes');if(s.notes){n.textContent=s.notes;n.style.display='block'}else n.style.display='none';
 if(s.w&&s.h)aspect=s.w/s.h}
function lost(){fails++;$('dot').className='';if(fails>1){err=true;msg('パソコンにつながりません。同じ Wi-Fi か、パソコンのネコアプリが動いているか確かめてください（自動でつなぎ直します）')}}
function poll(){if(document.hidden)return;fetch('/state?pin='+pin,{cache:'no-store'}).then(function(r){if(r.status==403){ask();throw 0}return r.json()}).then(show).catch(function(e){if(e!==0)lost()})}
function ask(){$('pinbox').style.display='flex';$('pin').value='';$('pin').focus()}
$('msg').onclick=function(){msg('')};
$('pinok').onclick=function(){pin=$('pin').value.trim();location.hash=pin;$('pinbox').style.display='none';poll()};
function tap(id,c){$(id).addEventListener('click',function(){vib(15);send(c)})}
tap('next','next');tap('prev','prev');tap('black','black');tap('start','start');tap('end','end');
// 「最初へ」は長押し（うっかり押しても戻らない）
var lp;$('first').addEventListener('pointerdown',function(){lp=setTimeout(function(){vib(40);send('first')},700)});
['pointerup','pointerleave','pointercancel'].forEach(function(e){$('first').addEventListener(e,function(){clearTimeout(lp)})});
// ポインター
$('ptrb').onclick=function(){document.body.classList.toggle('ptr');this.classList.toggle('on2')};
var last=0,pad=$('pad');
function ptr(e,up){var r=pad.getBoundingClientRect(),x=(e.clientX-r.left)/r.width,y=(e.clientY-r.top)/r.height;
 var now=Date.now();if(!up&&now-last<40)return;last=now;
 fetch('/ptr?pin='+pin+'&x='+(up?-1:Math.max(0,Math.min(1,x)).toFixed(4))+'&y='+Math.max(0,Math.min(1,y)).toFixed(4),{method:'POST',cache:'no-store'}).catch(function(){})}
pad.addEventListener('pointerdown',function(e){pad.setPointerCapture(e.pointerId);ptr(e)});
pad.addEventListener('pointermove',function(e){if(e.buttons||e.pointerType=='touch')ptr(e)});
pad.addEventListener('pointerup',function(e){ptr(e,true)});
// タイマー（スマホの中で数える。パソコンとつながらなくても止まらない）
var plan=+(localStorage.getItem('nsr-min')||0),run=false,t0=0,acc=0,warned={};
function el(){return acc+(run?(Date.now()-t0)/1000:0)}
function fmt(s){var n=s<0;s=Math.abs(Math.floor(s));return(n?'-':'')+Math.floor(s/60)+':'+('0'+s%60).slice(-2)}
function tick(){var e=el(),t=$('timer');
 if(plan>0){var left=plan*60-e;$('time').textContent=fmt(left);$('sub').textContent='のこり（'+plan+'分）・経過 '+fmt(e);
  t.className=left<=0?'over':left<=60?'last':left<=300?'warn':'';
  [[300,[200]],[60,[200,100,200]],[0,[500,200,500]]].forEach(function(w){if(run&&left<=w[0]&&!warned[w[0]]){warned[w[0]]=1;vib(w[1])}})}
 else{$('time').textContent=fmt(e);$('sub').textContent=run?'経過':'タイマー（▶で開始・⏱で時間を決める）';t.className=''}}
setInterval(tick,250);
$('tgo').onclick=function(){if(run){acc=el();run=false;this.textContent='▶'}else{t0=Date.now();run=true;this.textContent='⏸'}tick()};
$('treset').onclick=function(){run=false;acc=0;warned={};$('tgo').textContent='▶';tick()};
$('tset').onclick=function(){var m=prompt('発表の時間（分）。0 なら経過だけ',plan||10);if(m===null)return;plan=Math.max(0,Math.min(600,parseInt(m,10)||0));localStorage.setItem('nsr-min',plan);warned={};tick()};
if(!pin)ask();else poll();
setInterval(poll,2000);document.addEventListener('visibilitychange',poll);
if(!localStorage.getItem('nsr-tip')){localStorage.setItem('nsr-tip',1);msg('発表中に画面が消えないよう、スマホの「自動ロック」を「なし」にしておくと安心です')}
</script></body></html>";
    }
}
