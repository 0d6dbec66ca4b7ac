namespace HangarControl.Services.TouchPanel;

/// <summary>
/// Built in gauge library.
/// </summary>
public static partial class GaugeLibraryStore
{
    /// <summary>
    /// Garmin GNS530 (AS530).
    /// </summary>
    private static string Gns530Html() => """

<svg id='gns5svg' viewBox='0 0 1283 941' width='100%' height='100%' preserveAspectRatio='none'
     style='display:block;width:100%;height:100%;font-family:Arial,Helvetica,sans-serif;'>
  <defs>
    <linearGradient id='gns5Case' gradientUnits='userSpaceOnUse' x1='0' y1='0' x2='0' y2='941'>
      <stop offset='0%' stop-color='#2b323c'/>
      <stop offset='14%' stop-color='#222831'/>
      <stop offset='60%' stop-color='#161b22'/>
      <stop offset='100%' stop-color='#0c1016'/>
    </linearGradient>
    <linearGradient id='gns5Btn' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='#39414c'/>
      <stop offset='48%' stop-color='#222932'/>
      <stop offset='100%' stop-color='#10151c'/>
    </linearGradient>
    <linearGradient id='gns5BtnTop' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='rgba(150,175,210,0.55)'/>
      <stop offset='100%' stop-color='rgba(150,175,210,0)'/>
    </linearGradient>
    <radialGradient id='gns5Knob' cx='34%' cy='28%' r='80%'>
      <stop offset='0%' stop-color='#5b667a'/>
      <stop offset='38%' stop-color='#2c333d'/>
      <stop offset='100%' stop-color='#0a0d12'/>
    </radialGradient>
    <radialGradient id='gns5KnobInner' cx='36%' cy='30%' r='80%'>
      <stop offset='0%' stop-color='#495368'/>
      <stop offset='42%' stop-color='#222831'/>
      <stop offset='100%' stop-color='#070a0e'/>
    </radialGradient>
    <radialGradient id='gns5Pad' cx='38%' cy='32%' r='75%'>
      <!-- seed bump v59: AS530_1 COM/VLOC B-event tune redeploy -->
      <stop offset='0%' stop-color='#586477'/>
      <stop offset='55%' stop-color='#333b46'/>
      <stop offset='100%' stop-color='#191e26'/>
    </radialGradient>
    <style>
      .gns5BtnG{cursor:pointer;}
      .gns5BtnG .face{transition:transform .05s ease;}
      .gns5BtnG.pressed .face{transform:translateY(2px);}
      .gns5BtnG .press{opacity:0;transition:opacity .05s ease;}
      .gns5BtnG.pressed .press{opacity:0.45;}
      .gns5KnobG{cursor:pointer;}
      .gns5Index{transition:transform .12s ease;}
      .gns5KnobG.lit .litRing{opacity:1;}
      .litRing{opacity:0;transition:opacity .1s ease;}
      .gns5BtnG text{pointer-events:none;}
    </style>
  </defs>

  <rect x='2' y='2' width='1279' height='937' rx='27' fill='none' stroke='#04060a' stroke-width='6'/>
  <path fill='url(#gns5Case)' d='M28 0 H228 V941 H28 A28 28 0 0 1 0 913 V28 A28 28 0 0 1 28 0 Z'/>
  <path fill='url(#gns5Case)' d='M1056 0 H1255 A28 28 0 0 1 1283 28 V913 A28 28 0 0 1 1255 941 H1056 Z'/>
  <path fill='url(#gns5Case)' d='M228 0 H1056 V96 H228 Z'/>
  <path fill='url(#gns5Case)' d='M228 684 H1056 V941 H228 Z'/>
  <rect x='5' y='5' width='1273' height='931' rx='24' fill='none' stroke='rgba(120,150,200,0.16)' stroke-width='2'/>
  <rect x='9' y='9' width='1265' height='12' rx='6' fill='rgba(170,195,230,0.06)'/>

  <rect x='106' y='86' width='82' height='100' rx='15' fill='#0b0f16' stroke='#05080c' stroke-width='2'/>
  <rect x='108' y='88' width='78' height='96' rx='13' fill='none' stroke='rgba(150,175,210,0.10)' stroke-width='1'/>
  <rect x='106' y='292' width='82' height='100' rx='15' fill='#0b0f16' stroke='#05080c' stroke-width='2'/>
  <rect x='108' y='294' width='78' height='96' rx='13' fill='none' stroke='rgba(150,175,210,0.10)' stroke-width='1'/>

  <rect x='222' y='90' width='840' height='600' rx='14' fill='none' stroke='#05070b' stroke-width='10'/>
  <rect x='226' y='94' width='832' height='592' rx='10' fill='none' stroke='#000' stroke-width='3'/>
  <rect x='228' y='96' width='828' height='588' rx='10' fill='none' stroke='rgba(120,150,200,0.22)' stroke-width='1.2'/>

  <g fill='#aab3bf' text-anchor='middle' font-weight='700' font-size='11'>
    <text x='68' y='228'>PWR</text>
    <text x='68' y='242'>VOL</text>
    <text x='188' y='228'>PUSH</text>
    <text x='188' y='242'>SQ</text>
    <text x='68' y='445'>VOL</text>
    <text x='188' y='436'>PUSH</text>
    <text x='188' y='450'>ID</text>
    <text x='1174' y='638'>DEFAULT NAV</text>
  </g>
  <g fill='#cfd6df' font-size='19' text-anchor='middle' font-weight='800'>
    <text x='110' y='712'>COM/VLOC</text>
    <text x='1140' y='712'>GPS</text>
  </g>
  <g stroke='#cfd6df' stroke-width='2' fill='none'>
    <path d='M1222 503 h12 v60'/>
    <circle cx='1222' cy='503' r='3' fill='#cfd6df'/>
  </g>
  <g>
    <rect x='514' y='882' width='70' height='26' rx='4' fill='#04060a' stroke='#2a313b' stroke-width='1'/>
    <rect x='592' y='882' width='34' height='26' rx='4' fill='#0c1119' stroke='#2a313b' stroke-width='1'/>
    <rect x='658' y='882' width='34' height='26' rx='4' fill='#0c1119' stroke='#2a313b' stroke-width='1'/>
    <rect x='700' y='882' width='70' height='26' rx='4' fill='#04060a' stroke='#2a313b' stroke-width='1'/>
    <circle cx='642' cy='895' r='8' fill='#06090d' stroke='#2a313b' stroke-width='1.5'/>
  </g>

  <g id='gns5Dyn'></g>
</svg>

<script>
window.HC_NO_LERP=true;
(function(){
  var svg=document.getElementById('gns5svg');
  var dyn=document.getElementById('gns5Dyn');
  var NS='http://www.w3.org/2000/svg';

  // Empty middle is a real cutout for a GlassOut panel behind the bezel, but an iframe hit-tests as
  // one opaque box, so taps on the glass stopped here. Report the hole; the host clips the iframe.
  (function(){
    function postHole(){
      try{
        parent.postMessage({type:'gaugeHole',
          leftPct:(228/1283)*100, rightPct:(1056/1283)*100,
          topPct:(96/941)*100,    bottomPct:(684/941)*100}, '*');
      }catch(e){}
    }
    postHole();
    window.addEventListener('load', postHole);
    setTimeout(postHole, 400);
  })();
  function mk(t,a){var e=document.createElementNS(NS,t);if(a)for(var k in a)e.setAttribute(k,a[k]);return e;}
  function W(s,v){if(typeof writeValue==='function')writeValue(s,(v===undefined?1:v));}

  function makeButton(cfg){
    var g=mk('g',{'class':'gns5BtnG',id:cfg.setter});
    var face=mk('g',{'class':'face'});
    face.appendChild(mk('rect',{x:cfg.x,y:cfg.y,width:cfg.w,height:cfg.h,rx:7,fill:'#04060a'}));
    face.appendChild(mk('rect',{x:cfg.x+2,y:cfg.y+2,width:cfg.w-4,height:cfg.h-4,rx:6,fill:'url(#gns5Btn)',stroke:'#0a0e14','stroke-width':1}));
    face.appendChild(mk('rect',{x:cfg.x+3,y:cfg.y+3,width:cfg.w-6,height:(cfg.h-6)*0.5,rx:5,fill:'url(#gns5BtnTop)'}));
    var cx=cfg.x+cfg.w/2;
    if(cfg.label){var t=mk('text',{x:cx,y:cfg.y+cfg.h/2+1,'text-anchor':'middle','dominant-baseline':'central',fill:'#e9eef5','font-size':(cfg.fs||18),'font-weight':'700'});t.textContent=cfg.label;face.appendChild(t);}
    g.appendChild(face);
    g.appendChild(mk('rect',{'class':'press',x:cfg.x+2,y:cfg.y+2,width:cfg.w-4,height:cfg.h-4,rx:6,fill:'#000'}));
    dyn.appendChild(g);
    return g;
  }

  function makeRocker(cfg){
    var grp=mk('g');
    grp.appendChild(mk('rect',{x:cfg.x,y:cfg.y,width:cfg.w,height:cfg.h,rx:9,fill:'#04060a'}));
    grp.appendChild(mk('rect',{x:cfg.x+2,y:cfg.y+2,width:cfg.w-4,height:cfg.h-4,rx:8,fill:'url(#gns5Btn)',stroke:'#0a0e14','stroke-width':1}));
    grp.appendChild(mk('rect',{x:cfg.x+3,y:cfg.y+3,width:cfg.w-6,height:(cfg.h-6)*0.46,rx:7,fill:'url(#gns5BtnTop)'}));
    var cx=cfg.x+cfg.w/2, midY=cfg.y+cfg.h/2;
    grp.appendChild(mk('line',{x1:cfg.x+7,y1:midY,x2:cfg.x+cfg.w-7,y2:midY,stroke:'#05080c','stroke-width':2}));
    grp.appendChild(mk('line',{x1:cfg.x+7,y1:midY+2,x2:cfg.x+cfg.w-7,y2:midY+2,stroke:'rgba(150,175,210,0.16)','stroke-width':1}));
    if(cfg.label){var lt=mk('text',{x:cx,y:midY+(cfg.fs?cfg.fs*0.34:6),'text-anchor':'middle',fill:'#e9eef5','font-size':(cfg.fs||16),'font-weight':'800'});lt.textContent=cfg.label;grp.appendChild(lt);}
    var topA={d:'M'+cx+' '+(cfg.y+cfg.h*0.16)+' l12 16 h-24 z'};
    var botA={d:'M'+cx+' '+(cfg.y+cfg.h*0.84)+' l12 -16 h-24 z'};
    if(cfg.hollowArrows){topA.fill='none';topA.stroke='#cfd6df';topA['stroke-width']=2.4;topA['stroke-linejoin']='round';botA.fill='none';botA.stroke='#cfd6df';botA['stroke-width']=2.4;botA['stroke-linejoin']='round';}
    else{topA.fill='#cfd6df';botA.fill='#cfd6df';}
    var tg=mk('g',{'class':'gns5BtnG',id:cfg.topS});
    var tf=mk('g',{'class':'face'});
    tf.appendChild(mk('path',topA));
    tg.appendChild(tf);
    tg.appendChild(mk('rect',{'class':'press',x:cfg.x+2,y:cfg.y+2,width:cfg.w-4,height:cfg.h/2-3,rx:7,fill:'#000','pointer-events':'all'}));
    grp.appendChild(tg);
    var bg=mk('g',{'class':'gns5BtnG',id:cfg.botS});
    var bf=mk('g',{'class':'face'});
    bf.appendChild(mk('path',botA));
    bg.appendChild(bf);
    bg.appendChild(mk('rect',{'class':'press',x:cfg.x+2,y:midY+1,width:cfg.w-4,height:cfg.h/2-3,rx:7,fill:'#000','pointer-events':'all'}));
    grp.appendChild(bg);
    dyn.appendChild(grp);
    return grp;
  }

  function ridges(cx,cy,r,n,len,col,wdt){
    var g=mk('g',{stroke:col,'stroke-width':wdt});
    for(var i=0;i<n;i++){
      var a=(i/n)*Math.PI*2;
      var x1=cx+Math.cos(a)*r, y1=cy+Math.sin(a)*r;
      var x2=cx+Math.cos(a)*(r-len), y2=cy+Math.sin(a)*(r-len);
      g.appendChild(mk('line',{x1:x1,y1:y1,x2:x2,y2:y2}));
    }
    return g;
  }
  function makeKnob(cfg){
    var g=mk('g',{'class':'gns5KnobG'});
    g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r+5,fill:'#04060a'}));
    g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'url(#gns5Knob)',stroke:'#000','stroke-width':2}));
    g.appendChild(ridges(cfg.cx,cfg.cy,cfg.r-1,28,9,'#1b2129',2));
    cfg._litOuter=mk('circle',{'class':'litRing',cx:cfg.cx,cy:cfg.cy,r:cfg.r+5,fill:'none',stroke:'#ffae33','stroke-width':4});
    g.appendChild(cfg._litOuter);

    if(cfg.dual){
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.innerR+9,fill:'#13181f',stroke:'#383f48','stroke-width':1}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.innerR,fill:'url(#gns5KnobInner)',stroke:'#000','stroke-width':1.5}));
      g.appendChild(ridges(cfg.cx,cfg.cy,cfg.innerR-1,18,6,'#2a313b',1.4));
      cfg.pushR=cfg.innerR*0.62;
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR+2,fill:'#0a0e14'}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR,fill:'url(#gns5Pad)',stroke:'#5b667a','stroke-width':1}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR*0.5,fill:'rgba(0,0,0,0.25)'}));
      cfg._litInner=mk('circle',{'class':'litRing',cx:cfg.cx,cy:cfg.cy,r:cfg.innerR+5,fill:'none',stroke:'#ffae33','stroke-width':3});
      g.appendChild(cfg._litInner);
      cfg._selOuter=mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'none',stroke:'#ffae33','stroke-width':6,opacity:0,'pointer-events':'none'});
      cfg._selInner=mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.innerR,fill:'none',stroke:'#ffae33','stroke-width':6,opacity:0,'pointer-events':'none'});
      g.appendChild(cfg._selOuter);g.appendChild(cfg._selInner);
    }else{
      cfg.pushR=cfg.r*0.5;
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR+2,fill:'#0a0e14'}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR,fill:'url(#gns5Pad)',stroke:'#5b667a','stroke-width':0.8}));
      if(cfg.vol){
        var idx2=mk('line',{'class':'gns5Index',x1:cfg.cx,y1:cfg.cy-cfg.r+4,x2:cfg.cx,y2:cfg.cy-cfg.r+12,stroke:'#cfd6df','stroke-width':2.4,'stroke-linecap':'round'});
        g.appendChild(idx2);cfg._idx=idx2;
      }
      cfg._selOuter=mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'none',stroke:'#ffae33','stroke-width':6,opacity:0,'pointer-events':'none'});
      g.appendChild(cfg._selOuter);
    }
    if(cfg.cap2){
      var parts=cfg.cap2.split(' ');
      var ly=cfg.cy+(cfg.innerR||cfg.r*0.5)+ (parts.length>1?12:18);
      for(var li=0;li<parts.length;li++){
        var t=mk('text',{x:cfg.cx,y:ly+li*15,'text-anchor':'middle',fill:'#e9eef5','font-size':13,'font-weight':'800'});t.textContent=parts[li];
        g.appendChild(t);
      }
    }
    dyn.appendChild(g);
    cfg._g=g;cfg._ang=0;
    if(cfg._idx){
      cfg._idx.style.transformBox='view-box';
      cfg._idx.style.transformOrigin=cfg.cx+'px '+cfg.cy+'px';
    }
    g.style.transformBox='view-box';
    g.style.transformOrigin=cfg.cx+'px '+cfg.cy+'px';
    return cfg;
  }

  // ---------- CONFIG ----------
  makeRocker({x:112,y:92,w:70,h:88,label:'C',fs:26,topS:'setComUp',botS:'setComDn'});
  makeRocker({x:112,y:298,w:70,h:88,label:'V',fs:26,topS:'setVlocUp',botS:'setVlocDn'});
  makeRocker({x:1142,y:100,w:64,h:160,label:'RNG',fs:17,hollowArrows:true,topS:'setRangeInc',botS:'setRangeDec'});

  var rightBtns=[
    {x:1132,y:300,w:84,h:50,label:'\u0110\u2192',setter:'setDirectTo',fs:22},
    {x:1132,y:392,w:84,h:50,label:'MENU',setter:'setMenu',fs:15},
    {x:1132,y:478,w:84,h:50,label:'CLR',setter:'setClr',fs:17},
    {x:1132,y:564,w:84,h:50,label:'ENT',setter:'setEnt',fs:17},
  ];
  rightBtns.forEach(makeButton);

  var bottomLabels=['CDI','OBS','MSG','FPL','VNAV','PROC'];
  var bottomSetters=['setCdi','setObs','setMsg','setFpl','setVnav','setProc'];
  var bN=6, bX0=312, bX1=972, bW=92, bH=54, bY=756;
  for(var i=0;i<bN;i++){
    var cx=bX0+(bX1-bX0)*i/(bN-1);
    makeButton({x:cx-bW/2,y:bY,w:bW,h:bH,label:bottomLabels[i],setter:bottomSetters[i],fs:17});
  }

  var knobs={
    comVol:makeKnob({cx:126,cy:232,r:30,vol:true,decS:'setComVolDec',incS:'setComVolInc',pushS:'setComSquelch'}),
    vlocVol:makeKnob({cx:126,cy:440,r:30,vol:true,decS:'setNavVolDec',incS:'setNavVolInc',pushS:'setNavIdent'}),
    tune:makeKnob({cx:116,cy:830,r:76,dual:true,innerR:38,cap2:'PUSH C/V',decS:'setTuneMhzDec',incS:'setTuneMhzInc',innerDecS:'setTuneKhzDec',innerIncS:'setTuneKhzInc',pushS:'setTuneCv'}),
    fms:makeKnob({cx:1170,cy:830,r:76,dual:true,innerR:38,cap2:'PUSH CRSR',decS:'setFmsOuterDec',incS:'setFmsOuterInc',innerDecS:'setFmsInnerDec',innerIncS:'setFmsInnerInc',pushS:'setFmsCrsr'}),
  };

  // ---------- INTERACTION ----------
  function svgPoint(evt){
    var pt=svg.createSVGPoint();var t=evt.touches?evt.touches[0]:evt;
    pt.x=t.clientX;pt.y=t.clientY;
    var m=svg.getScreenCTM().inverse();return pt.matrixTransform(m);
  }
  function findKnob(p){
    for(var k in knobs){var c=knobs[k];var dx=p.x-c.cx,dy=p.y-c.cy;var d=Math.sqrt(dx*dx+dy*dy);
      if(d<=c.r+5)return {c:c,d:d,dx:dx};}
    return null;
  }
  function spin(c,dir,ring){
    if(c._idx){c._ang+=dir*16;c._idx.style.transform='rotate('+c._ang+'deg)';}
    var lr=(ring===2&&c._litInner)?c._litInner:c._litOuter;
    lr.style.opacity=1;clearTimeout(lr._lt);lr._lt=setTimeout(function(){lr.style.opacity=0;},150);
  }
  function pressBtn(g){g.classList.add('pressed');}
  function releaseBtn(){var ps=document.querySelectorAll('.gns5BtnG.pressed');for(var i=0;i<ps.length;i++)ps[i].classList.remove('pressed');}
  function findBtn(el){while(el&&el!==svg){if(el.classList&&el.classList.contains('gns5BtnG'))return el;el=el.parentNode;}return null;}

  var selC=null,selRing=0,_drag=null;
  function clearSel(){for(var kk in knobs){var cc=knobs[kk];if(cc._selOuter)cc._selOuter.setAttribute('opacity',0);if(cc._selInner)cc._selInner.setAttribute('opacity',0);}selC=null;selRing=0;}
  function selectRing(c,ring){clearSel();selC=c;selRing=ring;if(ring===1&&c._selOuter)c._selOuter.setAttribute('opacity',1);if(ring===2&&c._selInner)c._selInner.setAttribute('opacity',1);}
  // Zone Following: the host reads __hcGaugeSel to know a ring is lit, and calls __hcGaugeRelease to
  // put it out when another knob, zone or panel takes over. Wraps the two functions in place, so every
  // caller (taps, drags, the release hook itself) keeps the flag right.
  // Armed: while a ring is lit the host lays a grab band over the screen cutout, so a swipe that
  // starts on the glass turns the lit knob like a swipe on the bezel does. Without it the glass
  // half of the unit ignored swipes once the cutout became genuinely empty in the parent page.
  (function(){var _cs=clearSel,_sr=selectRing;clearSel=function(){_cs();window.__hcGaugeSel=false;window.__hcGaugeArmed=false;};selectRing=function(c,r){_sr(c,r);window.__hcGaugeSel=!!selC;window.__hcGaugeArmed=!!selC;};window.__hcGaugeRelease=function(){if(selC)clearSel();};})();
  function onMove(evt){
    if(!_drag)return;
    if(evt.type==='mousemove'&&evt.buttons===0){_drag=null;return;}
    var p=svgPoint(evt);
    var dx=p.x-_drag.lastX;_drag.lastX=p.x;
    _drag.totalDx+=dx;
    if(Math.abs(_drag.totalDx)>8)_drag.moved=true;
    if(!_drag.armed)return;
    evt.preventDefault();
    _drag.acc+=dx;
    var stepPx=40,c=_drag.c;
    while(_drag.acc>=stepPx){_drag.acc-=stepPx;if(_drag.ring===2)W(c.innerIncS);else W(c.incS);spin(c,1,_drag.ring);}
    while(_drag.acc<=-stepPx){_drag.acc+=stepPx;if(_drag.ring===2)W(c.innerDecS);else W(c.decS);spin(c,-1,_drag.ring);}
  }
  function onDragEnd(){
    if(_drag&&!_drag.moved&&_drag.onKnob){
      var c=_drag.tapC,ring=_drag.tapRing;
      if(selC===c&&selRing===ring)clearSel();
      else selectRing(c,ring);
    }
    _drag=null;
  }
  function onDown(evt){
    var target=evt.target;
    var p=svgPoint(evt);
    var hit=findKnob(p);
    if(hit){
      evt.preventDefault();var c=hit.c;
      if(hit.d<c.pushR){W(c.pushS);pulseKnob(c);return;}
      if(c.dual){
        var ring=(hit.d<=c.innerR+2)?2:1;
        if(selC){
          _drag={c:selC,ring:selRing,lastX:p.x,acc:0,totalDx:0,moved:false,armed:true,onKnob:true,tapC:c,tapRing:ring};
        }else{
          _drag={c:c,ring:ring,lastX:p.x,acc:0,totalDx:0,moved:false,armed:false,onKnob:true,tapC:c,tapRing:ring};
        }
        return;
      }
      if(selC){
        _drag={c:selC,ring:selRing,lastX:p.x,acc:0,totalDx:0,moved:false,armed:true,onKnob:true,tapC:c,tapRing:1};
      }else{
        _drag={c:c,ring:1,lastX:p.x,acc:0,totalDx:0,moved:false,armed:false,onKnob:true,tapC:c,tapRing:1};
      }
      return;
    }
    var b=findBtn(target);
    if(b){evt.preventDefault();pressBtn(b);W(b.id);return;}
  }
  function pulseKnob(c){var g=c._g;g.style.transform='scale(0.96)';clearTimeout(c._pt);c._pt=setTimeout(function(){g.style.transform='';},110);}

  svg.addEventListener('mousedown',onDown);
  svg.addEventListener('touchstart',onDown,{passive:false});
  function onDownAnywhere(evt){
    if(_drag||!selC)return;
    evt.preventDefault();
    _drag={c:selC,ring:selRing,lastX:svgPoint(evt).x,acc:0,totalDx:0,moved:false,armed:true,onKnob:false};
  }
  document.addEventListener('mousedown',onDownAnywhere);
  document.addEventListener('touchstart',onDownAnywhere,{passive:false});
  document.addEventListener('mousemove',onMove);
  document.addEventListener('touchmove',onMove,{passive:false});
  document.addEventListener('mouseup',function(){onDragEnd();releaseBtn();});
  document.addEventListener('touchend',function(){onDragEnd();releaseBtn();});
  // Mouse wheel (PilotOne): the host hands a wheel over the bezel, or over the screen while a ring
  // is lit, into this page, but nothing here listened for it. Over a knob it turns that knob (inner
  // or outer ring by where the pointer sits); anywhere else it turns the lit ring. Wheel up is
  // clockwise. One step per mouse notch; a touchpad's small deltas add up to a notch first.
  var _wAcc=0;
  document.addEventListener('wheel',function(evt){
    var p=svgPoint(evt);var hit=findKnob(p);var c=null,ring=1;
    if(hit){c=hit.c;if(c.dual&&hit.d<=c.innerR+2)ring=2;}
    else if(selC){c=selC;ring=selRing||1;}
    if(!c)return;
    evt.preventDefault();
    var d=evt.deltaY*(evt.deltaMode===1?33:(evt.deltaMode===2?100:1));
    if(!d)return;
    var n=0;
    if(Math.abs(d)>=50){n=d<0?1:-1;_wAcc=0;}
    else{_wAcc+=d;if(_wAcc<=-100){n=1;_wAcc=0;}else if(_wAcc>=100){n=-1;_wAcc=0;}}
    if(!n)return;
    var st=n>0?(ring===2?c.innerIncS:c.incS):(ring===2?c.innerDecS:c.decS);
    if(st){W(st);spin(c,n,ring);}
  },{passive:false});
})();
</script>

""";
}
