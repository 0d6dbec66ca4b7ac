// The A-10C MFCD bezel: a case around a true screen cutout, five Option Select Button (OSB)
// keys per side, the ADJ / DSP / CON / BRT corner rockers, a horizontal SYM rocker, and a
// DAY / NT / OFF mode selector.
//
// window.HC_NO_LERP is set so every write fires on pointer-down.
namespace HangarControl.Services.TouchPanel;

public static partial class GaugeLibraryStore
{
    /// <summary>
    /// Returns, as one raw string, an SVG bezel plus a script that fills it: the script adds screws
    /// and builds twenty OSB keys and the rocker halves as groups whose ids are setter names. It
    /// posts the cutout to the parent frame three times, as percentages of the 1080 x 1060 view
    /// box. A pointer-down climbs to the nearest a10btn group, marks it pressed and passes its id
    /// with value 1 to writeValue if that function exists; any mouseup or touchend clears every
    /// pressed mark. The mode detents and the knob share modeIdx and the cap rotation, and
    /// setPwrState turns the cap without writing.
    /// </summary>
    private static string A10cMfcdHtml() => """

<svg id='a10mfcd' viewBox='0 0 1080 1060' width='100%' height='100%' preserveAspectRatio='none'
     style='display:block;width:100%;height:100%;font-family:Arial Narrow,Roboto Condensed,Arial,sans-serif;'>
  <defs>
    <linearGradient id='a10Case' gradientUnits='userSpaceOnUse' x1='0' y1='0' x2='0' y2='1060'>
      <stop offset='0%' stop-color='#a49d8c'/>
      <stop offset='20%' stop-color='#8f8879'/>
      <stop offset='60%' stop-color='#7a7466'/>
      <stop offset='100%' stop-color='#635e53'/>
    </linearGradient>
    <linearGradient id='a10Btn' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='#f4f4ee'/>
      <stop offset='46%' stop-color='#e2e2da'/>
      <stop offset='100%' stop-color='#c2c2b9'/>
    </linearGradient>
    <linearGradient id='a10BtnHi' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='rgba(255,255,255,.78)'/>
      <stop offset='100%' stop-color='rgba(255,255,255,0)'/>
    </linearGradient>
    <radialGradient id='a10Screw' cx='34%' cy='28%' r='80%'>
      <stop offset='0%' stop-color='#585449'/>
      <stop offset='45%' stop-color='#2d2b25'/>
      <stop offset='100%' stop-color='#0d0d0b'/>
    </radialGradient>
    <linearGradient id='a10Knurl' x1='0' y1='0' x2='1' y2='1'>
      <stop offset='0%' stop-color='#b9c9d6'/>
      <stop offset='42%' stop-color='#7f97ab'/>
      <stop offset='100%' stop-color='#48606f'/>
    </linearGradient>
    <radialGradient id='a10KnobCap' cx='34%' cy='26%' r='78%'>
      <stop offset='0%' stop-color='#f6f5ee'/>
      <stop offset='48%' stop-color='#d5d4c9'/>
      <stop offset='100%' stop-color='#8f8d83'/>
    </radialGradient>
    <pattern id='a10Grain' width='43' height='37' patternUnits='userSpaceOnUse'>
      <circle cx='7' cy='9' r='1.0' fill='rgba(30,26,20,.15)'/>
      <circle cx='25' cy='17' r='.8' fill='rgba(255,245,220,.11)'/>
      <circle cx='37' cy='29' r='.7' fill='rgba(24,22,18,.11)'/>
      <circle cx='14' cy='32' r='.55' fill='rgba(255,255,255,.07)'/>
    </pattern>
    <filter id='a10Shadow' x='-30%' y='-30%' width='170%' height='180%'>
      <feDropShadow dx='0' dy='4' stdDeviation='4' flood-color='#000' flood-opacity='.6'/>
    </filter>
    <filter id='a10SmallShadow' x='-30%' y='-30%' width='170%' height='180%'>
      <feDropShadow dx='1.5' dy='2.5' stdDeviation='2' flood-color='#000' flood-opacity='.6'/>
    </filter>
    <style>
      .a10btn{cursor:pointer;}
      .a10btn .face{transition:transform .045s ease;}
      .a10btn.pressed .face{transform:translate(1.2px,2.2px);}
      .a10btn .press{opacity:0;transition:opacity .045s ease;}
      .a10btn.pressed .press{opacity:.22;}
      .a10btn text{pointer-events:none;user-select:none;}
      .a10Cap{fill:#4a4942;font-weight:800;letter-spacing:.4px;pointer-events:none;user-select:none;}
      .a10Legend{fill:#f2f0e4;font-weight:800;letter-spacing:.7px;}
      .a10Guide{stroke:#efece0;stroke-width:5;stroke-linecap:round;opacity:.85;}
      .a10Mode{cursor:pointer;}
    </style>
  </defs>

  <!-- Case: four solid pieces around a genuinely empty screen opening (184..896 x 188..872). -->
  <rect x='16' y='16' width='1048' height='1028' rx='30' fill='none' stroke='#1a1814' stroke-width='9'/>
  <path d='M46 16 H184 V1044 H46 Q16 1044 16 1014 V46 Q16 16 46 16 Z' fill='url(#a10Case)'/>
  <path d='M896 16 H1034 Q1064 16 1064 46 V1014 Q1064 1044 1034 1044 H896 Z' fill='url(#a10Case)'/>
  <path d='M184 16 H896 V188 H184 Z' fill='url(#a10Case)'/>
  <path d='M184 872 H896 V1044 H184 Z' fill='url(#a10Case)'/>
  <path d='M46 16 H184 V1044 H46 Q16 1044 16 1014 V46 Q16 16 46 16 Z' fill='url(#a10Grain)' opacity='.85'/>
  <path d='M896 16 H1034 Q1064 16 1064 46 V1014 Q1064 1044 1034 1044 H896 Z' fill='url(#a10Grain)' opacity='.85'/>
  <path d='M184 16 H896 V188 H184 Z' fill='url(#a10Grain)' opacity='.85'/>
  <path d='M184 872 H896 V1044 H184 Z' fill='url(#a10Grain)' opacity='.85'/>
  <rect x='22' y='22' width='1036' height='1016' rx='25' fill='none' stroke='rgba(255,246,215,.14)' stroke-width='2'/>

  <!-- Screen well. Every stroke stays clear of the 184..896 x 188..872 cutout. -->
  <rect x='170' y='174' width='740' height='712' rx='20' fill='none' stroke='#1a1814' stroke-width='18'/>
  <rect x='178' y='182' width='724' height='696' rx='14' fill='none' stroke='#070706' stroke-width='5'/>
  <rect x='184' y='188' width='712' height='684' rx='9' fill='none' stroke='rgba(235,232,215,.18)' stroke-width='1.5'/>

  <!-- Painted index marks from each OSB toward the display. -->
  <g class='a10Guide'>
    <path d='M303 132 V172'/><path d='M421 132 V172'/><path d='M540 132 V172'/><path d='M659 132 V172'/><path d='M777 132 V172'/>
    <path d='M912 302 H962'/><path d='M912 416 H962'/><path d='M912 530 H962'/><path d='M912 644 H962'/><path d='M912 758 H962'/>
    <path d='M797 888 V928'/><path d='M679 888 V928'/><path d='M560 888 V928'/><path d='M441 888 V928'/><path d='M323 888 V928'/>
    <path d='M118 758 H168'/><path d='M118 644 H168'/><path d='M118 530 H168'/><path d='M118 416 H168'/><path d='M118 302 H168'/>
  </g>

  <!-- Recessed slots between each corner rocker and its neighbouring OSB. -->
  <g fill='#4c4740' stroke='rgba(0,0,0,.45)' stroke-width='1.2'>
    <rect x='58' y='242' width='44' height='11' rx='5.5'/>
    <rect x='58' y='808' width='44' height='11' rx='5.5'/>
    <rect x='978' y='242' width='44' height='11' rx='5.5'/>
    <rect x='978' y='808' width='44' height='11' rx='5.5'/>
  </g>

  <!-- Mode selector legend (printed on the bezel, not on a key). -->
  <g class='a10Legend' fill='#f2f0e4' text-anchor='end' font-size='21'>
    <text x='286' y='936'>DAY</text><text x='286' y='961'>NT</text><text x='286' y='986'>OFF</text>
  </g>

  <g id='a10StaticHardware'></g>
  <g id='a10Dyn'></g>
</svg>

<script>
window.HC_NO_LERP=true;
(function(){
  var svg=document.getElementById('a10mfcd');
  var dyn=document.getElementById('a10Dyn');
  var hw=document.getElementById('a10StaticHardware');
  var NS='http://www.w3.org/2000/svg';

  // The live DCS MFCD viewport sits behind this true cutout.
  (function(){
    function postHole(){
      try{
        parent.postMessage({type:'gaugeHole',
          leftPct:(184/1080)*100, rightPct:(896/1080)*100,
          topPct:(188/1060)*100, bottomPct:(872/1060)*100}, '*');
      }catch(e){}
    }
    postHole();window.addEventListener('load',postHole);setTimeout(postHole,400);
  })();

  function mk(t,a){var e=document.createElementNS(NS,t);if(a)for(var k in a)e.setAttribute(k,a[k]);return e;}
  function W(s,v){if(typeof writeValue==='function')writeValue(s,(v===undefined?1:v));}
  function cap(g,x,y,txt,fs){var t=mk('text',{x:x,y:y,'text-anchor':'middle','dominant-baseline':'central','class':'a10Cap','font-size':fs||20});t.textContent=txt;g.appendChild(t);return t;}

  // ---------- HARDWARE ----------
  function screw(cx,cy,r){
    var g=mk('g');
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r+3,fill:'#1a1814',opacity:.7}));
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r,fill:'url(#a10Screw)',stroke:'#131210','stroke-width':1.5}));
    g.appendChild(mk('path',{d:'M'+(cx-r*.58)+' '+cy+' H'+(cx+r*.58)+' M'+cx+' '+(cy-r*.58)+' V'+(cy+r*.58),stroke:'#0c0c0a','stroke-width':3.1,'stroke-linecap':'round'}));
    hw.appendChild(g);
  }
  [[58,58],[186,52],[894,52],[1022,58],[58,1002],[1022,1002]].forEach(function(p){screw(p[0],p[1],13);});

  // ---------- KEY GEOMETRY ----------
  // 58 x 50 keys. Top/bottom centres are spaced at display width / 6, side centres at
  // display height / 6, so the OSBs line up with the softkey labels the sim draws.
  var OSB_W=58, OSB_H=50;
  var TOP_CX=[303,421,540,659,777], TOP_Y=76;
  var BOT_CX=[323,441,560,679,797], BOT_Y=934;   // shifted right to clear the DAY/NT/OFF legend
  var SIDE_CY=[302,416,530,644,758], LEFT_X=51, RIGHT_X=971;

  function keyFace(face,x,y,w,h){
    face.appendChild(mk('rect',{x:x,y:y,width:w,height:h,rx:6,fill:'#2a2823',opacity:.55,filter:'url(#a10SmallShadow)'}));
    face.appendChild(mk('rect',{x:x,y:y,width:w,height:h,rx:6,fill:'url(#a10Btn)',stroke:'#9d9c93','stroke-width':1.4}));
    face.appendChild(mk('rect',{x:x+4,y:y+4,width:w-8,height:h*.42,rx:5,fill:'url(#a10BtnHi)'}));
    face.appendChild(mk('rect',{x:x+9,y:y+8,width:w-18,height:h-16,rx:3,fill:'none',stroke:'rgba(255,255,255,.5)','stroke-width':1.3}));
  }
  function makeKey(cfg){
    var g=mk('g',{'class':'a10btn',id:cfg.setter});
    var face=mk('g',{'class':'face'});
    keyFace(face,cfg.x,cfg.y,cfg.w,cfg.h);
    g.appendChild(face);
    g.appendChild(mk('rect',{'class':'press',x:cfg.x,y:cfg.y,width:cfg.w,height:cfg.h,rx:6,fill:'#000'}));
    dyn.appendChild(g);return g;
  }

  // Official A-10C numbering is clockwise from the top-left: 1-5 top, 6-10 right, 11-15 bottom
  // (right to left), 16-20 left (bottom to top).
  function osbId(n){return 'setOsb'+(n<10?'0'+n:''+n);}
  for(var i=0;i<5;i++)makeKey({x:TOP_CX[i]-OSB_W/2,y:TOP_Y,w:OSB_W,h:OSB_H,setter:osbId(i+1)});
  for(var r=0;r<5;r++)makeKey({x:RIGHT_X,y:SIDE_CY[r]-OSB_H/2,w:OSB_W,h:OSB_H,setter:osbId(r+6)});
  for(var b=0;b<5;b++)makeKey({x:BOT_CX[4-b]-OSB_W/2,y:BOT_Y,w:OSB_W,h:OSB_H,setter:osbId(b+11)});
  for(var l=0;l<5;l++)makeKey({x:LEFT_X,y:SIDE_CY[4-l]-OSB_H/2,w:OSB_W,h:OSB_H,setter:osbId(l+16)});

  // ---------- CORNER ROCKERS ----------
  // One physical key face carrying the + / LABEL / - legend, split into two hit halves.
  function makeVRocker(x,y,w,h,label,incS,decS){
    var shell=mk('g');
    keyFace(shell,x,y,w,h);
    shell.appendChild(mk('line',{x1:x+8,y1:y+h/2,x2:x+w-8,y2:y+h/2,stroke:'rgba(0,0,0,.16)','stroke-width':1.4}));
    cap(shell,x+w/2,y+h*0.17,'+',26);
    cap(shell,x+w/2,y+h*0.5,label,21);
    cap(shell,x+w/2,y+h*0.83,'\u2013',26);
    dyn.appendChild(shell);
    function half(s,yy,hh){
      var g=mk('g',{'class':'a10btn',id:s});
      g.appendChild(mk('rect',{x:x,y:yy,width:w,height:hh,rx:5,fill:'rgba(255,255,255,.001)'}));
      g.appendChild(mk('rect',{'class':'press',x:x,y:yy,width:w,height:hh,rx:5,fill:'#000'}));
      dyn.appendChild(g);
    }
    half(incS,y,h/2);half(decS,y+h/2,h/2);
  }
  makeVRocker(LEFT_X,104,OSB_W,113,'ADJ','setAdjInc','setAdjDec');
  makeVRocker(RIGHT_X,104,OSB_W,113,'DSP','setDspInc','setDspDec');
  makeVRocker(LEFT_X,843,OSB_W,113,'CON','setConInc','setConDec');
  makeVRocker(RIGHT_X,843,OSB_W,113,'BRT','setBrtInc','setBrtDec');

  // ---------- SYM ROCKER (bottom right, horizontal) ----------
  (function(){
    var x=850,y=BOT_Y,w=100,h=OSB_H;
    var shell=mk('g');
    keyFace(shell,x,y,w,h);
    shell.appendChild(mk('line',{x1:x+w/2,y1:y+8,x2:x+w/2,y2:y+h-8,stroke:'rgba(0,0,0,.16)','stroke-width':1.4}));
    cap(shell,x+16,y+h/2,'\u2013',24);cap(shell,x+w/2,y+h/2,'SYM',19);cap(shell,x+w-15,y+h/2,'+',24);
    dyn.appendChild(shell);
    [['setSymDec',x],['setSymInc',x+w/2]].forEach(function(a){
      var g=mk('g',{'class':'a10btn',id:a[0]});
      g.appendChild(mk('rect',{x:a[1],y:y,width:w/2,height:h,rx:5,fill:'rgba(255,255,255,.001)'}));
      g.appendChild(mk('rect',{'class':'press',x:a[1],y:y,width:w/2,height:h,rx:5,fill:'#000'}));
      dyn.appendChild(g);
    });
  })();

  // ---------- DAY / NT / OFF ROTARY ----------
  var pwr={cx:174,cy:959,r:44,ang:-30};
  (function(){
    var g=mk('g',{'class':'a10Mode'});
    g.appendChild(mk('rect',{x:pwr.cx-56,y:pwr.cy-56,width:112,height:112,rx:14,fill:'url(#a10Case)',stroke:'#3a372f','stroke-width':2,filter:'url(#a10Shadow)'}));
    g.appendChild(mk('rect',{x:pwr.cx-52,y:pwr.cy-52,width:104,height:104,rx:12,fill:'url(#a10Grain)',opacity:.8}));
    g.appendChild(mk('circle',{cx:pwr.cx,cy:pwr.cy,r:pwr.r+8,fill:'#25231e'}));
    g.appendChild(mk('circle',{cx:pwr.cx,cy:pwr.cy,r:pwr.r+5,fill:'url(#a10Knurl)',stroke:'#33485a','stroke-width':1.5}));
    for(var i=0;i<30;i++){var a=i*Math.PI*2/30;
      g.appendChild(mk('line',{x1:pwr.cx+Math.cos(a)*(pwr.r-2),y1:pwr.cy+Math.sin(a)*(pwr.r-2),x2:pwr.cx+Math.cos(a)*(pwr.r+5),y2:pwr.cy+Math.sin(a)*(pwr.r+5),stroke:'rgba(30,50,68,.55)','stroke-width':2.2}));}
    var capG=mk('g',{id:'a10PwrCap'});
    capG.appendChild(mk('circle',{cx:pwr.cx,cy:pwr.cy,r:pwr.r-5,fill:'url(#a10KnobCap)',stroke:'#6f6d63','stroke-width':1.4}));
    capG.appendChild(mk('line',{x1:pwr.cx,y1:pwr.cy,x2:pwr.cx+(pwr.r-11),y2:pwr.cy,stroke:'#fbfaf2','stroke-width':5,'stroke-linecap':'round'}));
    capG.style.transformBox='view-box';capG.style.transformOrigin=pwr.cx+'px '+pwr.cy+'px';capG.style.transform='rotate('+pwr.ang+'deg)';
    g.appendChild(capG);dyn.appendChild(g);

    // Each printed detent is its own tap target, so DAY/NT/OFF bind separately.
    function modeTarget(setter,y,ang){
      var tg=mk('g',{'class':'a10Mode',id:setter});
      tg.appendChild(mk('rect',{x:236,y:y,width:58,height:25,fill:'rgba(255,255,255,.001)'}));
      function go(e){e.preventDefault();W(setter);capG.style.transform='rotate('+ang+'deg)';for(var k=0;k<MODES.length;k++)if(MODES[k][0]===setter)modeIdx=k;}
      tg.addEventListener('mousedown',go);tg.addEventListener('touchstart',go,{passive:false});
      dyn.appendChild(tg);
    }
    modeTarget('setPwrDay',923,-30);modeTarget('setPwrNt',948,0);modeTarget('setPwrOff',973,30);

    // Tapping the knob body itself steps DAY -> NT -> OFF, so the control still does something
    // for anyone who reaches for the knob instead of the printed legend beside it.
    var MODES=[['setPwrDay',-30],['setPwrNt',0],['setPwrOff',30]],modeIdx=0;
    function stepMode(e){
      e.preventDefault();modeIdx=(modeIdx+1)%MODES.length;
      capG.style.transform='rotate('+MODES[modeIdx][1]+'deg)';W(MODES[modeIdx][0]);
    }
    g.addEventListener('mousedown',stepMode);g.addEventListener('touchstart',stepMode,{passive:false});

    window.setPwrState=function(v){
      var i=(v<=0?2:(v<2?1:0));modeIdx=i;capG.style.transform='rotate('+MODES[i][1]+'deg)';
    };
  })();

  // ---------- INPUT ----------
  function findBtn(el){while(el&&el!==svg){if(el.classList&&el.classList.contains('a10btn'))return el;el=el.parentNode;}return null;}
  function release(){var p=document.querySelectorAll('.a10btn.pressed');for(var i=0;i<p.length;i++)p[i].classList.remove('pressed');}
  function down(e){var b=findBtn(e.target);if(!b)return;e.preventDefault();b.classList.add('pressed');W(b.id);}
  svg.addEventListener('mousedown',down);
  svg.addEventListener('touchstart',down,{passive:false});
  document.addEventListener('mouseup',release);document.addEventListener('touchend',release);
})();
</script>

""";
}
