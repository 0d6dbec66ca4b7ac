/*
 * Supplies GaugeLibraryStore with the markup for the A-10C up-front control panel as one verbatim
 * string. The static SVG draws the case, the master caution well and the printed legends. At load,
 * the script fills the empty screw and dynamic groups with screws, square keys, round buttons and
 * rockers, using the gradients defined in defs. One set of handlers serves every control. A press
 * on the SVG walks up to the nearest 'ubtn' group, marks it pressed and sends its id. A release
 * anywhere in the document clears every pressed mark and stops any repeat. The script also sets
 * window.HC_NO_LERP to true.
 */
using System;
using System.Windows;
using HangarControl.Services;
using System.Text.Json.Nodes;
using System.Web;
using System.Text.Json;
using System.Windows.Media.Effects;

namespace HangarControl.Services.TouchPanel {
    public static partial class GaugeLibraryStore
    {
        /// <summary>
        /// Builds the A-10C UFC panel as one self-contained SVG plus script. Every clickable part
        /// is a group with class 'ubtn', and its id is the name passed to writeValue with value 1
        /// on press, so renaming an id changes what is sent. The script skips the call when
        /// writeValue is not a function, so the panel still draws on its own. 'setMasterCaution'
        /// works both ways: pressing the lamp writes that name, and window.setMasterCaution lights
        /// it when given a value above 0.5. A numeric string works too because of the unary plus.
        /// Anything non-numeric gives NaN and leaves it dark. It starts dark because the script
        /// calls it with 0 once.
        /// </summary>
        private static string A10cUfcHtml()
        {
            // Keypad keys take their grid slot from their index: column cols[i%4] and row
            // rows[floor(i/4)], so setKey0 at i=7 lands at x=472, y=128. makeKey stacks its text
            // lines at 0.8 of each font size with a 2 gap between them. For '1' over 'ABC' at y=26
            // the total height is 42.8, which puts the baselines at 63.8 and 79.4. Rocker halves
            // hold only a press overlay, so they darken without shifting; aS is the top or left
            // half. A repeating rocker sends once at once, then every 140 ms after 400 ms. rpt
            // holds the timeout id and later the interval id, so stopRpt clears both.
            return @"
<svg id='a10ufc' viewBox='0 0 1520 344' width='100%' height='100%' preserveAspectRatio='none'
     style='display:block;width:100%;height:100%;font-family:Arial Narrow,Roboto Condensed,Arial,sans-serif;'>
  <defs>
    <linearGradient id='ufcCase' gradientUnits='userSpaceOnUse' x1='0' y1='0' x2='0' y2='344'>
      <stop offset='0%' stop-color='#2a2c30'/>
      <stop offset='18%' stop-color='#202226'/>
      <stop offset='70%' stop-color='#18191c'/>
      <stop offset='100%' stop-color='#101113'/>
    </linearGradient>
    <linearGradient id='ufcKey' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='#7d8186'/>
      <stop offset='50%' stop-color='#686c71'/>
      <stop offset='100%' stop-color='#55595e'/>
    </linearGradient>
    <linearGradient id='ufcKeyHi' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='rgba(255,255,255,.22)'/>
      <stop offset='100%' stop-color='rgba(255,255,255,0)'/>
    </linearGradient>
    <radialGradient id='ufcRound' cx='38%' cy='32%' r='75%'>
      <stop offset='0%' stop-color='#82868b'/>
      <stop offset='60%' stop-color='#65696e'/>
      <stop offset='100%' stop-color='#4f5358'/>
    </radialGradient>
    <radialGradient id='ufcScrew' cx='34%' cy='28%' r='80%'>
      <stop offset='0%' stop-color='#4a4d52'/>
      <stop offset='50%' stop-color='#1c1e21'/>
      <stop offset='100%' stop-color='#08090a'/>
    </radialGradient>
    <radialGradient id='ufcMcOn' cx='50%' cy='45%' r='70%'>
      <stop offset='0%' stop-color='#ffd66b'/>
      <stop offset='55%' stop-color='#ffad1f'/>
      <stop offset='100%' stop-color='#d9820a'/>
    </radialGradient>
    <linearGradient id='ufcMcOff' x1='0' y1='0' x2='0' y2='1'>
      <stop offset='0%' stop-color='#3b3324'/>
      <stop offset='100%' stop-color='#241f16'/>
    </linearGradient>
    <filter id='ufcGlow' x='-30%' y='-40%' width='160%' height='180%'>
      <feGaussianBlur stdDeviation='7'/>
    </filter>
    <style>
      .ubtn{cursor:pointer;}
      .ubtn .face{transition:transform .045s ease;}
      .ubtn.pressed .face{transform:translate(1px,2px);}
      .ubtn .press{opacity:0;transition:opacity .045s ease;}
      .ubtn.pressed .press{opacity:.32;}
      .ubtn text{pointer-events:none;user-select:none;}
      .uLeg{fill:#e6e8ea;font-weight:700;letter-spacing:.3px;pointer-events:none;user-select:none;}
      .uKt{fill:#f2f3f4;font-weight:700;pointer-events:none;user-select:none;}
      #ufcMcGlow{transition:opacity .08s linear;}
    </style>
  </defs>

  <!-- Panel -->
  <rect x='3' y='3' width='1514' height='338' rx='22' fill='url(#ufcCase)' stroke='#050506' stroke-width='6'/>
  <rect x='7' y='7' width='1506' height='330' rx='19' fill='none' stroke='rgba(200,210,225,.10)' stroke-width='2'/>
  <path d='M24 9 H1496' stroke='rgba(220,228,240,.08)' stroke-width='3' fill='none'/>

  <!-- Screws: four corners and the one between MK and COM 1 -->
  <g id='ufcScrews'></g>

  <!-- Master caution well (the open space on the real panel) -->
  <rect x='872' y='18' width='186' height='98' rx='8' fill='#050506'/>
  <rect x='874' y='20' width='182' height='94' rx='7' fill='none' stroke='rgba(200,210,225,.12)' stroke-width='1.5'/>

  <!-- Panel legends -->
  <g class='uLeg' text-anchor='middle' font-size='24'>
    <text x='192' y='120'>SYS</text>
    <text x='298' y='120'>NAV</text>
    <text x='404' y='120'>WP</text>
    <text x='506' y='120'>POS</text>
    <text x='192' y='220'>OSET</text>
    <text x='298' y='220'>FPM</text>
    <text x='404' y='220'>PREV</text>
    <text x='506' y='220'>STEER</text>
    <text x='192' y='320'>FPLAN</text>
    <text x='298' y='320'>MARK</text>
    <text x='404' y='320'>MSN</text>
    <text x='506' y='320'>WAYPT</text>
    <text x='614' y='320'>MALF</text>
    <text x='715' y='220'>UPDT</text>
    <text x='1258' y='194'>INTEN</text>
  </g>
  <!-- Vertical legends: STEER beside the left rocker, PG beside DATA, DEPR beside the right rocker -->
  <g class='uLeg' text-anchor='middle' font-size='20'>
    <text x='116' y='126'>S</text><text x='116' y='148'>T</text><text x='116' y='170'>E</text><text x='116' y='192'>E</text><text x='116' y='214'>R</text>
    <text x='1118' y='92'>P</text><text x='1118' y='114'>G</text>
    <text x='1380' y='118'>D</text><text x='1380' y='140'>E</text><text x='1380' y='162'>P</text><text x='1380' y='184'>R</text>
    <text x='1250' y='60' font-size='30'>+</text>
    <text x='1250' y='132' font-size='30'>&#8211;</text>
  </g>
  <g stroke='#e6e8ea' stroke-width='2.4' fill='#e6e8ea' stroke-linejoin='round'>
    <path d='M1118 48 V70' fill='none'/><path d='M1118 42 l5 8 h-10 z'/>
    <path d='M1118 122 V144' fill='none'/><path d='M1118 150 l5 -8 h-10 z'/>
  </g>

  <g id='ufcDyn'></g>
</svg>

<script>
window.HC_NO_LERP=true;
(function(){
  var svg=document.getElementById('a10ufc');
  var dyn=document.getElementById('ufcDyn');
  var NS='http://www.w3.org/2000/svg';
  function mk(t,a){var e=document.createElementNS(NS,t);if(a)for(var k in a)e.setAttribute(k,a[k]);return e;}
  function W(s,v){if(typeof writeValue==='function')writeValue(s,(v===undefined?1:v));}

  [[26,40],[26,304],[1494,40],[1494,304],[798,198]].forEach(function(p){
    var g=document.getElementById('ufcScrews');
    g.appendChild(mk('circle',{cx:p[0],cy:p[1],r:13,fill:'#050506'}));
    g.appendChild(mk('circle',{cx:p[0],cy:p[1],r:10.5,fill:'url(#ufcScrew)'}));
    g.appendChild(mk('path',{d:'M'+(p[0]-6)+' '+(p[1]-3)+' L'+(p[0]+6)+' '+(p[1]+3),stroke:'#050506','stroke-width':2.4}));
  });

  function keyBody(face,x,y,w,h,rx){
    face.appendChild(mk('rect',{x:x,y:y+3,width:w,height:h,rx:rx,fill:'#050506'}));
    face.appendChild(mk('rect',{x:x,y:y,width:w,height:h,rx:rx,fill:'url(#ufcKey)',stroke:'#2a2c2f','stroke-width':1.5}));
    face.appendChild(mk('rect',{x:x+3,y:y+3,width:w-6,height:h*0.45,rx:rx-2,fill:'url(#ufcKeyHi)'}));
  }
  function txt(face,x,y,s,fs){var t=mk('text',{x:x,y:y,'text-anchor':'middle','class':'uKt','font-size':fs});t.textContent=s;face.appendChild(t);return t;}

  // Square key. lines: [[text,size],...] stacked and centred.
  function makeKey(c){
    var g=mk('g',{'class':'ubtn',id:c.s});var face=mk('g',{'class':'face'});
    var w=c.w||68,h=c.h||64,rx=c.rx||7;
    keyBody(face,c.x,c.y,w,h,rx);
    var cx=c.x+w/2, lines=c.t, tot=0, gap=2;
    lines.forEach(function(l){tot+=l[1]*0.8;});tot+=gap*(lines.length-1);
    var yy=c.y+h/2-tot/2;
    lines.forEach(function(l){yy+=l[1]*0.8;txt(face,cx,yy,l[0],l[1]);yy+=gap;});
    if(c.dot)face.appendChild(mk('circle',{cx:cx,cy:c.y+h*0.78,r:4,fill:'#f2f3f4'}));
    g.appendChild(face);
    g.appendChild(mk('rect',{'class':'press',x:c.x,y:c.y,width:w,height:h,rx:rx,fill:'#000'}));
    dyn.appendChild(g);return g;
  }
  function makeRound(c){
    var g=mk('g',{'class':'ubtn',id:c.s});var face=mk('g',{'class':'face'});
    face.appendChild(mk('circle',{cx:c.cx,cy:c.cy+3,r:c.r,fill:'#050506'}));
    face.appendChild(mk('circle',{cx:c.cx,cy:c.cy,r:c.r,fill:'url(#ufcRound)',stroke:'#2a2c2f','stroke-width':1.5}));
    var t=txt(face,c.cx,c.cy+8,c.t,c.fs||22);
    g.appendChild(face);
    g.appendChild(mk('circle',{'class':'press',cx:c.cx,cy:c.cy,r:c.r,fill:'#000'}));
    dyn.appendChild(g);return g;
  }
  function tri(x,y,dir,s){
    // dir: u d l r
    s=s||11;var d;
    if(dir==='u')d='M'+x+' '+(y-s)+' L'+(x+s)+' '+(y+s*0.7)+' L'+(x-s)+' '+(y+s*0.7)+' Z';
    if(dir==='d')d='M'+x+' '+(y+s)+' L'+(x+s)+' '+(y-s*0.7)+' L'+(x-s)+' '+(y-s*0.7)+' Z';
    if(dir==='l')d='M'+(x-s)+' '+y+' L'+(x+s*0.7)+' '+(y-s)+' L'+(x+s*0.7)+' '+(y+s)+' Z';
    if(dir==='r')d='M'+(x+s)+' '+y+' L'+(x-s*0.7)+' '+(y-s)+' L'+(x-s*0.7)+' '+(y+s)+' Z';
    return mk('path',{d:d,fill:'#f2f3f4','pointer-events':'none'});
  }
  // Two way rocker: each half is its own input. vertical or horizontal.
  function makeRocker(c){
    var grp=mk('g');var body=mk('g');
    keyBody(body,c.x,c.y,c.w,c.h,9);
    grp.appendChild(body);
    if(c.label){var lt=txt(grp,c.x+c.w/2,c.y+c.h/2+8,c.label,c.fs||22);}
    var a,b,ah,bh;
    if(c.horiz){
      grp.appendChild(tri(c.x+26,c.y+c.h/2,'l',12));grp.appendChild(tri(c.x+c.w-26,c.y+c.h/2,'r',12));
      a={x:c.x,y:c.y,width:c.w/2,height:c.h};b={x:c.x+c.w/2,y:c.y,width:c.w/2,height:c.h};
    }else{
      grp.appendChild(tri(c.x+c.w/2,c.y+24,'u',12));grp.appendChild(tri(c.x+c.w/2,c.y+c.h-24,'d',12));
      a={x:c.x,y:c.y,width:c.w,height:c.h/2};b={x:c.x,y:c.y+c.h/2,width:c.w,height:c.h/2};
    }
    [[c.aS,a],[c.bS,b]].forEach(function(p){
      var hg=mk('g',{'class':'ubtn',id:p[0]});
      if(c.repeat)hg.setAttribute('data-repeat','1');
      var r=mk('rect',{'class':'press',x:p[1].x,y:p[1].y,width:p[1].width,height:p[1].height,rx:9,fill:'#000','pointer-events':'all'});
      hg.appendChild(r);grp.appendChild(hg);
    });
    grp.appendChild(mk('line',c.horiz?{x1:c.x+c.w/2,y1:c.y+8,x2:c.x+c.w/2,y2:c.y+c.h-8,stroke:'rgba(0,0,0,.25)','stroke-width':1.5,'pointer-events':'none'}
                                   :{x1:c.x+8,y1:c.y+c.h/2,x2:c.x+c.w-8,y2:c.y+c.h/2,stroke:'rgba(0,0,0,.25)','stroke-width':1.5,'pointer-events':'none'}));
    dyn.appendChild(grp);return grp;
  }

  // ---------- MASTER CAUTION: press resets it, lamp follows the sim (setMasterCaution gets arg 404) ----------
  (function(){
    var g=mk('g',{'class':'ubtn',id:'setMasterCaution'});var face=mk('g',{'class':'face'});
    face.appendChild(mk('rect',{x:880,y:26,width:170,height:82,rx:5,fill:'url(#ufcMcOff)',stroke:'#14110c','stroke-width':2}));
    var glow=mk('rect',{id:'ufcMcGlow',x:872,y:20,width:186,height:94,rx:10,fill:'#ffae2a',filter:'url(#ufcGlow)',opacity:0,'pointer-events':'none'});
    var lit=mk('rect',{x:880,y:26,width:170,height:82,rx:5,fill:'url(#ufcMcOn)',opacity:0,'pointer-events':'none'});
    face.appendChild(glow);face.appendChild(lit);
    face.appendChild(mk('rect',{x:883,y:29,width:164,height:30,rx:4,fill:'rgba(255,255,255,.07)','pointer-events':'none'}));
    var t1=mk('text',{x:965,y:62,'text-anchor':'middle','font-size':27,'font-weight':'800',fill:'#5e5138','letter-spacing':'1'});t1.textContent='MASTER';
    var t2=mk('text',{x:965,y:94,'text-anchor':'middle','font-size':27,'font-weight':'800',fill:'#5e5138','letter-spacing':'1'});t2.textContent='CAUTION';
    face.appendChild(t1);face.appendChild(t2);
    g.appendChild(face);
    g.appendChild(mk('rect',{'class':'press',x:880,y:26,width:170,height:82,rx:5,fill:'#000'}));
    dyn.appendChild(g);
    window.setMasterCaution=function(v){
      var on=(+v)>0.5;
      lit.setAttribute('opacity',on?1:0);glow.setAttribute('opacity',on?0.55:0);
      var c=on?'#3a2600':'#5e5138';t1.setAttribute('fill',c);t2.setAttribute('fill',c);
    };
    window.setMasterCaution(0);
  })();

  // ---------- LAYOUT ----------
  makeRocker({x:24,y:104,w:72,h:136,aS:'setSteerUp',bS:'setSteerDn'});

  var cols=[158,264,370,472];
  var rows=[26,128,228];
  var keys=[
    ['setKey1',[['1',34],['ABC',17]]],['setKey2',[['2',34],['DEF',17]]],['setKey3',[['3',34],['GHI',17]]],['setHack',[['HACK',19]]],
    ['setKey4',[['4',34],['JKL',17]]],['setKey5',[['5',34],['MNO',17]]],['setKey6',[['6',34],['PQR',17]]],['setKey0',[['0',34]],true],
    ['setKey7',[['7',34],['STU',17]]],['setKey8',[['8',34],['VWX',17]]],['setKey9',[['9',34],['YZ',17]]],['setSpc',[['SPC',22]]]
  ];
  keys.forEach(function(k,i){
    var cfg={x:cols[i%4],y:rows[Math.floor(i/4)],s:k[0],t:k[1]};
    if(k[2]){cfg.dot=true;cfg.t=[['0',34],[' ',17]];}
    makeKey(cfg);
  });
  makeRound({cx:614,cy:60,r:34,s:'setFunc',t:'FUNC',fs:19});
  makeRound({cx:614,cy:161,r:34,s:'setLtr',t:'LTR',fs:22});
  makeKey({x:580,y:228,s:'setClr',t:[['CLR',22]]});

  makeKey({x:680,y:22,w:150,h:66,s:'setEnt',t:[['ENT',38]]});
  makeKey({x:681,y:128,s:'setMk',t:[['MK',22]]});
  makeKey({x:681,y:228,s:'setAltAlrt',t:[['ALT',19],['ALRT',19]]});

  makeKey({x:832,y:128,s:'setCom1',t:[['COM',19],['1',19]]});
  makeKey({x:932,y:128,s:'setComSec',t:[['COM',19],['SEC',19]]});
  makeKey({x:1032,y:128,s:'setIff',t:[['IFF',22]]});
  makeKey({x:832,y:228,s:'setCom2',t:[['COM',19],['2',19]]});
  makeKey({x:932,y:228,s:'setEccm',t:[['ECCM',19]]});
  makeKey({x:1032,y:228,s:'setIdm',t:[['IDM',22]]});

  makeRocker({x:1140,y:22,w:78,h:122,label:'DATA',fs:18,aS:'setDataUp',bS:'setDataDn'});
  makeRocker({x:1274,y:22,w:78,h:122,label:'SEL',fs:22,aS:'setSelUp',bS:'setSelDn'});
  makeRocker({x:1196,y:204,w:126,h:64,horiz:true,repeat:true,aS:'setIntenL',bS:'setIntenR'});
  makeRocker({x:1400,y:84,w:78,h:122,repeat:true,aS:'setDeprUp',bS:'setDeprDn'});

  // ---------- INTERACTION ----------
  // Every key fires on press. INTEN and DEPR are hold-to-adjust in the jet, so holding them repeats.
  var held=null,rpt=null;
  function findBtn(el){while(el&&el!==svg){if(el.classList&&el.classList.contains('ubtn'))return el;el=el.parentNode;}return null;}
  function stopRpt(){clearTimeout(rpt);clearInterval(rpt);rpt=null;}
  function onDown(evt){
    var b=findBtn(evt.target);if(!b)return;
    evt.preventDefault();
    b.classList.add('pressed');held=b;W(b.id);
    if(b.getAttribute('data-repeat')){stopRpt();rpt=setTimeout(function(){rpt=setInterval(function(){if(held===b)W(b.id);},140);},400);}
  }
  function onUp(){stopRpt();held=null;var ps=document.querySelectorAll('.ubtn.pressed');for(var i=0;i<ps.length;i++)ps[i].classList.remove('pressed');}
  svg.addEventListener('mousedown',onDown);
  svg.addEventListener('touchstart',onDown,{passive:false});
  document.addEventListener('mouseup',onUp);
  document.addEventListener('touchend',onUp);
  document.addEventListener('touchcancel',onUp);
})();
</script>
";
        }
    }
}
