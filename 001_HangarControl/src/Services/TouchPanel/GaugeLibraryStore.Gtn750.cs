/*
 * Returns one HTML string for a GTN 750 gauge: an SVG bezel drawn as four case pieces around an
 * empty screen area, and a script that adds two buttons and two knobs and sends setter names
 * through writeValue when the page defines it. The script posts that hole as viewBox percentages
 * to the parent at once, on load and after 400 ms. A press resolves to a knob by its distance from
 * the knob's centre, otherwise to the enclosing button, whose id is the setter. The down, move,
 * end and wheel handlers share selC, selRing and _drag: a tap that moves under 8 units toggles a
 * lit ring, which drags or wheel turns anywhere then turn.
 */
using System.Text.Json;

namespace HangarControl.Services.TouchPanel;

public static partial class GaugeLibraryStore
{
    /// <summary>
    /// Worked numbers: the hole runs about 15.7% to 85.3% across and 7.0% to 92.8% down. On the
    /// dual knob (r 65, innerR 33), a press under 20.46 units from centre pushes, up to 35 units
    /// picks the inner ring, and up to 70 units the outer. Without a lit ring, a drag on a knob is
    /// unarmed and sends nothing. An armed drag turns one step per 40 units of horizontal travel,
    /// so 100 units right gives two increments and keeps 20. A wheel delta of 50 or more is one
    /// step, with lines counted as 33 and pages as 100. Smaller deltas add up, so four deltas of
    /// -30 give one clockwise step at -120.
    /// </summary>
    private static string Gtn750Html()
    {
        // ---- Garmin GTN 750 ------------------------------------------------
        // A bezel drawn around a transparent screen cutout, with SVG buttons
        // and knobs whose taps, drags and wheel turns are written to the host.
        return @"
<svg id='gtn7svg' viewBox='0 0 1020 940' width='100%' height='100%' preserveAspectRatio='none'
     style='display:block;width:100%;height:100%;font-family:Arial,Helvetica,sans-serif;'>
  <defs>
    <linearGradient id='gtn7Case' gradientUnits='userSpaceOnUse' x1='0' y1='0' x2='0' y2='940'>
      <stop offset='0%' stop-color='#2b323c'/>
      <stop offset='14%' stop-color='#222831'/>
      <stop offset='60%' stop-color='#161b22'/>
      <stop offset='100%' stop-color='#0c1016'/>
    </linearGradient>
    <linearGradient id='gtn7Btn' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='#39414c'/>
      <stop offset='48%' stop-color='#222932'/>
      <stop offset='100%' stop-color='#10151c'/>
    </linearGradient>
    <linearGradient id='gtn7BtnTop' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='rgba(150,175,210,0.55)'/>
      <stop offset='100%' stop-color='rgba(150,175,210,0)'/>
    </linearGradient>
    <radialGradient id='gtn7Knob' cx='34%' cy='28%' r='80%'>
      <stop offset='0%' stop-color='#5b667a'/>
      <stop offset='38%' stop-color='#2c333d'/>
      <stop offset='100%' stop-color='#0a0d12'/>
    </radialGradient>
    <radialGradient id='gtn7KnobInner' cx='36%' cy='30%' r='80%'>
      <stop offset='0%' stop-color='#495368'/>
      <stop offset='42%' stop-color='#222831'/>
      <stop offset='100%' stop-color='#070a0e'/>
    </radialGradient>
    <radialGradient id='gtn7Pad' cx='38%' cy='32%' r='75%'>
      <stop offset='0%' stop-color='#586477'/>
      <stop offset='55%' stop-color='#333b46'/>
      <stop offset='100%' stop-color='#191e26'/>
    </radialGradient>
    <linearGradient id='gtn7Sd' x1='0' y1='0' x2='1' y2='0'>
      <stop offset='0%' stop-color='#1b3a8f'/>
      <stop offset='45%' stop-color='#2f5fd6'/>
      <stop offset='100%' stop-color='#13245e'/>
    </linearGradient>
    <style>
      .gtn7BtnG{cursor:pointer;}
      .gtn7BtnG .face{transition:transform .05s ease;}
      .gtn7BtnG.pressed .face{transform:translateY(2px);}
      .gtn7BtnG .press{opacity:0;transition:opacity .05s ease;}
      .gtn7BtnG.pressed .press{opacity:0.45;}
      .gtn7KnobG{cursor:pointer;}
      .gtn7Index{transition:transform .12s ease;}
      .litRing{opacity:0;transition:opacity .1s ease;}
      .gtn7BtnG text{pointer-events:none;}
    </style>
  </defs>

  <rect x='2' y='2' width='1016' height='936' rx='27' fill='none' stroke='#04060a' stroke-width='6'/>
  <path fill='url(#gtn7Case)' d='M28 0 H160 V940 H28 A28 28 0 0 1 0 912 V28 A28 28 0 0 1 28 0 Z'/>
  <path fill='url(#gtn7Case)' d='M870 0 H992 A28 28 0 0 1 1020 28 V912 A28 28 0 0 1 992 940 H870 Z'/>
  <path fill='url(#gtn7Case)' d='M160 0 H870 V66 H160 Z'/>
  <path fill='url(#gtn7Case)' d='M160 872 H870 V940 H160 Z'/>
  <rect x='5' y='5' width='1010' height='930' rx='24' fill='none' stroke='rgba(120,150,200,0.16)' stroke-width='2'/>
  <rect x='9' y='9' width='1002' height='12' rx='6' fill='rgba(170,195,230,0.06)'/>

  <!-- screen recess (transparent cutout) -->
  <rect x='154' y='60' width='722' height='818' rx='14' fill='none' stroke='#05070b' stroke-width='10'/>
  <rect x='158' y='64' width='714' height='810' rx='10' fill='none' stroke='#000' stroke-width='3'/>
  <rect x='160' y='66' width='710' height='806' rx='10' fill='none' stroke='rgba(120,150,200,0.22)' stroke-width='1.2'/>

  <!-- finger ledge under screen -->
  <rect x='176' y='878' width='688' height='10' rx='5' fill='rgba(170,195,230,0.05)' stroke='#05070b' stroke-width='1'/>

  <!-- raised side grips -->
  <g fill='rgba(150,175,210,0.05)' stroke='#0a0e14' stroke-width='1'>
    <rect x='126' y='360' width='16' height='220' rx='8'/>
  </g>

  <!-- SD card slot -->
  <rect x='30' y='296' width='40' height='168' rx='7' fill='#0b0f16' stroke='#05080c' stroke-width='2'/>
  <rect x='38' y='306' width='24' height='148' rx='4' fill='url(#gtn7Sd)' stroke='#0a1330' stroke-width='1'/>
  <rect x='42' y='312' width='6' height='136' rx='3' fill='rgba(255,255,255,0.18)'/>

  <!-- photocell -->
  <circle cx='945' cy='166' r='13' fill='#11161d' stroke='#2a313b' stroke-width='1.5'/>
  <circle cx='945' cy='166' r='8' fill='none' stroke='rgba(150,175,210,0.25)' stroke-width='1'/>

  <!-- knob captions -->
  <g fill='#aab3bf' text-anchor='middle' font-weight='700' font-size='12'>
    <text x='82' y='196'>VOL</text>
    <text x='82' y='212'>PUSH SQ</text>
  </g>

  <g id='gtn7Dyn'></g>
</svg>

<script>
window.HC_NO_LERP=true;
(function(){
  var svg=document.getElementById('gtn7svg');
  var dyn=document.getElementById('gtn7Dyn');
  var NS='http://www.w3.org/2000/svg';

  // The case is drawn as four solid pieces around an empty middle so a GlassOut panel behind this
  // bezel shows through. Painting through is not enough: this gauge is an iframe, and an iframe is
  // an opaque hit target, so the host's hit test stopped here and taps on the glass went nowhere.
  // Report the empty region (as a fraction of the viewBox -- preserveAspectRatio is none, so viewBox
  // fractions equal box fractions) and let the host clip this iframe to a frame shape.
  (function(){
    function postHole(){
      try{
        parent.postMessage({type:'gaugeHole',
          leftPct:(160/1020)*100, rightPct:(870/1020)*100,
          topPct:(66/940)*100,    bottomPct:(872/940)*100}, '*');
      }catch(e){}
    }
    postHole();
    window.addEventListener('load', postHole);
    setTimeout(postHole, 400);
  })();
  function mk(t,a){var e=document.createElementNS(NS,t);if(a)for(var k in a)e.setAttribute(k,a[k]);return e;}
  function W(s,v){if(typeof writeValue==='function')writeValue(s,(v===undefined?1:v));}

  function makeButton(cfg){
    var g=mk('g',{'class':'gtn7BtnG',id:cfg.setter});
    var face=mk('g',{'class':'face'});
    face.appendChild(mk('rect',{x:cfg.x,y:cfg.y,width:cfg.w,height:cfg.h,rx:8,fill:'#04060a'}));
    face.appendChild(mk('rect',{x:cfg.x+2,y:cfg.y+2,width:cfg.w-4,height:cfg.h-4,rx:7,fill:'url(#gtn7Btn)',stroke:'#0a0e14','stroke-width':1}));
    face.appendChild(mk('rect',{x:cfg.x+3,y:cfg.y+3,width:cfg.w-6,height:(cfg.h-6)*0.5,rx:6,fill:'url(#gtn7BtnTop)'}));
    var cx=cfg.x+cfg.w/2;
    if(cfg.label){var t=mk('text',{x:cx,y:cfg.y+cfg.h/2+1,'text-anchor':'middle','dominant-baseline':'central',fill:'#e9eef5','font-size':(cfg.fs||18),'font-weight':'700'});t.textContent=cfg.label;face.appendChild(t);}
    g.appendChild(face);
    g.appendChild(mk('rect',{'class':'press',x:cfg.x+2,y:cfg.y+2,width:cfg.w-4,height:cfg.h-4,rx:7,fill:'#000'}));
    dyn.appendChild(g);
    return g;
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
    var g=mk('g',{'class':'gtn7KnobG'});
    g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r+5,fill:'#04060a'}));
    g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'url(#gtn7Knob)',stroke:'#000','stroke-width':2}));
    g.appendChild(ridges(cfg.cx,cfg.cy,cfg.r-1,28,9,'#1b2129',2));
    cfg._litOuter=mk('circle',{'class':'litRing',cx:cfg.cx,cy:cfg.cy,r:cfg.r+5,fill:'none',stroke:'#ffae33','stroke-width':4});
    g.appendChild(cfg._litOuter);

    if(cfg.dual){
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.innerR+9,fill:'#13181f',stroke:'#383f48','stroke-width':1}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.innerR,fill:'url(#gtn7KnobInner)',stroke:'#000','stroke-width':1.5}));
      g.appendChild(ridges(cfg.cx,cfg.cy,cfg.innerR-1,18,6,'#2a313b',1.4));
      cfg.pushR=cfg.innerR*0.62;
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR+2,fill:'#0a0e14'}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR,fill:'url(#gtn7Pad)',stroke:'#5b667a','stroke-width':1}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR*0.5,fill:'rgba(0,0,0,0.25)'}));
      cfg._litInner=mk('circle',{'class':'litRing',cx:cfg.cx,cy:cfg.cy,r:cfg.innerR+5,fill:'none',stroke:'#ffae33','stroke-width':3});
      g.appendChild(cfg._litInner);
      cfg._selOuter=mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'none',stroke:'#ffae33','stroke-width':6,opacity:0,'pointer-events':'none'});
      cfg._selInner=mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.innerR,fill:'none',stroke:'#ffae33','stroke-width':6,opacity:0,'pointer-events':'none'});
      g.appendChild(cfg._selOuter);g.appendChild(cfg._selInner);
    }else{
      cfg.pushR=cfg.r*0.5;
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR+2,fill:'#0a0e14'}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR,fill:'url(#gtn7Pad)',stroke:'#5b667a','stroke-width':0.8}));
      if(cfg.vol){
        var idx2=mk('line',{'class':'gtn7Index',x1:cfg.cx,y1:cfg.cy-cfg.r+4,x2:cfg.cx,y2:cfg.cy-cfg.r+12,stroke:'#cfd6df','stroke-width':2.4,'stroke-linecap':'round'});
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
  makeButton({x:890,y:70,w:110,h:54,label:'HOME',setter:'setHome',fs:18});
  makeButton({x:890,y:556,w:110,h:64,label:'\u0110\u2192',setter:'setDirectTo',fs:26});

  var knobs={
    vol:makeKnob({cx:82,cy:104,r:58,vol:true,decS:'setVolDec',incS:'setVolInc',pushS:'setVolPush'}),
    fms:makeKnob({cx:945,cy:816,r:65,dual:true,innerR:33,cap2:'PUSH CRSR',decS:'setKnobLargeDec',incS:'setKnobLargeInc',innerDecS:'setKnobSmallDec',innerIncS:'setKnobSmallInc',pushS:'setKnobPush'}),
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
  function releaseBtn(){var ps=document.querySelectorAll('.gtn7BtnG.pressed');for(var i=0;i<ps.length;i++)ps[i].classList.remove('pressed');}
  function findBtn(el){while(el&&el!==svg){if(el.classList&&el.classList.contains('gtn7BtnG'))return el;el=el.parentNode;}return null;}

  var selC=null,selRing=0,_drag=null;
  function clearSel(){for(var kk in knobs){var cc=knobs[kk];if(cc._selOuter)cc._selOuter.setAttribute('opacity',0);if(cc._selInner)cc._selInner.setAttribute('opacity',0);}selC=null;selRing=0;}
  function selectRing(c,ring){clearSel();selC=c;selRing=ring;if(ring===1&&c._selOuter)c._selOuter.setAttribute('opacity',1);if(ring===2&&c._selInner)c._selInner.setAttribute('opacity',1);}
  // Zone Following: the host reads __hcGaugeSel to know a ring is lit, and calls __hcGaugeRelease to
  // put it out when another knob, zone or panel takes over. Wraps the two functions in place, so every
  // caller (taps, drags, the release hook itself) keeps the flag right.
  (function(){var _cs=clearSel,_sr=selectRing;clearSel=function(){_cs();window.__hcGaugeSel=false;};selectRing=function(c,r){_sr(c,r);window.__hcGaugeSel=!!selC;};window.__hcGaugeRelease=function(){if(selC)clearSel();};})();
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
  // Mouse wheel (SimFlyer42): the host hands a wheel over the bezel, or over the screen while a ring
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
";
    }
}
