/*
 * Holds the whole browser remote as one HTML page, with inline style and script, in a constant.
 * The script first checks the PIN at /check. On a 403 it asks for the PIN again and keeps it in
 * localStorage; otherwise it opens a WebSocket to /ws. JSON layout messages choose one window to
 * show, together with any popups that overlap it, scaled to fit the screen. Binary messages carry
 * image patches that are painted onto one canvas per surface. Pointer, wheel and key input is
 * mapped back into the shown surface's own coordinates and sent as small JSON messages, with the
 * on-screen Ctrl, Shift and Alt added as modifiers.
 */
namespace HangarControl.Services.Remote;

/// <summary>
/// The mobile touch screen page. One self contained page, no build step, no other files:
/// everything it needs is in this one string.  ES5 syntax only, so it draws on old phone
/// browsers as well as new ones.
///
/// It is a touch screen for the real, live windows: each one HangarControl has open comes
/// through as pictures, and taps, drags, keys and text go back to the window that was shown.
/// A tap is the mouse.  Holding down is right click.  Dragging moves a fader.  Two fingers
/// scroll.  The keyboard button drives the text box last tapped on the PC; Fit resizes
/// HangarControl to fill the screen.
/// </summary>
internal static class RemoteControlPage
{
    /// <summary>
    /// Scaling example: a 1000x600 screen showing an 800x600 window gives a scale of min(1.25, 1,
    /// 2.5) = 1 and a left offset of (1000-800)/2 = 100, so a touch at x 300 lands at 200 inside
    /// the window. A press turns into a drag only after moving more than 10 px, a hold sends a
    /// right click after 550 ms, and a two-finger scroll sends once the midpoint has moved 4 desk
    /// units. On the first layout, the frontmost enabled window is chosen; after that, a newly
    /// appeared window takes over, and a picked window stays only while it remains present and
    /// enabled.
    /// </summary>
    public const string Html = """
<!DOCTYPE html>
<html><head>
<meta charset='utf-8'>
<meta name='viewport' content='width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no,viewport-fit=cover'>
<meta name='apple-mobile-web-app-capable' content='yes'>
<meta name='mobile-web-app-capable' content='yes'>
<title>HangarControl Remote</title>
<style>
html,body{margin:0;height:100%;background:#0b0c0d;color:#ddd;font-family:Segoe UI,-apple-system,Roboto,Arial,sans-serif;overflow:hidden;
  -webkit-user-select:none;user-select:none;-webkit-touch-callout:none;-webkit-tap-highlight-color:transparent;}
#stage{position:fixed;inset:0;touch-action:none;}
#desk{position:absolute;left:0;top:0;transform-origin:0 0;}
#desk canvas{position:absolute;display:block;pointer-events:none;}
#desk canvas.win{box-shadow:0 6px 30px rgba(0,0,0,.6);}
#bar{position:fixed;right:10px;top:10px;display:flex;gap:6px;z-index:10;opacity:.85;}
#bar button{font:600 14px Segoe UI,-apple-system,Arial,sans-serif;color:#eee;background:#24272b;border:1px solid #3a3e44;border-radius:8px;
  min-width:44px;height:40px;padding:0 10px;}
#bar button.on{background:#c04000;border-color:#e05a1a;}
#bar button.lock{background:#7a2800;border-color:#ff7a33;box-shadow:inset 0 0 0 2px #ff7a33;}
#bar button.pulse{animation:none;border-color:#e0a020;box-shadow:0 0 0 2px rgba(224,160,32,.6);}
#dot{width:12px;height:12px;border-radius:6px;background:#a33;align-self:center;margin-right:4px;}
#dot.ok{background:#3c3;}
#kb{position:fixed;left:0;bottom:0;width:1px;height:1px;opacity:0;font-size:16px;border:0;padding:0;}
#ring{position:fixed;width:34px;height:34px;margin:-17px 0 0 -17px;border-radius:17px;border:2px solid rgba(255,140,40,.9);
  pointer-events:none;opacity:0;transition:opacity .35s;z-index:9;}
#pin{position:fixed;inset:0;display:none;align-items:center;justify-content:center;background:#0b0c0d;z-index:20;}
#pin div{text-align:center;}
#pin input{font-size:28px;width:140px;text-align:center;letter-spacing:6px;background:#15171a;color:#fff;border:1px solid #444;border-radius:8px;padding:8px;}
#pin button{font-size:18px;margin-top:14px;padding:10px 26px;border-radius:8px;background:#c04000;color:#fff;border:0;}
#wl{position:fixed;right:10px;top:58px;display:none;flex-direction:column;gap:6px;z-index:11;max-width:70vw;}
#wl button{font:600 15px Segoe UI,-apple-system,Arial,sans-serif;color:#eee;background:#24272b;border:1px solid #3a3e44;border-radius:8px;
  min-height:44px;padding:0 14px;text-align:left;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;}
#wl button.sel{background:#c04000;border-color:#e05a1a;}
#wl button.off{color:#888;}
#msg{position:fixed;left:50%;top:45%;transform:translate(-50%,-50%);color:#888;font-size:16px;text-align:center;}
</style></head>
<body>
<div id='stage'><div id='desk'></div></div>
<div id='msg'>Connecting to HangarControl...</div>
<div id='ring'></div>
<div id='bar'>
  <div id='dot'></div>
  <button id='bCtrl' title='Ctrl for the next tap or key (tap twice to hold it)'>Ctrl</button>
  <button id='bShift' title='Shift for the next tap or key (tap twice to hold it)'>Shift</button>
  <button id='bAlt' title='Alt for the next tap or key (tap twice to hold it)'>Alt</button>
  <button id='bKb' title='Keyboard'>&#9000;</button>
  <button id='bEsc' title='Escape'>Esc</button>
  <button id='bEnt' title='Enter'>Enter</button>
  <button id='bWin' title='Open windows' style='display:none'>Windows</button>
  <button id='bFit' title='Fit HangarControl to this screen'>Fit</button>
</div>
<div id='wl'></div>
<input id='kb' type='text' autocapitalize='off' autocorrect='off' autocomplete='off' spellcheck='false'>
<div id='pin'><div>
  <div style='font-size:20px;margin-bottom:14px'>HangarControl Remote</div>
  <div style='color:#999;margin-bottom:14px'>Enter the PIN shown in HangarControl, Settings, Browser Remote</div>
  <input id='pinIn' inputmode='numeric' maxlength='8'><br>
  <button id='pinGo'>Connect</button>
</div></div>
<script>
(function(){
  var stage=document.getElementById('stage'),desk=document.getElementById('desk'),msg=document.getElementById('msg');
  var dot=document.getElementById('dot'),ring=document.getElementById('ring'),kb=document.getElementById('kb');
  var bFit=document.getElementById('bFit'),bKb=document.getElementById('bKb');
  var bWin=document.getElementById('bWin'),wl=document.getElementById('wl');
  // One window at a time: the one in front on the PC, a window that just opened, or the one
  // picked in the window list (kept until it closes or another window opens).
  var lastLayout=null,selId=null,manual=false,seen=null,shown=[];
  var ws=null,surfaces=[],cvs={},queue={},bounds={x:0,y:0,w:1,h:1},sc=1,offX=0,offY=0,fitted=false;
  function store(k,v){try{if(v===undefined)return localStorage.getItem(k);localStorage.setItem(k,v);}catch(e){return null;}}
  var pin=store('hcRemotePin')||'';

  // Ctrl, Shift, Alt: one tap = the next tap or key, a second tap holds it, a third lets go.
  // A keyboard on this device adds its own held keys.
  var modState={C:0,S:0,A:0},modBtn={C:document.getElementById('bCtrl'),S:document.getElementById('bShift'),A:document.getElementById('bAlt')},hw={C:false,S:false,A:false};
  function drawMods(){Object.keys(modBtn).forEach(function(k){modBtn[k].className=modState[k]===1?'on':(modState[k]===2?'lock':'');});}
  Object.keys(modBtn).forEach(function(k){modBtn[k].addEventListener('click',function(){modState[k]=(modState[k]+1)%3;drawMods();});});
  function mods(e){var m='';['C','S','A'].forEach(function(k){
    var h=e?(k==='C'?(e.ctrlKey||e.metaKey):(k==='S'?e.shiftKey:e.altKey)):hw[k];
    if(modState[k]||h)m+=k;});return m;}
  function usedMods(){var ch=false;Object.keys(modState).forEach(function(k){if(modState[k]===1){modState[k]=0;ch=true;}});if(ch)drawMods();}
  function send(o){if(ws&&ws.readyState===1){if(o.m===undefined&&o.t!=='layout'&&o.t!=='fit'&&o.t!=='unfit')o.m=mods(null);ws.send(JSON.stringify(o));
    if(o.t==='tap'||o.t==='rtap'||o.t==='key'||o.t==='up')usedMods();}}

  function askPin(){
    document.getElementById('pin').style.display='flex';
    var i=document.getElementById('pinIn');i.value='';
    document.getElementById('pinGo').onclick=function(){pin=i.value.trim();store('hcRemotePin',pin);document.getElementById('pin').style.display='none';connect();};
  }

  function connect(){
    msg.style.display='block';msg.textContent='Connecting to HangarControl...';
    fetch('/check?pin='+encodeURIComponent(pin)).then(function(r){
      if(r.status===403){askPin();return;}
      ws=new WebSocket((location.protocol==='https:'?'wss://':'ws://')+location.host+'/ws?pin='+encodeURIComponent(pin));
      ws.binaryType='arraybuffer';
      ws.onopen=function(){dot.className='ok';msg.style.display='none';};
      ws.onclose=function(){dot.className='';msg.style.display='block';msg.textContent='HangarControl disconnected. Reconnecting...';setTimeout(connect,1500);};
      ws.onmessage=function(e){
        if(typeof e.data==='string'){var m=JSON.parse(e.data);if(m.t==='layout')layout(m);return;}
        // Frame: surface id, x, y, full width, full height (5 x int32 LE), then a JPEG or PNG of
        // just the part that changed. Patches for one surface are painted strictly in order.
        var dv=new DataView(e.data),id=dv.getInt32(0,true),px=dv.getInt32(4,true),py=dv.getInt32(8,true),fw=dv.getInt32(12,true),fh=dv.getInt32(16,true);
        var body=new Uint8Array(e.data,20);
        var blob=new Blob([body],{type:body[0]===0x89?'image/png':'image/jpeg'});
        var c=canvasFor(id);
        if(c.width!==fw||c.height!==fh){c.width=fw;c.height=fh;}
        queue[id]=(queue[id]||Promise.resolve()).then(function(){return paint(c,blob,px,py,fw,fh);}).catch(function(){});
      };
    }).catch(function(){setTimeout(connect,2000);});
  }

  function canvasFor(id){
    var c=cvs[id];
    if(!c){c=document.createElement('canvas');c.width=1;c.height=1;cvs[id]=c;desk.appendChild(c);}
    return c;
  }
  function paint(c,blob,x,y,fw,fh){
    var g=c.getContext('2d');
    function draw(img,w,h){if(x===0&&y===0&&w===fw&&h===fh)g.clearRect(0,0,fw,fh);g.drawImage(img,x,y);}
    if(window.createImageBitmap){
      return createImageBitmap(blob).then(function(b){draw(b,b.width,b.height);if(b.close)b.close();});
    }
    return new Promise(function(res){var u=URL.createObjectURL(blob),im=new Image();
      im.onload=function(){draw(im,im.naturalWidth,im.naturalHeight);URL.revokeObjectURL(u);res();};
      im.onerror=function(){URL.revokeObjectURL(u);res();};im.src=u;});
  }

  function front(list){var b=null;list.forEach(function(q){if(!b||q.z>b.z)b=q;});return b;}
  function layout(m){
    lastLayout=m;
    surfaces=m.surfaces||[];
    fitted=!!m.fitted;bFit.className=fitted?'on':'';
    bKb.className=(m.text&&document.activeElement!==kb)?'pulse':'';
    var wins=surfaces.filter(function(q){return !q.popup;});
    if(!wins.length){shown=[];drawList(wins);Object.keys(cvs).forEach(function(id){cvs[id].style.display='none';});
      msg.style.display='block';msg.textContent='Waiting for HangarControl...';return;}
    msg.style.display='none';
    var enabled=wins.filter(function(q){return q.en;});
    var topEn=front(enabled.length?enabled:wins);
    var cur=wins.filter(function(q){return q.id===selId;})[0];
    var fresh=seen?wins.filter(function(q){return !seen[q.id];}):[];
    if(!seen){selId=topEn.id;manual=false;}
    else if(fresh.length){var fe=fresh.filter(function(q){return q.en;});selId=front(fe.length?fe:fresh).id;manual=false;}
    else if(!cur||!cur.en||!manual){selId=topEn.id;manual=false;}
    seen={};wins.forEach(function(q){seen[q.id]=1;});
    var sel=wins.filter(function(q){return q.id===selId;})[0];
    bounds={x:sel.x,y:sel.y,w:sel.w,h:sel.h};
    shown=surfaces.filter(function(q){
      if(q.id===sel.id)return true;
      return q.popup&&q.x<sel.x+sel.w&&q.x+q.w>sel.x&&q.y<sel.y+sel.h&&q.y+q.h>sel.y;});
    place();
    var keep={},vis={};
    shown.forEach(function(q){vis[q.id]=1;});
    surfaces.forEach(function(q,i){
      keep[q.id]=1;var c=canvasFor(q.id);
      c.className=q.popup?'':'win';
      c.style.display=vis[q.id]?'block':'none';
      c.style.left=(q.x-bounds.x)+'px';c.style.top=(q.y-bounds.y)+'px';
      c.style.width=q.w+'px';c.style.height=q.h+'px';c.style.zIndex=String(i+1);
    });
    Object.keys(cvs).forEach(function(id){if(!keep[id]){desk.removeChild(cvs[id]);delete cvs[id];delete queue[id];}});
    drawList(wins);
  }

  // Window list: only there when more than one window is open.
  function drawList(wins){
    bWin.style.display=wins.length>1?'':'none';
    bWin.textContent='Windows '+wins.length;
    if(wins.length<2){wl.style.display='none';}
    wl.innerHTML='';
    wins.slice().sort(function(a,b){return b.z-a.z;}).forEach(function(q){
      var b=document.createElement('button');
      b.textContent=q.title||'Window';
      b.className=(q.id===selId?'sel':'')+(q.en?'':' off');
      b.addEventListener('click',function(){selId=q.id;manual=true;wl.style.display='none';if(lastLayout)layout(lastLayout);});
      wl.appendChild(b);
    });
  }
  bWin.addEventListener('click',function(){wl.style.display=wl.style.display==='flex'?'none':'flex';});

  function place(){
    var vw=window.innerWidth,vh=window.innerHeight;
    sc=Math.min(vw/bounds.w,vh/bounds.h,2.5);
    offX=Math.max(0,(vw-bounds.w*sc)/2);offY=Math.max(0,(vh-bounds.h*sc)/2);
    desk.style.width=bounds.w+'px';desk.style.height=bounds.h+'px';
    desk.style.transform='translate('+offX+'px,'+offY+'px) scale('+sc+')';
  }
  window.addEventListener('resize',function(){place();if(fitted)send({t:'fit',w:window.innerWidth,h:window.innerHeight});});

  // Screen point -> the topmost surface under it, in that surface's own coordinates (DIPs).
  function at(cx,cy){
    var dx=(cx-offX)/sc+bounds.x,dy=(cy-offY)/sc+bounds.y;
    for(var i=shown.length-1;i>=0;i--){var s=shown[i];
      if(dx>=s.x&&dy>=s.y&&dx<s.x+s.w&&dy<s.y+s.h)return {s:s.id,x:dx-s.x,y:dy-s.y};}
    return null;
  }
  function flash(cx,cy){ring.style.left=cx+'px';ring.style.top=cy+'px';ring.style.transition='none';ring.style.opacity='1';
    requestAnimationFrame(function(){ring.style.transition='opacity .35s';ring.style.opacity='0';});}

  // ---------- Touch, pen and mouse ----------
  // Tap = click. Hold = right click. Drag = press, move, release. Two fingers = scroll.
  var pts={},down=null,lpTimer=null,dragging=false,longDone=false,scroll=null;
  function cancelLp(){clearTimeout(lpTimer);lpTimer=null;}
  stage.addEventListener('pointerdown',function(e){
    e.preventDefault();
    pts[e.pointerId]={x:e.clientX,y:e.clientY};
    var n=Object.keys(pts).length;
    if(n===2){cancelLp();if(dragging&&down){var dl=down.last||{x:down.h.x,y:down.h.y};send({t:'up',s:down.h.s,x:dl.x,y:dl.y});}down=null;dragging=false;
      var ks=Object.keys(pts),a=pts[ks[0]],b=pts[ks[1]];scroll={y:(a.y+b.y)/2,x:(a.x+b.x)/2};return;}
    if(n>2)return;
    if(e.button===2){var hr=at(e.clientX,e.clientY);if(hr){flash(e.clientX,e.clientY);send({t:'rtap',s:hr.s,x:hr.x,y:hr.y});}return;}
    var h=at(e.clientX,e.clientY);if(!h)return;
    hw.C=e.ctrlKey||e.metaKey;hw.S=e.shiftKey;hw.A=e.altKey;
    down={cx:e.clientX,cy:e.clientY,h:h};dragging=false;longDone=false;
    lpTimer=setTimeout(function(){if(down&&!dragging){longDone=true;flash(down.cx,down.cy);send({t:'rtap',s:down.h.s,x:down.h.x,y:down.h.y});}},550);
  });
  stage.addEventListener('pointermove',function(e){
    if(!pts[e.pointerId])return;
    pts[e.pointerId]={x:e.clientX,y:e.clientY};
    var ks=Object.keys(pts);
    if(ks.length===2&&scroll){
      var a=pts[ks[0]],b=pts[ks[1]],my=(a.y+b.y)/2,mx=(a.x+b.x)/2;
      var dy=-(my-scroll.y)/sc,dx=-(mx-scroll.x)/sc;
      if(Math.abs(dy)>=4||Math.abs(dx)>=4){var h=at(mx,my);if(h)send({t:'wheel',s:h.s,x:h.x,y:h.y,dy:dy,dx:dx});scroll={x:mx,y:my};}
      return;
    }
    if(!down||longDone)return;
    var mvx=e.clientX-down.cx,mvy=e.clientY-down.cy;
    if(!dragging&&(mvx*mvx+mvy*mvy)>100){cancelLp();dragging=true;send({t:'down',s:down.h.s,x:down.h.x,y:down.h.y});}
    if(dragging){
      var s=surfaces.filter(function(q){return q.id===down.h.s;})[0];if(!s)return;
      var x=(e.clientX-offX)/sc+bounds.x-s.x,y=(e.clientY-offY)/sc+bounds.y-s.y;
      send({t:'move',s:s.id,x:x,y:y});down.last={x:x,y:y};
    }
  });
  function end(e){
    if(!pts[e.pointerId])return;
    delete pts[e.pointerId];
    if(Object.keys(pts).length===0)scroll=null;
    cancelLp();
    if(!down)return;
    if(dragging){var l=down.last||{x:down.h.x,y:down.h.y};send({t:'up',s:down.h.s,x:l.x,y:l.y});}
    else if(!longDone){flash(down.cx,down.cy);send({t:'tap',s:down.h.s,x:down.h.x,y:down.h.y});}
    down=null;dragging=false;
  }
  stage.addEventListener('pointerup',end);
  stage.addEventListener('pointercancel',end);
  stage.addEventListener('contextmenu',function(e){e.preventDefault();});
  stage.addEventListener('wheel',function(e){e.preventDefault();var h=at(e.clientX,e.clientY);if(!h)return;
    var k=e.deltaMode===1?40:(e.deltaMode===2?400:1);send({t:'wheel',s:h.s,x:h.x,y:h.y,dy:e.deltaY*k*0.6,dx:e.deltaX*k*0.6});},{passive:false});

  // ---------- Keyboard ----------
  // The on screen keyboard types into the text box last tapped in HangarControl.
  bKb.addEventListener('click',function(){if(document.activeElement===kb){kb.blur();}else{kb.value='';kb.focus();}bKb.className='';});
  document.getElementById('bEsc').addEventListener('click',function(){send({t:'key',k:'Escape'});});
  document.getElementById('bEnt').addEventListener('click',function(){send({t:'key',k:'Enter'});});
  bFit.addEventListener('click',function(){if(fitted)send({t:'unfit'});else send({t:'fit',w:window.innerWidth,h:window.innerHeight});});
  var keys={Enter:1,Backspace:1,Delete:1,Tab:1,Escape:1,ArrowLeft:1,ArrowRight:1,ArrowUp:1,ArrowDown:1,Home:1,End:1,PageUp:1,PageDown:1};
  function onKey(e){
    var m=mods(e);
    var shortcut=(m.indexOf('C')>=0||m.indexOf('A')>=0)&&e.key&&(e.key.length===1||/^F([1-9]|1[0-2])$/.test(e.key));
    if(shortcut){e.preventDefault();send({t:'key',k:e.key.length===1?e.key.toUpperCase():e.key,m:m});return;}
    if(/^F([1-9]|1[0-2])$/.test(e.key)){e.preventDefault();send({t:'key',k:e.key,m:m});return;}
    if(keys[e.key]){e.preventDefault();send({t:'key',k:e.key,m:m});}
  }
  kb.addEventListener('keydown',onKey);
  document.addEventListener('keydown',function(e){
    if(e.target===kb||e.target.id==='pinIn')return;
    onKey(e);
    if(!e.defaultPrevented&&e.key&&e.key.length===1&&!e.ctrlKey&&!e.metaKey&&!e.altKey){e.preventDefault();send({t:'text',v:e.key});}
  });
  kb.addEventListener('beforeinput',function(e){
    var it=e.inputType||'';
    if(it==='insertText'||it==='insertReplacementText'||it==='insertFromPaste'){if(e.data){e.preventDefault();
      if((modState.C||modState.A)&&e.data.length===1)send({t:'key',k:e.data.toUpperCase()});else send({t:'text',v:e.data});}}
    else if(it==='deleteContentBackward'){e.preventDefault();send({t:'key',k:'Backspace'});}
    else if(it==='deleteContentForward'){e.preventDefault();send({t:'key',k:'Delete'});}
    else if(it==='insertLineBreak'||it==='insertParagraph'){e.preventDefault();send({t:'key',k:'Enter'});}
  });
  // Browsers that type without beforeinput (or ignore preventDefault on it): send what landed, then clear.
  kb.addEventListener('input',function(){if(kb.value){send({t:'text',v:kb.value});kb.value='';}});
  kb.addEventListener('paste',function(e){var t=(e.clipboardData||window.clipboardData);if(t){e.preventDefault();send({t:'text',v:t.getData('text')});}});

  connect();
})();
</script>
</body></html>

""";
}
