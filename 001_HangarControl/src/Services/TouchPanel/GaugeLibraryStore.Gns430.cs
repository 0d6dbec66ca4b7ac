/*
 * Supplies the touch-panel page for a radio and navigation unit as one string: an SVG bezel whose
 * case is four blocks around an open screen rectangle, plus a script that builds the keys and
 * knobs into the gns4Dyn group when the page loads. The script sends the opening to the parent
 * frame as percentages of the 1283×544 view box, posting it three times: at once, on load, and
 * after 400 ms. Each key, each key half and each knob ring carries setter names, and presses,
 * drags and wheel notches become writeValue calls with those names when the host defines
 * writeValue. Selecting a knob ring sets window flags the host reads, and after that a drag
 * anywhere in the document turns that ring.
 */
namespace HangarControl.Services.TouchPanel;
public static partial class GaugeLibraryStore {
    /// <summary>
    /// The value is a raw string literal, so the single-quoted markup and script need no escaping.
    /// The hole percentages come to about 26.19 and 77.32 across and 12.87 and 77.21 down. A knob
    /// drag sends one step per 40 view-box units of horizontal travel, so a 100-unit drag to the
    /// right sends two increments and keeps 20 in reserve. Travel over 8 units makes it a drag
    /// rather than a tap. A wheel delta of 50 or more counts as one notch at once, while smaller
    /// deltas add up to ±100, and a negative deltaY turns the knob up.
    /// </summary>
    static string Gns430Html() => """

<svg id='gns4svg' viewBox='0 0 1283 544' width='100%' height='100%' preserveAspectRatio='none'
     style='display:block;width:100%;height:100%;font-family:Arial,Helvetica,sans-serif;'>
  <defs>
    <linearGradient id='gns4Case' gradientUnits='userSpaceOnUse' x1='0' y1='0' x2='0' y2='544'>
      <stop offset='0%' stop-color='#2b323c'/>
      <stop offset='14%' stop-color='#222831'/>
      <stop offset='60%' stop-color='#161b22'/>
      <stop offset='100%' stop-color='#0c1016'/>
    </linearGradient>
    <linearGradient id='gns4Btn' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='#39414c'/>
      <stop offset='48%' stop-color='#222932'/>
      <stop offset='100%' stop-color='#10151c'/>
    </linearGradient>
    <linearGradient id='gns4BtnTop' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='rgba(150,175,210,0.55)'/>
      <stop offset='100%' stop-color='rgba(150,175,210,0)'/>
    </linearGradient>
    <radialGradient id='gns4Knob' cx='34%' cy='28%' r='80%'>
      <stop offset='0%' stop-color='#5b667a'/>
      <stop offset='38%' stop-color='#2c333d'/>
      <stop offset='100%' stop-color='#0a0d12'/>
    </radialGradient>
    <radialGradient id='gns4KnobInner' cx='36%' cy='30%' r='80%'>
      <stop offset='0%' stop-color='#495368'/>
      <stop offset='42%' stop-color='#222831'/>
      <stop offset='100%' stop-color='#070a0e'/>
    </radialGradient>
    <radialGradient id='gns4Pad' cx='38%' cy='32%' r='75%'>
      <stop offset='0%' stop-color='#586477'/>
      <stop offset='55%' stop-color='#333b46'/>
      <stop offset='100%' stop-color='#191e26'/>
    </radialGradient>
    <radialGradient id='gns4Cell' cx='40%' cy='35%' r='70%'>
      <stop offset='0%' stop-color='#6b5a4a'/>
      <stop offset='60%' stop-color='#2a221c'/>
      <stop offset='100%' stop-color='#0a0806'/>
    </radialGradient>
    <style>
      .gns4BtnG{cursor:pointer;}
      .gns4BtnG .face{transition:transform .05s ease;}
      .gns4BtnG.pressed .face{transform:translateY(2px);}
      .gns4BtnG .press{opacity:0;transition:opacity .05s ease;}
      .gns4BtnG.pressed .press{opacity:0.45;}
      .gns4KnobG{cursor:pointer;}
      .gns4Index{transition:transform .12s ease;}
      .litRing{opacity:0;transition:opacity .1s ease;}
      .gns4BtnG text{pointer-events:none;}
    </style>
  </defs>

  <!-- Case: four blocks around the screen hole (x 336..992, y 70..420), nothing painted inside it -->
  <rect x='2' y='2' width='1279' height='540' rx='25' fill='none' stroke='#04060a' stroke-width='6'/>
  <path fill='url(#gns4Case)' d='M26 0 H336 V544 H26 A26 26 0 0 1 0 518 V26 A26 26 0 0 1 26 0 Z'/>
  <path fill='url(#gns4Case)' d='M992 0 H1257 A26 26 0 0 1 1283 26 V518 A26 26 0 0 1 1257 544 H992 Z'/>
  <path fill='url(#gns4Case)' d='M336 0 H992 V70 H336 Z'/>
  <path fill='url(#gns4Case)' d='M336 420 H992 V544 H336 Z'/>
  <rect x='5' y='5' width='1273' height='534' rx='22' fill='none' stroke='rgba(120,150,200,0.16)' stroke-width='2'/>
  <rect x='9' y='9' width='1265' height='10' rx='5' fill='rgba(170,195,230,0.06)'/>

  <!-- Recessed glass surround (black LCD border), hole left open -->
  <path fill='#05070b' fill-rule='evenodd'
        d='M332 54 H1008 A14 14 0 0 1 1022 68 V420 A14 14 0 0 1 1008 434 H332 A14 14 0 0 1 318 420 V68 A14 14 0 0 1 332 54 Z
           M336 70 V420 H992 V70 Z'/>
  <rect x='318' y='54' width='704' height='380' rx='14' fill='none' stroke='rgba(120,150,200,0.18)' stroke-width='1.2'/>
  <rect x='336' y='70' width='656' height='350' fill='none' stroke='#000' stroke-width='2'/>

  <!-- Bottom key channel -->
  <rect x='312' y='444' width='706' height='88' rx='24' fill='#07090d' stroke='#03050a' stroke-width='2'/>
  <rect x='314' y='446' width='702' height='84' rx='22' fill='none' stroke='rgba(150,175,210,0.10)' stroke-width='1'/>

  <!-- Data card slot and the recess between the volume knobs and the flip flop keys -->
  <rect x='30' y='76' width='30' height='222' rx='6' fill='#06090d' stroke='#03050a' stroke-width='2'/>
  <rect x='42' y='84' width='4' height='206' rx='2' fill='rgba(200,170,120,0.35)'/>
  <rect x='160' y='78' width='38' height='222' rx='8' fill='#0b0f16' stroke='#05080c' stroke-width='2'/>
  <rect x='162' y='80' width='34' height='218' rx='7' fill='none' stroke='rgba(150,175,210,0.10)' stroke-width='1'/>

  <!-- Photocell above the C key, hole above the COM/VLOC knob -->
  <circle cx='253' cy='44' r='14' fill='#05070b'/>
  <circle cx='253' cy='44' r='11' fill='url(#gns4Cell)'/>
  <circle cx='246' cy='494' r='10' fill='#05070b' stroke='#2a313b' stroke-width='1.5'/>

  <g fill='#aab3bf' text-anchor='middle' font-weight='700' font-size='12'>
    <text x='72' y='170'>PWR</text>
    <text x='72' y='184'>VOL</text>
    <text x='136' y='170'>PUSH</text>
    <text x='136' y='184'>SQ</text>
    <text x='72' y='304'>VOL</text>
    <text x='136' y='298'>PUSH</text>
    <text x='136' y='312'>ID</text>
  </g>
  <g fill='#aab3bf' font-weight='700' font-size='14'>
    <text x='1050' y='330'>DEFAULT</text>
    <text x='1050' y='347'>NAV</text>
  </g>
  <g stroke='#cfd6df' stroke-width='2' fill='none'>
    <path d='M1084 290 V314'/>
    <circle cx='1084' cy='290' r='3' fill='#cfd6df'/>
  </g>
  <g fill='#cfd6df' font-size='22' text-anchor='middle' font-weight='800'>
    <text x='238' y='362'>COM/VLOC</text>
    <text x='1208' y='358'>GPS</text>
  </g>

  <g id='gns4Dyn'></g>
</svg>

<script>
window.HC_NO_LERP=true;
(function(){
  var svg=document.getElementById('gns4svg');
  var dyn=document.getElementById('gns4Dyn');
  var NS='http://www.w3.org/2000/svg';

  // Empty middle is a real cutout for a GlassOut panel behind the bezel. Report the hole; the host clips the iframe.
  (function(){
    function postHole(){
      try{
        parent.postMessage({type:'gaugeHole',
          leftPct:(336/1283)*100, rightPct:(992/1283)*100,
          topPct:(70/544)*100,    bottomPct:(420/544)*100}, '*');
      }catch(e){}
    }
    postHole();
    window.addEventListener('load', postHole);
    setTimeout(postHole, 400);
  })();
  function mk(t,a){var e=document.createElementNS(NS,t);if(a)for(var k in a)e.setAttribute(k,a[k]);return e;}
  function W(s,v){if(typeof writeValue==='function')writeValue(s,(v===undefined?1:v));}

  function makeButton(cfg){
    var g=mk('g',{'class':'gns4BtnG',id:cfg.setter});
    var face=mk('g',{'class':'face'});
    face.appendChild(mk('rect',{x:cfg.x,y:cfg.y,width:cfg.w,height:cfg.h,rx:7,fill:'#04060a'}));
    face.appendChild(mk('rect',{x:cfg.x+2,y:cfg.y+2,width:cfg.w-4,height:cfg.h-4,rx:6,fill:'url(#gns4Btn)',stroke:'#0a0e14','stroke-width':1}));
    face.appendChild(mk('rect',{x:cfg.x+3,y:cfg.y+3,width:cfg.w-6,height:(cfg.h-6)*0.5,rx:5,fill:'url(#gns4BtnTop)'}));
    var cx=cfg.x+cfg.w/2, cy=cfg.y+cfg.h/2;
    if(cfg.dto){
      // Direct-To glyph: D with a bar through it and an arrow
      var dg=mk('g',{stroke:'#e9eef5','stroke-width':2.6,fill:'none','stroke-linejoin':'round','stroke-linecap':'round'});
      dg.appendChild(mk('path',{d:'M'+(cx-14)+' '+(cy-10)+' h8 a10 10 0 0 1 0 20 h-8 z'}));
      dg.appendChild(mk('path',{d:'M'+(cx-20)+' '+cy+' H'+(cx+16)}));
      dg.appendChild(mk('path',{d:'M'+(cx+10)+' '+(cy-6)+' L'+(cx+18)+' '+cy+' L'+(cx+10)+' '+(cy+6)+' Z',fill:'#e9eef5'}));
      face.appendChild(dg);
    }else if(cfg.label){
      var t=mk('text',{x:cx,y:cy+1,'text-anchor':'middle','dominant-baseline':'central',fill:'#e9eef5','font-size':(cfg.fs||18),'font-weight':'700'});t.textContent=cfg.label;face.appendChild(t);
    }
    g.appendChild(face);
    g.appendChild(mk('rect',{'class':'press',x:cfg.x+2,y:cfg.y+2,width:cfg.w-4,height:cfg.h-4,rx:6,fill:'#000'}));
    dyn.appendChild(g);
    return g;
  }

  // Vertical flip flop key: letter on top, double arrow below, top half and bottom half each their own input
  function makeFlip(cfg){
    var grp=mk('g');
    grp.appendChild(mk('rect',{x:cfg.x,y:cfg.y,width:cfg.w,height:cfg.h,rx:10,fill:'#04060a'}));
    grp.appendChild(mk('rect',{x:cfg.x+2,y:cfg.y+2,width:cfg.w-4,height:cfg.h-4,rx:9,fill:'url(#gns4Btn)',stroke:'#0a0e14','stroke-width':1}));
    grp.appendChild(mk('rect',{x:cfg.x+3,y:cfg.y+3,width:cfg.w-6,height:(cfg.h-6)*0.46,rx:8,fill:'url(#gns4BtnTop)'}));
    var cx=cfg.x+cfg.w/2, midY=cfg.y+cfg.h/2;
    var lt=mk('text',{x:cx,y:cfg.y+cfg.h*0.36,'text-anchor':'middle','dominant-baseline':'central',fill:'#e9eef5','font-size':24,'font-weight':'800','pointer-events':'none'});lt.textContent=cfg.label;grp.appendChild(lt);
    var ag=mk('g',{stroke:'#e9eef5','stroke-width':2.4,fill:'#e9eef5','stroke-linejoin':'round','pointer-events':'none'});
    var ay0=cfg.y+cfg.h*0.56, ay1=cfg.y+cfg.h*0.86;
    ag.appendChild(mk('path',{d:'M'+cx+' '+(ay0+5)+' V'+(ay1-5),fill:'none'}));
    ag.appendChild(mk('path',{d:'M'+cx+' '+ay0+' l6 8 h-12 z'}));
    ag.appendChild(mk('path',{d:'M'+cx+' '+ay1+' l6 -8 h-12 z'}));
    grp.appendChild(ag);
    var tg=mk('g',{'class':'gns4BtnG',id:cfg.topS});
    tg.appendChild(mk('rect',{'class':'press',x:cfg.x+2,y:cfg.y+2,width:cfg.w-4,height:cfg.h/2-2,rx:8,fill:'#000','pointer-events':'all'}));
    grp.appendChild(tg);
    var bg=mk('g',{'class':'gns4BtnG',id:cfg.botS});
    bg.appendChild(mk('rect',{'class':'press',x:cfg.x+2,y:midY,width:cfg.w-4,height:cfg.h/2-2,rx:8,fill:'#000','pointer-events':'all'}));
    grp.appendChild(bg);
    dyn.appendChild(grp);
    return grp;
  }

  // Horizontal RNG rocker: hollow down arrow on the left (zoom in), RNG in the middle, hollow up arrow on the right (zoom out)
  function makeRng(cfg){
    var grp=mk('g');
    grp.appendChild(mk('rect',{x:cfg.x,y:cfg.y,width:cfg.w,height:cfg.h,rx:9,fill:'#04060a'}));
    grp.appendChild(mk('rect',{x:cfg.x+2,y:cfg.y+2,width:cfg.w-4,height:cfg.h-4,rx:8,fill:'url(#gns4Btn)',stroke:'#0a0e14','stroke-width':1}));
    grp.appendChild(mk('rect',{x:cfg.x+3,y:cfg.y+3,width:cfg.w-6,height:(cfg.h-6)*0.48,rx:7,fill:'url(#gns4BtnTop)'}));
    var cx=cfg.x+cfg.w/2, cy=cfg.y+cfg.h/2;
    var lt=mk('text',{x:cx,y:cy+1,'text-anchor':'middle','dominant-baseline':'central',fill:'#e9eef5','font-size':17,'font-weight':'800','pointer-events':'none'});lt.textContent='RNG';grp.appendChild(lt);
    var as={fill:'none',stroke:'#cfd6df','stroke-width':2.4,'stroke-linejoin':'round','pointer-events':'none'};
    var lx=cfg.x+28, rx=cfg.x+cfg.w-28;
    var la=mk('path',as);la.setAttribute('d','M'+(lx-10)+' '+(cy-6)+' h20 l-10 13 z');grp.appendChild(la);
    var ra=mk('path',as);ra.setAttribute('d','M'+(rx-10)+' '+(cy+7)+' h20 l-10 -13 z');grp.appendChild(ra);
    var lg=mk('g',{'class':'gns4BtnG',id:cfg.leftS});
    lg.appendChild(mk('rect',{'class':'press',x:cfg.x+2,y:cfg.y+2,width:cfg.w/2-2,height:cfg.h-4,rx:8,fill:'#000','pointer-events':'all'}));
    grp.appendChild(lg);
    var rg=mk('g',{'class':'gns4BtnG',id:cfg.rightS});
    rg.appendChild(mk('rect',{'class':'press',x:cfg.x+cfg.w/2,y:cfg.y+2,width:cfg.w/2-2,height:cfg.h-4,rx:8,fill:'#000','pointer-events':'all'}));
    grp.appendChild(rg);
    dyn.appendChild(grp);
    return grp;
  }

  function ridges(cx,cy,r,n,len,col,wdt){
    var g=mk('g',{stroke:col,'stroke-width':wdt});
    for(var i=0;i<n;i++){
      var a=(i/n)*Math.PI*2;
      g.appendChild(mk('line',{x1:cx+Math.cos(a)*r,y1:cy+Math.sin(a)*r,x2:cx+Math.cos(a)*(r-len),y2:cy+Math.sin(a)*(r-len)}));
    }
    return g;
  }
  function makeKnob(cfg){
    var g=mk('g',{'class':'gns4KnobG'});
    g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r+5,fill:'#04060a'}));
    g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'url(#gns4Knob)',stroke:'#000','stroke-width':2}));
    g.appendChild(ridges(cfg.cx,cfg.cy,cfg.r-1,cfg.dual?28:20,cfg.dual?9:6,'#1b2129',2));
    cfg._litOuter=mk('circle',{'class':'litRing',cx:cfg.cx,cy:cfg.cy,r:cfg.r+5,fill:'none',stroke:'#ffae33','stroke-width':4});
    g.appendChild(cfg._litOuter);
    if(cfg.dual){
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.innerR+9,fill:'#13181f',stroke:'#383f48','stroke-width':1}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.innerR,fill:'url(#gns4KnobInner)',stroke:'#000','stroke-width':1.5}));
      g.appendChild(ridges(cfg.cx,cfg.cy,cfg.innerR-1,18,6,'#2a313b',1.4));
      cfg.pushR=cfg.innerR*0.62;
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR+2,fill:'#0a0e14'}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR,fill:'url(#gns4Pad)',stroke:'#5b667a','stroke-width':1}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR*0.5,fill:'rgba(0,0,0,0.25)'}));
      cfg._litInner=mk('circle',{'class':'litRing',cx:cfg.cx,cy:cfg.cy,r:cfg.innerR+5,fill:'none',stroke:'#ffae33','stroke-width':3});
      g.appendChild(cfg._litInner);
      cfg._selOuter=mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'none',stroke:'#ffae33','stroke-width':6,opacity:0,'pointer-events':'none'});
      cfg._selInner=mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.innerR,fill:'none',stroke:'#ffae33','stroke-width':6,opacity:0,'pointer-events':'none'});
      g.appendChild(cfg._selOuter);g.appendChild(cfg._selInner);
    }else{
      cfg.pushR=cfg.r*0.5;
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR+2,fill:'#0a0e14'}));
      g.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.pushR,fill:'url(#gns4Pad)',stroke:'#5b667a','stroke-width':0.8}));
      if(cfg.pwr){
        // Power symbol on the COM volume cap: open ring with a bar through the gap
        var pg=mk('g',{stroke:'#e9eef5','stroke-width':2.2,fill:'none','stroke-linecap':'round','pointer-events':'none'});
        pg.appendChild(mk('path',{d:'M'+(cfg.cx-5)+' '+(cfg.cy-6)+' A8 8 0 1 0 '+(cfg.cx+5)+' '+(cfg.cy-6)}));
        pg.appendChild(mk('path',{d:'M'+cfg.cx+' '+(cfg.cy-10)+' V'+(cfg.cy-1)}));
        g.appendChild(pg);
      }else if(cfg.cap){var ct=mk('text',{x:cfg.cx,y:cfg.cy+1,'text-anchor':'middle','dominant-baseline':'central',fill:'#e9eef5','font-size':13,'font-weight':'800','pointer-events':'none'});ct.textContent=cfg.cap;g.appendChild(ct);}
      var idx2=mk('line',{'class':'gns4Index',x1:cfg.cx,y1:cfg.cy-cfg.r+4,x2:cfg.cx,y2:cfg.cy-cfg.r+11,stroke:'#cfd6df','stroke-width':2.4,'stroke-linecap':'round'});
      g.appendChild(idx2);cfg._idx=idx2;
      cfg._selOuter=mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'none',stroke:'#ffae33','stroke-width':6,opacity:0,'pointer-events':'none'});
      g.appendChild(cfg._selOuter);
    }
    if(cfg.cap2){
      var parts=cfg.cap2.split(' ');
      var ly=cfg.cy+cfg.innerR+12;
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
  makeFlip({x:220,y:84,w:66,h:92,label:'C',topS:'setComUp',botS:'setComDn'});
  makeFlip({x:220,y:214,w:66,h:92,label:'V',topS:'setVlocUp',botS:'setVlocDn'});
  makeRng({x:1058,y:60,w:180,h:50,leftS:'setRangeIn',rightS:'setRangeOut'});

  [
    {x:1048,y:148,w:80,h:46,setter:'setDirectTo',dto:true},
    {x:1160,y:148,w:80,h:46,label:'MENU',setter:'setMenu',fs:16},
    {x:1048,y:228,w:80,h:46,label:'CLR',setter:'setClr',fs:17},
    {x:1160,y:228,w:80,h:46,label:'ENT',setter:'setEnt',fs:17},
  ].forEach(makeButton);

  var bottomLabels=['CDI','OBS','MSG','FPL','PROC'];
  var bottomSetters=['setCdi','setObs','setMsg','setFpl','setProc'];
  var bN=5, bX0=390, bX1=938, bW=76, bH=40, bY=478;
  for(var i=0;i<bN;i++){
    var cx=bX0+(bX1-bX0)*i/(bN-1);
    makeButton({x:cx-bW/2,y:bY,w:bW,h:bH,label:bottomLabels[i],setter:bottomSetters[i],fs:16});
  }

  var knobs={
    comVol:makeKnob({cx:101,cy:118,r:30,pwr:true,decS:'setComVolDec',incS:'setComVolInc',pushS:'setComSquelch'}),
    vlocVol:makeKnob({cx:101,cy:252,r:30,cap:'V',decS:'setNavVolDec',incS:'setNavVolInc',pushS:'setNavIdent'}),
    tune:makeKnob({cx:126,cy:452,r:76,dual:true,innerR:38,cap2:'PUSH C/V',decS:'setTuneMhzDec',incS:'setTuneMhzInc',innerDecS:'setTuneKhzDec',innerIncS:'setTuneKhzInc',pushS:'setTuneCv'}),
    fms:makeKnob({cx:1170,cy:452,r:76,dual:true,innerR:38,cap2:'PUSH CRSR',decS:'setFmsOuterDec',incS:'setFmsOuterInc',innerDecS:'setFmsInnerDec',innerIncS:'setFmsInnerInc',pushS:'setFmsCrsr'}),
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
  function findBtn(el){while(el&&el!==svg){if(el.classList&&el.classList.contains('gns4BtnG'))return el;el=el.parentNode;}return null;}

  // CLR: a tap sends CLR, holding it a second sends CLR long (DEFAULT NAV), same as the real key.
  var _clrT=null,_clrDown=false;
  function clrDown(){_clrDown=true;clearTimeout(_clrT);_clrT=setTimeout(function(){if(_clrDown){_clrDown=false;W('setClrLong');}},1000);}
  function clrUp(){if(_clrDown){_clrDown=false;clearTimeout(_clrT);W('setClr');}}
  function releaseBtn(){clrUp();var ps=document.querySelectorAll('.gns4BtnG.pressed');for(var i=0;i<ps.length;i++)ps[i].classList.remove('pressed');}

  var selC=null,selRing=0,_drag=null;
  function clearSel(){for(var kk in knobs){var cc=knobs[kk];if(cc._selOuter)cc._selOuter.setAttribute('opacity',0);if(cc._selInner)cc._selInner.setAttribute('opacity',0);}selC=null;selRing=0;}
  function selectRing(c,ring){clearSel();selC=c;selRing=ring;if(ring===1&&c._selOuter)c._selOuter.setAttribute('opacity',1);if(ring===2&&c._selInner)c._selInner.setAttribute('opacity',1);}
  // Zone Following hooks, same as the GNS 530.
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
    var p=svgPoint(evt);
    var hit=findKnob(p);
    if(hit){
      evt.preventDefault();var c=hit.c;
      if(hit.d<c.pushR){W(c.pushS);pulseKnob(c);return;}
      var ring=(c.dual&&hit.d<=c.innerR+2)?2:1;
      if(selC){
        _drag={c:selC,ring:selRing,lastX:p.x,acc:0,totalDx:0,moved:false,armed:true,onKnob:true,tapC:c,tapRing:ring};
      }else{
        _drag={c:c,ring:ring,lastX:p.x,acc:0,totalDx:0,moved:false,armed:false,onKnob:true,tapC:c,tapRing:ring};
      }
      return;
    }
    var b=findBtn(evt.target);
    if(b){evt.preventDefault();pressBtn(b);if(b.id==='setClr')clrDown();else W(b.id);return;}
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
