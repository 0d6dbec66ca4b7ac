/*
 * Builds, as one verbatim string, an SVG keypad with an inline script that draws its keys at load
 * time and forwards presses. The static markup paints the case, display plate and glass well as
 * separate pieces framing an unpainted rectangle, 187..723 by 84..474, inside a 910 by 1166
 * viewBox. The script then adds screws and keys into the two empty groups cduHw and cduDyn. Each
 * key is a group of class cbtn whose id is its setter name, and that id is the only data sent when
 * the key is pressed. The script also reports the hole's edges to its parent frame as percentages,
 * so the host can place live content behind it.
 */
namespace HangarControl.Services.TouchPanel
{
    public static partial class GaugeLibraryStore
    {
        private static string A10cCduHtml() {
            // Key positions are in viewBox units, and each builder appends to cduDyn in call
            // order, so later elements lie above earlier ones. Rocker halves and the DIM/BRT
            // halves are nearly transparent rects (alpha .001) laid over one shared painted shell,
            // so each half still catches hits and carries its own id. A press walks up from the
            // target to the nearest cbtn, adds pressed to shift the face by 1,2 and darken its
            // overlay, then calls writeValue(id,1) if that global exists. touchstart is
            // non-passive so preventDefault works. Any mouseup or touchend anywhere clears all
            // pressed keys, but no release value is sent.
            return @"
<svg id='a10cdu' viewBox='0 0 910 1166' width='100%' height='100%' preserveAspectRatio='none'
     style='display:block;width:100%;height:100%;font-family:Arial Narrow,Roboto Condensed,Arial,sans-serif;'>
  <defs>
    <linearGradient id='cduCase' gradientUnits='userSpaceOnUse' x1='0' y1='0' x2='0' y2='1166'>
      <stop offset='0%' stop-color='#39485a'/>
      <stop offset='16%' stop-color='#2b3745'/>
      <stop offset='62%' stop-color='#212a36'/>
      <stop offset='100%' stop-color='#171e27'/>
    </linearGradient>
    <linearGradient id='cduPlate' gradientUnits='userSpaceOnUse' x1='0' y1='22' x2='0' y2='512'>
      <stop offset='0%' stop-color='#46566a'/>
      <stop offset='55%' stop-color='#313e4e'/>
      <stop offset='100%' stop-color='#232d3a'/>
    </linearGradient>
    <linearGradient id='cduKey' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='#4a5a6e'/>
      <stop offset='48%' stop-color='#354353'/>
      <stop offset='100%' stop-color='#232c38'/>
    </linearGradient>
    <linearGradient id='cduKeyHi' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='rgba(175,200,230,.28)'/>
      <stop offset='100%' stop-color='rgba(175,200,230,0)'/>
    </linearGradient>
    <radialGradient id='cduRound' cx='36%' cy='30%' r='78%'>
      <stop offset='0%' stop-color='#4e5f74'/>
      <stop offset='55%' stop-color='#354353'/>
      <stop offset='100%' stop-color='#212a35'/>
    </radialGradient>
    <radialGradient id='cduScrew' cx='34%' cy='28%' r='80%'>
      <stop offset='0%' stop-color='#5a6b80'/>
      <stop offset='45%' stop-color='#2e3a48'/>
      <stop offset='100%' stop-color='#12181f'/>
    </radialGradient>
    <pattern id='cduGrain' width='39' height='33' patternUnits='userSpaceOnUse'>
      <circle cx='6' cy='8' r='1.0' fill='rgba(8,12,18,.20)'/>
      <circle cx='22' cy='16' r='.8' fill='rgba(190,215,240,.07)'/>
      <circle cx='33' cy='26' r='.7' fill='rgba(8,12,18,.16)'/>
      <circle cx='13' cy='29' r='.55' fill='rgba(190,215,240,.05)'/>
    </pattern>
    <filter id='cduShadow' x='-30%' y='-30%' width='170%' height='180%'>
      <feDropShadow dx='1.5' dy='2.5' stdDeviation='2.2' flood-color='#05080c' flood-opacity='.72'/>
    </filter>
    <style>
      .cbtn{cursor:pointer;}
      .cbtn .face{transition:transform .045s ease;}
      .cbtn.pressed .face{transform:translate(1px,2px);}
      .cbtn .press{opacity:0;transition:opacity .045s ease;}
      .cbtn.pressed .press{opacity:.34;}
      .cbtn text{pointer-events:none;user-select:none;}
      .cLbl{fill:#a8bccf;font-weight:700;letter-spacing:.4px;pointer-events:none;user-select:none;}
      .cGlyph{fill:#b9cbdc;pointer-events:none;}
    </style>
  </defs>

  <!-- Case: four pieces around a genuinely empty display opening (187..723 x 84..474). -->
  <rect x='4' y='4' width='902' height='1158' rx='20' fill='none' stroke='#0b1017' stroke-width='8'/>
  <path fill='url(#cduCase)' d='M28 4 H187 V1162 H28 Q4 1162 4 1138 V28 Q4 4 28 4 Z'/>
  <path fill='url(#cduCase)' d='M723 4 H882 Q906 4 906 28 V1138 Q906 1162 882 1162 H723 Z'/>
  <path fill='url(#cduCase)' d='M187 4 H723 V84 H187 Z'/>
  <path fill='url(#cduCase)' d='M187 474 H723 V1162 H187 Z'/>
  <path fill='url(#cduGrain)' opacity='.9' d='M28 4 H187 V1162 H28 Q4 1162 4 1138 V28 Q4 4 28 4 Z'/>
  <path fill='url(#cduGrain)' opacity='.9' d='M723 4 H882 Q906 4 906 28 V1138 Q906 1162 882 1162 H723 Z'/>
  <path fill='url(#cduGrain)' opacity='.9' d='M187 4 H723 V84 H187 Z'/>
  <path fill='url(#cduGrain)' opacity='.9' d='M187 474 H723 V1162 H187 Z'/>

  <!-- Raised display plate, painted as four pieces so nothing bleeds into the cutout. -->
  <rect x='79' y='22' width='108' height='490' fill='url(#cduPlate)'/>
  <rect x='723' y='22' width='108' height='490' fill='url(#cduPlate)'/>
  <rect x='187' y='22' width='536' height='62' fill='url(#cduPlate)'/>
  <rect x='187' y='474' width='536' height='38' fill='url(#cduPlate)'/>
  <rect x='79' y='22' width='752' height='490' fill='none' stroke='#131a23' stroke-width='2'/>
  <path d='M83 26 H827' stroke='rgba(190,215,240,.16)' stroke-width='2' fill='none'/>

  <!-- Glass well. Every stroke stays clear of the cutout. -->
  <rect x='169' y='66' width='572' height='426' rx='12' fill='none' stroke='#0d131b' stroke-width='16'/>
  <rect x='178' y='75' width='554' height='408' rx='9' fill='none' stroke='#060a0e' stroke-width='4'/>
  <rect x='187' y='84' width='536' height='390' rx='4' fill='none' stroke='rgba(150,185,215,.20)' stroke-width='1.5'/>

  <!-- Recessed keypad panel. -->
  <rect x='40' y='592' width='830' height='552' rx='16' fill='rgba(6,10,15,.30)' stroke='#131a23' stroke-width='2'/>
  <rect x='44' y='596' width='822' height='544' rx='14' fill='none' stroke='rgba(190,215,240,.07)' stroke-width='1.5'/>

  <!-- Numeric and alpha key group outlines. The alpha group drops a tab for Y and Z. -->
  <rect x='48' y='600' width='280' height='356' rx='10' fill='none' stroke='rgba(190,215,240,.20)' stroke-width='2.5'/>
  <path d='M336 600 H862 V956 H776 V1048 H556 V956 H336 Z' fill='none' stroke='rgba(190,215,240,.20)' stroke-width='2.5'/>

  <g id='cduHw'></g>
  <g id='cduDyn'></g>
</svg>

<script>
window.HC_NO_LERP=true;
(function(){
  var svg=document.getElementById('a10cdu');
  var dyn=document.getElementById('cduDyn');
  var hw=document.getElementById('cduHw');
  var NS='http://www.w3.org/2000/svg';

  // The live DCS CDU page sits behind this true cutout.
  (function(){
    function postHole(){
      try{
        parent.postMessage({type:'gaugeHole',
          leftPct:(187/910)*100, rightPct:(723/910)*100,
          topPct:(84/1166)*100, bottomPct:(474/1166)*100}, '*');
      }catch(e){}
    }
    postHole();window.addEventListener('load',postHole);setTimeout(postHole,400);
  })();

  function mk(t,a){var e=document.createElementNS(NS,t);if(a)for(var k in a)e.setAttribute(k,a[k]);return e;}
  function W(s,v){if(typeof writeValue==='function')writeValue(s,(v===undefined?1:v));}
  function txt(g,x,y,s,fs,fill){var t=mk('text',{x:x,y:y,'text-anchor':'middle','dominant-baseline':'central','class':'cLbl','font-size':fs||17});if(fill)t.setAttribute('fill',fill);t.textContent=s;g.appendChild(t);return t;}

  // ---------- HARDWARE ----------
  function slotScrew(cx,cy,r){
    var g=mk('g');
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r+3,fill:'#10161e',opacity:.8}));
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r,fill:'url(#cduScrew)',stroke:'#0d131a','stroke-width':1.4}));
    g.appendChild(mk('line',{x1:cx-r*.62,y1:cy,x2:cx+r*.62,y2:cy,stroke:'#0b1016','stroke-width':3.2,'stroke-linecap':'round'}));
    hw.appendChild(g);
  }
  function crossScrew(cx,cy,r){
    var g=mk('g');
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r+3,fill:'#10161e',opacity:.8}));
    g.appendChild(mk('circle',{cx:cx,cy:cy,r:r,fill:'url(#cduScrew)',stroke:'#0d131a','stroke-width':1.4}));
    g.appendChild(mk('path',{d:'M'+(cx-r*.6)+' '+cy+' H'+(cx+r*.6)+' M'+cx+' '+(cy-r*.6)+' V'+(cy+r*.6),stroke:'#0b1016','stroke-width':3.2,'stroke-linecap':'round'}));
    hw.appendChild(g);
  }
  [104,236,396,536,672,1064].forEach(function(y){slotScrew(20,y,14);slotScrew(890,y,14);});
  crossScrew(114,54,13);crossScrew(796,54,13);crossScrew(114,482,13);crossScrew(796,482,13);

  // ---------- KEY BUILDERS ----------
  function rectFace(face,x,y,w,h,rx){
    rx=rx||8;
    face.appendChild(mk('rect',{x:x,y:y,width:w,height:h,rx:rx,fill:'#0d131b',opacity:.7,filter:'url(#cduShadow)'}));
    face.appendChild(mk('rect',{x:x,y:y,width:w,height:h,rx:rx,fill:'url(#cduKey)',stroke:'#151d27','stroke-width':1.6}));
    face.appendChild(mk('rect',{x:x+3,y:y+3,width:w-6,height:h*.44,rx:rx-2,fill:'url(#cduKeyHi)'}));
  }
  function rectKey(cfg){
    var g=mk('g',{'class':'cbtn',id:cfg.setter});
    var face=mk('g',{'class':'face'});
    rectFace(face,cfg.x,cfg.y,cfg.w,cfg.h,cfg.rx);
    if(cfg.label) txt(face,cfg.x+cfg.w/2,cfg.y+cfg.h/2+1,cfg.label,cfg.fs||17);
    if(cfg.draw) cfg.draw(face,cfg.x+cfg.w/2,cfg.y+cfg.h/2);
    g.appendChild(face);
    g.appendChild(mk('rect',{'class':'press',x:cfg.x,y:cfg.y,width:cfg.w,height:cfg.h,rx:cfg.rx||8,fill:'#000'}));
    dyn.appendChild(g);return g;
  }
  function roundKey(cfg){
    var g=mk('g',{'class':'cbtn',id:cfg.setter});
    var face=mk('g',{'class':'face'});
    face.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'#0d131b',opacity:.7,filter:'url(#cduShadow)'}));
    face.appendChild(mk('circle',{cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'url(#cduRound)',stroke:'#151d27','stroke-width':1.6}));
    face.appendChild(mk('ellipse',{cx:cfg.cx-cfg.r*.16,cy:cfg.cy-cfg.r*.42,rx:cfg.r*.62,ry:cfg.r*.34,fill:'rgba(175,200,230,.13)'}));
    if(cfg.label) txt(face,cfg.cx,cfg.cy+1,cfg.label,cfg.fs||22);
    if(cfg.draw) cfg.draw(face,cfg.cx,cfg.cy);
    g.appendChild(face);
    g.appendChild(mk('circle',{'class':'press',cx:cfg.cx,cy:cfg.cy,r:cfg.r,fill:'#000'}));
    dyn.appendChild(g);return g;
  }
  // One physical rocker face, split into two independently bindable halves.
  function rocker(x,y,w,h,vertical,topDraw,botDraw,topS,botS){
    var shell=mk('g');
    rectFace(shell,x,y,w,h,9);
    if(vertical) shell.appendChild(mk('line',{x1:x+7,y1:y+h/2,x2:x+w-7,y2:y+h/2,stroke:'rgba(6,10,15,.55)','stroke-width':1.6}));
    else shell.appendChild(mk('line',{x1:x+w/2,y1:y+7,x2:x+w/2,y2:y+h-7,stroke:'rgba(6,10,15,.55)','stroke-width':1.6}));
    if(topDraw) topDraw(shell,vertical?x+w/2:x+w/4,vertical?y+h/4:y+h/2);
    if(botDraw) botDraw(shell,vertical?x+w/2:x+w*3/4,vertical?y+h*3/4:y+h/2);
    dyn.appendChild(shell);
    function half(s,hx,hy,hw,hh){
      var g=mk('g',{'class':'cbtn',id:s});
      g.appendChild(mk('rect',{x:hx,y:hy,width:hw,height:hh,rx:8,fill:'rgba(255,255,255,.001)'}));
      g.appendChild(mk('rect',{'class':'press',x:hx,y:hy,width:hw,height:hh,rx:8,fill:'#000'}));
      dyn.appendChild(g);
    }
    if(vertical){half(topS,x,y,w,h/2);half(botS,x,y+h/2,w,h/2);}
    else{half(topS,x,y,w/2,h);half(botS,x+w/2,y,w/2,h);}
  }
  function arrow(dir){
    return function(g,cx,cy){
      var d;
      if(dir==='r')d='M'+(cx-13)+' '+cy+' H'+(cx+9)+' M'+(cx+3)+' '+(cy-7)+' L'+(cx+11)+' '+cy+' L'+(cx+3)+' '+(cy+7);
      else if(dir==='l')d='M'+(cx+13)+' '+cy+' H'+(cx-9)+' M'+(cx-3)+' '+(cy-7)+' L'+(cx-11)+' '+cy+' L'+(cx-3)+' '+(cy+7);
      else if(dir==='u')d='M'+cx+' '+(cy+8)+' V'+(cy-8)+' M'+(cx-6)+' '+(cy-2)+' L'+cx+' '+(cy-9)+' L'+(cx+6)+' '+(cy-2);
      else d='M'+cx+' '+(cy-8)+' V'+(cy+8)+' M'+(cx-6)+' '+(cy+2)+' L'+cx+' '+(cy+9)+' L'+(cx+6)+' '+(cy+2);
      g.appendChild(mk('path',{d:d,fill:'none',stroke:'#b9cbdc','stroke-width':2.4,'stroke-linecap':'round','stroke-linejoin':'round','class':'cGlyph'}));
    };
  }

  // ---------- LINE SELECT KEYS ----------
  // DCS names these by screen line: L1-L4 are LSK 3L, 5L, 7L, 9L top to bottom.
  var LSK_Y=[184,247,311,375], LSK_W=62, LSK_H=42;
  for(var i=0;i<4;i++){
    rectKey({x:93,y:LSK_Y[i],w:LSK_W,h:LSK_H,setter:'setLskL'+(i+1),draw:arrow('r')});
    rectKey({x:755,y:LSK_Y[i],w:LSK_W,h:LSK_H,setter:'setLskR'+(i+1),draw:arrow('l')});
  }

  // ---------- PAGE SELECT ROW + DIM/BRT ----------
  [['SYS','setSys'],['NAV','setNav'],['WP','setWp'],['OSET','setOset'],['FPM','setFpm'],['PREV','setPrev']]
    .forEach(function(b,ix){ rectKey({x:100+ix*94,y:530,w:64,h:46,label:b[0],setter:b[1],fs:15}); });
  (function(){
    var x=664,y=530,w=146,h=46;
    var shell=mk('g');
    rectFace(shell,x,y,w,h,9);
    shell.appendChild(mk('line',{x1:x+w/2,y1:y+8,x2:x+w/2,y2:y+h-8,stroke:'rgba(6,10,15,.55)','stroke-width':1.6}));
    txt(shell,x+w/4,y+h/2+1,'DIM',16);txt(shell,x+w*3/4,y+h/2+1,'BRT',16);
    dyn.appendChild(shell);
    [['setDim',x],['setBrt',x+w/2]].forEach(function(a){
      var g=mk('g',{'class':'cbtn',id:a[0]});
      g.appendChild(mk('rect',{x:a[1],y:y,width:w/2,height:h,rx:8,fill:'rgba(255,255,255,.001)'}));
      g.appendChild(mk('rect',{'class':'press',x:a[1],y:y,width:w/2,height:h,rx:8,fill:'#000'}));
      dyn.appendChild(g);
    });
  })();

  // ---------- NUMERIC KEYPAD ----------
  var NX=[96,188,280], NY=[645,735,825];
  var nums=[['1','2','3'],['4','5','6'],['7','8','9']];
  for(var r=0;r<3;r++)for(var c=0;c<3;c++)
    roundKey({cx:NX[c],cy:NY[r],r:30,label:nums[r][c],setter:'setKey'+nums[r][c],fs:24});
  rectKey({x:66,y:890,w:60,h:56,setter:'setKeyDot',draw:function(g,cx,cy){g.appendChild(mk('circle',{cx:cx,cy:cy,r:6,fill:'#b9cbdc'}));}});
  roundKey({cx:188,cy:918,r:30,label:'0',setter:'setKey0',fs:24});
  rectKey({x:250,y:890,w:60,h:56,label:'/',setter:'setKeySlash',fs:26});

  // ---------- ALPHA KEYPAD ----------
  // E, N, S and W carry the printed compass rings on the real panel.
  var AX=[380,468,555,643,730,818], AY=[645,735,825,915];
  var rows=[['A','B','C','D','E','F'],['G','H','I','J','K','L'],['M','N','O','P','Q','R'],['S','T','U','V','W','X']];
  var ringed={E:1,N:1,S:1,W:1};
  function alphaKey(ch,cx,cy){
    rectKey({x:cx-30,y:cy-29,w:60,h:58,label:ch,setter:'setKey'+ch,fs:24,
      draw:ringed[ch]?function(g,gx,gy){g.appendChild(mk('circle',{cx:gx,cy:gy,r:16,fill:'none',stroke:'#8fa4b8','stroke-width':1.6}));}:null});
  }
  for(var ar=0;ar<4;ar++)for(var ac=0;ac<6;ac++) alphaKey(rows[ar][ac],AX[ac],AY[ar]);
  alphaKey('Y',616,1002);
  alphaKey('Z',716,1002);

  // ---------- BOTTOM CONTROLS ----------
  // PAGE rocker: up is P, down is G on the real faceplate.
  (function(){
    var x=70,y=980,w=60,h=132;
    rocker(x,y,w,h,true,
      function(g,cx,cy){arrow('u')(g,cx,cy-14);txt(g,cx,cy+12,'P',17);},
      function(g,cx,cy){txt(g,cx,cy-12,'G',17);arrow('d')(g,cx,cy+14);},
      'setPgUp','setPgDn');
  })();
  roundKey({cx:200,cy:1010,r:28,setter:'setV1',draw:function(g,cx,cy){g.appendChild(mk('circle',{cx:cx,cy:cy,r:7,fill:'#b9cbdc'}));}});
  rectKey({x:256,y:982,w:60,h:56,setter:'setV2'});
  rectKey({x:376,y:982,w:68,h:56,label:'BCK',setter:'setBck',fs:16});
  rectKey({x:464,y:982,w:68,h:56,label:'SPC',setter:'setSpc',fs:16});
  rectKey({x:234,y:1074,w:68,h:56,label:'MK',setter:'setMk',fs:17});
  // Unmarked bar under the keypad: scrolls waypoint names during a search, left and right.
  rocker(390,1076,142,52,false,null,null,'setScrollL','setScrollR');
  rectKey({x:572,y:1074,w:64,h:56,label:'CLR',setter:'setClr',fs:16});
  rectKey({x:660,y:1074,w:64,h:56,label:'FA',setter:'setFa',fs:17});
  (function(){
    var x=778,y=980,w=56,h=134;
    rocker(x,y,w,h,true,
      function(g,cx,cy){txt(g,cx,cy,'+',26);},
      function(g,cx,cy){txt(g,cx,cy,'\u2013',26);},
      'setPlus','setMinus');
  })();

  // ---------- INPUT ----------
  function findBtn(el){while(el&&el!==svg){if(el.classList&&el.classList.contains('cbtn'))return el;el=el.parentNode;}return null;}
  function release(){var p=document.querySelectorAll('.cbtn.pressed');for(var i=0;i<p.length;i++)p[i].classList.remove('pressed');}
  function down(e){var b=findBtn(e.target);if(!b)return;e.preventDefault();b.classList.add('pressed');W(b.id);}
  svg.addEventListener('mousedown',down);
  svg.addEventListener('touchstart',down,{passive:false});
  document.addEventListener('mouseup',release);document.addEventListener('touchend',release);
})();
</script>
";
        }
    }
}
