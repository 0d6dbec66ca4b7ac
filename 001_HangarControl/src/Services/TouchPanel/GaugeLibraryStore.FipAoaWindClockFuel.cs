/*
 * Builds four FIP gauge pages (angle of attack, wind, clock and fuel) as script text that
 * FipMoreHtml receives with the id of the SVG to draw into. Each script draws its fixed artwork
 * once. It then exposes window.setFip… functions that take one value each, coerce it with unary
 * plus and drop anything not finite. State lives in script-local variables, so setters may arrive
 * in any order, and readouts derived from several inputs are recomputed from that state. The code
 * comments split some setters into an MSFS family of scalar values and a DCS family of world
 * vectors or metric units.
 */
namespace HangarControl.Services.TouchPanel;

public static partial class GaugeLibraryStore
{
    #region Html

    /// <summary>
    /// a(d) clamps to 0..AM and maps linearly onto -120..+120 degrees; with AM=25, d=10 gives
    /// -120+10/25*240 = -24. With AM up to 30 the label step is 5, so there is a tick every degree
    /// and a major tick every 5. The AOA readout turns yellow above greenTo and orange-red above
    /// yellowTo. The 350 ms interval toggles blink forever, and the lamp lights only when stall is
    /// set and blink is 1. A stall value above 0.5 counts as set. IAS is rounded and floored at 0.
    /// </summary>
    private static string FipAoaHtml() => FipMoreHtml("fipAoa",
        @"var svg=document.getElementById('fipAoa');var cx=116,cy=124,R=104;
var defs=roundCase(svg,cx,cy,R,'Aoa');
// 0 to the top of the scale. Green flying range, yellow getting slow, red near the stall.
var AM=S('max',25),G2=S('greenTo',10),Y2=S('yellowTo',14),UN=S('unit',0)===1;
function a(d){d=Math.max(0,Math.min(AM,d));return -120+d/AM*240;}
[[0,G2,'#1fc64a'],[G2,Y2,'#f4d21c'],[Y2,AM,'#ff2a2a']].forEach(function(b){band(svg,cx,cy,R-6,a,Math.max(0,b[0]),Math.min(AM,b[1]),b[2],10);});
var as=AM<=30?5:10;
for(var d=0;d<=AM;d+=as/5){var maj=Math.abs(d/as-Math.round(d/as))<1e-6;tick(svg,cx,cy,a(d),R-(maj?22:14),R-1,maj?'#fff':'#aab',maj?2.4:1.2);}
for(var d=0;d<=AM;d+=as){var q=pol(cx,cy,a(d),R-38);txt(svg,q[0],q[1],d,17,'#fff');}
txt(svg,cx,cy+54,'ANGLE OF ATTACK',9,'#c8cdd3',{'letter-spacing':'1'});txt(svg,cx,cy+66,UN?'UNITS':'DEGREES',8,'#8a929c',{'letter-spacing':'1'});
var nd=mk(svg,'g',{});needle(nd,cx,cy,R-8,22,5,'#f4f4f4');hub(svg,cx,cy,10);
glass(svg,cx,cy,R,'Aoa',defs);
var lamp=mk(svg,'rect',{x:236,y:8,width:78,height:40,rx:5,fill:'#2a0b0b',stroke:'#4a1a1a','stroke-width':1.5});
var lt=txt(svg,275,28,'STALL',16,'#5a2a2a',{'letter-spacing':'2'});
var aT=readout(svg,240,60,74,'AOA','#fff'),gT=readout(svg,240,112,74,'G','#fff'),iT=readout(svg,240,164,74,'IAS','#fff');
var stall=false,blink=0;setInterval(function(){blink^=1;var on=stall&&blink;lamp.setAttribute('fill',on?'#e01818':'#2a0b0b');lt.setAttribute('fill',on?'#fff':'#5a2a2a');},350);
var show=smooth(function(v){aim(nd,a(v),cx,cy);},0);
window.setFipAoa=function(v){v=+v;if(!isFinite(v))return;show(v);aT.textContent=v.toFixed(1);aT.setAttribute('fill',v>Y2?'#ff5a2a':v>G2?'#f4d21c':'#fff');};
window.setFipAoaStall=function(v){v=+v;if(isFinite(v))stall=v>0.5;};
window.setFipAoaG=function(v){v=+v;if(isFinite(v))gT.textContent=v.toFixed(1);};
window.setFipAoaIas=function(v){v=+v;if(isFinite(v))iT.textContent=Math.max(0,Math.round(v));};
");

    /// <summary>
    /// The card turns by minus the heading so the aircraft nose stays up, and the arrow points at
    /// wind-from minus heading. Once both WX and WZ have arrived, upd overrides Wf and Ws from that
    /// vector on every call, converting with MS_KT. Head and cross components come from rel=Wf-Hd;
    /// for wind from 270 at 20 kt on heading 240, rel is 30°, giving 'H 17' and 'R 10'. Components
    /// under 0.5 show 0, and speed under 0.5 shows CALM. The speed setting selects knots, mph or
    /// km/h through UF, and any other index falls back to 1.
    /// </summary>
    private static string FipWindHtml() => FipMoreHtml("fipWind",
        @"var svg=document.getElementById('fipWind');var cx=112,cy=120,R=104;
var defs=roundCase(svg,cx,cy,R,'Wind');
// Compass rose, nose up. The arrow shows where the wind is coming from and which way it blows.
var card=mk(svg,'g',{});
for(var d=0;d<360;d+=5){var maj=d%10===0;tick(card,cx,cy,d,R-(maj?16:9),R-2,'#fff',maj?2:1.1);}
var lbl={0:'N',90:'E',180:'S',270:'W'};
for(var d=0;d<360;d+=30){var q=pol(cx,cy,d,R-30);txt(card,q[0],q[1],lbl[d]||(d/10),lbl[d]?18:14,lbl[d]?'#ffb400':'#fff',{transform:'rotate('+d+','+q[0]+','+q[1]+')'});}
mk(svg,'path',{d:'M'+cx+' '+(cy-R+18)+' l-7 -14 l14 0 Z',fill:'#ff8a00'});
var arr=mk(svg,'g',{});
mk(arr,'line',{x1:cx,y1:cy-R+40,x2:cx,y2:cy-30,stroke:'#00c8ff','stroke-width':6,'stroke-linecap':'round'});
mk(arr,'path',{d:'M'+cx+' '+(cy-22)+' l-12 -18 l24 0 Z',fill:'#00c8ff'});
mk(arr,'path',{d:'M'+(cx-10)+' '+(cy-R+30)+' L'+cx+' '+(cy-R+44)+' L'+(cx+10)+' '+(cy-R+30),fill:'none',stroke:'#00c8ff','stroke-width':3});
mk(svg,'circle',{cx:cx,cy:cy,r:26,fill:'#08090b',stroke:'#2e333b','stroke-width':1.5});
var sT=txt(svg,cx,cy-4,'--',20,'#fff',{'font-family':'Consolas,Menlo,monospace'});var kt=txt(svg,cx,cy+13,'KT',9,'#8a929c');
glass(svg,cx,cy,R,'Wind',defs);
var wT=readout(svg,226,4,88,'WIND','#00c8ff'),hT=readout(svg,226,49,88,'HEAD/TAIL','#fff'),xT=readout(svg,226,94,88,'CROSS','#fff'),gT=readout(svg,226,139,88,'GS','#fff'),tT=readout(svg,226,184,88,'TAS','#fff');
var Hd=0,Wf=0,Ws=0,WX=null,WZ=null,VN=null,VE=null,UI=S('speed',0),UF=[1,KT_MPH,1.852][UI]||1;
if(UI===1||UI===2){kt.textContent=UI===1?'MPH':'KM/H';}
var sC=smooth(function(v){aim(card,-v,cx,cy);},0,360);var sA=smooth(function(v){aim(arr,v,cx,cy);},0,360);
function upd(){if(WX!=null&&WZ!=null){Ws=Math.sqrt(WX*WX+WZ*WZ)*MS_KT;Wf=norm(Math.atan2(-WZ,-WX)*180/Math.PI);}
  var rel=(Wf-Hd)*Math.PI/180,h=Ws*Math.cos(rel),c=Ws*Math.sin(rel);
  sC(norm(Hd));sA(norm(Wf-Hd));sT.textContent=Math.round(Ws*UF);
  wT.textContent=Ws<0.5?'CALM':hdg3(Wf)+'/'+Math.round(Ws*UF);
  hT.textContent=Math.abs(h)<0.5?'0':(h>0?'H ':'T ')+Math.round(Math.abs(h)*UF);
  xT.textContent=Math.abs(c)<0.5?'0':(c>0?'R ':'L ')+Math.round(Math.abs(c)*UF);
  if(VN!=null&&VE!=null)gT.textContent=Math.round(Math.sqrt(VN*VN+VE*VE)*MS_KT*UF);}
// MSFS: wind direction it comes from (true), speed in knots, true heading.
window.setFipWdDir=function(v){v=+v;if(isFinite(v)){Wf=v;upd();}};
window.setFipWdSpd=function(v){v=+v;if(isFinite(v)){Ws=Math.max(0,v);upd();}};
window.setFipWdHdg=function(v){v=+v;if(isFinite(v)){Hd=v;upd();}};
window.setFipWdGs=function(v){v=+v;if(isFinite(v))gT.textContent=Math.max(0,Math.round(v*UF));};
window.setFipWdTas=function(v){v=+v;if(isFinite(v))tT.textContent=Math.max(0,Math.round(v*UF));};
// DCS: the wind and own velocity as world vectors (north and east, meters per second).
window.setFipWdX=function(v){v=+v;if(isFinite(v)){WX=v;upd();}};
window.setFipWdZ=function(v){v=+v;if(isFinite(v)){WZ=v;upd();}};
window.setFipWdVelN=function(v){v=+v;if(isFinite(v)){VN=v;upd();}};
window.setFipWdVelE=function(v){v=+v;if(isFinite(v)){VE=v;upd();}};
");

    /// <summary>
    /// row returns [label, value]. ampm adds a third element on first use and moves the value left
    /// to make room. With 12 hour time set, tod wraps seconds into 0..86399, even when negative,
    /// and maps hours with (h+11)%12+1, so 0 becomes 12 and 13 becomes 1. tickTo adds the gap
    /// between successive time stamps only when it is between 0 and 10 seconds and air() holds, so
    /// jumps and backward steps are ignored. A drop below -80000 is treated as passing midnight:
    /// 86399 then 1 gives a gap of 2. air() uses the ground flag once one has arrived, otherwise
    /// IAS above the airborne setting. Zulu drives the timer until a model time arrives. From then
    /// on model time drives it and the labels switch to MISSION and ELAPSED.
    /// </summary>
    private static string FipClockHtml() => FipMoreHtml("fipClock",
        @"var svg=document.getElementById('fipClock');
mk(svg,'rect',{x:0,y:0,width:320,height:240,fill:'#000'});
function row(y,label,size,color){mk(svg,'rect',{x:6,y:y,width:308,height:72,rx:6,fill:'#0b0d10',stroke:'#2e333b','stroke-width':1});
  var l=txt(svg,18,y+14,label,11,'#8a929c',{'text-anchor':'start','letter-spacing':'2'});
  var v=txt(svg,302,y+44,'--:--:--',size,color,{'text-anchor':'end','font-family':'Consolas,Menlo,monospace'});return [l,v];}
var r1=row(6,'ZULU',44,'#fff'),r2=row(84,'LOCAL',34,'#c8cdd3'),r3=row(162,'FLIGHT',34,'#fff');
// 12 hour time is for local and mission time; zulu stays 24 hour like a real clock.
var H12=S('clock',0)===1,AIR=S('airborne',40);
function ampm(r){if(!r[2]){r[2]=txt(svg,302,+r[1].getAttribute('y')+6,'',16,'#8a929c',{'text-anchor':'end'});r[1].setAttribute('x',270);}return r[2];}
function tod(r,s){if(!H12){r[1].textContent=clock(s);return;}s=((Math.floor(s)%86400)+86400)%86400;var h=Math.floor(s/3600);
  ampm(r).textContent=h<12?'AM':'PM';r[1].textContent=((h+11)%12+1)+':'+two(Math.floor(s/60)%60)+':'+two(s%60);}
var dot=mk(svg,'circle',{cx:22,cy:214,r:5,fill:'#2e333b'});
// The flight timer runs while airborne, on the sim's own clock, so a paused sim pauses it too.
var fl=0,last=null,gnd=null,ias=0,start=null,model=null;
function air(){return gnd!=null?!gnd:ias>AIR;}
function tickTo(t){if(last!=null){var d=t-last;if(d<-80000)d+=86400;if(d>0&&d<10&&air())fl+=d;}last=t;
  r3[1].textContent=dur(fl);var on=air();r3[1].setAttribute('fill',on?'#3be06a':'#fff');dot.setAttribute('fill',on?'#3be06a':'#2e333b');}
window.setFipClkZulu=function(v){v=+v;if(!isFinite(v))return;r1[1].textContent=clock(v);if(model==null)tickTo(v);};
window.setFipClkLocal=function(v){v=+v;if(isFinite(v))tod(r2,v);};
window.setFipClkGround=function(v){v=+v;if(isFinite(v))gnd=v>0.5;};
window.setFipClkIas=function(v){v=+v;if(isFinite(v))ias=v;};
// DCS: mission start time plus model time is the time of day in the mission.
function mission(){if(model==null)return;r1[0].textContent='MISSION';r2[0].textContent='ELAPSED';
  if(start!=null)tod(r1,start+model);r2[1].textContent=dur(model);}
window.setFipClkStart=function(v){v=+v;if(isFinite(v)){start=v;mission();}};
window.setFipClkModel=function(v){v=+v;if(!isFinite(v))return;model=v;mission();tickTo(v);};
");

    /// <summary>
    /// upd sums both flows and shows one decimal below 100. A complete vector replaces GS on every
    /// call. Without a quantity it stops after the flow and GS cells. With flow at or below 0.01 it
    /// blanks endurance, range and bar. Endurance is Q/f hours cut to whole minutes; Q=40 and f=9.6
    /// give 4.1667 h, which is 250 minutes and shows '4:10'. The colour is red below the reserve
    /// (45 minutes by default, 0.75 h), yellow within 15 minutes above it, and green otherwise. The
    /// bar fills hrs/BH, capped at full width. Range shows only above 20 kt. The per-second DCS
    /// flows are multiplied by 3600 to give per-hour values.
    /// </summary>
    private static string FipFuelHtml() => FipMoreHtml("fipFuel",
        @"var svg=document.getElementById('fipFuel');
mk(svg,'rect',{x:0,y:0,width:320,height:240,fill:'#000'});
function cell(x,y,w,h,label,size,color){mk(svg,'rect',{x:x,y:y,width:w,height:h,rx:6,fill:'#0b0d10',stroke:'#2e333b','stroke-width':1});
  var l=txt(svg,x+10,y+12,label,10,'#8a929c',{'text-anchor':'start','letter-spacing':'1.5'});
  var v=txt(svg,x+w-10,y+h-20,'---',size,color,{'text-anchor':'end','font-family':'Consolas,Menlo,monospace'});return [l,v];}
var cQ=cell(6,6,150,62,'FUEL GAL',26,'#fff'),cF=cell(164,6,150,62,'FLOW GPH',26,'#fff');
var cE=cell(6,74,308,70,'ENDURANCE',40,'#3be06a');
// Endurance bar with a reserve line; hours and reserve come from the gauge settings.
var bx=6,by=150,bw=308,bh=16;
mk(svg,'rect',{x:bx,y:by,width:bw,height:bh,rx:3,fill:'#16191d',stroke:'#2e333b'});
var bf=mk(svg,'rect',{x:bx+1,y:by+2,width:0,height:bh-4,rx:2,fill:'#3be06a'});
var RES=S('reserve',45)/60,BH=Math.max(1,S('barHours',6)),hs=BH<=8?1:BH<=16?2:4;
if(RES>0&&RES<BH){var rx=bx+RES/BH*bw;mk(svg,'line',{x1:rx,y1:by-3,x2:rx,y2:by+bh+3,stroke:'#ff2a2a','stroke-width':2});}
for(var h=hs;h<BH;h+=hs){var x=bx+h/BH*bw;mk(svg,'line',{x1:x,y1:by+bh,x2:x,y2:by+bh+4,stroke:'#6c747e','stroke-width':1});txt(svg,x,by+bh+11,h+'H',8,'#6c747e');}
var cR=cell(6,184,150,50,'RANGE NM',22,'#fff'),cG=cell(164,184,150,50,'GS KT',22,'#fff');
var Q=null,F1=0,F2=0,GS=null,VN=null,VE=null;
function upd(){var f=F1+F2;cF[1].textContent=f>0?(f<100?f.toFixed(1):Math.round(f)):'0';
  if(VN!=null&&VE!=null)GS=Math.sqrt(VN*VN+VE*VE)*MS_KT;
  if(GS!=null)cG[1].textContent=Math.round(GS);
  if(Q==null)return;cQ[1].textContent=Q<100?Q.toFixed(1):Math.round(Q);
  if(f<=0.01){cE[1].textContent='---';cR[1].textContent='---';bf.setAttribute('width',0);return;}
  var hrs=Q/f,m=Math.floor(hrs*60);cE[1].textContent=Math.floor(m/60)+':'+two(m%60);
  var col=hrs<RES?'#ff4a2a':hrs<RES+0.25?'#f4d21c':'#3be06a';cE[1].setAttribute('fill',col);bf.setAttribute('fill',col);
  bf.setAttribute('width',(Math.min(1,hrs/BH)*(bw-2)).toFixed(1));
  cR[1].textContent=GS!=null&&GS>20?Math.round(GS*hrs):'---';}
window.setFipFcQty=function(v){v=+v;if(isFinite(v)){Q=Math.max(0,v);upd();}};
window.setFipFcFlow1=function(v){v=+v;if(isFinite(v)){F1=Math.max(0,v);upd();}};
window.setFipFcFlow2=function(v){v=+v;if(isFinite(v)){F2=Math.max(0,v);upd();}};
window.setFipFcGs=function(v){v=+v;if(isFinite(v)){GS=Math.max(0,v);upd();}};
// DCS: fuel in kilograms, flow in kilograms a second, velocity as a world vector.
function kg(){cQ[0].textContent='FUEL KG';cF[0].textContent='FLOW KG/H';}
window.setFipFcQtyKg=function(v){v=+v;if(isFinite(v)){kg();Q=Math.max(0,v);upd();}};
window.setFipFcFlow1Ps=function(v){v=+v;if(isFinite(v)){kg();F1=Math.max(0,v*3600);upd();}};
window.setFipFcFlow2Ps=function(v){v=+v;if(isFinite(v)){kg();F2=Math.max(0,v*3600);upd();}};
window.setFipFcVelN=function(v){v=+v;if(isFinite(v)){VN=v;upd();}};
window.setFipFcVelE=function(v){v=+v;if(isFinite(v)){VE=v;upd();}};
");

    #endregion
}
