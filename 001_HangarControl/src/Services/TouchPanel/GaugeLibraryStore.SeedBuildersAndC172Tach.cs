/*
 * Builds the GaugeSeed records for built-in gauges and holds the markup for one hand-drawn
 * tachometer. BasicCircularGauge and BasicBarGauge pair generated markup with one simvar input
 * under a shared setter name. CustomGauge wraps supplied markup with the caller's inputs, and its
 * second overload also stores a default variant name and a variant list. C172TachHtml draws its
 * whole SVG once on load. It then exposes window.setTach8, which clamps RPM to 0..3500, eases the
 * needle toward the mapped angle with requestAnimationFrame, and runs a 50 ms Hobbs counter while
 * RPM is above 300. At 1/7200 tenth per tick, 7200 ticks (360 s) add one tenth of an hour, so the
 * counter follows real time.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// Seed definitions and SVG gauge templates for the Gauge Library.
    /// </summary>
    public static partial class GaugeLibraryStore
    {
        // ====================================================================
        //  BASIC GAUGE GENERATION
        // ====================================================================

        private static GaugeSeed BasicCircularGauge(string id, string name, string category,
            string setter, string defaultVar, string defaultUnits,
            double min, double max)
        {
            // The same setter string goes to both the generated markup and the single input, so
            // both refer to one name. The input carries the same min/max as the markup, and the
            // description is derived from name, for example "Basic RPM gauge".
            return new GaugeSeed
            {
                Id = id, Name = name, Category = category,
                Description = $"Basic {name} gauge",
                Html = GenerateCircularHtml(id, name, setter, min, max),
                Inputs = new List<GaugeInput>
                {
                    new GaugeInput { Setter = setter, Label = name, VarType = "simvar",
                        Variable = defaultVar, Units = defaultUnits, Min = min, Max = max }
                }
            };
        }

        /// <summary>
        /// The generated script fills the bar in proportion to (v - min) / (max - min), clamped to
        /// 0..1. For example, a fuel seed over 0..100 given 50 fills half the 218-unit track, 109
        /// units, and shows "50". Settings, DefaultVariantName and Variants stay unset on this
        /// seed.
        /// </summary>
        private static GaugeSeed BasicBarGauge(string id, string name, string category,
            string setter, string defaultVar, string defaultUnits,
            double min, double max)
        {
            // Identical to the circular seed except that the markup comes from GenerateBarHtml.
            // VarType is always "simvar" here.
            return new GaugeSeed
            {
                Id = id, Name = name, Category = category,
                Description = $"Basic {name} gauge",
                Html = GenerateBarHtml(id, name, setter, min, max),
                Inputs = new List<GaugeInput>
                {
                    new GaugeInput { Setter = setter, Label = name, VarType = "simvar",
                        Variable = defaultVar, Units = defaultUnits, Min = min, Max = max }
                }
            };
        }

        /// <summary>
        /// PanelGauge calls this overload with a null description, so a panel gets, for example,
        /// "GNS530 gauge". Settings are not set here; Configurable assigns them afterwards on the
        /// same seed object.
        /// </summary>
        private static GaugeSeed CustomGauge(string id, string name, string category,
            string description, string html, List<GaugeInput> inputs)
        {
            // Only a null description falls back to name + " gauge". An empty string is kept as it
            // is. The inputs list is stored exactly as passed.
            return new GaugeSeed
            {
                Id = id, Name = name, Category = category,
                Description = description ?? name + " gauge",
                Html = html,
                Inputs = inputs
            };
        }

        // Variant-aware overload: the base markup goes in 'html';
        // each named face override goes in 'variants'.
        private static GaugeSeed CustomGauge(string id, string name, string category,
            string description, string html, List<GaugeInput> inputs,
            string defaultVariantName, List<GaugeVariantSeed> variants)
        {
            // defaultVariantName and variants are stored without checking that the name matches
            // any entry in the list.
            return new GaugeSeed
            {
                Id = id, Name = name, Category = category,
                Description = description ?? name + " gauge",
                Html = html,
                Inputs = inputs,
                DefaultVariantName = defaultVariantName,
                Variants = variants,
            };
        }

        // ====================================================================
        //  Tachometer 8 (black case) with Hobbs meter
        // ====================================================================
        private static string C172TachHtml()
        {
            // The needle angle comes from v2a, a piecewise-linear map over the stops table, not
            // from one linear scale. RPM is clamped to 0..3000 and each segment is interpolated on
            // its own. Where the angle wraps past 360 (1500 at 340, 2000 at 18), the upper angle
            // gets 360 added before interpolating. Example: 1750 RPM gives t = 0.5 between 340 and
            // 378, so 359 degrees.
            return @"
<svg id=""tach8svg"" viewBox=""10 10 440 440"" width=""100%""></svg>
<script>
(function(){
var svg=document.getElementById('tach8svg');
var ns='http://www.w3.org/2000/svg';
var cx=230,cy=230;
function mk(tag,at){var e=document.createElementNS(ns,tag);for(var k in at)e.setAttribute(k,at[k]);return e}
function pol(aDeg,r){var d=(aDeg-90)*Math.PI/180;return[cx+Math.cos(d)*r,cy+Math.sin(d)*r]}

var stops=[{v:0,a:210},{v:300,a:222},{v:500,a:248},{v:1000,a:295},{v:1500,a:340},{v:2000,a:18},{v:2500,a:62},{v:3000,a:110}];
function v2a(v){v=Math.max(0,Math.min(3000,v));for(var i=0;i<stops.length-1;i++){var s0=stops[i],s1=stops[i+1];if(v>=s0.v&&v<=s1.v){var t=(v-s0.v)/(s1.v-s0.v);var a0=s0.a,a1=s1.a;if(a1<a0)a1+=360;var a=a0+(a1-a0)*t;if(a>=360)a-=360;return a;}}return 110;}
function arcPath(v1,v2,r){var st=40,pts=[];for(var i=0;i<=st;i++){var t=i/st;var v=v1+(v2-v1)*t;var a=v2a(v);var p=pol(a,r);pts.push((i===0?'M':'L')+p[0]+' '+p[1]);}return pts.join(' ');}

var defs=mk('defs',{});
var caseg=mk('linearGradient',{id:'cG8',x1:'0',y1:'0',x2:'0.3',y2:'1'});caseg.appendChild(mk('stop',{offset:'0%','stop-color':'#444'}));caseg.appendChild(mk('stop',{offset:'15%','stop-color':'#333'}));caseg.appendChild(mk('stop',{offset:'40%','stop-color':'#252525'}));caseg.appendChild(mk('stop',{offset:'60%','stop-color':'#1e1e1e'}));caseg.appendChild(mk('stop',{offset:'100%','stop-color':'#111'}));defs.appendChild(caseg);
var bzg=mk('radialGradient',{id:'bz8',cx:'35%',cy:'30%',r:'65%'});bzg.appendChild(mk('stop',{offset:'0%','stop-color':'#777'}));bzg.appendChild(mk('stop',{offset:'12%','stop-color':'#5a5a5a'}));bzg.appendChild(mk('stop',{offset:'35%','stop-color':'#3e3e3e'}));bzg.appendChild(mk('stop',{offset:'65%','stop-color':'#2a2a2a'}));bzg.appendChild(mk('stop',{offset:'100%','stop-color':'#1a1a1a'}));defs.appendChild(bzg);
var fag=mk('radialGradient',{id:'fa8',cx:'46%',cy:'44%',r:'50%'});fag.appendChild(mk('stop',{offset:'0%','stop-color':'#181818'}));fag.appendChild(mk('stop',{offset:'60%','stop-color':'#0c0c0c'}));fag.appendChild(mk('stop',{offset:'100%','stop-color':'#050505'}));defs.appendChild(fag);
var isg=mk('radialGradient',{id:'is8',cx:'50%',cy:'50%',r:'50%'});isg.appendChild(mk('stop',{offset:'68%','stop-color':'transparent'}));isg.appendChild(mk('stop',{offset:'100%','stop-color':'rgba(0,0,0,0.7)'}));defs.appendChild(isg);
var glg=mk('radialGradient',{id:'gl8',cx:'32%',cy:'25%',r:'55%'});glg.appendChild(mk('stop',{offset:'0%','stop-color':'rgba(255,255,255,0.2)'}));glg.appendChild(mk('stop',{offset:'15%','stop-color':'rgba(255,255,255,0.1)'}));glg.appendChild(mk('stop',{offset:'35%','stop-color':'rgba(255,255,255,0.03)'}));glg.appendChild(mk('stop',{offset:'100%','stop-color':'transparent'}));defs.appendChild(glg);
var cpg=mk('radialGradient',{id:'cp8',cx:'35%',cy:'30%',r:'60%'});cpg.appendChild(mk('stop',{offset:'0%','stop-color':'#666'}));cpg.appendChild(mk('stop',{offset:'40%','stop-color':'#3a3a3a'}));cpg.appendChild(mk('stop',{offset:'100%','stop-color':'#111'}));defs.appendChild(cpg);
var ng=mk('linearGradient',{id:'nl8',x1:'0',y1:'0',x2:'1',y2:'0'});ng.appendChild(mk('stop',{offset:'0%','stop-color':'#aaa'}));ng.appendChild(mk('stop',{offset:'30%','stop-color':'#f0f0f0'}));ng.appendChild(mk('stop',{offset:'60%','stop-color':'#e0e0e0'}));ng.appendChild(mk('stop',{offset:'100%','stop-color':'#888'}));defs.appendChild(ng);
svg.appendChild(defs);

// BLACK CASE
svg.appendChild(mk('rect',{x:14,y:14,width:440,height:440,rx:16,fill:'#000',opacity:'0.5'}));
svg.appendChild(mk('rect',{x:10,y:10,width:440,height:440,rx:14,fill:'#050505'}));
svg.appendChild(mk('rect',{x:14,y:14,width:432,height:432,rx:12,fill:'url(#cG8)',stroke:'#4a4a4a','stroke-width':0.6}));
svg.appendChild(mk('line',{x1:28,y1:15,x2:432,y2:15,stroke:'rgba(255,255,255,0.12)','stroke-width':1}));
[[42,42],[418,42],[42,418],[418,418]].forEach(function(s){var sx=s[0],sy=s[1];svg.appendChild(mk('circle',{cx:sx,cy:sy,r:10,fill:'#080808'}));svg.appendChild(mk('circle',{cx:sx,cy:sy,r:9,fill:'#141414',stroke:'#333','stroke-width':0.8}));svg.appendChild(mk('circle',{cx:sx,cy:sy,r:6.5,fill:'#0e0e0e',stroke:'#3a3a3a','stroke-width':0.5}));svg.appendChild(mk('line',{x1:sx-3.5,y1:sy,x2:sx+3.5,y2:sy,stroke:'#444','stroke-width':0.8}));svg.appendChild(mk('line',{x1:sx,y1:sy-3.5,x2:sx,y2:sy+3.5,stroke:'#444','stroke-width':0.8}));});

// RECESS
svg.appendChild(mk('circle',{cx:cx,cy:cy,r:210,fill:'#060606'}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:210,fill:'none',stroke:'#000','stroke-width':3}));svg.appendChild(mk('path',{d:'M 55 140 A 212 212 0 0 1 405 140',fill:'none',stroke:'rgba(0,0,0,0.8)','stroke-width':6}));svg.appendChild(mk('path',{d:'M 55 320 A 212 212 0 0 0 405 320',fill:'none',stroke:'rgba(255,255,255,0.04)','stroke-width':3}));

// BEZEL
svg.appendChild(mk('circle',{cx:cx,cy:cy,r:208,fill:'url(#bz8)'}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:208,fill:'none',stroke:'rgba(255,255,255,0.06)','stroke-width':0.5}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:186,fill:'none',stroke:'#111','stroke-width':2}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:184,fill:'none',stroke:'#222','stroke-width':1}));svg.appendChild(mk('path',{d:'M 100 55 A 210 210 0 0 1 360 55',fill:'none',stroke:'rgba(255,255,255,0.08)','stroke-width':2,'stroke-linecap':'round'}));
for(var bi=0;bi<8;bi++){var ba=bi*45,bp=pol(ba,197);svg.appendChild(mk('circle',{cx:bp[0],cy:bp[1],r:5,fill:'#0e0e0e',stroke:'#3a3a3a','stroke-width':0.6}));svg.appendChild(mk('circle',{cx:bp[0],cy:bp[1],r:3.5,fill:'#0a0a0a',stroke:'#333','stroke-width':0.4}));var sd=((ba+45)-90)*Math.PI/180;svg.appendChild(mk('line',{x1:bp[0]+Math.cos(sd)*2.5,y1:bp[1]+Math.sin(sd)*2.5,x2:bp[0]-Math.cos(sd)*2.5,y2:bp[1]-Math.sin(sd)*2.5,stroke:'#444','stroke-width':0.7,'stroke-linecap':'round'}));}

// FACE
svg.appendChild(mk('circle',{cx:cx,cy:cy,r:183,fill:'url(#fa8)'}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:183,fill:'url(#is8)'}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:183,fill:'none',stroke:'#1a1a1a','stroke-width':1.5}));

// Green arc + red line
svg.appendChild(mk('path',{d:arcPath(2300,2700,168),fill:'none',stroke:'#22cc44','stroke-width':11,'stroke-linecap':'butt'}));
var rl1=pol(v2a(2700),155),rl2=pol(v2a(2700),180);svg.appendChild(mk('line',{x1:rl1[0],y1:rl1[1],x2:rl2[0],y2:rl2[1],stroke:'#ee1111','stroke-width':4}));

// SL
var slPos=pol(v2a(2650),120);svg.appendChild(mk('text',{x:slPos[0]+5,y:slPos[1]-12,fill:'#c0c0c0','font-size':'8','font-family':'Arial,sans-serif','font-weight':'600','text-anchor':'start'})).textContent='SL';
for(var si=0;si<=2;si++){var ssy=slPos[1]-2+si*8;svg.appendChild(mk('line',{x1:slPos[0]+3,y1:ssy,x2:slPos[0]+12,y2:ssy,stroke:'#888','stroke-width':0.6}));svg.appendChild(mk('text',{x:slPos[0]+16,y:ssy+1,fill:'#999','font-size':'7','font-family':'Arial,sans-serif','text-anchor':'start','dominant-baseline':'central'})).textContent=String(si*5);}

// Ticks + numbers
var majors=[300,500,1000,1500,2000,2500,3000];
majors.forEach(function(v){var a=v2a(v),t1=pol(a,180),t2=pol(a,153);svg.appendChild(mk('line',{x1:t1[0],y1:t1[1],x2:t2[0],y2:t2[1],stroke:'#f0f0f0','stroke-width':3,'stroke-linecap':'round'}));});
for(var v=300;v<=3000;v+=100){if(majors.indexOf(v)>=0)continue;var a=v2a(v),t1=pol(a,178),t2=pol(a,165);svg.appendChild(mk('line',{x1:t1[0],y1:t1[1],x2:t2[0],y2:t2[1],stroke:'#d0d0d0','stroke-width':1.3,'stroke-linecap':'round'}));}
[{v:300,t:'3'},{v:500,t:'5'},{v:1000,t:'10'},{v:1500,t:'15'},{v:2000,t:'20'},{v:2500,t:'25'},{v:3000,t:'30'}].forEach(function(nd){var a=v2a(nd.v),np=pol(a,nd.t.length>1?132:138);svg.appendChild(mk('text',{x:np[0],y:np[1],fill:'#f0f0f0','font-size':'26','font-family':'Arial,Helvetica,sans-serif','font-weight':'700','text-anchor':'middle','dominant-baseline':'central'})).textContent=nd.t;});

// Labels
svg.appendChild(mk('text',{x:cx+20,y:cy-35,fill:'#e0e0e0','font-size':'18','font-family':'Arial,Helvetica,sans-serif','font-weight':'700','text-anchor':'middle'})).textContent='RPM';
svg.appendChild(mk('text',{x:cx+20,y:cy-17,fill:'#c0c0c0','font-size':'12','font-family':'Arial,Helvetica,sans-serif','font-weight':'600','text-anchor':'middle','letter-spacing':'1'})).textContent='X100';
svg.appendChild(mk('text',{x:cx+50,y:cy+22,fill:'#999','font-size':'10','font-family':'Arial,Helvetica,sans-serif','font-weight':'600','text-anchor':'middle'})).textContent='10';

// ===== HOBBS METER — simple text approach that actually works =====
var hobbsY=cy+75,hobbsW=130,hobbsH=36;
svg.appendChild(mk('rect',{x:cx-hobbsW/2-2,y:hobbsY-hobbsH/2-2,width:hobbsW+4,height:hobbsH+4,rx:5,fill:'#000'}));
svg.appendChild(mk('rect',{x:cx-hobbsW/2,y:hobbsY-hobbsH/2,width:hobbsW,height:hobbsH,rx:4,fill:'#111',stroke:'#555','stroke-width':1.2}));

// 6 digit windows: 5 white + 1 gray
var dW=17,dH2=26,dGap=2;
var dStartX=cx-((5*(dW+dGap))+9+(dW))/2;
var digitEls=[];
for(var di=0;di<6;di++){
  var dx,isLast=(di===5);
  if(di<5){dx=dStartX+di*(dW+dGap);}
  else{dx=dStartX+5*(dW+dGap)+9;}

  // Window
  svg.appendChild(mk('rect',{x:dx,y:hobbsY-dH2/2,width:dW,height:dH2,rx:2,fill:isLast?'#aaa':'#ddd',stroke:isLast?'#888':'#999','stroke-width':0.5}));

  // Digit text
  var dt=mk('text',{x:dx+dW/2,y:hobbsY+1,fill:isLast?'#222':'#111','font-size':'18','font-family':""Consolas,'SF Mono',monospace"",'font-weight':'700','text-anchor':'middle','dominant-baseline':'central'});
  dt.textContent='0';
  svg.appendChild(dt);
  digitEls.push(dt);

  // Separator dot after 5th digit
  if(di===4){
    svg.appendChild(mk('rect',{x:dx+dW+dGap,y:hobbsY-4,width:5,height:8,rx:1,fill:'#666'}));
  }
}

// X marker after last digit
var lastDx=dStartX+5*(dW+dGap)+9;
svg.appendChild(mk('text',{x:lastDx+dW+6,y:hobbsY+1,fill:'#888','font-size':'14','font-family':'Arial,sans-serif','font-weight':'700','text-anchor':'start','dominant-baseline':'central'})).textContent='\u2716';
svg.appendChild(mk('text',{x:cx+8,y:hobbsY+28,fill:'#c0c0c0','font-size':'11','font-family':'Arial,Helvetica,sans-serif','font-weight':'700','text-anchor':'middle','letter-spacing':'2'})).textContent='HOURS';

// NEEDLE
var ndl=mk('g',{id:'t8Ndl'});ndl.setAttribute('transform','rotate('+v2a(0)+','+cx+','+cy+')');
ndl.appendChild(mk('line',{x1:cx+3,y1:cy+15,x2:cx+3,y2:cy-160,stroke:'#000','stroke-width':10,opacity:'0.35','stroke-linecap':'round'}));
ndl.appendChild(mk('polygon',{points:cx+','+(cy-170)+' '+(cx-9)+','+(cy-40)+' '+(cx-10)+','+(cy+8)+' '+(cx+10)+','+(cy+8)+' '+(cx+9)+','+(cy-40),fill:'url(#nl8)',stroke:'rgba(0,0,0,0.2)','stroke-width':0.5}));
ndl.appendChild(mk('line',{x1:cx,y1:cy-165,x2:cx,y2:cy+5,stroke:'rgba(255,255,255,0.2)','stroke-width':1.5}));
svg.appendChild(ndl);

// CAP
svg.appendChild(mk('circle',{cx:cx+1,cy:cy+1,r:18,fill:'#000',opacity:'0.4'}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:18,fill:'#1a1a1a',stroke:'#444','stroke-width':1}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:14,fill:'url(#cp8)'}));svg.appendChild(mk('path',{d:'M '+(cx-7)+' '+(cy-10)+' A 10 10 0 0 1 '+(cx+7)+' '+(cy-10),fill:'none',stroke:'rgba(255,255,255,0.15)','stroke-width':1.5,'stroke-linecap':'round'}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:6,fill:'#333',stroke:'#555','stroke-width':0.5}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:2.5,fill:'#1a1a1a'}));

// GLASS
svg.appendChild(mk('circle',{cx:cx,cy:cy,r:184,fill:'url(#gl8)'}));
svg.appendChild(mk('path',{d:'M 120 55 A 190 190 0 0 1 340 55',fill:'none',stroke:'rgba(255,255,255,0.07)','stroke-width':16,'stroke-linecap':'round'}));
svg.appendChild(mk('path',{d:'M 150 48 A 195 195 0 0 1 270 42',fill:'none',stroke:'rgba(255,255,255,0.05)','stroke-width':5,'stroke-linecap':'round'}));

// ===== HOBBS STATE — dead simple =====
var hobbsVal=10; // tenths of an hour, start at 00001.0 = 10 tenths
var currentRPM=0;
var hobbsTimer=null;

function renderHobbs(){
  var total=Math.floor(hobbsVal);
  var s=String(total).padStart(6,'0'); // 6 digits: 5 integer + 1 tenth
  // s = ""000010"" for 1.0 hours
  // digits: [0]=ten-thousands, [1]=thousands, [2]=hundreds, [3]=tens, [4]=ones, [5]=tenths
  for(var i=0;i<6;i++){
    digitEls[i].textContent=s[i];
  }
}

function hobbsTick(){
  var speed=1;
  // Each tick is 50ms real time. At speed=1, 1 real second = 1 sim second.
  // 1 hour = 3600 seconds. 1 tenth = 360 seconds.
  // At speed x, tenths per tick = (0.05 * speed) / 360
  // Simpler: just add speed/7200 tenths per tick (50ms)
  hobbsVal += speed / 7200;
  if(hobbsVal>=1000000) hobbsVal=0;
  renderHobbs();
}

function startHobbs(){
  if(hobbsTimer) return;
  hobbsTimer=setInterval(hobbsTick,50);
}

function stopHobbs(){
  if(hobbsTimer){clearInterval(hobbsTimer);hobbsTimer=null;}
}

// Needle animation
var curA=v2a(0),tarA=v2a(0),raf=null;
function anim(){var d=(tarA+150)%360-(curA+150)%360;var moved=false;if(Math.abs(d)>0.1){curA+=d*0.12;if(curA<0)curA+=360;if(curA>=360)curA-=360;moved=true}else{curA=tarA}ndl.setAttribute('transform','rotate('+curA+','+cx+','+cy+')');if(moved){raf=requestAnimationFrame(anim)}else{raf=null}}

window.setTach8=function(v){
  v=Math.max(0,Math.min(3500,v));
  currentRPM=v;
  tarA=v2a(Math.min(v,3000));
  if(!raf)raf=requestAnimationFrame(anim);

  // Hobbs runs when engine is on
  if(v>300) startHobbs();
  else stopHobbs();
};

// Init
renderHobbs();
})();
</script>
";
        }
    }
}
