using System;
using System.Linq;
using System.Text.Json;
using HangarControl.Services;

namespace HangarControl.Services.TouchPanel
{
    public static partial class GaugeLibraryStore
    {
        // ---------- G1000 PFD gauge ----------
        static string G1000PfdHtml() => @"
<svg id='g1ksvg' viewBox='0 0 1547 1001' width='100%' height='100%' preserveAspectRatio='none'
     style='display:block;width:100%;height:100%;font-family:Arial,Helvetica,sans-serif;'
     text-rendering='geometricPrecision'>
  <defs>
    <!-- Matte black bezel like the real unit: near black with a faint top sheen, no blue. -->
    <linearGradient id='g1kCase' gradientUnits='userSpaceOnUse' x1='0' y1='0' x2='0' y2='1001'>
      <stop offset='0%' stop-color='#262626'/>
      <stop offset='10%' stop-color='#1c1c1c'/>
      <stop offset='55%' stop-color='#141414'/>
      <stop offset='100%' stop-color='#0d0d0d'/>
    </linearGradient>
    <!-- Buttons: black keycap with a light top edge, white legend. -->
    <linearGradient id='g1kBtn' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='#2e2e2e'/>
      <stop offset='45%' stop-color='#1a1a1a'/>
      <stop offset='100%' stop-color='#0a0a0a'/>
    </linearGradient>
    <linearGradient id='g1kBtnTop' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='rgba(255,255,255,0.22)'/>
      <stop offset='100%' stop-color='rgba(255,255,255,0)'/>
    </linearGradient>
    <!-- Knobs: black knurled outer ring, brushed silver cap on the inner knob. -->
    <radialGradient id='g1kKnob' cx='38%' cy='30%' r='78%'>
      <stop offset='0%' stop-color='#3a3a3a'/>
      <stop offset='45%' stop-color='#181818'/>
      <stop offset='100%' stop-color='#050505'/>
    </radialGradient>
    <radialGradient id='g1kKnobInner' cx='36%' cy='30%' r='80%'>
      <stop offset='0%' stop-color='#f4f4f4'/>
      <stop offset='40%' stop-color='#c9c9c9'/>
      <stop offset='80%' stop-color='#8a8a8a'/>
      <stop offset='100%' stop-color='#5c5c5c'/>
    </radialGradient>
    <radialGradient id='g1kKnobCap' cx='38%' cy='32%' r='75%'>
      <stop offset='0%' stop-color='#4a4a4a'/>
      <stop offset='55%' stop-color='#222'/>
      <stop offset='100%' stop-color='#0a0a0a'/>
    </radialGradient>
    <style>
      .g1kBtnG{cursor:pointer;}
      .g1kBtnG .face{transition:transform .05s ease;}
      .g1kBtnG.pressed .face{transform:translateY(2px);}
      .g1kBtnG .press{opacity:0;transition:opacity .05s ease;}
      .g1kBtnG.pressed .press{opacity:0.45;}
      .g1kKnobG{cursor:pointer;}
      .g1kIndex{transition:transform .12s ease;}
      .g1kKnobG.lit .litRing{opacity:1;}
      .litRing{opacity:0;transition:opacity .1s ease;}
      .g1kStick{transition:transform .1s ease;}
      .g1kBtnG text{pointer-events:none;}
      .g1kLbl{fill:#f2f2f2;font-weight:700;}
    </style>
  </defs>

  <!-- ===== BEZEL BODY (four solid pieces around the screen opening; no even-odd, no
       subtractive path. IE11 can't reliably honor a compound evenodd path with arc
       commands, so it filled the hole; physical pieces leave a genuine empty gap the live
       glass shows through. Gradient is userSpaceOnUse so it stays continuous across all
       four pieces.) ===== -->
  <rect x='2' y='2' width='1543' height='997' rx='30' fill='none' stroke='#000' stroke-width='6'/>
  <path fill='url(#g1kCase)' d='M30 0 H190 V1001 H30 A30 30 0 0 1 0 971 V30 A30 30 0 0 1 30 0 Z'/>
  <path fill='url(#g1kCase)' d='M1358 0 H1517 A30 30 0 0 1 1547 30 V971 A30 30 0 0 1 1517 1001 H1358 Z'/>
  <path fill='url(#g1kCase)' d='M190 0 H1358 V22 H190 Z'/>
  <path fill='url(#g1kCase)' d='M190 874 H1358 V1001 H190 Z'/>
  <rect x='5' y='5' width='1537' height='991' rx='27' fill='none' stroke='rgba(255,255,255,0.07)' stroke-width='1.5'/>

  <!-- ===== SCREEN WELL LIP (drawn around the transparent hole) ===== -->
  <rect x='184' y='16' width='1180' height='864' rx='6' fill='none' stroke='#000' stroke-width='10'/>
  <rect x='189' y='21' width='1170' height='854' rx='4' fill='none' stroke='#0a0a0a' stroke-width='3'/>
  <rect x='190' y='22' width='1168' height='852' rx='4' fill='none' stroke='rgba(255,255,255,0.10)' stroke-width='1.2'/>

  <!-- ===== STATIC SECTION LABELS ===== -->
  <g fill='#f2f2f2' font-weight='700' text-anchor='middle'>
    <text x='82' y='176' font-size='30'>NAV</text>
    <text x='82' y='350' font-size='30'>HDG</text>
    <text x='96' y='856' font-size='28'>ALT</text>
    <text x='1466' y='176' font-size='30'>COM</text>
    <text x='1455' y='518' font-size='26'>RANGE</text>
    <text x='1455' y='672' font-size='24'>PAN</text>
    <text x='1462' y='856' font-size='28'>FMS</text>
  </g>
  <!-- ===== DYNAMIC CONTROLS (filled by JS) ===== -->
  <g id='g1kDyn'></g>
  <!-- small legends -->
  <!-- Drawn after the knobs so a knob's shadow never clips a legend. Not hit testable. -->
  <g fill='#e6e6e6' font-size='12' text-anchor='middle' font-weight='700' pointer-events='none'>
    <text x='34' y='104'>VOL</text>
    <text x='40' y='114' font-size='9'>PUSH</text>
    <text x='40' y='123' font-size='9'>ID</text>
    <text x='82' y='302' font-size='11'>PUSH 1-2</text>
    <text x='82' y='470' font-size='10'>PUSH</text>
    <text x='82' y='481' font-size='10'>HDG SYNC</text>

    <text x='1512' y='104'>VOL</text>
    <text x='1512' y='114' font-size='9'>PUSH</text>
    <text x='1512' y='123' font-size='9'>SQ</text>
    <text x='1398' y='192' font-size='10'>EMERG</text>
    <text x='1463' y='302' font-size='11'>PUSH 1-2</text>
    <text x='1463' y='474' font-size='10'>PUSH</text>
    <text x='1463' y='485' font-size='10'>CRS CTR</text>
    <text x='1455' y='650' font-size='10'>PUSH</text>
    <text x='1390' y='868' font-size='9'>PUSH</text>
    <text x='1390' y='878' font-size='9'>DFLT MAP</text>
    <text x='1462' y='992' font-size='11'>PUSH CRSR</text>
  </g>
  <!-- EMERG indicator lamp beside the COM knob, as on the real bezel -->
  <circle cx='1398' cy='206' r='5' fill='#0a0a0a' stroke='#3a3a3a' stroke-width='1'/>
  <!-- CRS (circled triangle) BARO label -->
  <g text-anchor='middle' pointer-events='none'>
    <text x='1416' y='336' fill='#f2f2f2' font-size='20' font-weight='700'>CRS</text>
    <text x='1514' y='336' fill='#f2f2f2' font-size='20' font-weight='700'>BARO</text>
    <circle cx='1463' cy='329' r='11' fill='none' stroke='#f2f2f2' stroke-width='1.8'/>
    <path d='M1463 322 l7 12 h-14 z' fill='#f2f2f2'/>
  </g>

</svg>

<script>
window.HC_NO_LERP=true;
(function(){
  var svg=document.getElementById('g1ksvg');
  var dyn=document.getElementById('g1kDyn');
  var NS='http://www.w3.org/2000/svg';

  // Empty middle is a real cutout for a GlassOut panel behind the bezel, but an iframe hit-tests as
  // one opaque box, so taps on the glass stopped here. Report the hole; the host clips the iframe.
  (function(){
    function postHole(){
      try{
        parent.postMessage({type:'gaugeHole',
          leftPct:(190/1547)*100, rightPct:(1358/1547)*100,
          topPct:(22/1001)*100,   bottomPct:(874/1001)*100}, '*');
      }catch(e){}
    }
    postHole();
    window.addEventListener('load', postHole);
    setTimeout(postHole, 400);
  })();
  function mk(t,a){var e=document.createElementNS(NS,t);if(a)for(var k in a)e.setAttribute(k,a[k]);return e;}
  function W(s,v){if(typeof writeValue==='function')writeValue(s,(v===undefined?1:v));}

  // ---------- BUTTON BUILDER ----------
  // cfg: {x,y,w,h,top,label,setter,fs}
  function makeButton(cfg){
    var g=mk('g',{'class':'g1kBtnG',id:cfg.setter});
    var face=mk('g',{'class':'face'});
    face.appendChild(mk('rect',{x:cfg.x,y:cfg.y,width:cfg.w,height:cfg.h,rx:8,fill:'#000'}));
    face.appendChild(mk('rect',{x:cfg.x+2,y:cfg.y+2,width:cfg.w-4,height:cfg.h-4,rx:7,fill:'url(#g1kBtn)',stroke:'#3a3a3a','stroke-width':1}));
    face.appendChild(mk('rect',{x:cfg.x+3,y:cfg.y+3,width:cfg.w-6,height:(cfg.h-6)*0.5,rx:6,fill:'url(#g1kBtnTop)'}));
    var cx=cfg.x+cfg.w/2;
    if(cfg.top){
      var t1=mk('text',{x:cx,y:cfg.y+cfg.h/2-2,'text-anchor':'middle',fill:'#ffffff','font-size':(cfg.fs||11),'font-weight':'700'});t1.textContent=cfg.top;
      var t2=mk('text',{x:cx,y:cfg.y+cfg.h/2+12,'text-anchor':'middle',fill:'#ffffff','font-size':(cfg.fs||11),'font-weight':'700'});t2.textContent=cfg.label;
      face.appendChild(t1);face.appendChild(t2);
    }else{
      var t=mk('text',{x:cx,y:cfg.y+cfg.h/2+1,'text-anchor':'middle','dominant-baseline':'central',fill:'#ffffff','font-size':(cfg.fs||16),'font-weight':'700'});t.textContent=cfg.label;
      face.appendChild(t);
    }
    g.appendChild(face);
    g.appendChild(mk('rect',{'class':'press',x:cfg.x+2,y:cfg.y+2,width:cfg.w-4,height:cfg.h-4,rx:6,fill:'#000'}));
    dyn.appendChild(g);
    return g;
  }

  // ---------- KNOB BUILDER ----------
  // single: {cx,cy,r,decS,incS,pushS,idx}  dual adds innerR + innerDecS/innerIncS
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
    var g=mk('g',{'class':'g1kKnobG'});
    // shadow + knurled black outer ring
    g.appendChild(mk('circle',{cx:cfg.cx+1,cy:cfg.cy+3,r:cfg.r+4,fill:'rgba(0,0,0,0.6)'}));
    g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r+3,fill:'#000'}));
    g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'url(#g1kKnob)',stroke:'#2a2a2a','stroke-width':1.5}));
    g.appendChild(ridges(cfg.cx,cfg.cy,cfg.r-1,36,8,'#000',2.2));
    g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r-9,fill:'none',stroke:'rgba(255,255,255,0.10)','stroke-width':1}));
    g.appendChild(mk('circle',{'class':'litRing',cx:cfg.cx,cy:cfg.cy,r:cfg.r+5,fill:'none',stroke:'#ff8800','stroke-width':3}));

    if(cfg.dual){
      // recessed black collar, then the brushed silver inner knob with a dark centre
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.innerR+8,fill:'#0a0a0a',stroke:'#2e2e2e','stroke-width':1}));
      g.appendChild(mk('circle',{cx:cfg.cx+1,cy:cfg.cy+2,r:cfg.innerR+1,fill:'rgba(0,0,0,0.55)'}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.innerR,fill:'url(#g1kKnobInner)',stroke:'#3c3c3c','stroke-width':1}));
      g.appendChild(ridges(cfg.cx,cfg.cy,cfg.innerR-1,24,5,'rgba(0,0,0,0.35)',1.2));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.innerR*0.42,fill:'url(#g1kKnobCap)',stroke:'#000','stroke-width':0.8}));
      // no position indicator — infinite encoders have no fixed position to point to
      // selection highlights (one per ring) — lit when that ring is the active encoder
      cfg._selOuter=mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'none',stroke:'#ff8800','stroke-width':4,opacity:0,'pointer-events':'none'});
      cfg._selInner=mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.innerR,fill:'none',stroke:'#ff8800','stroke-width':4,opacity:0,'pointer-events':'none'});
      g.appendChild(cfg._selOuter);g.appendChild(cfg._selInner);
    }else{
      // single knobs: silver cap with a dark centre, like the real HDG and volume knobs
      g.appendChild(mk('circle',{cx:cfg.cx+1,cy:cfg.cy+2,r:cfg.r*0.56,fill:'rgba(0,0,0,0.55)'}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r*0.55,fill:'url(#g1kKnobInner)',stroke:'#3c3c3c','stroke-width':1}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r*0.24,fill:'url(#g1kKnobCap)',stroke:'#000','stroke-width':0.8}));
      // only the volume pots have real 0-100 travel, so only they get a pointer;
      // HDG and the dual encoders spin infinitely, so no indicator.
      if(cfg.vol){
        var idx2=mk('line',{'class':'g1kIndex',x1:cfg.cx,y1:cfg.cy-cfg.r+3,x2:cfg.cx,y2:cfg.cy-cfg.r+12,stroke:'#ffffff','stroke-width':2.6,'stroke-linecap':'round'});
        g.appendChild(idx2);cfg._idx=idx2;
      }
      // single knobs are selectable too: one selection ring, lit when this knob is the active encoder
      cfg._selOuter=mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'none',stroke:'#ff8800','stroke-width':4,opacity:0,'pointer-events':'none'});
      g.appendChild(cfg._selOuter);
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
  var BTN=14; // base font
  var leftCol=[
    {x:22,y:512,w:62,h:42,label:'AP',setter:'setBtnAp'},
    {x:104,y:512,w:62,h:42,label:'FD',setter:'setBtnFd'},
    {x:22,y:565,w:62,h:42,label:'HDG',setter:'setBtnHdgMode',fs:13},
    {x:104,y:565,w:62,h:42,label:'ALT',setter:'setBtnAlt',fs:13},
    {x:22,y:618,w:62,h:42,label:'NAV',setter:'setBtnNav',fs:13},
    {x:104,y:618,w:62,h:42,label:'VNV',setter:'setBtnVnv',fs:13},
    {x:22,y:671,w:62,h:42,label:'APR',setter:'setBtnApr',fs:13},
    {x:104,y:671,w:62,h:42,label:'BC',setter:'setBtnBc'},
    {x:22,y:724,w:62,h:42,label:'VS',setter:'setBtnVs'},
    {x:104,y:724,w:62,h:42,top:'NOSE',label:'UP',setter:'setBtnNoseUp'},
    {x:22,y:777,w:62,h:42,label:'FLC',setter:'setBtnFlc',fs:13},
    {x:104,y:777,w:62,h:42,top:'NOSE',label:'DN',setter:'setBtnNoseDn'},
  ];
  var rightBtns=[
    {x:1380,y:688,w:62,h:42,label:'D\u2192',setter:'setDirectTo',fs:18},
    {x:1462,y:688,w:62,h:42,label:'MENU',setter:'setMenu',fs:12},
    {x:1380,y:742,w:62,h:42,label:'FPL',setter:'setFpl',fs:13},
    {x:1462,y:742,w:62,h:42,label:'PROC',setter:'setProc',fs:12},
    {x:1380,y:796,w:62,h:42,label:'CLR',setter:'setClr',fs:13},
    {x:1462,y:796,w:62,h:42,label:'ENT',setter:'setEnt',fs:13},
  ];
  var topBtns=[
    {x:96,y:115,w:54,h:34,label:'\u2194',setter:'setNavSwap',fs:20},
    {x:1392,y:108,w:54,h:34,label:'\u2194',setter:'setComSwap',fs:20},
  ];
  leftCol.concat(rightBtns,topBtns).forEach(makeButton);

  // bottom 12 softkeys
  var skN=12, skX0=230, skX1=1318, skW=76, skH=58, skY=910;
  for(var i=0;i<skN;i++){
    var cx=skX0+(skX1-skX0)*i/(skN-1);
    var g=makeButton({x:cx-skW/2,y:skY,w:skW,h:skH,label:'',setter:'setSk'+(i+1)});
    // up-arrow glyph
    var ar=mk('path',{d:'M'+cx+' '+(skY+18)+' l13 18 h-26 z',fill:'#ffffff'});
    g.querySelector('.face').appendChild(ar);
  }

  // knobs
  var knobs={
    navVol:makeKnob({cx:64,cy:64,r:26,vol:true,decS:'setNavVolDec',incS:'setNavVolInc',pushS:'setNavIdent'}),
    nav:makeKnob({cx:82,cy:237,r:50,dual:true,innerR:24,decS:'setNavWholeDec',incS:'setNavWholeInc',innerDecS:'setNavFractDec',innerIncS:'setNavFractInc',pushS:'setNavToggle'}),
    hdg:makeKnob({cx:82,cy:411,r:42,decS:'setHdgDec',incS:'setHdgInc',pushS:'setHdgSync'}),
    alt:makeKnob({cx:96,cy:910,r:46,dual:true,innerR:22,decS:'setAltDec',incS:'setAltInc',innerDecS:'setAltInnerDec',innerIncS:'setAltInnerInc',pushS:'setAltPush'}),
    comVol:makeKnob({cx:1462,cy:64,r:26,vol:true,decS:'setComVolDec',incS:'setComVolInc',pushS:'setComSquelch'}),
    com:makeKnob({cx:1463,cy:237,r:50,dual:true,innerR:24,decS:'setComWholeDec',incS:'setComWholeInc',innerDecS:'setComFractDec',innerIncS:'setComFractInc',pushS:'setComToggle'}),
    crsbaro:makeKnob({cx:1463,cy:410,r:46,dual:true,innerR:22,decS:'setBaroDec',incS:'setBaroInc',innerDecS:'setCrsDec',innerIncS:'setCrsInc',pushS:'setCrsCenter'}),
    fms:makeKnob({cx:1462,cy:916,r:50,dual:true,innerR:24,decS:'setFmsOuterDec',incS:'setFmsOuterInc',innerDecS:'setFmsInnerDec',innerIncS:'setFmsInnerInc',pushS:'setFmsCrsr'}),
  };

  // ---------- RANGE / PAN JOYSTICK ----------
  var jx=1455, jy=586, jr=32;
  (function(){
    var g=mk('g',{'class':'g1kKnobG'});
    // arrows
    var arrows=[
      {d:'M'+jx+' '+(jy-jr-18)+' l10 14 h-20 z',s:'setPanUp'},
      {d:'M'+jx+' '+(jy+jr+18)+' l10 -14 h-20 z',s:'setPanDown'},
      {d:'M'+(jx-jr-18)+' '+jy+' l14 10 v-20 z',s:'setPanLeft'},
      {d:'M'+(jx+jr+18)+' '+jy+' l-14 10 v-20 z',s:'setPanRight'},
    ];
    arrows.forEach(function(a){
      var p=mk('path',{d:a.d,fill:'#e6e6e6',id:a.s,'class':'g1kArrow',cursor:'pointer'});
      g.appendChild(p);
    });
    var stick=mk('g',{'class':'g1kStick'});
    stick.appendChild(mk('circle',{cx:jx+1,cy:jy+3,r:jr+4,fill:'rgba(0,0,0,0.6)'}));
    stick.appendChild(mk('circle',{cx:jx,cy:jy,r:jr+3,fill:'#000'}));
    stick.appendChild(mk('circle',{cx:jx,cy:jy,r:jr,fill:'url(#g1kKnob)',stroke:'#2a2a2a','stroke-width':1.5}));
    stick.appendChild(ridges(jx,jy,jr-1,30,7,'#000',2));
    stick.appendChild(mk('circle',{cx:jx,cy:jy,r:jr*0.55,fill:'url(#g1kKnobInner)',stroke:'#3c3c3c','stroke-width':1}));
    stick.appendChild(mk('circle',{cx:jx,cy:jy,r:jr*0.22,fill:'url(#g1kKnobCap)',stroke:'#000','stroke-width':0.8}));
    g.appendChild(stick);
    stick.style.transformBox='view-box';
    stick.style.transformOrigin=jx+'px '+jy+'px';
    g.appendChild(mk('circle',{'class':'litRing',cx:jx,cy:jy,r:jr+5,fill:'none',stroke:'#ff8800','stroke-width':3}));
    g.setAttribute('id','g1kJoy');
    dyn.appendChild(g);
    window._g1kStick=stick;
    // The stick body is a knob like every other one on the bezel: tap it to select it (it lights
    // up), then drag left/right anywhere to range out/in. Centre tap is still the PAN push. It used
    // to be two tiny tap zones that fired one step per tap and never lit, and with another knob
    // selected a swipe on the stick adjusted that knob instead of this one.
    var rangeSel=mk('circle',{cx:jx,cy:jy,r:jr,fill:'none',stroke:'#ff8800','stroke-width':4,opacity:0,'pointer-events':'none'});
    g.appendChild(rangeSel);
    g.style.transformBox='view-box';
    g.style.transformOrigin=jx+'px '+jy+'px';
    knobs.range={cx:jx,cy:jy,r:jr,decS:'setRangeDec',incS:'setRangeInc',pushS:'setPanPush',_g:g,_ang:0,_selOuter:rangeSel};
  })();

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
  function spin(c,dir){
    if(c._idx){c._ang+=dir*16;c._idx.style.transform='rotate('+c._ang+'deg)';}
    var g=c._g;g.classList.add('lit');clearTimeout(c._lt);c._lt=setTimeout(function(){g.classList.remove('lit');},140);
  }
  function pressBtn(g){g.classList.add('pressed');}
  function releaseBtn(){var ps=document.querySelectorAll('.g1kBtnG.pressed');for(var i=0;i<ps.length;i++)ps[i].classList.remove('pressed');}

  function findBtn(el){while(el&&el!==svg){if(el.classList&&el.classList.contains('g1kBtnG'))return el;el=el.parentNode;}return null;}

  // ----- dual-knob selection + drag-to-adjust: click a ring to select it, then drag L/R -----
  var selC=null,selRing=0,_drag=null;
  // Tell the host whether an encoder ring is armed. While one is, the host covers the screen cutout
  // so a drag that STARTS over the glass still reaches this gauge -- that is what onDownAnywhere
  // needs, and it stopped working once the cutout became genuinely empty in the parent document.
  // A plain window flag, NOT postMessage: the host is same-origin and already reads this window
  // every frame for HC_NO_LERP and the setters, so this uses a path that is known to work here.
  function notifySel(){try{window.__hcGaugeArmed=!!selC;}catch(e){}}
  function clearSel(){for(var kk in knobs){var cc=knobs[kk];if(cc._selOuter)cc._selOuter.setAttribute('opacity',0);if(cc._selInner)cc._selInner.setAttribute('opacity',0);}selC=null;selRing=0;notifySel();}
  function selectRing(c,ring){clearSel();selC=c;selRing=ring;if(ring===1&&c._selOuter)c._selOuter.setAttribute('opacity',1);if(ring===2&&c._selInner)c._selInner.setAttribute('opacity',1);notifySel();}
  // Zone Following: the host reads __hcGaugeSel to know a ring is lit, and calls __hcGaugeRelease to
  // put it out when another knob, zone or panel takes over. Wraps the two functions in place, so every
  // caller (taps, drags, the release hook itself) keeps the flag right.
  (function(){var _cs=clearSel,_sr=selectRing;clearSel=function(){_cs();window.__hcGaugeSel=false;};selectRing=function(c,r){_sr(c,r);window.__hcGaugeSel=!!selC;};window.__hcGaugeRelease=function(){if(selC)clearSel();};})();
  function onMove(evt){
    if(!_drag)return;
    // safety net: if a mouse-move arrives with no button held, the press already ended (a native
    // drag can swallow mouseup) — drop the stale drag so we never adjust with nothing held down.
    if(evt.type==='mousemove'&&evt.buttons===0){_drag=null;return;}
    var p=svgPoint(evt);
    var dx=p.x-_drag.lastX;_drag.lastX=p.x;
    _drag.totalDx+=dx;
    if(Math.abs(_drag.totalDx)>8)_drag.moved=true;   // crossed the tap threshold -> this is a drag, not a tap
    if(!_drag.armed)return;                           // ring wasn't selected when pressed -> don't adjust, just watch tap-vs-drag
    evt.preventDefault();
    _drag.acc+=dx;
    var stepPx=14,c=_drag.c;
    while(_drag.acc>=stepPx){_drag.acc-=stepPx;if(_drag.ring===2)W(c.innerIncS);else W(c.incS);spin(c,1);}
    while(_drag.acc<=-stepPx){_drag.acc+=stepPx;if(_drag.ring===2)W(c.innerDecS);else W(c.decS);spin(c,-1);}
  }
  // release: a no-move tap ON A KNOB toggles that ring; a drag just ends; an empty-area tap does nothing
  function onDragEnd(){
    if(_drag&&!_drag.moved&&_drag.onKnob){
      var c=_drag.tapC,ring=_drag.tapRing;
      if(selC===c&&selRing===ring)clearSel();   // tapping the already-selected ring deselects it
      else selectRing(c,ring);                  // tapping selects it
    }
    _drag=null;
  }

  function onDown(evt){
    var target=evt.target;
    // arrows (pan)
    if(target.classList&&target.classList.contains('g1kArrow')){
      evt.preventDefault();W(target.id);deflectStick(target.id);return;
    }
    // joystick body is knobs.range: select then drag like every other knob, centre = PAN push
    var p=svgPoint(evt);
    // knobs
    var hit=findKnob(p);
    if(hit){
      evt.preventDefault();var c=hit.c;
      if(c.dual){
        if(hit.d<c.innerR*0.42){W(c.pushS);pulseKnob(c);return;}
        var ring=(hit.d<=c.innerR+2)?2:1;
        // If a ring is already selected, a drag (from anywhere on this knob) adjusts the SELECTED
        // ring; a no-move tap toggles the ring actually pressed. With nothing selected, a tap just
        // selects and no drag adjusts until something is selected.
        if(selC){
          _drag={c:selC,ring:selRing,lastX:p.x,acc:0,totalDx:0,moved:false,armed:true,onKnob:true,tapC:c,tapRing:ring};
        }else{
          _drag={c:c,ring:ring,lastX:p.x,acc:0,totalDx:0,moved:false,armed:false,onKnob:true,tapC:c,tapRing:ring};
        }
        return;
      }
      // single knob: center = push; otherwise select-then-drag (one ring), same model as the duals
      if(hit.d<c.r*0.42){W(c.pushS);pulseKnob(c);return;}
      if(selC){
        _drag={c:selC,ring:selRing,lastX:p.x,acc:0,totalDx:0,moved:false,armed:true,onKnob:true,tapC:c,tapRing:1};
      }else{
        _drag={c:c,ring:1,lastX:p.x,acc:0,totalDx:0,moved:false,armed:false,onKnob:true,tapC:c,tapRing:1};
      }
      return;
    }
    // buttons
    var b=findBtn(target);
    if(b){evt.preventDefault();pressBtn(b);W(b.id);return;}
  }
  function deflectStick(dir){
    var s=window._g1kStick;if(!s)return;var tx=0,ty=0;
    if(dir==='setPanUp')ty=-6;else if(dir==='setPanDown')ty=6;else if(dir==='setPanLeft')tx=-6;else tx=6;
    s.style.transform='translate('+tx+'px,'+ty+'px)';clearTimeout(window._jt);window._jt=setTimeout(function(){s.style.transform='';},120);
  }
  function pulseStick(){var s=window._g1kStick;if(!s)return;s.style.transform='scale(0.94)';clearTimeout(window._jt);window._jt=setTimeout(function(){s.style.transform='';},110);}
  function pulseKnob(c){var g=c._g;g.style.transform='scale(0.96)';clearTimeout(c._pt);c._pt=setTimeout(function(){g.style.transform='';},110);}

  svg.addEventListener('mousedown',onDown);
  svg.addEventListener('touchstart',onDown,{passive:false});
  // Once a ring is selected, a press that did NOT land on a knob (open screen, bezel) still starts a
  // drag of the selected ring, so you can swipe anywhere instead of being trapped on the tiny knob
  // (handy for the right-side knobs where swiping right runs off the panel). This runs after the svg's
  // onDown, so it only arms when onDown didn't already, and only while something is selected.
  function onDownAnywhere(evt){
    if(_drag||!selC)return;
    evt.preventDefault();   // stop the browser starting a native image/selection drag of the screen (it was swallowing mouseup)
    _drag={c:selC,ring:selRing,lastX:svgPoint(evt).x,acc:0,totalDx:0,moved:false,armed:true,onKnob:false};
  }
  document.addEventListener('mousedown',onDownAnywhere);
  document.addEventListener('touchstart',onDownAnywhere,{passive:false});
  // move bound to the document so a click-and-hold drag keeps tracking even when the cursor
  // leaves the (small, edge-mounted) knob or runs off the panel. onMove early-returns unless
  // a drag is armed, so this is inert except during an active drag.
  document.addEventListener('mousemove',onMove);
  document.addEventListener('touchmove',onMove,{passive:false});
  document.addEventListener('mouseup',function(){onDragEnd();releaseBtn();});
  document.addEventListener('touchend',function(){onDragEnd();releaseBtn();});
  // Mouse wheel (KiloEcho): the host hands a wheel over the bezel, or over the screen while a ring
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

  // ---------- OPTIONAL STATE SETTERS (lit feedback if bound to a readback) ----------
  function litSetter(setter){
    window[setter+'_lit']=function(v){var g=document.getElementById(setter);if(!g)return;if(v)g.classList.add('ap-on');else g.classList.remove('ap-on');};
  }
  // expose no-op setters so unbound writes never error in console
})();
</script>
";
    }
}
