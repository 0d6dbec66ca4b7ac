namespace HangarControl.Services.TouchPanel
{
    public static partial class GaugeLibraryStore
    {
        // More instruments drawn by script. They use the same shared pieces as the other gauges
        // (the instrument case, the glass, the needles, the readouts, the smoothing).

        // The directional gyro: a compass card that slides sideways behind a wide window and is
        // redrawn around the current heading as it changes.
        static string FipWbDgHtml() => FipMoreHtml("fipWbDg", @"var svg=document.getElementById('fipWbDg');
var defs=mk(svg,'defs',{});
mk(svg,'rect',{x:0,y:0,width:320,height:240,fill:'#000'});
var pl=mk(defs,'linearGradient',{id:'dgPl',x1:0,y1:0,x2:0,y2:1});mk(pl,'stop',{offset:'0%','stop-color':'#2c2f35'});mk(pl,'stop',{offset:'100%','stop-color':'#121418'});
mk(svg,'rect',{x:6,y:6,width:308,height:228,rx:22,fill:'url(#dgPl)',stroke:'#000','stroke-width':2});
[[26,26],[294,26],[26,214],[294,214]].forEach(function(s,i){mk(svg,'circle',{cx:s[0],cy:s[1],r:6.5,fill:'#2b2e34',stroke:'#0b0c0f','stroke-width':1.2});
  mk(svg,'line',{x1:s[0]-4.5,y1:s[1],x2:s[0]+4.5,y2:s[1],stroke:'#0b0c0f','stroke-width':1.8,transform:'rotate('+(30+i*35)+','+s[0]+','+s[1]+')'});});
txt(svg,160,36,'DIRECTIONAL GYRO',11,WB,{'letter-spacing':'2'});
// The card is a drum seen through a window; it slides sideways as the heading changes.
var wx=24,wy=56,ww=272,wh=96,mid=160,ppd=3.2;
var wc=mk(defs,'clipPath',{id:'dgWin'});mk(wc,'rect',{x:wx,y:wy,width:ww,height:wh,rx:6});
var dr=mk(defs,'linearGradient',{id:'dgDr',x1:0,y1:0,x2:1,y2:0});
[['0%',0.92],['22%',0],['78%',0],['100%',0.92]].forEach(function(s){mk(dr,'stop',{offset:s[0],'stop-color':'#000','stop-opacity':s[1]});});
var dv=mk(defs,'linearGradient',{id:'dgDv',x1:0,y1:0,x2:0,y2:1});
[['0%',0.55],['30%',0],['70%',0],['100%',0.55]].forEach(function(s){mk(dv,'stop',{offset:s[0],'stop-color':'#000','stop-opacity':s[1]});});
var win=mk(svg,'g',{'clip-path':'url(#dgWin)'});
mk(win,'rect',{x:wx,y:wy,width:ww,height:wh,fill:'#0d0e10'});
var card=mk(win,'g',{});
mk(win,'rect',{x:wx,y:wy,width:ww,height:wh,fill:'url(#dgDr)'});
mk(win,'rect',{x:wx,y:wy,width:ww,height:wh,fill:'url(#dgDv)'});
mk(svg,'rect',{x:wx,y:wy,width:ww,height:wh,rx:6,fill:'none',stroke:'#050607','stroke-width':3});
// Lubber line
mk(svg,'line',{x1:mid,y1:wy-2,x2:mid,y2:wy+wh+2,stroke:'#f0a020','stroke-width':2.5});
mk(svg,'path',{d:'M'+mid+' '+(wy+1)+' l-7 -11 l14 0 Z',fill:'#f0a020'});
mk(svg,'path',{d:'M'+mid+' '+(wy+wh-1)+' l-7 11 l14 0 Z',fill:'#f0a020'});
var H=0,lbl={0:'N',90:'E',180:'S',270:'W'};
function drawCard(){while(card.firstChild)card.removeChild(card.firstChild);
  for(var d=Math.floor((H-50)/5)*5;d<=H+50;d+=5){var x=mid+(d-H)*ppd,n=norm(d),maj=n%10===0;
    mk(card,'line',{x1:x,y1:wy+wh-6,x2:x,y2:wy+wh-6-(maj?22:12),stroke:maj?WB:WBD,'stroke-width':maj?2.2:1.3});
    if(n%30===0)txt(card,x,wy+34,lbl[n]||(n/10),lbl[n]?26:22,WB);
    else if(n%10===0)txt(card,x,wy+38,n/10,12,WBD);}}
mk(svg,'rect',{x:112,y:166,width:96,height:40,rx:5,fill:'#050607',stroke:'#3a3f47','stroke-width':1.2});
var hd=txt(svg,160,186,'---',26,WB,{'font-family':'Consolas,Menlo,monospace'});
txt(svg,160,220,'HEADING',9,WBD,{'letter-spacing':'2'});
// Caging knob, for looks
mk(svg,'circle',{cx:52,cy:186,r:15,fill:'#1b1d21',stroke:'#3d4047','stroke-width':2});
for(var k=0;k<12;k++){var q1=pol(52,186,k*30,11),q2=pol(52,186,k*30,15);mk(svg,'line',{x1:q1[0],y1:q1[1],x2:q2[0],y2:q2[1],stroke:'#4b4f57','stroke-width':1.4});}
txt(svg,52,212,'CAGE',8,WBD,{'letter-spacing':'1'});
var sh=smooth(function(v){H=v;drawCard();},0,360);
window.setFipWbDg=function(v){v=+v;if(!isFinite(v))return;sh(norm(v));hd.textContent=hdg3(v);};
");

        // The vertical speed indicator on its own dial, with a numeric rate readout.
        static string FipWbVsiHtml() => FipMoreHtml("fipWbVsi", @"var svg=document.getElementById('fipWbVsi');var cx=160,cy=120,R=110;
var defs=wbCase(svg,cx,cy,R,'WbVsi');
// Up to the top rate each way. From 3,000 up the first thousand gets most of the room, like the real ones.
var MAX=S('max',6000),KNEE=MAX>=3000;
function a(v){var s=v<0?-1:1;v=Math.min(MAX,Math.abs(v));return -90+s*(KNEE?(v<=1000?v/1000*58:58+(v-1000)/(MAX-1000)*112):v/MAX*170);}
for(var v=0;v<=MAX;v+=(!KNEE||v<1000?100:500)){var maj=(!KNEE||v<=1000)?v%500===0:v%1000===0;[1,-1].forEach(function(s){if(!v&&s<0)return;tick(svg,cx,cy,a(s*v),R-(maj?20:11),R-1,maj?WB:WBD,maj?2.6:1.3);});}
var marks=[[0,'0'],[500,'.5'],[1000,'1']];
for(var m=KNEE?2000:1500;m<=MAX;m+=KNEE?1000:500)marks.push([m,fmt1(m/1000)+'']);
marks.forEach(function(l){[1,-1].forEach(function(s){if(!l[0]&&s<0)return;var q=pol(cx,cy,a(s*l[0]),R-36);txt(svg,q[0],q[1],l[1],19,WB);});});
txt(svg,cx+40,cy-22,'UP',11,WB,{'letter-spacing':'1'});txt(svg,cx+40,cy+22,'DOWN',11,WB,{'letter-spacing':'1'});
txt(svg,cx,cy+42,'RATE OF CLIMB',9,WB,{'letter-spacing':'1'});
var nd=mk(svg,'g',{});needle(nd,cx,cy,R-8,22,5);hub(svg,cx,cy,10);
glass(svg,cx,cy,R,'WbVsi',defs);
var vd=readout(svg,4,8,66,'FPM',WB);
var show=smooth(function(v){aim(nd,a(v),cx,cy);},0);
window.setFipWbVsi=function(v){v=+v;if(!isFinite(v))return;show(v);var r=Math.round(v/10)*10;vd.textContent=(r>0?'+':'')+r;};
");

        // A single engine's instruments: manifold pressure and RPM dials with their numbers, plus
        // coolant, oil temperature and oil pressure readouts.
        static string FipWbEngHtml() => FipMoreHtml("fipWbEng", @"var svg=document.getElementById('fipWbEng');
mk(svg,'rect',{x:0,y:0,width:320,height:240,fill:'#000'});
// Scales and markings come from the gauge settings; numbering picks a tidy step for the range.
var mLo=S('mpMin',10),mHi=Math.max(mLo+5,S('mpMax',75)),mN=nice((mHi-mLo)/6.5),rHi=S('rpmMax',4500),rN=nice(rHi/9);
var mp=minidial(svg,80,96,70,mLo,mHi,mN/4,mN/2,mN,1,'MANIFOLD','IN HG',[[S('mpGreenFrom',0),S('mpGreenTo',0),'#1fc64a'],[S('mpRed',0),0,'#ff2a2a','tick']],WB);
var rp=minidial(svg,240,96,70,0,rHi,rN/5,rN,rN,100,'TACH','RPM X100',[[S('rpmGreenFrom',0),S('rpmGreenTo',0),'#1fc64a'],[S('rpmRed',0),0,'#ff2a2a','tick']],WB);
var FAH=S('temp',0)===1;function T(c){return Math.round(FAH?c*9/5+32:c);}
var n1=mk(svg,'g',{});needle(n1,80,96,64,12,3.6);hub(svg,80,96,7);
var n2=mk(svg,'g',{});needle(n2,240,96,64,12,3.6);hub(svg,240,96,7);
function box(x,y){mk(svg,'rect',{x:x-23,y:y,width:46,height:20,rx:3,fill:'#050607',stroke:'#3a3f47','stroke-width':1});return txt(svg,x,y+10,'---',13,WB,{'font-family':'Consolas,Menlo,monospace'});}
var mpT=box(80,134),rpT=box(240,134);
var coT=readout(svg,8,190,96,FAH?'COOLANT °F':'COOLANT °C',WB),otT=readout(svg,112,190,96,FAH?'OIL °F':'OIL °C',WB),opT=readout(svg,216,190,96,'OIL PSI',WB);
var sm=smooth(function(v){aim(n1,mp(v),80,96);},mLo);var sr=smooth(function(v){aim(n2,rp(v),240,96);},0);
window.setFipWbEngMp=function(v){v=+v;if(!isFinite(v))return;sm(v);mpT.textContent=v.toFixed(1);};
window.setFipWbEngRpm=function(v){v=+v;if(!isFinite(v))return;sr(v);rpT.textContent=Math.round(v/10)*10;};
window.setFipWbEngCoolant=function(v){v=+v;if(isFinite(v))coT.textContent=T(v);};
window.setFipWbEngOilT=function(v){v=+v;if(isFinite(v))otT.textContent=T(v);};
window.setFipWbEngOilP=function(v){v=+v;if(isFinite(v))opT.textContent=Math.round(v);};
");

        // A helicopter's rotor and engine RPM on one dial, the 60 to 120 percent range spread out
        // at the top, with a torque or manifold pressure bar beside it.
        static string FipHeliRpmHtml() => FipMoreHtml("fipHeliRpm", @"var svg=document.getElementById('fipHeliRpm');var cx=116,cy=120,R=106;
var defs=roundCase(svg,cx,cy,R,'HeliRpm');
// Dual tach: rotor and engine on one dial, 60 to 120 percent spread out at the top where it matters.
function a(v){v=Math.max(0,Math.min(120,v));return v<60?-150+v:-90+(v-60)*4;}
band(svg,cx,cy,R-6,a,S('greenFrom',95),S('greenTo',104),'#1fc64a',9);
band(svg,cx,cy,R-6,a,S('yellowFrom',85),S('yellowTo',95),'#f4d21c',9);
if(S('red',106)>0)tick(svg,cx,cy,a(S('red',106)),R-18,R,'#ff2a2a',4);
for(var v=0;v<=120;v+=(v<60?10:2)){var maj=v%10===0;tick(svg,cx,cy,a(v),R-(maj?18:10),R-1,maj?'#fff':'#aab',maj?2.4:1.2);}
[0,20,40,60,70,80,90,100,110,120].forEach(function(v){var q=pol(cx,cy,a(v),R-34);txt(svg,q[0],q[1],v,v>=60?15:12,'#fff');});
txt(svg,cx,cy+30,'ROTOR / ENGINE',9,'#c8cdd3',{'letter-spacing':'1'});txt(svg,cx,cy+42,'PERCENT RPM',8,'#8a929c',{'letter-spacing':'1'});
var ne=mk(svg,'g',{});needle(ne,cx,cy,R-26,14,4,'#ffb000');
var nr=mk(svg,'g',{});needle(nr,cx,cy,R-8,20,5,'#f4f4f4');
hub(svg,cx,cy,10);glass(svg,cx,cy,R,'HeliRpm',defs);
var rT=readout(svg,240,6,74,'ROTOR %','#fff'),eT=readout(svg,240,50,74,'ENGINE %','#ffb000');
// Torque bar (turbine) or manifold pressure (piston), whichever the binding set sends.
var bx=262,by=114,bw=30,bh=118;
var bl=txt(svg,242,101,'TQ %',11,'#c8cdd3',{'text-anchor':'start','letter-spacing':'1'});
mk(svg,'rect',{x:bx,y:by,width:bw,height:bh,rx:3,fill:'#16191d',stroke:'#2e333b'});
var zones=mk(svg,'g',{});var fill=mk(svg,'rect',{x:bx+5,y:by+bh,width:bw-10,height:0,fill:'#e8e8e8'});
var bT=txt(svg,314,101,'',14,'#fff',{'text-anchor':'end','font-family':'Consolas,Menlo,monospace'});
var lo=0,hi=S('tqMax',120),warn=S('tqCaution',100),lim=S('tqLimit',110);
function zonesFor(){while(zones.firstChild)zones.removeChild(zones.firstChild);
  function y(v){return by+bh-(v-lo)/(hi-lo)*bh;}
  function z(a,b,c){a=Math.max(lo,a);b=Math.min(hi,b);if(b>a)mk(zones,'rect',{x:bx+1,y:y(b),width:3,height:y(a)-y(b),fill:c});}
  z(lo,warn,'#1fc64a');z(warn,lim,'#f4d21c');z(lim,hi,'#ff2a2a');}
zonesFor();
var sbar=smooth(function(v){var t=Math.max(0,Math.min(1,(v-lo)/(hi-lo)));fill.setAttribute('y',(by+bh-t*bh).toFixed(1));fill.setAttribute('height',(t*bh).toFixed(1));fill.setAttribute('fill',v>lim?'#ff4a2a':v>warn?'#f4d21c':'#e8e8e8');},0);
var smr=smooth(function(v){aim(nr,a(v),cx,cy);},0);var sme=smooth(function(v){aim(ne,a(v),cx,cy);},0);
window.setFipHeliNr=function(v){v=+v;if(!isFinite(v))return;smr(v);rT.textContent=v.toFixed(0);};
window.setFipHeliNf=function(v){v=+v;if(!isFinite(v))return;sme(v);eT.textContent=v.toFixed(0);};
window.setFipHeliTq=function(v){v=+v;if(!isFinite(v))return;sbar(v);bT.textContent=Math.round(v);};
var mpMode=false;
window.setFipHeliMp=function(v){v=+v;if(!isFinite(v))return;if(!mpMode){mpMode=true;lo=S('mpMin',10);hi=Math.max(lo+1,S('mpMax',40));warn=S('mpCaution',30);lim=S('mpLimit',34);bl.textContent='MP IN';zonesFor();}sbar(v);bT.textContent=v.toFixed(1);};
");

        // The hover display: a heading tape on top, a dot showing where the helicopter is drifting
        // (nose up) inside rings scaled to the ring setting, a vertical speed bar on the right, and
        // readouts for radar altitude, airspeed, ground speed and drift on the left and vertical
        // speed on the right.
        static string FipHeliHoverHtml() => FipMoreHtml("fipHeliHover", @"var svg=document.getElementById('fipHeliHover');
var defs=mk(svg,'defs',{});
mk(svg,'rect',{x:0,y:0,width:320,height:240,fill:'#000'});
var hx=160,hy=134,hr=86,RING=S('ring',20),VSM=S('vsMax',1000);
// Hover display: the dot is where the helicopter is drifting, nose up. Rings at 5, 10 and 20 knots.
mk(svg,'circle',{cx:hx,cy:hy,r:hr+4,fill:'#0b0d10',stroke:'#2e333b','stroke-width':1.5});
[0.25,0.5,1].forEach(function(f){mk(svg,'circle',{cx:hx,cy:hy,r:f*hr,fill:'none',stroke:f===1?'#5a616b':'#353b44','stroke-width':1.2,'stroke-dasharray':f===1?'':'3 4'});txt(svg,hx+f*hr*0.707+6,hy-f*hr*0.707-6,fmt1(RING*f),9,'#6c747e');});
mk(svg,'line',{x1:hx-hr,y1:hy,x2:hx+hr,y2:hy,stroke:'#353b44','stroke-width':1});mk(svg,'line',{x1:hx,y1:hy-hr,x2:hx,y2:hy+hr,stroke:'#353b44','stroke-width':1});
mk(svg,'path',{d:'M'+hx+' '+(hy-12)+' L'+(hx+9)+' '+(hy+8)+' L'+hx+' '+(hy+3)+' L'+(hx-9)+' '+(hy+8)+' Z',fill:'#ffb400',stroke:'#111','stroke-width':1});
var vec=mk(svg,'line',{x1:hx,y1:hy,x2:hx,y2:hy,stroke:'#3be06a','stroke-width':3,'stroke-linecap':'round'});
var dot=mk(svg,'circle',{cx:hx,cy:hy,r:7,fill:'#3be06a',stroke:'#063','stroke-width':1});
txt(svg,hx,hy+hr-10,'DRIFT KT',8,'#6c747e',{'letter-spacing':'1'});
// Heading tape across the top middle
var tx0=76,tx1=244,tw=tx1-tx0,pph=2.4;
var tc=mk(defs,'clipPath',{id:'hvTape'});mk(tc,'rect',{x:tx0,y:0,width:tw,height:26});
mk(svg,'rect',{x:tx0,y:0,width:tw,height:26,fill:'#14171b'});
var tape=mk(svg,'g',{'clip-path':'url(#hvTape)'});
mk(svg,'rect',{x:hx-21,y:0,width:42,height:24,fill:'#000',stroke:'#fff','stroke-width':1.2});
var hT=txt(svg,hx,12,'---',15,'#fff',{'font-family':'Consolas,Menlo,monospace'});
var H=0,lbl={0:'N',90:'E',180:'S',270:'W'};
function drawTape(){while(tape.firstChild)tape.removeChild(tape.firstChild);
  for(var d=Math.floor((H-40)/5)*5;d<=H+40;d+=5){var x=hx+(d-H)*pph,n=norm(d);
    mk(tape,'line',{x1:x,y1:26,x2:x,y2:26-(n%10===0?7:4),stroke:'#fff','stroke-width':1.2});
    if(n%30===0)txt(tape,x,11,lbl[n]||(n/10),11,lbl[n]?'#ffb400':'#fff');}}
var raT=readout(svg,4,4,68,'RAD ALT','#3be06a');
var iasT=readout(svg,4,62,68,'IAS','#fff');var gsT=readout(svg,4,120,68,'GS','#fff');var drT=readout(svg,4,178,68,'DRIFT','#3be06a');
// Vertical speed bar on the right, plus or minus 1,000 feet a minute
var vsT=readout(svg,248,4,68,'VS FPM','#fff');
var vx=288,vy0=56,vy1=232,vm=(vy0+vy1)/2,vh=(vy1-vy0)/2;
mk(svg,'rect',{x:vx-8,y:vy0,width:16,height:vy1-vy0,rx:3,fill:'#16191d',stroke:'#2e333b'});
[-1,-0.5,0,0.5,1].forEach(function(f){var y=vm-f*vh;mk(svg,'line',{x1:vx-14,y1:y,x2:vx-8,y2:y,stroke:'#aab','stroke-width':1.2});txt(svg,vx-24,y,fmt1(Math.abs(f*VSM/100)),9,'#aab');});
var vbar=mk(svg,'rect',{x:vx-5,y:vm,width:10,height:0,fill:'#3be06a'});
var F=0,Rt=0,TH=null,VN=null,VE=null;
function drift(){var f=F,r=Rt;
  if(VN!=null&&VE!=null&&TH!=null){var h=TH*Math.PI/180;f=(VN*Math.cos(h)+VE*Math.sin(h))*MS_KT;r=(-VN*Math.sin(h)+VE*Math.cos(h))*MS_KT;gsT.textContent=Math.round(Math.sqrt(VN*VN+VE*VE)*MS_KT);}
  var s=Math.sqrt(f*f+r*r),k=s>RING?RING/s:1;var x=hx+r*k/RING*hr,y=hy-f*k/RING*hr;
  dot.setAttribute('cx',x.toFixed(1));dot.setAttribute('cy',y.toFixed(1));vec.setAttribute('x2',x.toFixed(1));vec.setAttribute('y2',y.toFixed(1));
  var c=s>RING?'#ffb400':'#3be06a';dot.setAttribute('fill',c);vec.setAttribute('stroke',c);drT.textContent=s<10?s.toFixed(1):Math.round(s);}
var sH=smooth(function(v){H=v;drawTape();},0,360);
var sV=smooth(function(v){var t=Math.max(-1,Math.min(1,v/VSM));vbar.setAttribute('y',(t>0?vm-t*vh:vm).toFixed(1));vbar.setAttribute('height',(Math.abs(t)*vh).toFixed(1));vbar.setAttribute('fill',v<-VSM/2?'#ffb400':'#3be06a');},0);
window.setFipHvHdg=function(v){v=+v;if(!isFinite(v))return;sH(norm(v));hT.textContent=hdg3(v);};
window.setFipHvRalt=function(v){v=+v;if(!isFinite(v))return;v=Math.max(0,v);raT.textContent=v<100?v.toFixed(0):Math.round(v/10)*10;};
window.setFipHvIas=function(v){v=+v;if(isFinite(v))iasT.textContent=Math.max(0,Math.round(v));};
window.setFipHvVs=function(v){v=+v;if(!isFinite(v))return;sV(v);var r=Math.round(v/10)*10;vsT.textContent=(r>0?'+':'')+r;};
// MSFS: ground velocity along the body axes, feet per second.
window.setFipHvFwd=function(v){v=+v;if(!isFinite(v))return;F=v*FPS_KT;gsT.textContent=Math.round(Math.sqrt(F*F+Rt*Rt));drift();};
window.setFipHvRight=function(v){v=+v;if(!isFinite(v))return;Rt=v*FPS_KT;drift();};
// DCS: world velocity north and east in meters per second, turned to the nose with the true heading.
window.setFipHvTrue=function(v){v=+v;if(!isFinite(v))return;TH=v;drift();};
window.setFipHvVelN=function(v){v=+v;if(!isFinite(v))return;VN=v;drift();};
window.setFipHvVelE=function(v){v=+v;if(!isFinite(v))return;VE=v;drift();};
");

        // A twin's manifold pressure and RPM dials, each with a needle per engine, and a readout
        // for every engine below.
        static string FipTwinMrHtml() => FipMoreHtml("fipTwinMr", @"var svg=document.getElementById('fipTwinMr');
mk(svg,'rect',{x:0,y:0,width:320,height:240,fill:'#000'});
var mLo=S('mpMin',10),mHi=Math.max(mLo+5,S('mpMax',40)),mN=nice((mHi-mLo)/6),rHi=S('rpmMax',3000),rN=nice(rHi/6);
var mp=minidial(svg,80,96,70,mLo,mHi,mN/5,mN,mN,1,'MANIFOLD','IN HG',[[S('mpGreenFrom',15),S('mpGreenTo',30),'#1fc64a'],[S('mpRed',0),0,'#ff2a2a','tick']]);
var rp=minidial(svg,240,96,70,0,rHi,rN/5,rN,rN,100,'RPM','X100',[[S('rpmGreenFrom',2100),S('rpmGreenTo',2700),'#1fc64a'],[S('rpmRed',2700),0,'#ff2a2a','tick']]);
// Left engine white, right engine amber, on both dials.
function pair(cx){var r=mk(svg,'g',{});needle(r,cx,96,58,10,3.4,'#ffb000');var l=mk(svg,'g',{});needle(l,cx,96,64,12,3.6,'#f4f4f4');hub(svg,cx,96,7);return [l,r];}
var mpN=pair(80),rpN=pair(240);
var mL=readout(svg,6,190,72,'MP L','#f4f4f4'),mR=readout(svg,84,190,72,'MP R','#ffb000'),rL=readout(svg,164,190,72,'RPM L','#f4f4f4'),rR=readout(svg,242,190,72,'RPM R','#ffb000');
function n(g,f,cx,start){return smooth(function(v){aim(g,f(v),cx,96);},start);}
var s1=n(mpN[0],mp,80,mLo),s2=n(mpN[1],mp,80,mLo),s3=n(rpN[0],rp,240,0),s4=n(rpN[1],rp,240,0);
window.setFipTwMpL=function(v){v=+v;if(!isFinite(v))return;s1(v);mL.textContent=v.toFixed(1);};
window.setFipTwMpR=function(v){v=+v;if(!isFinite(v))return;s2(v);mR.textContent=v.toFixed(1);};
window.setFipTwRpmL=function(v){v=+v;if(!isFinite(v))return;s3(v);rL.textContent=Math.round(v/10)*10;};
window.setFipTwRpmR=function(v){v=+v;if(!isFinite(v))return;s4(v);rR.textContent=Math.round(v/10)*10;};
");

        // A twin's engine readings as six rows of bars, left engine on the left half and the right
        // engine on the right half, each with its range and normal band (green) from the gauge
        // settings.
        static string FipTwinEngHtml() => FipMoreHtml("fipTwinEng", @"var svg=document.getElementById('fipTwinEng');
mk(svg,'rect',{x:0,y:0,width:320,height:240,fill:'#000'});
// One row per reading, left engine on the left half, right engine on the right half.
function row(i,key,label,unit,min,max,g1,g2,dec){min=S(key+'Min',min);max=Math.max(min+1,S(key+'Max',max));g1=S(key+'GreenFrom',g1);g2=S(key+'GreenTo',g2);g1=Math.max(min,g1);g2=Math.min(max,g2);var y=10+i*38;
  txt(svg,160,y+6,label+'  '+unit,10,'#c8cdd3',{'letter-spacing':'1'});
  function side(x,w,anchor,ax){var val=txt(svg,ax,y+6,'---',13,'#fff',{'text-anchor':anchor,'font-family':'Consolas,Menlo,monospace'});
    mk(svg,'rect',{x:x,y:y+15,width:w,height:13,rx:2,fill:'#16191d',stroke:'#2e333b'});
    if(g2>g1)mk(svg,'rect',{x:x+(g1-min)/(max-min)*w,y:y+15,width:(g2-g1)/(max-min)*w,height:3,fill:'#1fc64a'});
    var f=mk(svg,'rect',{x:x+1,y:y+18,width:0,height:9,rx:1.5,fill:'#e8e8e8'});
    var s=smooth(function(v){var t=Math.max(0,Math.min(1,(v-min)/(max-min)));f.setAttribute('width',(t*(w-2)).toFixed(1));f.setAttribute('fill',(g2>g1&&(v<g1||v>g2))?'#ff5a2a':'#e8e8e8');},min);
    return function(v){v=+v;if(!isFinite(v))return;s(v);val.textContent=v.toFixed(dec);};}
  return [side(6,148,'start',8),side(166,148,'end',312)];}
var ff=row(0,'ff','FUEL FLOW','GPH',0,25,0,0,1),ot=row(1,'oilT','OIL TEMP','°F',75,250,100,245,0),op=row(2,'oilP','OIL PRESS','PSI',0,115,30,100,0),
    ch=row(3,'cht','CHT','°F',100,500,200,460,0),eg=row(4,'egt','EGT','°F',1000,1700,0,0,0),fq=row(5,'fuel','FUEL QTY','GAL',0,100,0,0,1);
window.setFipTwFfL=ff[0];window.setFipTwFfR=ff[1];window.setFipTwOilTL=ot[0];window.setFipTwOilTR=ot[1];
window.setFipTwOilPL=op[0];window.setFipTwOilPR=op[1];window.setFipTwChtL=ch[0];window.setFipTwChtR=ch[1];
window.setFipTwEgtL=eg[0];window.setFipTwEgtR=eg[1];window.setFipTwFuelL=fq[0];window.setFipTwFuelR=fq[1];
");

        // A standalone accelerometer. MAX and MIN hold their peaks until reset (tap the gauge or
        // raise the reset input).
        static string FipGMeterHtml() => FipMoreHtml("fipGMeter", @"var svg=document.getElementById('fipGMeter');var cx=160,cy=120,R=110;
var defs=roundCase(svg,cx,cy,R,'Gm');
var GL=S('min',-5),GH=Math.max(GL+2,S('max',10));
function a(g){g=Math.max(GL,Math.min(GH,g));return -150+(g-GL)/(GH-GL)*300;}
// Red, yellow, green, yellow, red, with the limits from the gauge settings.
var nL=S('negLimit',-2),nC=S('negCaution',-1),pC=S('posCaution',4),pL=S('posLimit',7);
[[GL,nL,'#ff2a2a'],[nL,nC,'#f4d21c'],[nC,pC,'#1fc64a'],[pC,pL,'#f4d21c'],[pL,GH,'#ff2a2a']].forEach(function(b){band(svg,cx,cy,R-5,a,Math.max(GL,b[0]),Math.min(GH,b[1]),b[2],7);});
var gs=GH-GL>16?2:1;
for(var g=GL;g<=GH+1e-6;g+=0.5*gs){var maj=Math.abs(g/gs-Math.round(g/gs))<1e-6;tick(svg,cx,cy,a(g),R-(maj?22:14),R-1,maj?'#fff':'#aab',maj?2.4:1.2);}
for(var g=Math.ceil(GL/gs)*gs+(GL<-3?gs:0);g<=GH+1e-6;g+=gs){var q=pol(cx,cy,a(g),R-38);txt(svg,q[0],q[1],g,g<0?13:16,'#fff');}
txt(svg,cx,cy+38,'G',22,'#c8cdd3');
// Max and min hold needles stay at the peaks until reset (tap the gauge, or the reset input).
var nMax=mk(svg,'g',{});needle(nMax,cx,cy,R-14,0,3,'#ff8a00');var nMin=mk(svg,'g',{});needle(nMin,cx,cy,R-14,0,3,'#ffc266');
var nd=mk(svg,'g',{});needle(nd,cx,cy,R-8,22,5,'#f4f4f4');hub(svg,cx,cy,10);
glass(svg,cx,cy,R,'Gm',defs);
var gT=readout(svg,6,8,58,'G','#fff'),xT=readout(svg,256,8,58,'MAX','#ff8a00'),nT=readout(svg,256,196,58,'MIN','#ffc266');
var hi=1,lo=1,armed=false;
function holds(){aim(nMax,a(hi),cx,cy);aim(nMin,a(lo),cx,cy);xT.textContent=hi.toFixed(1);nT.textContent=lo.toFixed(1);}
function reset(){hi=lo=cur;holds();}
var cur=1;var show=smooth(function(v){aim(nd,a(v),cx,cy);},1);holds();
svg.addEventListener('click',reset);
window.setFipGm=function(v){v=+v;if(!isFinite(v))return;cur=v;show(v);gT.textContent=v.toFixed(1);if(v>hi)hi=v;if(v<lo)lo=v;holds();};
window.setFipGmReset=function(v){v=+v;if(!isFinite(v))return;if(v>0.5&&!armed)reset();armed=v>0.5;};
");
    }
}
