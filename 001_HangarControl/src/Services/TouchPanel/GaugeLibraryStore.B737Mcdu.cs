/*
 * Builds the markup for one touch-panel gauge: a keypad faceplate drawn in SVG, plus an inline
 * script that adds the hardware and keys and wires up input. The case is painted as four solid
 * pieces around an open screen area, 135..783 across and 89..600 down. The script reports that
 * opening to the parent window as percentages three times: at once, on load, and after 400 ms.
 * Each key is a group whose id is a setter name; pressing it marks it pressed and passes that id
 * to writeValue with value 1, when the page defines writeValue. A release anywhere in the document
 * clears every pressed key, and window.setExecLight lets the host light the EXEC bar for any
 * nonzero value.
 */
using System;
using System.Text.Json;

namespace HangarControl.Services.TouchPanel
{
    public static partial class GaugeLibraryStore
    {
        // ---------------------------------------------------------------
        // Boeing 737 MCDU (CDU keypad unit)
        // ---------------------------------------------------------------
        private static string B737McduHtml()
        {
            // The verbatim literal holds only single-quoted attributes, so its first double quote
            // ends the string. The hole numbers work out to leftPct ≈ 14.69 (135/919), rightPct ≈
            // 85.20 (783/919), topPct ≈ 6.23 (89/1428) and bottomPct ≈ 42.02 (600/1428). Alpha
            // keys take the setter 'setKey' plus their letter, so N becomes setKeyN and also gets
            // the cardinal square. SPECIAL overrides the name for four keys, such as '/' becoming
            // setKeySlash. On the numeric pad, '.' draws a dot instead of text.
            return @"
<svg id='b73mcdu' viewBox='0 0 919 1428' width='100%' height='100%' preserveAspectRatio='none'
     style='display:block;width:100%;height:100%;font-family:Arial Narrow,Roboto Condensed,Arial,sans-serif;'>
  <defs>
    <linearGradient id='b73Case' gradientUnits='userSpaceOnUse' x1='0' y1='0' x2='0' y2='1428'>
      <stop offset='0%' stop-color='#4a6084'/>
      <stop offset='18%' stop-color='#42577a'/>
      <stop offset='55%' stop-color='#374a68'/>
      <stop offset='100%' stop-color='#3e5271'/>
    </linearGradient>
    <linearGradient id='b73Btn' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='#24282f'/>
      <stop offset='46%' stop-color='#14181e'/>
      <stop offset='100%' stop-color='#080b10'/>
    </linearGradient>
    <linearGradient id='b73BtnHi' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='rgba(255,255,255,0.13)'/>
      <stop offset='50%' stop-color='rgba(255,255,255,0.02)'/>
      <stop offset='100%' stop-color='rgba(255,255,255,0)'/>
    </linearGradient>
    <radialGradient id='b73Screw' cx='35%' cy='28%' r='78%'>
      <stop offset='0%' stop-color='#46546c'/>
      <stop offset='48%' stop-color='#1f2a3c'/>
      <stop offset='100%' stop-color='#0b111a'/>
    </radialGradient>
    <radialGradient id='b73Latch' cx='35%' cy='28%' r='78%'>
      <stop offset='0%' stop-color='#5c7396'/>
      <stop offset='42%' stop-color='#3d5274'/>
      <stop offset='100%' stop-color='#1a2536'/>
    </radialGradient>
    <radialGradient id='b73AmberLens' cx='36%' cy='30%' r='78%'>
      <stop offset='0%' stop-color='#ffd98d'/>
      <stop offset='38%' stop-color='#f0a41c'/>
      <stop offset='78%' stop-color='#b26c06'/>
      <stop offset='100%' stop-color='#7a4703'/>
    </radialGradient>
    <radialGradient id='b73LensRim' cx='38%' cy='26%' r='80%'>
      <stop offset='0%' stop-color='#5a6a84'/>
      <stop offset='55%' stop-color='#2b3648'/>
      <stop offset='100%' stop-color='#121926'/>
    </radialGradient>
    <style>
      .b73btn{cursor:pointer;}
      .b73btn .face{transition:transform .045s ease;}
      .b73btn.pressed .face{transform:translateY(2.5px);}
      .b73btn .press{opacity:0;transition:opacity .045s ease;}
      .b73btn.pressed .press{opacity:.42;}
      .b73btn text{pointer-events:none;user-select:none;}
      .b73keytext{fill:#e7e5e8;font-weight:700;letter-spacing:.2px;}
      .b73guide{stroke:#dde4ee;stroke-width:3.5;stroke-linecap:round;opacity:.85;}
      .b73lbl{pointer-events:none;user-select:none;}
    </style>
  </defs>

  <!-- ===== CASE: four solid pieces around a genuinely empty screen ===== -->
  <path fill='url(#b73Case)' d='M28 0 H135 V1428 H28 A28 28 0 0 1 0 1400 V28 A28 28 0 0 1 28 0 Z'/>
  <path fill='url(#b73Case)' d='M783 0 H891 A28 28 0 0 1 919 28 V1400 A28 28 0 0 1 891 1428 H783 Z'/>
  <rect fill='url(#b73Case)' x='134' y='0' width='650' height='89'/>
  <rect fill='url(#b73Case)' x='134' y='600' width='650' height='828'/>

  <!-- outer edge: unfilled outlines only, so nothing paints across the cutout -->
  <rect x='2' y='2' width='915' height='1424' rx='28' fill='none' stroke='#0d141f' stroke-width='4'/>
  <rect x='6' y='6' width='907' height='1416' rx='25' fill='none' stroke='rgba(190,212,240,.14)' stroke-width='3'/>

  <!-- ===== SCREEN WELL ===== -->
  <rect x='93' y='50' width='736' height='588' rx='26' fill='none' stroke='rgba(190,212,240,.18)' stroke-width='3'/>
  <rect x='99' y='56' width='724' height='576' rx='22' fill='none' stroke='rgba(12,18,28,.55)' stroke-width='2'/>
  <rect x='120' y='74' width='678' height='541' rx='18' fill='none' stroke='rgba(155,182,218,.16)' stroke-width='2'/>
  <!-- recess ring: width 10 centred on 130/84/788/605 lands flush on the 135..783 / 89..600 cutout -->
  <rect x='130' y='84' width='658' height='521' rx='12' fill='none' stroke='#080c12' stroke-width='10'/>

  <!-- ===== SIDE RAILS ===== -->
  <!-- Mirrored about x=459.5. Left 6..72, right 847..913, centre lines at x=39 and x=880.
       Every insert, lens and screw on a rail sits on one of those two centre lines, and both
       rails stop at y=1410 so neither runs into the case's 28px bottom corner radius. -->
  <g>
    <rect x='6' y='765' width='66' height='645' rx='14' fill='#232b3a' stroke='#131926' stroke-width='2'/>
    <rect x='847' y='765' width='66' height='645' rx='14' fill='#232b3a' stroke='#131926' stroke-width='2'/>
    <rect x='19' y='980' width='40' height='112' rx='8' fill='#0a0e15'/>
    <rect x='19' y='1104' width='40' height='112' rx='8' fill='#0a0e15'/>
    <rect x='860' y='980' width='40' height='112' rx='8' fill='#0a0e15'/>
    <rect x='860' y='1104' width='40' height='112' rx='8' fill='#0a0e15'/>
  </g>

  <!-- ===== KEY GROUP SHOULDERS ===== -->
  <path fill='none' stroke='rgba(190,212,240,.17)' stroke-width='4'
        d='M106 673 H663 A18 18 0 0 1 681 691 V835 A18 18 0 0 1 663 853 H344 A18 18 0 0 0 326 871 V1011 A18 18 0 0 1 308 1029 H106 A18 18 0 0 1 88 1011 V691 A18 18 0 0 1 106 673 Z'/>
  <rect x='693' y='673' width='134' height='185' rx='18' fill='none' stroke='rgba(190,212,240,.17)' stroke-width='4'/>

  <g id='b73Hw'></g>
  <g id='b73Dyn'></g>
</svg>

<script>
window.HC_NO_LERP=true;
(function(){
  var svg=document.getElementById('b73mcdu');
  var dyn=document.getElementById('b73Dyn');
  var hw=document.getElementById('b73Hw');
  var NS='http://www.w3.org/2000/svg';

  // The case is four solid pieces around an empty middle so a GlassOut capture of the real CDU
  // display shows through. The host takes this iframe out of hit-testing and rebuilds the bezel as
  // four forwarding bands, driven by its own GAUGE_HOLES entry for this gauge id. The report below
  // is kept for parity with the other cutout bezels; the numbers must agree with that entry.
  (function(){
    function postHole(){
      try{
        parent.postMessage({type:'gaugeHole',
          leftPct:(135/919)*100, rightPct:(783/919)*100,
          topPct:(89/1428)*100,  bottomPct:(600/1428)*100}, '*');
      }catch(e){}
    }
    postHole();window.addEventListener('load',postHole);setTimeout(postHole,400);
  })();

  function mk(t,a){var e=document.createElementNS(NS,t);if(a)for(var k in a)e.setAttribute(k,a[k]);return e;}
  function W(s,v){if(typeof writeValue==='function')writeValue(s,(v===undefined?1:v));}

  // ---------- HARDWARE ----------
  function screw(cx,cy,r){
    var g=mk('g');
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r+2,fill:'#05080d',stroke:'#111a27','stroke-width':2}));
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r,fill:'url(#b73Screw)',stroke:'#0d1623','stroke-width':1.5}));
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r*.42,fill:'none',stroke:'rgba(150,175,210,.20)','stroke-width':1}));
    var sw=Math.max(2,r*.18);
    g.appendChild(mk('line',{x1:cx-r*.45,y1:cy,x2:cx+r*.45,y2:cy,stroke:'#0b111a','stroke-width':sw,'stroke-linecap':'round'}));
    g.appendChild(mk('line',{x1:cx,y1:cy-r*.45,x2:cx,y2:cy+r*.45,stroke:'#0b111a','stroke-width':sw,'stroke-linecap':'round'}));
    hw.appendChild(g);
  }
  // Amber annunciator lens, not a fastener. Dark bezel, metal rim, domed amber cap with a
  // specular highlight. No cross cut -- these are lights.
  function amberLight(cx,cy,r){
    var g=mk('g');
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r+6,fill:'#0a0f17',stroke:'#1b2432','stroke-width':2}));
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r+3,fill:'url(#b73LensRim)'}));
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r,fill:'url(#b73AmberLens)'}));
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r,fill:'none',stroke:'rgba(255,222,150,.30)','stroke-width':1.2}));
    g.appendChild(mk('ellipse',{cx:cx-r*.22,cy:cy-r*.40,rx:r*.50,ry:r*.28,fill:'rgba(255,246,222,.42)'}));
    hw.appendChild(g);
  }
  function latch(cx,cy,r){
    var g=mk('g');
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r,fill:'url(#b73Latch)',stroke:'#1b2433','stroke-width':2}));
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r-9,fill:'#1a222e',stroke:'#111925','stroke-width':1.5}));
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r-13,fill:'#39404d'}));
    g.appendChild(mk('ellipse',{cx:cx-4,cy:cy-r*.32,rx:r*.46,ry:r*.24,fill:'rgba(190,210,235,.09)'}));
    g.appendChild(mk('line',{x1:cx-(r-14),y1:cy,x2:cx+(r-14),y2:cy,stroke:'#10161f','stroke-width':4,'stroke-linecap':'round'}));
    g.appendChild(mk('line',{x1:cx,y1:cy-(r-14),x2:cx,y2:cy+(r-14),stroke:'#10161f','stroke-width':4,'stroke-linecap':'round'}));
    hw.appendChild(g);
  }
  // Left column x=39, right column x=880 (919-39). Nothing here is off-axis any more, and the
  // rail screws moved from y=1339 to y=1313 so they sit centred in the rail below the inserts.
  [[39,27,17],[880,27,17],[39,648,17],[880,648,17],[39,1313,17],[880,1313,17]].forEach(function(p){screw(p[0],p[1],p[2]);});
  latch(39,85,29);latch(880,85,29);latch(39,719,29);latch(880,719,29);
  amberLight(39,933,15);amberLight(880,933,15);

  // ---------- BUTTON BUILDERS ----------
  // Drop shadows are faked with an offset backing plate rather than an SVG filter. 71 filtered
  // groups, each re-filtered on every press transform, is real cost on a tablet driving the panel.
  function textLines(face,cfg){
    var lines=cfg.lines||[cfg.label||''];
    var fs=cfg.fs||21, lh=cfg.lh||fs*1.02;
    var base=cfg.y+cfg.h/2-(lines.length-1)*lh/2+1;
    for(var i=0;i<lines.length;i++){
      var t=mk('text',{x:cfg.x+cfg.w/2,y:base+i*lh,'text-anchor':'middle','dominant-baseline':'central','class':'b73keytext','font-size':fs});
      t.textContent=lines[i];face.appendChild(t);
    }
  }
  function rectButton(cfg){
    var rx=cfg.rx||8;
    var g=mk('g',{'class':'b73btn',id:cfg.setter});
    var face=mk('g',{'class':'face'});
    face.appendChild(mk('rect',{x:cfg.x-1,y:cfg.y+2,width:cfg.w+2,height:cfg.h+3,rx:rx+1,fill:'#05070b','fill-opacity':.6}));
    face.appendChild(mk('rect',{x:cfg.x,y:cfg.y,width:cfg.w,height:cfg.h,rx:rx,fill:'#05070b',stroke:'#080c12','stroke-width':2}));
    face.appendChild(mk('rect',{x:cfg.x+3,y:cfg.y+3,width:cfg.w-6,height:cfg.h-6,rx:rx-2,fill:'url(#b73Btn)',stroke:'#2a2f37','stroke-width':1}));
    face.appendChild(mk('rect',{x:cfg.x+4,y:cfg.y+4,width:cfg.w-8,height:(cfg.h-8)*.48,rx:rx-3,fill:'url(#b73BtnHi)'}));
    if(cfg.cardinal){
      var s=Math.min(cfg.w,cfg.h)*.60;
      face.appendChild(mk('rect',{x:cfg.x+cfg.w/2-s/2,y:cfg.y+cfg.h/2-s/2,width:s,height:s,rx:2,fill:'none',stroke:'#d8d5da','stroke-width':3}));
    }
    textLines(face,cfg);
    g.appendChild(face);
    g.appendChild(mk('rect',{'class':'press',x:cfg.x+3,y:cfg.y+3,width:cfg.w-6,height:cfg.h-6,rx:rx-2,fill:'#000'}));
    dyn.appendChild(g);return g;
  }
  function roundButton(cfg){
    var g=mk('g',{'class':'b73btn',id:cfg.setter});
    var face=mk('g',{'class':'face'});
    face.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy+3,r:cfg.r+2,fill:'#05070b','fill-opacity':.6}));
    face.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r+2,fill:'#05070b',stroke:'#080c12','stroke-width':2}));
    face.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'url(#b73Btn)',stroke:'#2a2f37','stroke-width':1}));
    face.appendChild(mk('ellipse',{cx:cfg.cx-4,cy:cfg.cy-cfg.r*.38,rx:cfg.r*.60,ry:cfg.r*.30,fill:'rgba(255,255,255,.06)'}));
    if(cfg.dot){
      face.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:7,fill:'#e7e5e8'}));
    }else{
      var t=mk('text',{x:cfg.cx,y:cfg.cy+1,'text-anchor':'middle','dominant-baseline':'central','class':'b73keytext','font-size':cfg.fs||34});
      t.textContent=cfg.label;face.appendChild(t);
    }
    g.appendChild(face);
    g.appendChild(mk('circle',{'class':'press',cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'#000'}));
    dyn.appendChild(g);return g;
  }

  // ---------- LINE SELECT KEYS ----------
  var LSK_Y=[162,230,298,367,435,503];
  function lsk(side,row,setter){
    var x=(side==='L')?14:842, y=LSK_Y[row-1], w=63, h=52, cy=y+h/2;
    var g=rectButton({x:x,y:y,w:w,h:h,setter:setter,rx:9,label:''});
    var face=g.querySelector('.face');
    face.appendChild(mk('rect',{x:x+w/2-15,y:cy-3,width:30,height:6,rx:3,fill:'#e7e5e8'}));
    dyn.appendChild(mk('line',{'class':'b73guide',x1:(side==='L')?83:836,y1:cy,x2:(side==='L')?133:786,y2:cy}));
    return g;
  }
  for(var r=1;r<=6;r++){lsk('L',r,'setLskL'+r);lsk('R',r,'setLskR'+r);}

  // ---------- FUNCTION KEYS ----------
  // Columns and rows measured off the reference unit: 5 columns at 115px pitch, rows at 686/772/857/943.
  var FX=[99,214,329,444,559], FY=[686,772,857,943];
  [
    {c:0,r:0,lines:['INIT','REF'],setter:'setInitRef',fs:20},
    {c:1,r:0,label:'RTE',setter:'setRte',fs:23},
    {c:2,r:0,label:'CLB',setter:'setClb',fs:23},
    {c:3,r:0,label:'CRZ',setter:'setCrz',fs:23},
    {c:4,r:0,label:'DES',setter:'setDes',fs:23},
    {c:0,r:1,label:'MENU',setter:'setMenu',fs:21},
    {c:1,r:1,label:'LEGS',setter:'setLegs',fs:21},
    {c:2,r:1,lines:['DEP','ARR'],setter:'setDepArr',fs:20},
    {c:3,r:1,label:'HOLD',setter:'setHold',fs:21},
    {c:4,r:1,label:'PROG',setter:'setProg',fs:21},
    {c:0,r:2,lines:['N1','LIMIT'],setter:'setN1Limit',fs:20},
    {c:1,r:2,label:'FIX',setter:'setFix',fs:23},
    {c:0,r:3,lines:['PREV','PAGE'],setter:'setPrevPage',fs:19},
    {c:1,r:3,lines:['NEXT','PAGE'],setter:'setNextPage',fs:19}
  ].forEach(function(k){
    rectButton({x:FX[k.c],y:FY[k.r],w:100,h:70,setter:k.setter,label:k.label,lines:k.lines,fs:k.fs});
  });

  // ---------- BRIGHTNESS ROCKER ----------
  // One physical face, split into two independently bindable halves.
  (function(){
    var x=704,y=684,w=112,h=66;
    var vis=mk('g',{'class':'b73lbl'});
    vis.appendChild(mk('rect',{x:x-1,y:y+2,width:w+2,height:h+3,rx:9,fill:'#05070b','fill-opacity':.6}));
    vis.appendChild(mk('rect',{x:x,y:y,width:w,height:h,rx:8,fill:'#05070b',stroke:'#080c12','stroke-width':2}));
    vis.appendChild(mk('rect',{x:x+3,y:y+3,width:w-6,height:h-6,rx:6,fill:'url(#b73Btn)',stroke:'#2a2f37','stroke-width':1}));
    vis.appendChild(mk('rect',{x:x+4,y:y+4,width:w-8,height:(h-8)*.48,rx:5,fill:'url(#b73BtnHi)'}));
    vis.appendChild(mk('line',{x1:x+w/2,y1:y+8,x2:x+w/2,y2:y+h-8,stroke:'#05070b','stroke-width':2}));
    var t=mk('text',{x:x+w/2,y:y+h/2+1,'text-anchor':'middle','dominant-baseline':'central','class':'b73keytext','font-size':21});
    t.textContent='\u2212  BRT  +';vis.appendChild(t);
    dyn.appendChild(vis);
    [['setBrtDec',x],['setBrtInc',x+w/2]].forEach(function(q){
      var g=mk('g',{'class':'b73btn',id:q[0]});
      g.appendChild(mk('rect',{x:q[1],y:y,width:w/2,height:h,fill:'#000','fill-opacity':0,'pointer-events':'all'}));
      g.appendChild(mk('rect',{'class':'press',x:q[1]+3,y:y+3,width:w/2-6,height:h-6,rx:6,fill:'#000'}));
      dyn.appendChild(g);
    });
  })();

  // ---------- EXEC LIGHT + KEY ----------
  var execLight=mk('rect',{x:724,y:758,width:72,height:19,rx:4,fill:'#161a20',
    stroke:'#0a0e14','stroke-width':2,'class':'b73lbl'});
  dyn.appendChild(execLight);
  rectButton({x:712,y:790,w:96,h:54,setter:'setExec',label:'EXEC',fs:22});

  // ---------- ALPHA KEYPAD ----------
  var AX=[378,470,562,654,746], AY=[857,949,1037,1125,1212,1302];
  var AROWS=[
    ['A','B','C','D','E'],
    ['F','G','H','I','J'],
    ['K','L','M','N','O'],
    ['P','Q','R','S','T'],
    ['U','V','W','X','Y'],
    ['Z','SP','DEL','/','CLR']
  ];
  var SPECIAL={'SP':{s:'setKeySpace',fs:24},'DEL':{s:'setKeyDelete',fs:22},
               'CLR':{s:'setKeyClear',fs:22},'/':{s:'setKeySlash',fs:38}};
  var CARDINAL={'E':1,'N':1,'S':1,'W':1};
  for(var ar=0;ar<AROWS.length;ar++){
    for(var ac=0;ac<5;ac++){
      var ch=AROWS[ar][ac], sp=SPECIAL[ch];
      rectButton({x:AX[ac],y:AY[ar],w:72,h:71,rx:9,label:ch,
        setter:sp?sp.s:('setKey'+ch),fs:sp?sp.fs:40,cardinal:!!CARDINAL[ch]});
    }
  }

  // ---------- NUMERIC KEYPAD ----------
  // The pad hangs under the PREV PAGE / NEXT PAGE leg of the key-group outline, so it is sized to
  // that leg rather than floating: outer circle edges land on x=97 and x=317, matching the 99..314
  // span of the function key columns above it. Previously the right column ran to x=349, 23px past
  // the outline. Rows drop so the top row clears the outline's bottom edge (y=1031) by 30px
  // instead of 2px, and the bottom row lines up with the bottom of the alpha keypad.
  var NX=[131,207,283], NY=[1095,1177,1259,1341];
  var NROWS=[['1','2','3'],['4','5','6'],['7','8','9'],['.','0','+/-']];
  for(var nr=0;nr<4;nr++){
    for(var nc=0;nc<3;nc++){
      var d=NROWS[nr][nc], st, fs=36, dot=false;
      if(d==='.'){st='setKeyDot';dot=true;}
      else if(d==='+/-'){st='setKeyPlusMinus';fs=24;}
      else st='setKey'+d;
      roundButton({cx:NX[nc],cy:NY[nr],r:32,label:d,setter:st,fs:fs,dot:dot});
    }
  }

  // ---------- READABLE INPUTS ----------
  window.setExecLight=function(v){
    var on=(Number(v)||0)!==0;
    execLight.setAttribute('fill',on?'#f4f6f8':'#161a20');
    execLight.setAttribute('stroke',on?'#c8d2dc':'#0a0e14');
  };
  // Starts dark. The first poll overwrites this within ~33ms with the real annunciator state.
  window.setExecLight(0);

  // ---------- INTERACTION ----------
  function findButton(el){while(el&&el!==svg){if(el.classList&&el.classList.contains('b73btn'))return el;el=el.parentNode;}return null;}
  function release(){var a=document.querySelectorAll('.b73btn.pressed');for(var i=0;i<a.length;i++)a[i].classList.remove('pressed');}
  function down(e){var g=findButton(e.target);if(!g)return;e.preventDefault();g.classList.add('pressed');W(g.id);}
  svg.addEventListener('mousedown',down);
  svg.addEventListener('touchstart',down,{passive:false});
  document.addEventListener('mouseup',release);
  document.addEventListener('touchend',release);
  document.addEventListener('touchcancel',release);
})();
</script>
";
        }
    }
}
