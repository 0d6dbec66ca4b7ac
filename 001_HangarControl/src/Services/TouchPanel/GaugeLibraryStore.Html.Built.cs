/*
 * Builds the HTML for a touch-panel electrical gauge: the method returns one verbatim string
 * holding an SVG panel and an inline script that draws screws, labels, breakers, toggles, rockers
 * and the magneto key into two empty groups. A press changes local state, redraws the control and
 * sends values through a page-level writeValue function, if one exists. Values read back arrive
 * through functions the script puts on window, one per setter name. For 1500 ms after a user
 * write, those readbacks are ignored, so a stale value cannot snap the control back. The master
 * ALT and BATT rockers are the exception: they redraw only when the readback changes.
 */
using System;

namespace HangarControl.Services.TouchPanel
{
    public static partial class GaugeLibraryStore
    {
        /// <summary>
        /// Cessna 172 electrical panel: master ALT/BATT, avionics BUS 1/2, circuit breakers,
        /// light and pump toggles, the magneto lock and its key.
        /// Breakers pull out, rockers and toggles throw, and the magneto key turns.
        /// </summary>
        private static string C172ElectricalPanelHtml()
        {
            // The magneto key holds a position from 0 to 4, drawn at -84, -46, -12, 24 and 66
            // degrees. A drag picks the nearest angle, so a finger at 30 degrees lands on 3 (6
            // away) rather than 4 (36 away). Reaching 4 sets magHeld and magSpring. Release,
            // window blur or the mouse leaving the page then calls springBack, which writes 3
            // once. Left, right and starter readbacks are batched for 150 ms. The batch is dropped
            // while the key is held, during the cooldown, or within 2000 ms of a setIgnPos
            // readback. Left and right both on maps to 3.
            return @"
<svg id='c172ep' viewBox='0 0 1050 245' width='100%' height='100%' preserveAspectRatio='none'
     style='display:block;width:100%;height:100%;touch-action:none;user-select:none;-webkit-user-select:none;'>
<defs>
  <linearGradient id='epPlate' x1='0' y1='0' x2='0' y2='1'>
    <stop offset='0%' stop-color='#1d1f22'/><stop offset='50%' stop-color='#151618'/><stop offset='100%' stop-color='#0e0f11'/>
  </linearGradient>
  <radialGradient id='epScrew' cx='40%' cy='35%' r='70%'>
    <stop offset='0%' stop-color='#5a5d62'/><stop offset='60%' stop-color='#232427'/><stop offset='100%' stop-color='#0a0a0b'/>
  </radialGradient>
  <radialGradient id='epCap' cx='42%' cy='36%' r='70%'>
    <stop offset='0%' stop-color='#ffffff'/><stop offset='70%' stop-color='#ececec'/><stop offset='100%' stop-color='#b9b9b9'/>
  </radialGradient>
  <radialGradient id='epCollar' cx='50%' cy='40%' r='60%'>
    <stop offset='0%' stop-color='#2a2b2e'/><stop offset='80%' stop-color='#111214'/><stop offset='100%' stop-color='#000'/>
  </radialGradient>
  <linearGradient id='epChromeH' x1='0' y1='0' x2='1' y2='0'>
    <stop offset='0%' stop-color='#6d7076'/><stop offset='30%' stop-color='#f4f6f8'/><stop offset='55%' stop-color='#b8bcc2'/><stop offset='100%' stop-color='#4a4d52'/>
  </linearGradient>
  <radialGradient id='epChromeR' cx='38%' cy='32%' r='72%'>
    <stop offset='0%' stop-color='#ffffff'/><stop offset='45%' stop-color='#b9bdc3'/><stop offset='100%' stop-color='#4b4e53'/>
  </radialGradient>
  <linearGradient id='epNut' x1='0' y1='0' x2='1' y2='1'>
    <stop offset='0%' stop-color='#d9dce0'/><stop offset='50%' stop-color='#8d9197'/><stop offset='100%' stop-color='#3d4044'/>
  </linearGradient>
  <linearGradient id='epRedUp' x1='0' y1='0' x2='0' y2='1'>
    <stop offset='0%' stop-color='#7a0c07'/><stop offset='46%' stop-color='#b8170f'/><stop offset='50%' stop-color='#5e0804'/><stop offset='54%' stop-color='#ff4b3c'/><stop offset='92%' stop-color='#e8271b'/><stop offset='100%' stop-color='#ff8a7f'/>
  </linearGradient>
  <linearGradient id='epRedDn' x1='0' y1='0' x2='0' y2='1'>
    <stop offset='0%' stop-color='#ff8a7f'/><stop offset='8%' stop-color='#e8271b'/><stop offset='46%' stop-color='#ff4b3c'/><stop offset='50%' stop-color='#5e0804'/><stop offset='54%' stop-color='#b8170f'/><stop offset='100%' stop-color='#7a0c07'/>
  </linearGradient>
  <linearGradient id='epWhtUp' x1='0' y1='0' x2='0' y2='1'>
    <stop offset='0%' stop-color='#9fa2a6'/><stop offset='46%' stop-color='#c9ccd0'/><stop offset='50%' stop-color='#6f7276'/><stop offset='54%' stop-color='#ffffff'/><stop offset='92%' stop-color='#eceef0'/><stop offset='100%' stop-color='#ffffff'/>
  </linearGradient>
  <linearGradient id='epWhtDn' x1='0' y1='0' x2='0' y2='1'>
    <stop offset='0%' stop-color='#ffffff'/><stop offset='8%' stop-color='#eceef0'/><stop offset='46%' stop-color='#ffffff'/><stop offset='50%' stop-color='#6f7276'/><stop offset='54%' stop-color='#c9ccd0'/><stop offset='100%' stop-color='#9fa2a6'/>
  </linearGradient>
  <linearGradient id='epKey' x1='0' y1='0' x2='1' y2='0'>
    <stop offset='0%' stop-color='#050505'/><stop offset='35%' stop-color='#2e2f31'/><stop offset='60%' stop-color='#1a1b1c'/><stop offset='100%' stop-color='#040404'/>
  </linearGradient>
  <filter id='epShadow' x='-30%' y='-30%' width='160%' height='160%'>
    <feDropShadow dx='0' dy='4' stdDeviation='4' flood-color='#000' flood-opacity='0.75'/>
  </filter>
  <filter id='epShadowBig' x='-30%' y='-30%' width='160%' height='160%'>
    <feDropShadow dx='0' dy='10' stdDeviation='6' flood-color='#000' flood-opacity='0.8'/>
  </filter>
</defs>
<g transform='scale(0.5) translate(-40 -85)'>
  <rect x='40' y='85' width='2100' height='490' rx='10' fill='#050506'/>
  <rect x='46' y='91' width='2088' height='478' rx='8' fill='url(#epPlate)' stroke='#2c2e32' stroke-width='2'/>
  <path d='M50 95 H2130' stroke='rgba(255,255,255,0.10)' stroke-width='2'/>
  <path d='M50 565 H2130' stroke='rgba(0,0,0,0.9)' stroke-width='3'/>
  <g id='epStatic' font-family='Arial Narrow,Arial,Helvetica,sans-serif' font-weight='700' fill='#f2f2f2' text-anchor='middle' pointer-events='none'></g>
  <g id='epControls'></g>
</g>
</svg>
<script>
window.HC_NO_LERP=true;
(function(){
var NS='http://www.w3.org/2000/svg';
function mk(t,a,p){var e=document.createElementNS(NS,t);for(var k in a)e.setAttribute(k,a[k]);if(p)p.appendChild(e);return e;}
function tx(p,x,y,s,size,extra){var a={x:x,y:y,'font-size':size||27,'text-anchor':'middle'};for(var k in extra)a[k]=extra[k];var e=mk('text',a,p);e.textContent=s;return e;}
var st=document.getElementById('epStatic');
var ctl=document.getElementById('epControls');
function send(s,v){if(typeof writeValue==='function')writeValue(s,v);}

// ---------------- screws ----------------
[80,606,1100,1582,2100].forEach(function(x){[127,540].forEach(function(y){
  var g=mk('g',{},st);
  mk('circle',{cx:x,cy:y,r:15,fill:'#000'},g);
  mk('circle',{cx:x,cy:y,r:12,fill:'url(#epScrew)'},g);
  mk('path',{d:'M'+(x-7)+' '+y+' H'+(x+7)+' M'+x+' '+(y-7)+' V'+(y+7),stroke:'#050505','stroke-width':3.2,'stroke-linecap':'round'},g);
});});

// ---------------- static labels ----------------
tx(st,614,207,'MASTER',30);
tx(st,482,270,'ON',25); tx(st,480,423,'OFF',25);
tx(st,561,472,'ALT',27); tx(st,659,472,'BATT',27);
tx(st,1712,175,'AVIONICS',28); tx(st,1712,204,'MASTER',28);
tx(st,1598,270,'ON',25); tx(st,1594,421,'OFF',25);
tx(st,1664,474,'BUS 1',25); tx(st,1757,474,'BUS 2',25);
tx(st,1150,343,'LIGHTS',27);
mk('path',{d:'M882 352 V338 H1082 M1218 338 H1420 V352',stroke:'#f2f2f2','stroke-width':4,fill:'none'},st);

// ---------------- magneto dial markings ----------------
var MAG={cx:283,cy:382};
var MAG_ANG=[-84,-46,-12,24,66];
var MAG_TXT=['OFF','R','L','BOTH','START'];
tx(st,280,228,'MAGNETOS',28);
mk('path',{d:'M170 240 V222 H200 M362 222 H392 V240',stroke:'#f2f2f2','stroke-width':4,fill:'none'},st);
function polar(a,r){var rad=a*Math.PI/180;return {x:MAG.cx+r*Math.sin(rad),y:MAG.cy-r*Math.cos(rad)};}
for(var i=0;i<5;i++){
  var p1=polar(MAG_ANG[i],76),p2=polar(MAG_ANG[i],98);
  mk('line',{x1:p1.x,y1:p1.y,x2:p2.x,y2:p2.y,stroke:'#f2f2f2','stroke-width':5,'stroke-linecap':'butt'},st);
  if(i<4){var lp=polar(MAG_ANG[i],i===0?128:(i===3?134:118));tx(st,lp.x,lp.y+9,MAG_TXT[i],26);}
}
'START'.split('').forEach(function(c,k){tx(st,410,318+k*26,c,25);});

// ---------------- circuit breakers ----------------
var CB=[
  {id:'cbPanelLts',setter:'setCbPanelLts',cmd:'setCbPanelLtsCmd',x:790, l1:'PANEL',l2:'LTS/PWR',amp:'10'},
  {id:'cbFlap',    setter:'setCbFlap',    cmd:'setCbFlapCmd',    x:913, l1:null,  l2:'FLAP',   amp:'10'},
  {id:'cbInst',    setter:'setCbInst',    cmd:'setCbInstCmd',    x:1033,l1:null,  l2:'INST',   amp:'15'},
  {id:'cbAvnBus1', setter:'setCbAvnBus1', cmd:'setCbAvnBus1Cmd', x:1154,l1:'AVN', l2:'BUS1',   amp:'15'},
  {id:'cbAvnBus2', setter:'setCbAvnBus2', cmd:'setCbAvnBus2Cmd', x:1273,l1:'AVN', l2:'BUS2',   amp:'15'},
  {id:'cbTurnCoord',setter:'setCbTurnCoord',cmd:'setCbTurnCoordCmd',x:1393,l1:'TURN',l2:'CORD', amp:'5'},
  {id:'cbInstLts', setter:'setCbInstLts', cmd:'setCbInstLtsCmd', x:1511,l1:'INST',l2:'LTS',    amp:'5'},
  {id:'cbAltFld',  setter:'setCbAltFld',  cmd:'setCbAltFldCmd',  x:1878,l1:null,  l2:'ALT/FLD',amp:'5'},
  {id:'cbWarn',    setter:'setCbWarn',    cmd:'setCbWarnCmd',    x:1993,l1:null,  l2:'WARN',   amp:'5'}
];
var CY=265;
CB.forEach(function(b){
  if(b.l1)tx(st,b.x,178,b.l1,27);
  tx(st,b.x,206,b.l2,27);
  var g=mk('g',{id:b.id,style:'cursor:pointer'},ctl);
  mk('circle',{cx:b.x,cy:CY,r:43,fill:'#000'},g);
  mk('circle',{cx:b.x,cy:CY,r:40,fill:'url(#epCollar)',stroke:'#3a3c40','stroke-width':1.5},g);
  mk('circle',{cx:b.x,cy:CY,r:33,fill:'#060607'},g);
  b.stem=mk('path',{d:'M'+(b.x-30)+' '+(CY-12)+' L'+(b.x-30)+' '+CY+' A30 30 0 0 0 '+(b.x+30)+' '+CY+' L'+(b.x+30)+' '+(CY-12)+' Z',fill:'#f7f7f2',stroke:'#8c8c86','stroke-width':1.5,opacity:0},g);
  b.btn=mk('g',{},g);
  mk('circle',{cx:b.x,cy:CY,r:30,fill:'url(#epCap)',stroke:'#8d8d8d','stroke-width':1.5},b.btn);
  tx(b.btn,b.x,CY+14,b.amp,40,{fill:'#161616','font-weight':'400','font-family':'Arial,Helvetica,sans-serif'});
  mk('circle',{cx:b.x,cy:CY,r:50,fill:'none','pointer-events':'all'},g);
  b.pulled=false;b.cool=0;
});

// ---------------- toggle switches ----------------
var TG=[
  {id:'tgFuelPump',setter:'setFuelPump',cmd:'setFuelPumpCmd',x:790, l1:'FUEL', l2:'PUMP'},
  {id:'tgBeacon',  setter:'setBeacon',  x:913, l1:null,   l2:'BCN'},
  {id:'tgLand',    setter:'setLandLt',  x:1033,l1:null,   l2:'LAND'},
  {id:'tgTaxi',    setter:'setTaxiLt',  x:1154,l1:null,   l2:'TAXI'},
  {id:'tgNav',     setter:'setNavLt',   x:1273,l1:null,   l2:'NAV'},
  {id:'tgStrobe',  setter:'setStrobe',  x:1393,l1:null,   l2:'STRB'},
  {id:'tgPitot',   setter:'setPitotHeat',x:1511,l1:'PITOT',l2:'HEAT'}
];
var TY=432;
function nutPath(cx,cy,r){var d='';for(var k=0;k<6;k++){var a=(Math.PI/3)*k+Math.PI/6;d+=(k?'L':'M')+(cx+r*Math.cos(a)).toFixed(1)+' '+(cy+r*Math.sin(a)*0.92).toFixed(1)+' ';}return d+'Z';}
TG.forEach(function(t){
  if(t.l1)tx(st,t.x,350,t.l1,27);
  tx(st,t.x,378,t.l2,27);
  var g=mk('g',{id:t.id,style:'cursor:pointer'},ctl);
  mk('circle',{cx:t.x,cy:TY+3,r:40,fill:'#000',opacity:0.55},g);
  mk('path',{d:nutPath(t.x,TY,38),fill:'url(#epNut)',stroke:'#222','stroke-width':1.5},g);
  mk('circle',{cx:t.x,cy:TY,r:27,fill:'url(#epChromeR)',stroke:'#3e4146','stroke-width':1.5},g);
  mk('circle',{cx:t.x,cy:TY,r:17,fill:'#202225',stroke:'#8b8f95','stroke-width':1.5},g);
  // lever DOWN (off): long, pointing toward the viewer and down
  t.down=mk('g',{filter:'url(#epShadowBig)'},g);
  mk('path',{d:'M'+(t.x-8)+' '+TY+' L'+(t.x-11)+' '+(TY+72)+' L'+(t.x+11)+' '+(TY+72)+' L'+(t.x+8)+' '+TY+' Z',fill:'url(#epChromeH)'},t.down);
  mk('ellipse',{cx:t.x,cy:TY+78,rx:15,ry:14,fill:'url(#epChromeR)',stroke:'#55585d','stroke-width':1},t.down);
  mk('ellipse',{cx:t.x,cy:TY,rx:9,ry:6,fill:'#d7dade'},t.down);
  // lever UP (on): foreshortened, pointing up and away
  t.up=mk('g',{filter:'url(#epShadow)',style:'display:none'},g);
  mk('path',{d:'M'+(t.x-8)+' '+TY+' L'+(t.x-10)+' '+(TY-36)+' L'+(t.x+10)+' '+(TY-36)+' L'+(t.x+8)+' '+TY+' Z',fill:'url(#epChromeH)'},t.up);
  mk('ellipse',{cx:t.x,cy:TY-40,rx:14,ry:12,fill:'url(#epChromeR)',stroke:'#55585d','stroke-width':1},t.up);
  mk('rect',{x:t.x-52,y:TY-70,width:104,height:190,fill:'none','pointer-events':'all'},g);
  t.on=false;t.cool=0;
});

// ---------------- rocker switches ----------------
var RK=[
  {id:'rkAlt',  setter:'setMasterAlt', verify:true, x:516, w:89, y:238,h:190,col:'red'},
  {id:'rkBatt', setter:'setMasterBatt',verify:true, x:615,w:90, y:238,h:190,col:'red'},
  {id:'rkBus1', setter:'setAvnBus1',onSetter:'setAvnBus1On',offSetter:'setAvnBus1Off',x:1622,w:91,y:243,h:192,col:'wht'},
  {id:'rkBus2', setter:'setAvnBus2',onSetter:'setAvnBus2On',offSetter:'setAvnBus2Off',x:1716,w:91,y:243,h:192,col:'wht'}
];
RK.forEach(function(r){
  var g=mk('g',{id:r.id,style:'cursor:pointer'},ctl);
  mk('rect',{x:r.x,y:r.y,width:r.w,height:r.h,rx:5,fill:'#040405',stroke:'#34363a','stroke-width':2},g);
  mk('rect',{x:r.x+6,y:r.y+6,width:r.w-12,height:r.h-12,rx:4,fill:'#0b0b0c'},g);
  r.face=mk('rect',{x:r.x+13,y:r.y+15,width:r.w-26,height:r.h-30,rx:6,fill:'url(#ep'+(r.col==='red'?'Red':'Wht')+'Dn)',stroke:r.col==='red'?'#4a0603':'#8a8d91','stroke-width':1.5},g);
  if(r.col==='red'){
    mk('path',{d:'M'+(r.x+r.w/2-5)+' '+(r.y+47)+' a5 5 0 1 0 10 0 a5 5 0 1 0 -10 0 M'+(r.x+r.w/2)+' '+(r.y+38)+' v8',stroke:'rgba(0,0,0,0.35)','stroke-width':2,fill:'none'},g);
  }else{
    tx(g,r.x+r.w/2,r.y+72,'I',34,{fill:'#3c3f43','font-weight':'400','font-family':'Arial,Helvetica,sans-serif'});
    tx(g,r.x+r.w/2,r.y+148,'O',34,{fill:'#3c3f43','font-weight':'400','font-family':'Arial,Helvetica,sans-serif'});
  }
  mk('rect',{x:r.x-4,y:r.y-4,width:r.w+8,height:r.h+8,fill:'none','pointer-events':'all'},g);
  r.on=false;r.cool=0;
});

// ---------------- magneto lock + key ----------------
var mg=mk('g',{id:'magLock',style:'cursor:pointer'},ctl);
mk('circle',{cx:MAG.cx,cy:MAG.cy,r:66,fill:'#000',opacity:0.6},mg);
mk('circle',{cx:MAG.cx,cy:MAG.cy,r:62,fill:'url(#epChromeR)',stroke:'#2a2c30','stroke-width':2},mg);
for(var q=0;q<48;q++){var a=q*7.5*Math.PI/180;mk('line',{x1:MAG.cx+54*Math.cos(a),y1:MAG.cy+54*Math.sin(a),x2:MAG.cx+61*Math.cos(a),y2:MAG.cy+61*Math.sin(a),stroke:'rgba(40,42,46,0.55)','stroke-width':1.5},mg);}
mk('circle',{cx:MAG.cx,cy:MAG.cy,r:50,fill:'#1a1b1d',stroke:'#9ea2a8','stroke-width':2},mg);
mk('circle',{cx:MAG.cx,cy:MAG.cy,r:40,fill:'url(#epChromeR)',stroke:'#35373b','stroke-width':1.5},mg);
var key=mk('g',{filter:'url(#epShadowBig)'},mg);
// key head: pointer end at the top (angle 0), key-ring tail at the bottom
mk('path',{d:'M'+(MAG.cx-8)+' '+(MAG.cy-40)+' L'+(MAG.cx-8)+' '+(MAG.cy+10)+' L'+(MAG.cx+8)+' '+(MAG.cy+10)+' L'+(MAG.cx+8)+' '+(MAG.cy-40)+' Z',fill:'url(#epChromeH)'},key);
mk('path',{d:'M'+(MAG.cx)+' '+(MAG.cy-106)+
  ' L'+(MAG.cx+22)+' '+(MAG.cy-80)+
  ' L'+(MAG.cx+24)+' '+(MAG.cy+52)+
  ' Q'+(MAG.cx+24)+' '+(MAG.cy+84)+' '+(MAG.cx)+' '+(MAG.cy+84)+
  ' Q'+(MAG.cx-24)+' '+(MAG.cy+84)+' '+(MAG.cx-24)+' '+(MAG.cy+52)+
  ' L'+(MAG.cx-22)+' '+(MAG.cy-80)+' Z',fill:'url(#epKey)',stroke:'#3c3e42','stroke-width':2},key);
for(var gr=0;gr<4;gr++){mk('line',{x1:MAG.cx-14,y1:MAG.cy-66+gr*13,x2:MAG.cx+14,y2:MAG.cy-66+gr*13,stroke:'#3b3d41','stroke-width':3,'stroke-linecap':'round'},key);}
mk('circle',{cx:MAG.cx,cy:MAG.cy+10,r:13,fill:'#101112',stroke:'#46484c','stroke-width':1.5},key);
mk('circle',{cx:MAG.cx,cy:MAG.cy+60,r:10,fill:'#0b0b0c',stroke:'#55575b','stroke-width':1.5},key);
mk('circle',{cx:MAG.cx,cy:MAG.cy+60,r:6,fill:'none',stroke:'url(#epChromeH)','stroke-width':3},key);
mk('path',{d:'M'+(MAG.cx)+' '+(MAG.cy-97)+' L'+(MAG.cx+9)+' '+(MAG.cy-83)+' L'+(MAG.cx-9)+' '+(MAG.cy-83)+' Z',fill:'#e8e8e8'},key);
mk('circle',{cx:MAG.cx,cy:MAG.cy,r:112,fill:'none','pointer-events':'all'},mg);
// direct-jump hit zones on each position label
var magLbl=[];
for(var m=0;m<5;m++){var zp=m===4?{x:410,y:370}:polar(MAG_ANG[m],122);
  magLbl.push(mk('circle',{id:'magPos'+m,cx:zp.x,cy:zp.y,r:m===4?34:30,fill:'none','pointer-events':'all',style:'cursor:pointer'},ctl));}
if(magLbl[4])magLbl[4].setAttribute('r',38);

// ---------------- state + render ----------------
var magPos=0,magCool=0,magHeld=false,magSpring=false,magReadT=null,magL=0,magR=0,magSt=0,magPosSeenAt=0;
function renderKey(){key.setAttribute('transform','rotate('+MAG_ANG[magPos]+' '+MAG.cx+' '+MAG.cy+')');}
function renderCb(b){b.stem.setAttribute('opacity',b.pulled?1:0);
  b.btn.setAttribute('transform',b.pulled?'translate(0 -13)':'');
  b.btn.setAttribute('filter',b.pulled?'url(#epShadowBig)':'url(#epShadow)');}
function renderTg(t){t.up.style.display=t.on?'':'none';t.down.style.display=t.on?'none':'';}
function renderRk(r){r.face.setAttribute('fill','url(#ep'+(r.col==='red'?'Red':'Wht')+(r.on?'Dn':'Up')+')');}
CB.forEach(renderCb);TG.forEach(renderTg);RK.forEach(renderRk);renderKey();

var IGN_SETTERS=['setIgnOff','setIgnRight','setIgnLeft','setIgnBoth','setIgnStart'];
function sendMag(p){
  // OFF gets its own binding: an absolute Set of 0 cannot carry its value across the bridge,
  // so position 0 never goes out through setIgnPos. 1 to 4 do.
  send(IGN_SETTERS[p],1);
  // setIgnSet carries the write, setIgnPos is readback only. They cannot be the same row: a write
  // row has to name the event it fires, and the runtime reads back every row that names one, so a
  // single row wrote position 2 and then read the input event straight back as 3 and moved the key.
  if(p>0){send('setIgnSet',p);send('setIgnPos',p);}
}
function setMag(p,fromUser){
  p=Math.max(0,Math.min(4,p));
  if(p===magPos)return;
  magPos=p;renderKey();
  // One write per key movement, never a repeat. The model treats every Set of position 4 as a
  // fresh throw of the key, so restating it while held is what made the starter pulse. START goes
  // out once on press and the key is let go with a single write of position 3 on release.
  if(fromUser){magCool=Date.now()+1500;sendMag(p);}
}
function rkById(id){for(var i=0;i<RK.length;i++)if(RK[i].id===id)return RK[i];return null;}
function sendRocker(r,on){
  // A switch with separate ON and OFF bindings is absolute, so it writes on every press even when
  // the panel already shows that position: one press drags a switch that drifted out of step back
  // into line. A toggle only writes on a real change, because a toggle sent twice lands back where
  // it started. The plain setter goes out either way for anyone who binds one absolute variable.
  if(r.onSetter)send(on?r.onSetter:r.offSetter,1);
  send(r.setter,on?1:0);
}
function setRocker(r,on){
  if(r.verify){
    // Verified toggle. r.on is not what the panel wants, it is what the sim last reported, so the
    // press compares the half you touched against the truth and fires the toggle only when the two
    // disagree. Nothing is drawn here: the display moves when the readback moves, which means the
    // panel can never show a position the aircraft is not actually in.
    if(r.on===on)return;
    send(r.setter,on?1:0);
    return;
  }
  if(r.on===on&&!r.onSetter)return;
  // No split-master interlock. It made one press send two commands, so a single command that
  // landed wrong left the pair crossed on the panel with the sim showing something else again.
  // The aircraft models the interlock itself. One press, one command, one switch.
  r.on=on;r.cool=Date.now()+1500;renderRk(r);sendRocker(r,on);
}

// ---------------- input ----------------
function findId(el){while(el&&el!==document){if(el.id&&el.id!=='epControls'&&el.id!=='c172ep')return el.id;el=el.parentNode;}return null;}
function pt(e){var t=e.touches&&e.touches.length?e.touches[0]:(e.changedTouches&&e.changedTouches.length?e.changedTouches[0]:e);return {x:t.clientX,y:t.clientY};}
function magCenterClient(){var r=mg.querySelector('circle').getBoundingClientRect();return {x:r.left+r.width/2,y:r.top+r.height/2};}
function angleAt(p){var c=magCenterClient();return Math.atan2(p.x-c.x,-(p.y-c.y))*180/Math.PI;}
function nearestPos(a){var best=0,bd=999;for(var i=0;i<5;i++){var d=Math.abs(a-MAG_ANG[i]);if(d<bd){bd=d;best=i;}}return best;}
var drag=null;

function onDown(e){
  var p=pt(e);
  var id=findId(e.touches?document.elementFromPoint(p.x,p.y):e.target);
  if(!id)return;
  e.preventDefault();
  if(id.indexOf('magPos')===0){
    var n=parseInt(id.substring(6),10);
    setMag(n,true);
    if(n===4){magHeld=true;magSpring=true;}
    return;
  }
  if(id==='magLock'){drag={start:p,moved:false,startPos:magPos};return;}
  for(var i=0;i<CB.length;i++)if(CB[i].id===id){var b=CB[i];b.pulled=!b.pulled;b.cool=Date.now()+1500;renderCb(b);send(b.cmd,b.pulled?1:0);send(b.setter,b.pulled?1:0);return;}
  for(var j=0;j<TG.length;j++)if(TG[j].id===id){var t=TG[j];t.on=!t.on;t.cool=Date.now()+1500;renderTg(t);if(t.cmd)send(t.cmd,t.on?1:0);send(t.setter,t.on?1:0);return;}
  var r=rkById(id);
  if(r){
    // Rockers are two-sided: press the top half for ON, the bottom half for OFF
    var bb=r.face.getBoundingClientRect();
    setRocker(r,p.y<bb.top+bb.height/2);
  }
}
function onMove(e){
  if(!drag)return;
  var p=pt(e);
  if(!drag.moved&&Math.abs(p.x-drag.start.x)+Math.abs(p.y-drag.start.y)<8)return;
  drag.moved=true;e.preventDefault();
  var n=nearestPos(angleAt(p));
  if(n!==magPos){setMag(n,true);if(n===4){magHeld=true;magSpring=true;}}
}
function springBack(){
  if(magSpring&&magPos===4){setMag(3,true);}
  magHeld=false;magSpring=false;
}
function onUp(e){
  if(drag&&!drag.moved){
    var c=magCenterClient();
    var n=drag.start.x<c.x?magPos-1:magPos+1;
    if(n>=0&&n<=4){setMag(n,true);
      // Tap-stepping into START happens on release, so the key springs straight back to BOTH
      if(n===4){magHeld=true;magSpring=true;}}
  }
  drag=null;
  springBack();
}
document.addEventListener('mousedown',onDown);
document.addEventListener('touchstart',onDown,{passive:false});
document.addEventListener('mousemove',onMove);
document.addEventListener('touchmove',onMove,{passive:false});
document.addEventListener('mouseup',onUp);
document.addEventListener('touchend',onUp);
document.addEventListener('touchcancel',onUp);
window.addEventListener('blur',springBack);
// A mouse released outside the gauge never sends mouseup here, so leaving the frame lets the key go
document.documentElement.addEventListener('mouseleave',function(){if(drag||magHeld){drag=null;springBack();}});

// ---------------- sim readback ----------------
function readOk(o){return !o.cool||Date.now()>=o.cool;}
function recalcMag(){
  magReadT=null;
  if(magHeld||Date.now()<magCool)return;
  if(Date.now()-magPosSeenAt<2000)return;
  var p=magSt?4:(magL&&magR?3:(magL?2:(magR?1:0)));
  setMag(p,false);
}
function queueMag(){if(!magReadT)magReadT=setTimeout(recalcMag,150);}
window.setMagLeft=function(v){var b=v>=0.5?1:0;if(b!==magL){magL=b;queueMag();}};
window.setMagRight=function(v){var b=v>=0.5?1:0;if(b!==magR){magR=b;queueMag();}};
window.setStarter=function(v){var b=v>=0.5?1:0;if(b!==magSt){magSt=b;queueMag();}};
window.setIgnPos=function(v){magPosSeenAt=Date.now();if(magHeld||Date.now()<magCool)return;var p=Math.round(v);if(p>=0&&p<=4)setMag(p,false);};
IGN_SETTERS.forEach(function(s){window[s]=function(){};});
CB.forEach(function(b){window[b.setter]=function(v){if(!readOk(b))return;var s=v>=0.5;if(s!==b.pulled){b.pulled=s;renderCb(b);}};});
TG.forEach(function(t){window[t.setter]=function(v){if(!readOk(t))return;var s=v>=0.5;if(s!==t.on){t.on=s;renderTg(t);}};});
RK.forEach(function(r){window[r.setter]=function(v){if(!readOk(r))return;var s=v>=0.5;if(s!==r.on){r.on=s;renderRk(r);}};});
})();
</script>
";
        }
    }
}
