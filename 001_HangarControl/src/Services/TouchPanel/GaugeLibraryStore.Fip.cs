/*
 * Builds self-contained SVG gauge pages drawn on a 320 by 240 coordinate space, plus the seed list
 * for this category of the gauge library. Each HTML method returns markup and a script that draws
 * the dial once and then defines window setter functions that update it. The GaugeInput entries in
 * FipGauges name those setters, so each Setter string has to match a window function in the
 * matching script. The warbird pages are built by FipMoreHtml, which runs the common script, then
 * the FipMoreJs helpers, then the page script, all inside one function.
 */
using System.Collections.Generic;

namespace HangarControl.Services.TouchPanel;

public static partial class GaugeLibraryStore
{
    /// <summary>
    /// Draws the engine page. a(v) clamps RPM to 0–3000 and spreads it over 260 degrees from -130:
    /// 1900 gives about 34.7 and 2700 gives 104, which is the span of the green arc, with the red
    /// line at 2700. The bars sit 38 px apart, starting at y=14. A bar fills by (v-min)/(max-min)
    /// clamped to 0–1, so an oil pressure of 57.5 on 0–115 fills 78 of 156 px. The fill turns
    /// orange outside g1–g2 only when g2&gt;g1, so bars given 0,0 get no green band and never
    /// change colour. Setters ignore non-finite input, and the RPM text rounds to tens, so 2437
    /// shows as 2440.
    /// </summary>
    private static string FipEngHtml() =>
        FipGaugeHtml("fipEng", @"var svg=document.getElementById('fipEng');
mk(svg,'rect',{x:0,y:0,width:320,height:240,fill:'#000'});
// RPM dial on the left
var cx=74,cy=104,R=66;
mk(svg,'circle',{cx:cx,cy:cy,r:R+4,fill:'#16191d',stroke:'#2e333b','stroke-width':1.5});
function a(v){v=Math.max(0,Math.min(3000,v));return -130+v/3000*260;}
mk(svg,'path',{d:arc(cx,cy,R-6,a(1900),a(2700)),fill:'none',stroke:'#1fc64a','stroke-width':7});
tick(svg,cx,cy,a(2700),R-12,R,'#ff2a2a',3.5);
for(var v=0;v<=3000;v+=100){var maj=v%500===0;tick(svg,cx,cy,a(v),R-(maj?14:8),R,maj?'#fff':'#aab',maj?2:1);}
[0,5,10,15,20,25,30].forEach(function(n){var p=pol(cx,cy,a(n*100),R-24);txt(svg,p[0],p[1],n,11,'#fff');});
var nd=mk(svg,'path',{d:'M'+(cx-3)+' '+(cy+10)+' L'+cx+' '+(cy-R+8)+' L'+(cx+3)+' '+(cy+10)+' Z',fill:'#f4f4f4'});
mk(svg,'circle',{cx:cx,cy:cy,r:6,fill:'#202328',stroke:'#555'});
txt(svg,cx,cy+28,'RPM',10,'#8a929c',{'letter-spacing':'1.5'});
mk(svg,'rect',{x:cx-34,y:cy+44,width:68,height:26,rx:4,fill:'#0b0d10',stroke:'#2e333b'});
var rpmT=txt(svg,cx,cy+57,'0',17,'#fff',{'font-family':'Consolas,Menlo,monospace'});
// Bars on the right
function bar(i,label,unit,min,max,g1,g2){var y=14+i*38,x=152,w=158;
  txt(svg,x,y+4,label,11,'#c8cdd3',{'text-anchor':'start','letter-spacing':'1'});
  var val=txt(svg,x+w,y+4,'---',13,'#fff',{'text-anchor':'end','font-family':'Consolas,Menlo,monospace'});
  mk(svg,'rect',{x:x,y:y+13,width:w,height:12,rx:2,fill:'#16191d',stroke:'#2e333b'});
  if(g2>g1)mk(svg,'rect',{x:x+(g1-min)/(max-min)*w,y:y+13,width:(g2-g1)/(max-min)*w,height:3,fill:'#1fc64a'});
  var f=mk(svg,'rect',{x:x+1,y:y+16,width:0,height:8,rx:1.5,fill:'#e8e8e8'});
  var s=smooth(function(v){var t=Math.max(0,Math.min(1,(v-min)/(max-min)));f.setAttribute('width',(t*(w-2)).toFixed(1));f.setAttribute('fill',(g2>g1&&(v<g1||v>g2))?'#ff5a2a':'#e8e8e8');},min);
  return function(v,d){v=+v;if(!isFinite(v))return;s(v);val.textContent=v.toFixed(d||0)+(unit?' '+unit:'');};}
var oilT=bar(0,'OIL TEMP','°F',75,250,100,245);
var oilP=bar(1,'OIL PRESS','PSI',0,115,50,90);
var ff=bar(2,'FUEL FLOW','GPH',0,20,0,0);
var egt=bar(3,'EGT','°F',800,1700,0,0);
var fl=bar(4,'FUEL L','GAL',0,28,0,0);
var fr=bar(5,'FUEL R','GAL',0,28,0,0);
var sr=smooth(function(v){nd.setAttribute('transform','rotate('+a(v).toFixed(2)+','+cx+','+cy+')');},0);
window.setFipEngRpm=function(v){v=+v;if(!isFinite(v))return;sr(v);rpmT.textContent=Math.round(v/10)*10;};
window.setFipEngOilT=function(v){oilT(v);};
window.setFipEngOilP=function(v){oilP(v);};
window.setFipEngFf=function(v){ff(v,1);};
window.setFipEngEgt=function(v){egt(v);};
window.setFipEngFuelL=function(v){fl(v,1);};
window.setFipEngFuelR=function(v){fr(v,1);};
");

    /// <summary>
    /// Returns eight seeds. Each GaugeInput Setter names a window function that the gauge's script
    /// defines; setFipEngRpm, for example, is created in FipEngHtml. The engine inputs' Min and Max
    /// match the bar ranges drawn in that script (oil temperature 75–250, EGT 800–1700), so the
    /// input scale and the drawn scale agree. Only the two heading bug inputs carry a WriteEvent.
    /// </summary>
    private static IEnumerable<GaugeSeed> FipGauges()
    {
        // Short local name for FipCategory, shared by every seed below.
        const string Cat = FipCategory;
        // Each seed takes (id, name, category, description, html, inputs).
        return
        [
            CustomGauge("fip-airspeed", "FIP Airspeed", Cat, "Airspeed dial with colored arcs for a light single, plus a digital readout", FipAsiHtml(),
                [new GaugeInput { Setter = "setFipAsi", Label = "Airspeed", VarType = "simvar", Variable = "AIRSPEED INDICATED", Units = "knots", Min = 0, Max = 200 }]),
            CustomGauge("fip-attitude", "FIP Attitude Indicator", Cat, "Attitude indicator with pitch ladder and bank scale, plus pitch and bank readouts", FipAiHtml(),
                [new GaugeInput { Setter = "setFipAiPitch", Label = "Pitch", VarType = "simvar", Variable = "ATTITUDE INDICATOR PITCH DEGREES", Units = "degrees", Min = -90, Max = 90 },
                 new GaugeInput { Setter = "setFipAiBank", Label = "Bank", VarType = "simvar", Variable = "ATTITUDE INDICATOR BANK DEGREES", Units = "degrees", Min = -180, Max = 180 }]),
            CustomGauge("fip-altimeter", "FIP Altimeter", Cat, "Three pointer altimeter with baro window, plus altitude and baro readouts", FipAltHtml(),
                [new GaugeInput { Setter = "setFipAlt", Label = "Altitude", VarType = "simvar", Variable = "INDICATED ALTITUDE", Units = "feet", Min = 0, Max = 50000 },
                 new GaugeInput { Setter = "setFipBaro", Label = "Barometric Pressure", VarType = "simvar", Variable = "KOHLSMAN SETTING HG", Units = "inHg", Min = 28, Max = 31 }]),
            CustomGauge("fip-turn-coordinator", "FIP Turn Coordinator", Cat, "Turn coordinator with standard rate marks and slip ball", FipTcHtml(),
                [new GaugeInput { Setter = "setFipTurn", Label = "Turn Rate", VarType = "simvar", Variable = "TURN INDICATOR RATE", Units = "radians per second", Min = -0.15, Max = 0.15 },
                 new GaugeInput { Setter = "setFipSlip", Label = "Slip/Skid Ball", VarType = "simvar", Variable = "TURN COORDINATOR BALL", Units = "position", Min = -1, Max = 1 }]),
            CustomGauge("fip-heading", "FIP Heading Indicator", Cat, "Heading indicator with rotating card and heading bug, plus heading and bug readouts", FipHdgHtml(),
                [new GaugeInput { Setter = "setFipHdg", Label = "Heading", VarType = "simvar", Variable = "HEADING INDICATOR", Units = "degrees", Min = 0, Max = 360 },
                 new GaugeInput { Setter = "setFipHdgBug", Label = "Heading Bug", VarType = "simvar", Variable = "AUTOPILOT HEADING LOCK DIR", Units = "degrees", Min = 0, Max = 360, WriteEvent = "HEADING_BUG_SET" }]),
            CustomGauge("fip-vsi", "FIP Vertical Speed", Cat, "Vertical speed indicator, plus a feet per minute readout", FipVsiHtml(),
                [new GaugeInput { Setter = "setFipVsi", Label = "Vertical Speed", VarType = "simvar", Variable = "VERTICAL SPEED", Units = "feet per minute", Min = -2000, Max = 2000 }]),
            CustomGauge("fip-electronic-attitude", "FIP Electronic Attitude Display", Cat, "Glass attitude display: full screen horizon with pitch ladder, speed and altitude tapes, heading strip with bug, baro, vertical speed and slip", FipEfisHtml(),
                [new GaugeInput { Setter = "setFipEfPitch", Label = "Pitch", VarType = "simvar", Variable = "ATTITUDE INDICATOR PITCH DEGREES", Units = "degrees", Min = -90, Max = 90 },
                 new GaugeInput { Setter = "setFipEfBank", Label = "Bank", VarType = "simvar", Variable = "ATTITUDE INDICATOR BANK DEGREES", Units = "degrees", Min = -180, Max = 180 },
                 new GaugeInput { Setter = "setFipEfIas", Label = "Airspeed", VarType = "simvar", Variable = "AIRSPEED INDICATED", Units = "knots", Min = 0, Max = 400 },
                 new GaugeInput { Setter = "setFipEfAlt", Label = "Altitude", VarType = "simvar", Variable = "INDICATED ALTITUDE", Units = "feet", Min = -1000, Max = 60000 },
                 new GaugeInput { Setter = "setFipEfHdg", Label = "Heading", VarType = "simvar", Variable = "HEADING INDICATOR", Units = "degrees", Min = 0, Max = 360 },
                 new GaugeInput { Setter = "setFipEfBug", Label = "Heading Bug", VarType = "simvar", Variable = "AUTOPILOT HEADING LOCK DIR", Units = "degrees", Min = 0, Max = 360, WriteEvent = "HEADING_BUG_SET" },
                 new GaugeInput { Setter = "setFipEfBaro", Label = "Barometric Pressure", VarType = "simvar", Variable = "KOHLSMAN SETTING HG", Units = "inHg", Min = 28, Max = 31 },
                 new GaugeInput { Setter = "setFipEfVs", Label = "Vertical Speed", VarType = "simvar", Variable = "VERTICAL SPEED", Units = "feet per minute", Min = -6000, Max = 6000 },
                 new GaugeInput { Setter = "setFipEfSlip", Label = "Slip/Skid Ball", VarType = "simvar", Variable = "TURN COORDINATOR BALL", Units = "position", Min = -1, Max = 1 }]),
            CustomGauge("fip-engine", "FIP Engine Gauges", Cat, "RPM dial with oil temperature, oil pressure, fuel flow, EGT and fuel quantity bars for a single piston engine", FipEngHtml(),
                [new GaugeInput { Setter = "setFipEngRpm", Label = "RPM", VarType = "simvar", Variable = "GENERAL ENG RPM:1", Units = "rpm", Min = 0, Max = 3000 },
                 new GaugeInput { Setter = "setFipEngOilT", Label = "Oil Temperature", VarType = "simvar", Variable = "GENERAL ENG OIL TEMPERATURE:1", Units = "fahrenheit", Min = 75, Max = 250 },
                 new GaugeInput { Setter = "setFipEngOilP", Label = "Oil Pressure", VarType = "simvar", Variable = "GENERAL ENG OIL PRESSURE:1", Units = "psi", Min = 0, Max = 115 },
                 new GaugeInput { Setter = "setFipEngFf", Label = "Fuel Flow", VarType = "simvar", Variable = "ENG FUEL FLOW GPH:1", Units = "gallons per hour", Min = 0, Max = 20 },
                 new GaugeInput { Setter = "setFipEngEgt", Label = "EGT", VarType = "simvar", Variable = "GENERAL ENG EXHAUST GAS TEMPERATURE:1", Units = "fahrenheit", Min = 800, Max = 1700 },
                 new GaugeInput { Setter = "setFipEngFuelL", Label = "Fuel Left", VarType = "simvar", Variable = "FUEL LEFT QUANTITY", Units = "gallons", Min = 0, Max = 28 },
                 new GaugeInput { Setter = "setFipEngFuelR", Label = "Fuel Right", VarType = "simvar", Variable = "FUEL RIGHT QUANTITY", Units = "gallons", Min = 0, Max = 28 }])
        ];
    }

    /// <summary>
    /// Helpers for the warbird pages. S returns a setting only when it is a finite number and
    /// otherwise returns the default. nice maps x to 1, 2, 2.5, 5 or 10 times a power of ten, so 37
    /// gives 25. clock wraps into one day, so -1 gives 23:59:59. dur clamps values below zero and
    /// lets the hours run past 24. hdg3 pads to three digits and writes north as 360. minidial
    /// returns its clamped value-to-angle function so the caller can aim a needle. It finds major
    /// ticks with a 1e-6 tolerance because stepping by minor adds floating point error.
    /// </summary>
    private static string FipMoreJs() => @"var WB='#ece7d3',WBD='#9a968a',KT_MPH=1.150779,MS_KT=1.943844,FPS_KT=0.592484;
// The widget's gauge settings (ranges, arcs, units), handed in by HangarControl. Missing ones use the default here.
var HCS=window.HC_SETTINGS||{};
function S(k,d){var v=HCS[k];return typeof v==='number'&&isFinite(v)?v:d;}
// A tidy step (1, 2, 2.5 or 5 times a power of ten) near x, for numbering a scale of any range.
function nice(x){var p=Math.pow(10,Math.floor(Math.log(x)/Math.LN10)),f=x/p;return (f<1.5?1:f<2.25?2:f<3.75?2.5:f<7.5?5:10)*p;}
function fmt1(v){var r=Math.round(v*10)/10;return r%1===0?r:r.toFixed(1);}
// A colored arc on a round dial, only when it has a real span.
function band(svg,cx,cy,r,a,from,to,color,w){if(to>from)mk(svg,'path',{d:arc(cx,cy,r,a(from),a(to)),fill:'none',stroke:color,'stroke-width':w});}
// Warbird case: the round case plus the four mounting screws of a panel instrument.
function wbCase(svg,cx,cy,r,uid){var defs=roundCase(svg,cx,cy,r,uid);
  [45,135,225,315].forEach(function(a,i){var p=pol(cx,cy,a,r+15);
    mk(svg,'circle',{cx:p[0],cy:p[1],r:6.5,fill:'#2b2e34',stroke:'#0b0c0f','stroke-width':1.2});
    mk(svg,'line',{x1:p[0]-4.5,y1:p[1],x2:p[0]+4.5,y2:p[1],stroke:'#0b0c0f','stroke-width':1.8,transform:'rotate('+(25+i*40)+','+p[0]+','+p[1]+')'});});
  return defs;}
// A pointer standing straight up from cx,cy. Rotate its group to aim it.
function needle(p,cx,cy,len,tail,w,c){return mk(p,'path',{d:'M'+(cx-w)+' '+(cy+tail)+' L'+(cx-w*0.55)+' '+(cy-len+16)+' L'+cx+' '+(cy-len)+' L'+(cx+w*0.55)+' '+(cy-len+16)+' L'+(cx+w)+' '+(cy+tail)+' Z',fill:c||WB,stroke:'#111','stroke-width':0.8});}
function hub(p,cx,cy,r){mk(p,'circle',{cx:cx,cy:cy,r:r,fill:'#1d1f23',stroke:'#4a4d52','stroke-width':1});}
function aim(g,a,cx,cy){g.setAttribute('transform','rotate('+a.toFixed(2)+','+cx+','+cy+')');}
function two(n){return (n<10?'0':'')+n;}
function clock(s){s=((Math.floor(s)%86400)+86400)%86400;return two(Math.floor(s/3600))+':'+two(Math.floor(s/60)%60)+':'+two(s%60);}
function dur(s){s=Math.max(0,Math.floor(s));return Math.floor(s/3600)+':'+two(Math.floor(s/60)%60)+':'+two(s%60);}
function hdg3(v){var n=Math.round(((v%360)+360)%360);if(n===0)n=360;return ('00'+n).slice(-3);}
function norm(v){return ((v%360)+360)%360;}
// Engine page dial: sweeps -135 to 135. bands: [from,to,color] arcs, [at,0,color,'tick'] red lines.
function minidial(svg,cx,cy,R,lo,hi,minor,major,num,div,title,unit,bands,col){col=col||'#fff';
  mk(svg,'circle',{cx:cx,cy:cy,r:R+5,fill:'#16191d',stroke:'#2e333b','stroke-width':1.5});
  mk(svg,'circle',{cx:cx,cy:cy,r:R,fill:'#08090b'});
  function a(v){v=Math.max(lo,Math.min(hi,v));return -135+(v-lo)/(hi-lo)*270;}
  (bands||[]).forEach(function(b){if(b[3]==='tick'){if(b[0]>lo&&b[0]<=hi)tick(svg,cx,cy,a(b[0]),R-13,R,b[2],3.5);}
    else band(svg,cx,cy,R-3,a,Math.max(lo,b[0]),Math.min(hi,b[1]),b[2],5);});
  var n=Math.round((hi-lo)/minor);
  for(var i=0;i<=n;i++){var v=lo+i*minor,mj=Math.abs(Math.round((v-lo)/major)*major-(v-lo))<1e-6;tick(svg,cx,cy,a(v),R-(mj?13:7),R,mj?col:'#8a8f98',mj?2:1);}
  for(var j=0;lo+j*num<=hi+1e-6;j++){var v=lo+j*num,p=pol(cx,cy,a(v),R-24);txt(svg,p[0],p[1],fmt1(v/div),12,col);}
  txt(svg,cx,cy+17,title,9,'#c8cdd3',{'letter-spacing':'1'});
  if(unit)txt(svg,cx,cy+28,unit,8,'#8a929c',{'letter-spacing':'1'});
  return a;}
";

    /// <summary>
    /// Wraps one gauge script in an svg with a 320 by 240 viewBox and an immediately run function,
    /// so names like svg, cx and a stay local to each page. The common script comes first, then
    /// FipMoreJs, then the page script, so WB, the speed factors and HCS already hold their values
    /// when the page code runs. The braces are doubled because the string is interpolated.
    /// </summary>
    private static string FipMoreHtml(string svgId, string script) =>
        $"<svg id=\"{svgId}\" viewBox=\"0 0 320 240\" width=\"100%\" height=\"100%\"></svg>\n<script>\n(function(){{\n{FipCommonJs()}\n{FipMoreJs()}\n{script}\n}})();\n</script>";

    /// <summary>
    /// Airspeed dial with a squeezed low end. MAX comes from the max setting, with a default of
    /// 450. knee is two ninths of MAX, which is 100 at the default. Speeds below the knee share the
    /// first 60 degrees and the rest take 270 more, so MAX sits at 330; 50 maps to 30 degrees and
    /// 275 to 195. A colour band is drawn only when its to setting is above its from setting, and
    /// the red tick only when red is positive. Input is always in knots: 100 knots is 115.08 mph,
    /// so in MPH mode the needle and the left readout show 115 and the right readout shows 100.
    /// </summary>
    private static string FipWbAsiHtml() => FipMoreHtml("fipWbAsi", @"var svg=document.getElementById('fipWbAsi');var cx=160,cy=120,R=110;
var defs=wbCase(svg,cx,cy,R,'WbAsi');
// Dial in MPH (or knots), 0 to the top speed once round. The low end is squeezed, as on the real ones.
var KN=S('unit',0)===1,MAX=S('max',450),knee=Math.round(MAX*2/9),step=MAX<=500?50:100,minor=step/5;
function a(m){m=Math.max(0,Math.min(MAX,m));return m<knee?m*60/knee:60+(m-knee)*270/(MAX-knee);}
band(svg,cx,cy,R-4,a,S('whiteFrom',0),S('whiteTo',0),'#f2f2f2',6);
band(svg,cx,cy,R-4,a,S('greenFrom',0),S('greenTo',0),'#1fc64a',6);
band(svg,cx,cy,R-4,a,S('yellowFrom',0),S('yellowTo',0),'#f4d21c',6);
for(var m=2*minor;m<=MAX+1e-6;m+=minor){var maj=Math.round(m/minor)%5===0;tick(svg,cx,cy,a(m),R-(maj?20:11),R-1,maj?WB:WBD,maj?2.6:1.3);}
if(S('red',0)>0)tick(svg,cx,cy,a(S('red',0)),R-24,R,'#ff2a2a',4);
for(var m=step;m<=MAX+1e-6;m+=step){var p=pol(cx,cy,a(m),R-38);txt(svg,p[0],p[1],m,15,WB);}
txt(svg,cx,cy-36,'AIRSPEED',11,WB,{'letter-spacing':'1.5'});txt(svg,cx,cy-22,KN?'KNOTS':'MILES PER HOUR',8,WBD,{'letter-spacing':'1.2'});
var nd=mk(svg,'g',{});needle(nd,cx,cy,R-8,22,5);hub(svg,cx,cy,10);
glass(svg,cx,cy,R,'WbAsi',defs);
var md=readout(svg,6,8,58,KN?'KTS':'MPH',WB);var kd=readout(svg,256,8,58,KN?'MPH':'KTS','#fff');
var show=smooth(function(m){aim(nd,a(m),cx,cy);},0);
// Airspeed comes in knots from either sim.
window.setFipWbAsi=function(v){v=+v;if(!isFinite(v))return;v=Math.max(0,v);var m=v*KT_MPH,d=KN?v:m;show(d);md.textContent=Math.round(d);kd.textContent=Math.round(KN?m:v);};
");

    /// <summary>
    /// Attitude indicator built as a circle-clipped face holding a roll group, which holds a pitch
    /// group, so the pitch shift runs along the rolled axis. ppd is 2.4 px per degree and pitch is
    /// clamped to ±45, which is at most 108 px. draw reads the shared p and b, so either setter
    /// redraws both transforms. The bank pointer turns with the roll group while the scale stays on
    /// the fixed mask. Inside, positive pitch means nose down, so P writes -5 as +5. B writes 12.4
    /// as 12L and writes 0 with no letter. The DCS setters negate the value before taking the same
    /// path.
    /// </summary>
    private static string FipWbAiHtml() => FipMoreHtml("fipWbAi", @"var svg=document.getElementById('fipWbAi');var cx=160,cy=120,R=110,ppd=2.4;
var defs=wbCase(svg,cx,cy,R,'WbAi');
var clip=mk(defs,'clipPath',{id:'wbAiClip'});mk(clip,'circle',{cx:cx,cy:cy,r:R-1});
var face=mk(svg,'g',{'clip-path':'url(#wbAiClip)'});
var roll=mk(face,'g',{});var pitch=mk(roll,'g',{});
// Gyro horizon: dark sky and ground, the horizon bar does the work.
mk(pitch,'rect',{x:cx-300,y:cy-500,width:600,height:500,fill:'#1a2c42'});
mk(pitch,'rect',{x:cx-300,y:cy,width:600,height:500,fill:'#2b2016'});
for(var d=-40;d<=40;d+=10){if(!d)continue;var y=cy-d*ppd,w=d%20===0?44:26;mk(pitch,'line',{x1:cx-w/2,y1:y,x2:cx+w/2,y2:y,stroke:WBD,'stroke-width':1.4});}
mk(pitch,'rect',{x:cx-300,y:cy-2.5,width:600,height:5,fill:WB,stroke:'#111','stroke-width':0.6});
// Bank pointer rides on the gyro, the scale sits on the black mask ring.
mk(roll,'path',{d:'M'+cx+' '+(cy-R+17)+' l-8 13 l16 0 Z',fill:WB,stroke:'#111','stroke-width':0.6});
mk(svg,'path',{d:arc(cx,cy,R-8,-94,94),fill:'none',stroke:'#0b0c0e','stroke-width':16});
[-90,-60,-30,-20,-10,0,10,20,30,60,90].forEach(function(b){var big=b%30===0;tick(svg,cx,cy,b,R-(big?16:11),R-2,WB,big?2.8:1.6);});
// Fixed little airplane
var ap='M'+(cx-60)+' '+cy+' L'+(cx-16)+' '+cy+' M'+(cx+16)+' '+cy+' L'+(cx+60)+' '+cy+' M'+cx+' '+(cy-6)+' L'+cx+' '+(cy-20);
mk(svg,'path',{d:ap,fill:'none',stroke:'#111','stroke-width':7,'stroke-linecap':'round'});
mk(svg,'path',{d:ap,fill:'none',stroke:'#f0a020','stroke-width':4,'stroke-linecap':'round'});
mk(svg,'circle',{cx:cx,cy:cy,r:6,fill:'#f0a020',stroke:'#111','stroke-width':1.5});
glass(svg,cx,cy,R,'WbAi',defs);
var pd=readout(svg,6,8,58,'PITCH',WB);var bd=readout(svg,256,8,58,'BANK',WB);
var p=0,b=0;
function draw(){roll.setAttribute('transform','rotate('+b.toFixed(2)+','+cx+','+cy+')');pitch.setAttribute('transform','translate(0,'+(-p*ppd).toFixed(2)+')');}
var sp=smooth(function(v){p=Math.max(-45,Math.min(45,v));draw();},0);
var sb=smooth(function(v){b=v;draw();},0);
// Inside, pitch is positive nose down and bank positive left wing down, the MSFS way.
function P(v){sp(v);pd.textContent=(v<=0?'+':'-')+Math.abs(Math.round(v));}
function B(v){sb(v);bd.textContent=Math.abs(Math.round(v))+(Math.round(v)>0?'L':Math.round(v)<0?'R':'');}
window.setFipWbAiPitch=function(v){v=+v;if(isFinite(v))P(sdeg(v));};
window.setFipWbAiBank=function(v){v=+v;if(isFinite(v))B(sdeg(v));};
// DCS sends nose up and right wing down as positive.
window.setFipWbAiPitchUp=function(v){v=+v;if(isFinite(v))P(-sdeg(v));};
window.setFipWbAiBankRight=function(v){v=+v;if(isFinite(v))B(-sdeg(v));};
");

    /// <summary>
    /// Three-pointer altimeter: the long needle turns once per 1000 ft, the wide one once per 10000
    /// ft and the triangle once per 100000 ft. At 12345 ft they sit at 124.2, 84.42 and 44.44
    /// degrees. Ticks every 7.2 degrees give 50 marks, one per 20 ft on the long needle. The baro
    /// setter ignores non-finite or non-positive values and treats anything over 100 as
    /// hectopascals, so 1013 becomes 29.91 inHg. With baro set to 1, it shows round(inHg*33.8639)
    /// instead. The BARO readout is created on the first valid setting and reused after that.
    /// </summary>
    private static string FipWbAltHtml() => FipMoreHtml("fipWbAlt", @"var svg=document.getElementById('fipWbAlt');var cx=160,cy=120,R=110;
var defs=wbCase(svg,cx,cy,R,'WbAlt');
for(var i=0;i<50;i++){var maj=i%5===0;tick(svg,cx,cy,i*7.2,R-(maj?20:11),R-1,maj?WB:WBD,maj?2.6:1.3);}
for(var n=0;n<10;n++){var q=pol(cx,cy,n*36,R-36);txt(svg,q[0],q[1],n,23,WB);}
txt(svg,cx,cy-42,'ALTIMETER',10,WB,{'letter-spacing':'1.5'});txt(svg,cx,cy+44,'FEET',9,WBD,{'letter-spacing':'1.5'});
// Baro window at 3 o'clock, blank until the sim sends a setting (DCS has none to send).
mk(svg,'rect',{x:cx+42,y:cy-11,width:48,height:22,rx:3,fill:'#050607',stroke:'#3a3f47','stroke-width':1});
var kw=txt(svg,cx+66,cy,'',13,WB,{'font-family':'Consolas,Menlo,monospace'});
var p10k=mk(svg,'g',{});mk(p10k,'line',{x1:cx,y1:cy,x2:cx,y2:cy-R+16,stroke:WB,'stroke-width':1.4});mk(p10k,'path',{d:'M'+cx+' '+(cy-R+3)+' l-6 13 l12 0 Z',fill:WB,stroke:'#111','stroke-width':0.6});
var p1k=mk(svg,'g',{});mk(p1k,'path',{d:'M'+(cx-8)+' '+(cy+10)+' L'+(cx-7)+' '+(cy-44)+' L'+cx+' '+(cy-60)+' L'+(cx+7)+' '+(cy-44)+' L'+(cx+8)+' '+(cy+10)+' Z',fill:WB,stroke:'#111','stroke-width':0.8});
var p100=mk(svg,'g',{});needle(p100,cx,cy,R-8,20,3.5);
hub(svg,cx,cy,9);
glass(svg,cx,cy,R,'WbAlt',defs);
var ad=readout(svg,4,8,66,'ALT FT',WB);var bdg=null,HPA=S('baro',0)===1;
var show=smooth(function(v){aim(p100,(v%1000)/1000*360,cx,cy);aim(p1k,(v%10000)/10000*360,cx,cy);aim(p10k,(v%100000)/100000*360,cx,cy);},0,0,3000);
window.setFipWbAlt=function(v){v=+v;if(!isFinite(v))return;show(v);ad.textContent=Math.round(v).toLocaleString('en-US');};
window.setFipWbBaro=function(v){v=+v;if(!isFinite(v)||v<=0)return;if(v>100)v=v*0.02953;var s=HPA?Math.round(v*33.8639)+'':v.toFixed(2);kw.textContent=s;if(!bdg)bdg=readout(svg,252,8,64,'BARO','#5fd3ff');bdg.textContent=s;};
");

    /// <summary>
    /// Turn and slip indicator. The needle pivots 38 px below centre, and doghouses at ±24 degrees
    /// mark standard rate: 3 degrees per second, or 1.5 (labelled 4 MIN) when marks is 1. T scales
    /// the rate to that 24 degrees and clamps at ±48. For example, 0.05236 rad/s is 3.0 deg/s,
    /// which aims the needle at the doghouse angle and shows 3.0R; rates within 0.05 get no letter.
    /// The ball moves x pixels and rises by 12*t² with t=x/48, so at 40 px it sits 8.3 px up. Side
    /// G is scaled by -5, clamped to ±1 and multiplied by 40 px, so 0.1 G moves the ball 20 px
    /// left.
    /// </summary>
    private static string FipWbTbHtml() => FipMoreHtml("fipWbTb", @"var svg=document.getElementById('fipWbTb');var cx=160,cy=120,R=110;
var defs=wbCase(svg,cx,cy,R,'WbTb');
// Needle and ball. The needle pivots low on the face; the doghouses mark a 2 minute (standard rate) turn.
var px=cx,py=cy+38,L=104,std=24,FOUR=S('marks',0)===1,rate=FOUR?1.5:3;
function dh(t){var q=pol(px,py,t,L+6);mk(svg,'path',{d:'M-7 0 L-7 -10 L0 -17 L7 -10 L7 0 Z',fill:'none',stroke:WB,'stroke-width':2.2,transform:'translate('+q[0].toFixed(2)+','+q[1].toFixed(2)+') rotate('+t+')'});}
dh(-std);dh(std);
var c0=pol(px,py,0,L+6);mk(svg,'rect',{x:c0[0]-3.5,y:c0[1]-15,width:7,height:15,fill:WB});
txt(svg,cx-62,cy-6,'L',18,WB);txt(svg,cx+62,cy-6,'R',18,WB);
txt(svg,cx,cy-22,'TURN',10,WB,{'letter-spacing':'2'});txt(svg,cx,cy-9,FOUR?'4 MIN':'2 MIN',8,WBD,{'letter-spacing':'1'});
var ty=cy+64,tw=96;
mk(svg,'path',{d:'M'+(cx-tw/2)+' '+(ty-6)+' Q'+cx+' '+(ty+14)+' '+(cx+tw/2)+' '+(ty-6),fill:'none',stroke:'#d8d2b8','stroke-width':20,'stroke-linecap':'round',opacity:0.85});
mk(svg,'line',{x1:cx-12,y1:ty-8,x2:cx-12,y2:ty+12,stroke:'#111','stroke-width':1.6});mk(svg,'line',{x1:cx+12,y1:ty-8,x2:cx+12,y2:ty+12,stroke:'#111','stroke-width':1.6});
var ball=mk(svg,'circle',{cx:cx,cy:ty+4,r:8,fill:'#111'});
var nd=mk(svg,'g',{});needle(nd,px,py,L,10,4.5);
hub(svg,px,py,8);
glass(svg,cx,cy,R,'WbTb',defs);
var rd=readout(svg,6,8,58,'RATE',WB);
var st=smooth(function(t){aim(nd,t,px,py);},0);
var sb=smooth(function(x){var t=x/(tw/2);ball.setAttribute('cx',(cx+x).toFixed(2));ball.setAttribute('cy',(ty+4-12*t*t).toFixed(2));},0);
function T(dps){st(Math.max(-48,Math.min(48,dps/rate*std)));rd.textContent=Math.abs(dps).toFixed(1)+(dps>0.05?'R':dps<-0.05?'L':'');}
// MSFS: turn rate in radians per second, positive right. Ball -1 to 1.
window.setFipWbTurn=function(v){v=+v;if(isFinite(v))T(v*180/Math.PI);};
window.setFipWbSlip=function(v){v=+v;if(isFinite(v))sb(ballPos(v)*(tw/2-8));};
// DCS: yaw rate is positive to the left, and the ball comes from sideways G (positive right).
window.setFipWbTurnLeft=function(v){v=+v;if(isFinite(v))T(-v*180/Math.PI);};
window.setFipWbSlipG=function(v){v=+v;if(isFinite(v))sb(Math.max(-1,Math.min(1,-v*5))*(tw/2-8));};
");
}
