namespace HangarControl.Services.TouchPanel;

// The live gauges for the flight instruments page. Round instruments: a case and a glass face that fills the
// touch panel, white or grey scales, amber and cyan pointers and readouts. They are drawn by script.
public static partial class GaugeLibraryStore
{
    // Artificial horizon. The whole attitude group pitches and rolls inside a round case, the sky
    // and ground sit on a group that slides for pitch and turns for roll.
    private static string FipAiHtml() => FipGaugeHtml("fipAi", @"var svg=document.getElementById('fipAi');var cx=160,cy=120,R=110,ppd=3.1;
var defs=roundCase(svg,cx,cy,R,'Ai');
var clip=mk(defs,'clipPath',{id:'aiClip'});mk(clip,'circle',{cx:cx,cy:cy,r:R-14});
var sky=mk(defs,'linearGradient',{id:'aiSky',x1:0,y1:0,x2:0,y2:1});mk(sky,'stop',{offset:'0%','stop-color':'#0a3d8f'});mk(sky,'stop',{offset:'100%','stop-color':'#3d8be0'});
var gnd=mk(defs,'linearGradient',{id:'aiGnd',x1:0,y1:0,x2:0,y2:1});mk(gnd,'stop',{offset:'0%','stop-color':'#7a4a1c'});mk(gnd,'stop',{offset:'100%','stop-color':'#3d2209'});
var face=mk(svg,'g',{'clip-path':'url(#aiClip)'});
var roll=mk(face,'g',{});var pitch=mk(roll,'g',{});
mk(pitch,'rect',{x:cx-300,y:cy-600,width:600,height:600,fill:'url(#aiSky)'});
mk(pitch,'rect',{x:cx-300,y:cy,width:600,height:600,fill:'url(#aiGnd)'});
mk(pitch,'line',{x1:cx-300,y1:cy,x2:cx+300,y2:cy,stroke:'#fff','stroke-width':2});
for(var d=-30;d<=30;d+=5){if(d===0)continue;var y=cy-d*ppd,w=d%10===0?36:18;
  mk(pitch,'line',{x1:cx-w/2,y1:y,x2:cx+w/2,y2:y,stroke:'#fff','stroke-width':d%10===0?2:1.4});
  if(d%10===0){txt(pitch,cx-w/2-11,y,Math.abs(d),11,'#fff');txt(pitch,cx+w/2+11,y,Math.abs(d),11,'#fff');}}
// Roll pointer rides on the ball, the scale is fixed on the case.
mk(roll,'path',{d:'M'+cx+' '+(cy-R+15)+' l-7 12 l14 0 Z',fill:'#ff8a00'});
var ring=R-14;
[-60,-45,-30,-20,-10,10,20,30,45,60].forEach(function(b){var big=Math.abs(b)===30||Math.abs(b)===60;tick(svg,cx,cy,b,ring,ring+(big?12:7),'#fff',big?2.6:1.8);});
mk(svg,'path',{d:'M'+cx+' '+(cy-ring)+' l-7 -11 l14 0 Z',fill:'#fff'});
[-45,45].forEach(function(b){var p=pol(cx,cy,b,ring+6);mk(svg,'path',{d:'M'+(p[0]-4)+' '+(p[1]-3)+' l8 0 l-4 7 Z',fill:'#fff',transform:'rotate('+b+','+p[0]+','+p[1]+')'});});
// Fixed airplane
mk(svg,'path',{d:'M'+(cx-62)+' '+cy+' L'+(cx-24)+' '+cy+' L'+(cx-14)+' '+(cy+9)+' L'+cx+' '+(cy+2)+' L'+(cx+14)+' '+(cy+9)+' L'+(cx+24)+' '+cy+' L'+(cx+62)+' '+cy,fill:'none',stroke:'#111','stroke-width':7,'stroke-linejoin':'round','stroke-linecap':'round'});
mk(svg,'path',{d:'M'+(cx-62)+' '+cy+' L'+(cx-24)+' '+cy+' L'+(cx-14)+' '+(cy+9)+' L'+cx+' '+(cy+2)+' L'+(cx+14)+' '+(cy+9)+' L'+(cx+24)+' '+cy+' L'+(cx+62)+' '+cy,fill:'none',stroke:'#ffb400','stroke-width':4,'stroke-linejoin':'round','stroke-linecap':'round'});
mk(svg,'circle',{cx:cx,cy:cy,r:3.5,fill:'#ffb400',stroke:'#111','stroke-width':1});
glass(svg,cx,cy,R,'Ai',defs);
var pd=readout(svg,6,8,58,'PITCH','#fff');var bd=readout(svg,256,8,58,'BANK','#fff');
var p=0,b=0;
function draw(){roll.setAttribute('transform','rotate('+b.toFixed(2)+','+cx+','+cy+')');pitch.setAttribute('transform','translate(0,'+(-p*ppd).toFixed(2)+')');}
var sp=smooth(function(v){p=Math.max(-40,Math.min(40,v));draw();},0);
var sb=smooth(function(v){b=v;draw();},0);
// Sim convention: pitch is positive nose down, bank is positive left wing down.
window.setFipAiPitch=function(v){v=+v;if(!isFinite(v))return;v=sdeg(v);sp(v);pd.textContent=(v<=0?'+':'-')+Math.abs(Math.round(v));};
window.setFipAiBank=function(v){v=+v;if(!isFinite(v))return;v=sdeg(v);sb(v);bd.textContent=Math.abs(Math.round(v))+(Math.round(v)>0?'L':Math.round(v)<0?'R':'');};
");

    // Altimeter with hundreds, thousands and ten thousands pointers and a Kollsman window.
    private static string FipAltHtml() => FipGaugeHtml("fipAlt", @"var svg=document.getElementById('fipAlt');var cx=160,cy=120,R=110;
var defs=roundCase(svg,cx,cy,R,'Alt');
for(var i=0;i<50;i++){var maj=i%5===0;tick(svg,cx,cy,i*7.2,R-(maj?20:11),R-1,maj?'#fff':'#aab',maj?2.6:1.3);}
for(var n=0;n<10;n++){var q=pol(cx,cy,n*36,R-36);txt(svg,q[0],q[1],n,22,'#fff');}
// Kollsman window at 3 o'clock
mk(svg,'rect',{x:cx+44,y:cy-11,width:46,height:22,rx:3,fill:'#050607',stroke:'#3a3f47','stroke-width':1});
var kw=txt(svg,cx+67,cy,'29.92',13,'#fff',{'font-family':'Consolas,Menlo,monospace'});
txt(svg,cx,cy-40,'ALT',11,'#c8cdd3',{'letter-spacing':'2'});txt(svg,cx,cy+44,'100 FEET',9,'#8a929c',{'letter-spacing':'1'});
var p10k=mk(svg,'g',{});mk(p10k,'line',{x1:cx,y1:cy,x2:cx,y2:cy-R+12,stroke:'#ddd','stroke-width':1.6});mk(p10k,'path',{d:'M'+cx+' '+(cy-R+4)+' l-6 12 l12 0 Z',fill:'#ddd'});
var p1k=mk(svg,'g',{});mk(p1k,'path',{d:'M'+(cx-7)+' '+(cy+8)+' L'+(cx-6)+' '+(cy-48)+' L'+cx+' '+(cy-62)+' L'+(cx+6)+' '+(cy-48)+' L'+(cx+7)+' '+(cy+8)+' Z',fill:'#f4f4f4',stroke:'#222','stroke-width':0.8});
var p100=mk(svg,'g',{});mk(p100,'path',{d:'M'+(cx-3.5)+' '+(cy+18)+' L'+(cx-2.5)+' '+(cy-R+20)+' L'+cx+' '+(cy-R+8)+' L'+(cx+2.5)+' '+(cy-R+20)+' L'+(cx+3.5)+' '+(cy+18)+' Z',fill:'#f4f4f4',stroke:'#222','stroke-width':0.8});
mk(svg,'circle',{cx:cx,cy:cy,r:9,fill:'#202328',stroke:'#555','stroke-width':1});
glass(svg,cx,cy,R,'Alt',defs);
var ad=readout(svg,4,8,66,'ALT FT','#fff');var bdg=readout(svg,252,8,64,'BARO','#5fd3ff');
function rot(g,a){g.setAttribute('transform','rotate('+a.toFixed(2)+','+cx+','+cy+')');}
var show=smooth(function(v){rot(p100,(v%1000)/1000*360);rot(p1k,(v%10000)/10000*360);rot(p10k,(v%100000)/100000*360);},0,0,3000);
window.setFipAlt=function(v){v=+v;if(!isFinite(v))return;show(v);ad.textContent=Math.round(v).toLocaleString('en-US');};
window.setFipBaro=function(v){v=+v;if(!isFinite(v))return;if(v>100)v=v*0.02953;var s=v.toFixed(2);kw.textContent=s;bdg.textContent=s;};
");

    // Turn coordinator, wings level and 20 degree marks each way, with a slip ball.
    private static string FipTcHtml() => FipGaugeHtml("fipTc", @"var svg=document.getElementById('fipTc');var cx=160,cy=120,R=110;
var defs=roundCase(svg,cx,cy,R,'Tc');
// Standard rate marks: wings level and 20 degrees each way
[-90,90].forEach(function(a){tick(svg,cx,cy,a,R-16,R-2,'#fff',3);});
[-110,110].forEach(function(a){tick(svg,cx,cy,a,R-16,R-2,'#fff',3);});
txt(svg,cx-R+30,cy+42,'L',18,'#fff');txt(svg,cx+R-30,cy+42,'R',18,'#fff');
txt(svg,cx,cy-56,'TURN COORDINATOR',10,'#c8cdd3',{'letter-spacing':'1.2'});
txt(svg,cx,cy+90,'2 MIN',10,'#8a929c',{'letter-spacing':'1'});
// Ball tube
var ty=cy+56,tw=88;
mk(svg,'path',{d:'M'+(cx-tw/2)+' '+(ty-6)+' Q'+cx+' '+(ty+14)+' '+(cx+tw/2)+' '+(ty-6),fill:'none',stroke:'#e9e2c8','stroke-width':20,'stroke-linecap':'round',opacity:0.9});
mk(svg,'line',{x1:cx-12,y1:ty-8,x2:cx-12,y2:ty+12,stroke:'#111','stroke-width':1.6});mk(svg,'line',{x1:cx+12,y1:ty-8,x2:cx+12,y2:ty+12,stroke:'#111','stroke-width':1.6});
var ball=mk(svg,'circle',{cx:cx,cy:ty+4,r:8,fill:'#111'});
var plane=mk(svg,'g',{});
mk(plane,'rect',{x:cx-R+22,y:cy-3,width:2*(R-22),height:6,rx:3,fill:'#f4f4f4'});
mk(plane,'circle',{cx:cx,cy:cy,r:11,fill:'#f4f4f4'});
mk(plane,'rect',{x:cx-3,y:cy-24,width:6,height:16,rx:2,fill:'#f4f4f4'});
mk(plane,'rect',{x:cx-20,y:cy+10,width:40,height:5,rx:2,fill:'#f4f4f4'});
glass(svg,cx,cy,R,'Tc',defs);
var td=readout(svg,6,8,58,'RATE','#fff');
var st=smooth(function(a){plane.setAttribute('transform','rotate('+a.toFixed(2)+','+cx+','+cy+')');},0);
var sb=smooth(function(x){var t=x/(tw/2);ball.setAttribute('cx',(cx+x).toFixed(2));ball.setAttribute('cy',(ty+4-12*t*t).toFixed(2));},0);
// Rate in radians per second, positive right. 3 degrees a second (standard rate) puts the wing on the mark.
window.setFipTurn=function(v){v=+v;if(!isFinite(v))return;var dps=v*180/Math.PI;st(Math.max(-40,Math.min(40,dps/3*20)));td.textContent=Math.abs(dps).toFixed(1)+(dps>0.05?'R':dps<-0.05?'L':'');};
window.setFipSlip=function(v){v=+v;if(!isFinite(v))return;sb(ballPos(v)*(tw/2-8));};
");

    // Heading indicator, magnetic compass card with a cyan heading bug.
    private static string FipHdgHtml() => FipGaugeHtml("fipHdg", @"var svg=document.getElementById('fipHdg');var cx=160,cy=120,R=110;
var defs=roundCase(svg,cx,cy,R,'Hdg');
var card=mk(svg,'g',{});
for(var d=0;d<360;d+=5){var maj=d%10===0;tick(card,cx,cy,d,R-(maj?18:10),R-2,'#fff',maj?2.2:1.2);}
var lbl={0:'N',90:'E',180:'S',270:'W'};
for(var d=0;d<360;d+=30){var p=pol(cx,cy,d,R-32);txt(card,p[0],p[1],lbl[d]||(d/10),lbl[d]?22:17,lbl[d]?'#ffb400':'#fff',{transform:'rotate('+d+','+p[0]+','+p[1]+')'});}
var bug=mk(svg,'g',{});mk(bug,'path',{d:'M'+(cx-11)+' '+(cy-R+1)+' L'+(cx-11)+' '+(cy-R+11)+' L'+(cx-4)+' '+(cy-R+11)+' L'+cx+' '+(cy-R+5)+' L'+(cx+4)+' '+(cy-R+11)+' L'+(cx+11)+' '+(cy-R+11)+' L'+(cx+11)+' '+(cy-R+1)+' Z',fill:'#00c8ff',stroke:'#003347','stroke-width':0.8});
// Lubber marks and the airplane
mk(svg,'path',{d:'M'+cx+' '+(cy-R+20)+' l-7 -14 l14 0 Z',fill:'#ff8a00'});
[45,135,225,315].forEach(function(a){tick(svg,cx,cy,a,R-2,R+5,'#fff',2.5);});
mk(svg,'path',{d:'M'+cx+' '+(cy-36)+' L'+(cx+4)+' '+(cy-14)+' L'+(cx+30)+' '+(cy+2)+' L'+(cx+30)+' '+(cy+8)+' L'+(cx+4)+' '+(cy+4)+' L'+(cx+3)+' '+(cy+22)+' L'+(cx+12)+' '+(cy+30)+' L'+(cx+12)+' '+(cy+34)+' L'+cx+' '+(cy+31)+' L'+(cx-12)+' '+(cy+34)+' L'+(cx-12)+' '+(cy+30)+' L'+(cx-3)+' '+(cy+22)+' L'+(cx-4)+' '+(cy+4)+' L'+(cx-30)+' '+(cy+8)+' L'+(cx-30)+' '+(cy+2)+' L'+(cx-4)+' '+(cy-14)+' Z',fill:'#ffb400',stroke:'#111','stroke-width':1.2});
glass(svg,cx,cy,R,'Hdg',defs);
var hd=readout(svg,6,8,58,'HDG','#fff');var bd=readout(svg,256,8,58,'BUG','#00c8ff');
var h=0,bv=0;function place(){card.setAttribute('transform','rotate('+(-h).toFixed(2)+','+cx+','+cy+')');bug.setAttribute('transform','rotate('+(bv-h).toFixed(2)+','+cx+','+cy+')');}
var sh=smooth(function(v){h=v;place();},0,360);var sbg=smooth(function(v){bv=v;place();},0,360);
function fmt(v){var n=Math.round(((v%360)+360)%360);if(n===0)n=360;return ('00'+n).slice(-3);}
window.setFipHdg=function(v){v=+v;if(!isFinite(v))return;sh(((v%360)+360)%360);hd.textContent=fmt(v);};
window.setFipHdgBug=function(v){v=+v;if(!isFinite(v))return;sbg(((v%360)+360)%360);bd.textContent=fmt(v);};
");

    // Vertical speed, +/-2000 ft/min over a 344 degree sweep.
    private static string FipVsiHtml() => FipGaugeHtml("fipVsi", @"var svg=document.getElementById('fipVsi');var cx=160,cy=120,R=110;
var defs=roundCase(svg,cx,cy,R,'Vsi');
function a(v){v=Math.max(-2000,Math.min(2000,v));return -90+v/2000*172;}
for(var v=-2000;v<=2000;v+=100){var maj=v%500===0;tick(svg,cx,cy,a(v),R-(maj?20:11),R-1,maj?'#fff':'#aab',maj?2.6:1.3);}
[-2000,-1500,-1000,-500,0,500,1000,1500,2000].forEach(function(v){var p=pol(cx,cy,a(v),R-36);txt(svg,p[0],p[1],Math.abs(v/100),19,'#fff');});
txt(svg,cx-44,cy-24,'UP',12,'#c8cdd3');txt(svg,cx-44,cy+24,'DN',12,'#c8cdd3');
txt(svg,cx+6,cy+32,'VERTICAL SPEED',9,'#c8cdd3',{'letter-spacing':'1'});txt(svg,cx+6,cy+46,'100 FT PER MIN',9,'#8a929c',{'letter-spacing':'1'});
var nd=mk(svg,'g',{});mk(nd,'path',{d:'M'+(cx-5)+' '+(cy+18)+' L'+(cx-3)+' '+(cy-R+20)+' L'+cx+' '+(cy-R+8)+' L'+(cx+3)+' '+(cy-R+20)+' L'+(cx+5)+' '+(cy+18)+' Z',fill:'#f4f4f4',stroke:'#222','stroke-width':0.8});
mk(svg,'circle',{cx:cx,cy:cy,r:10,fill:'#202328',stroke:'#555','stroke-width':1});
glass(svg,cx,cy,R,'Vsi',defs);
var vd=readout(svg,4,8,66,'FPM','#fff');
var show=smooth(function(v){nd.setAttribute('transform','rotate('+a(v).toFixed(2)+','+cx+','+cy+')');},0);
window.setFipVsi=function(v){v=+v;if(!isFinite(v))return;show(v);var r=Math.round(v/10)*10;vd.textContent=(r>0?'+':'')+r;};
");

    // Electronic flight display, wide format. An artificial horizon with roll scale and slip bar at the top,
    // speed and altitude tapes at the sides and a heading strip at the bottom.
    private static string FipEfisHtml() => FipGaugeHtml("fipEfis", @"var svg=document.getElementById('fipEfis');var cx=160,cy=108,ppd=4.2;
var defs=mk(svg,'defs',{});
mk(svg,'rect',{x:0,y:0,width:320,height:240,fill:'#000'});
var sky=mk(defs,'linearGradient',{id:'efSky',x1:0,y1:0,x2:0,y2:1});mk(sky,'stop',{offset:'0%','stop-color':'#063f9c'});mk(sky,'stop',{offset:'100%','stop-color':'#3c8fe8'});
var gnd=mk(defs,'linearGradient',{id:'efGnd',x1:0,y1:0,x2:0,y2:1});mk(gnd,'stop',{offset:'0%','stop-color':'#8a5320'});mk(gnd,'stop',{offset:'100%','stop-color':'#4a2a0b'});
var clip=mk(defs,'clipPath',{id:'efClip'});mk(clip,'rect',{x:0,y:0,width:320,height:216});
var face=mk(svg,'g',{'clip-path':'url(#efClip)'});
var roll=mk(face,'g',{});var pitch=mk(roll,'g',{});
mk(pitch,'rect',{x:-300,y:cy-700,width:920,height:700,fill:'url(#efSky)'});
mk(pitch,'rect',{x:-300,y:cy,width:920,height:700,fill:'url(#efGnd)'});
mk(pitch,'line',{x1:-300,y1:cy,x2:620,y2:cy,stroke:'#fff','stroke-width':1.6});
for(var d=-60;d<=60;d+=2.5){if(d===0)continue;var y=cy-d*ppd,w=d%10===0?44:d%5===0?24:10;
  mk(pitch,'line',{x1:cx-w/2,y1:y,x2:cx+w/2,y2:y,stroke:'#fff','stroke-width':d%10===0?1.8:1.2});
  if(d%10===0){txt(pitch,cx-w/2-11,y,Math.abs(d),10,'#fff');txt(pitch,cx+w/2+11,y,Math.abs(d),10,'#fff');}}
// Roll scale at the top, pointer and slip bar move with the horizon
var rr=78;
var rs=mk(svg,'g',{});
mk(rs,'path',{d:arc(cx,cy,rr,-60,60),fill:'none',stroke:'#fff','stroke-width':1.6});
[-60,-45,-30,-20,-10,10,20,30,45,60].forEach(function(b){var big=Math.abs(b)===30||Math.abs(b)===60;tick(rs,cx,cy,b,rr,rr+(big?11:7),'#fff',big?2.2:1.6);});
mk(rs,'path',{d:'M'+cx+' '+(cy-rr)+' l-6 -10 l12 0 Z',fill:'#fff'});
var ptr=mk(roll,'g',{});
mk(ptr,'path',{d:'M'+cx+' '+(cy-rr+2)+' l-7 11 l14 0 Z',fill:'#fff',stroke:'#000','stroke-width':0.6});
var slip=mk(ptr,'rect',{x:cx-8,y:cy-rr+15,width:16,height:4,fill:'#fff',stroke:'#000','stroke-width':0.6});
// Fixed airplane symbol
mk(svg,'path',{d:'M'+cx+' '+cy+' L'+(cx-46)+' '+(cy+20)+' L'+(cx-30)+' '+(cy+20)+' Z M'+cx+' '+cy+' L'+(cx+46)+' '+(cy+20)+' L'+(cx+30)+' '+(cy+20)+' Z',fill:'#ffd400',stroke:'#000','stroke-width':1});
mk(svg,'rect',{x:cx-90,y:cy-2,width:22,height:5,fill:'#ffd400',stroke:'#000','stroke-width':1});
mk(svg,'rect',{x:cx+68,y:cy-2,width:22,height:5,fill:'#ffd400',stroke:'#000','stroke-width':1});
// ---- Speed tape (left) ----
var tW=54,tTop=18,tBot=200;
var tc=mk(defs,'clipPath',{id:'efTape'});mk(tc,'rect',{x:0,y:tTop,width:320,height:tBot-tTop});
mk(svg,'rect',{x:0,y:tTop,width:tW,height:tBot-tTop,fill:'rgba(30,34,40,0.72)'});
mk(svg,'rect',{x:320-tW-4,y:tTop,width:tW+4,height:tBot-tTop,fill:'rgba(30,34,40,0.72)'});
var spdG=mk(svg,'g',{'clip-path':'url(#efTape)'});
var altG=mk(svg,'g',{'clip-path':'url(#efTape)'});
var pps=2.6,ppa=0.48;
function drawSpd(v){while(spdG.firstChild)spdG.removeChild(spdG.firstChild);
  var lo=Math.floor((v-40)/5)*5,hi=v+40;
  [[48,129,'#1fc64a'],[129,163,'#f4d21c'],[163,260,'#ff2a2a'],[40,85,'#f2f2f2']].forEach(function(b,i){var y1=cy-(Math.min(b[1],hi)-v)*pps,y2=cy-(Math.max(b[0],lo)-v)*pps;if(y2>y1)mk(spdG,'rect',{x:tW-(i===3?9:5),y:y1,width:4,height:y2-y1,fill:b[2]});});
  for(var s=lo;s<=hi;s+=5){if(s<0)continue;var y=cy-(s-v)*pps;mk(spdG,'line',{x1:tW-(s%10===0?12:7),y1:y,x2:tW,y2:y,stroke:'#fff','stroke-width':1.3});
    if(s%20===0)txt(spdG,22,y,s,13,'#fff');}}
function drawAlt(v){while(altG.firstChild)altG.removeChild(altG.firstChild);
  var x0=320-tW-4,lo=Math.floor((v-220)/20)*20,hi=v+220;
  for(var a=lo;a<=hi;a+=20){var y=cy-(a-v)*ppa;mk(altG,'line',{x1:x0,y1:y,x2:x0+(a%100===0?12:6),y2:y,stroke:'#fff','stroke-width':1.3});
    if(a%100===0)txt(altG,x0+34,y,a,12,'#fff');}}
// Readout boxes
mk(svg,'path',{d:'M0 '+(cy-14)+' L'+(tW-2)+' '+(cy-14)+' L'+(tW-2)+' '+(cy-6)+' L'+(tW+6)+' '+cy+' L'+(tW-2)+' '+(cy+6)+' L'+(tW-2)+' '+(cy+14)+' L0 '+(cy+14)+' Z',fill:'#000',stroke:'#fff','stroke-width':1.2});
var spdT=txt(svg,tW/2-2,cy,'0',17,'#fff',{'font-family':'Consolas,Menlo,monospace'});
var ax=320-tW-4;
mk(svg,'path',{d:'M320 '+(cy-14)+' L'+(ax+4)+' '+(cy-14)+' L'+(ax+4)+' '+(cy-6)+' L'+(ax-4)+' '+cy+' L'+(ax+4)+' '+(cy+6)+' L'+(ax+4)+' '+(cy+14)+' L320 '+(cy+14)+' Z',fill:'#000',stroke:'#fff','stroke-width':1.2});
var altT=txt(svg,ax+31,cy,'0',15,'#fff',{'font-family':'Consolas,Menlo,monospace'});
// Labels above and below the tapes
mk(svg,'rect',{x:0,y:0,width:320,height:tTop,fill:'#000'});
txt(svg,tW/2,9,'KT',10,'#8a929c');
var baroT=txt(svg,320-tW/2-2,9,'29.92IN',11,'#5fd3ff',{'font-family':'Consolas,Menlo,monospace'});
var bugT=txt(svg,cx,9,'HDG ---',11,'#00c8ff',{'font-family':'Consolas,Menlo,monospace'});
var vsBg=mk(svg,'rect',{x:320-tW-4,y:tBot,width:tW+4,height:16,fill:'#000',opacity:0});
var vsT=txt(svg,320-tW/2-2,tBot+8,'',11,'#fff',{'font-family':'Consolas,Menlo,monospace'});
// ---- Heading strip (bottom) ----
var hTop=216;
mk(svg,'rect',{x:0,y:hTop,width:320,height:24,fill:'#14171b'});
mk(svg,'line',{x1:0,y1:hTop,x2:320,y2:hTop,stroke:'#3a3f47','stroke-width':1});
var hdgG=mk(svg,'g',{});var pph=3.4;
var hdgBox=mk(svg,'rect',{x:cx-22,y:hTop-1,width:44,height:25,fill:'#000',stroke:'#fff','stroke-width':1.2});
var hdgT=txt(svg,cx,hTop+12,'360',15,'#fff',{'font-family':'Consolas,Menlo,monospace'});
var H=0,B=0;
function drawHdg(){while(hdgG.firstChild)hdgG.removeChild(hdgG.firstChild);
  var c={0:'N',90:'E',180:'S',270:'W'};
  for(var d=Math.floor((H-50)/5)*5;d<=H+50;d+=5){var x=cx+(d-H)*pph;var n=((d%360)+360)%360;
    mk(hdgG,'line',{x1:x,y1:hTop,x2:x,y2:hTop+(n%10===0?7:4),stroke:'#fff','stroke-width':1.2});
    if(n%30===0)txt(hdgG,x,hTop+15,c[n]||(n/10),11,c[n]?'#ffb400':'#fff');}
  var db=((B-H)%360+540)%360-180;var bx=cx+db*pph;bx=Math.max(4,Math.min(316,bx));
  mk(hdgG,'path',{d:'M'+(bx-7)+' '+hTop+' L'+(bx-7)+' '+(hTop+6)+' L'+bx+' '+(hTop+2)+' L'+(bx+7)+' '+(hTop+6)+' L'+(bx+7)+' '+hTop+' Z',fill:'#00c8ff'});}
var P=0,R=0;function att(){roll.setAttribute('transform','rotate('+R.toFixed(2)+','+cx+','+cy+')');pitch.setAttribute('transform','translate(0,'+(-P*ppd).toFixed(2)+')');}
var sP=smooth(function(v){P=Math.max(-60,Math.min(60,v));att();},0);
var sR=smooth(function(v){R=v;att();},0);
var sS=smooth(function(v){drawSpd(Math.max(0,v));},0,0,150);
var sA=smooth(function(v){drawAlt(v);},0,0,3000);
var sH=smooth(function(v){H=v;drawHdg();},0,360);
var sB=smooth(function(v){B=v;drawHdg();},0,360);
var sL=smooth(function(x){slip.setAttribute('x',(cx-8+x).toFixed(2));},0);
function three(v){var n=Math.round(((v%360)+360)%360);if(n===0)n=360;return ('00'+n).slice(-3);}
// Sim convention: pitch is positive nose down, bank is positive left wing down.
window.setFipEfPitch=function(v){v=+v;if(isFinite(v))sP(sdeg(v));};
window.setFipEfBank=function(v){v=+v;if(isFinite(v))sR(sdeg(v));};
window.setFipEfIas=function(v){v=+v;if(!isFinite(v))return;sS(v);spdT.textContent=Math.max(0,Math.round(v));};
window.setFipEfAlt=function(v){v=+v;if(!isFinite(v))return;sA(v);altT.textContent=Math.round(v/10)*10;};
window.setFipEfHdg=function(v){v=+v;if(!isFinite(v))return;sH(((v%360)+360)%360);hdgT.textContent=three(v);};
window.setFipEfBug=function(v){v=+v;if(!isFinite(v))return;sB(((v%360)+360)%360);bugT.textContent='HDG '+three(v);};
window.setFipEfBaro=function(v){v=+v;if(!isFinite(v))return;if(v>100)v=v*0.02953;baroT.textContent=v.toFixed(2)+'IN';};
window.setFipEfVs=function(v){v=+v;if(!isFinite(v))return;var r=Math.round(v/50)*50;vsT.textContent=r===0?'':(r>0?'↑':'↓')+Math.abs(r);vsBg.setAttribute('opacity',r===0?0:0.85);};
window.setFipEfSlip=function(v){v=+v;if(isFinite(v))sL(ballPos(v)*14);};
");
}
