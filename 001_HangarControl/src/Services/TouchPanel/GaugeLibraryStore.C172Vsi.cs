/*
 * Produces the markup for a dial-style vertical speed indicator within the partial gauge library.
 * The script appends elements in paint order, case and bezel first and needle, cap and glass last,
 * so each later layer covers the earlier ones. Tick marks, numbers and the needle all take their
 * angle from one piecewise-linear map, v2a, from fpm to a dial angle where 270 points left.
 * setVsi4 clamps its input to ±2000 fpm and stores a target rotation of v2a(v) - 270. It then
 * starts a frame loop that closes 10% of the remaining gap each frame until within 0.1 degree.
 */
namespace HangarControl.Services.TouchPanel;

public static partial class GaugeLibraryStore
{
    /// <summary>
    /// Builds the vertical speed gauge as one HTML fragment. It holds an inline SVG that the script
    /// fills in, plus a global window.setVsi4(fpm) that the host calls to move the needle. The
    /// script runs inside an immediately invoked function, so only setVsi4 reaches the page scope.
    /// Because this is a verbatim string, every double quote in the markup is written doubled.
    /// </summary>
    private static string C172VsiHtml()
    {
        // In v2a, 750 fpm falls between the 500 and 1000 stops, so its angle is 338 + 22 × 250/500
        // = 349 and the needle turns 79 degrees; -250 gives 246 - 14 × 0.5 = 239, a turn of -31.
        // The scale is uneven: the first 500 fpm span 68 degrees and the next 1500 span 82. An
        // input of 3000 clamps to 2000 and turns 150 degrees. A non-numeric value fails every
        // comparison, lands on the 120 fallback and turns -150, like -2000. From rest, a jump to
        // 79 degrees moves 7.9 on the first frame.
        return @"
<svg id=""vsi4svg"" viewBox=""10 10 440 440"" width=""100%""></svg>
<script>
(function(){
var svg=document.getElementById('vsi4svg');
var ns='http://www.w3.org/2000/svg';
var cx=230,cy=230;
function mk(tag,at){var e=document.createElementNS(ns,tag);for(var k in at)e.setAttribute(k,at[k]);return e}
function pol(aDeg,r){var d=(aDeg-90)*Math.PI/180;return[cx+Math.cos(d)*r,cy+Math.sin(d)*r]}

var upStops=[{v:0,a:270},{v:100,a:282},{v:200,a:294},{v:300,a:308},{v:400,a:322},{v:500,a:338},{v:1000,a:360},{v:1500,a:390},{v:2000,a:420}];
var dnStops=[{v:0,a:270},{v:-100,a:258},{v:-200,a:246},{v:-300,a:232},{v:-400,a:218},{v:-500,a:202},{v:-1000,a:180},{v:-1500,a:150},{v:-2000,a:120}];
function v2a(v){
  var stops=v>=0?upStops:dnStops;
  for(var i=0;i<stops.length-1;i++){var s0=stops[i],s1=stops[i+1];if((v>=0&&v>=s0.v&&v<=s1.v)||(v<0&&v<=s0.v&&v>=s1.v)){return s0.a+(s1.a-s0.a)*((v-s0.v)/(s1.v-s0.v));}}
  return v>=0?420:120;
}

var defs=mk('defs',{});
var cg=mk('linearGradient',{id:'cgV4',x1:'0',y1:'0',x2:'1',y2:'1'});cg.appendChild(mk('stop',{offset:'0%','stop-color':'#383838'}));cg.appendChild(mk('stop',{offset:'50%','stop-color':'#252525'}));cg.appendChild(mk('stop',{offset:'100%','stop-color':'#181818'}));defs.appendChild(cg);
var bzg=mk('radialGradient',{id:'bzgV4',cx:'42%',cy:'38%',r:'58%'});bzg.appendChild(mk('stop',{offset:'0%','stop-color':'#5a5a5a'}));bzg.appendChild(mk('stop',{offset:'40%','stop-color':'#3a3a3a'}));bzg.appendChild(mk('stop',{offset:'100%','stop-color':'#1a1a1a'}));defs.appendChild(bzg);
var fag=mk('radialGradient',{id:'fagV4',cx:'48%',cy:'42%',r:'52%'});fag.appendChild(mk('stop',{offset:'0%','stop-color':'#141414'}));fag.appendChild(mk('stop',{offset:'100%','stop-color':'#050505'}));defs.appendChild(fag);
var isg=mk('radialGradient',{id:'isgV4',cx:'50%',cy:'50%',r:'50%'});isg.appendChild(mk('stop',{offset:'82%','stop-color':'transparent'}));isg.appendChild(mk('stop',{offset:'100%','stop-color':'rgba(0,0,0,0.55)'}));defs.appendChild(isg);
var glg=mk('radialGradient',{id:'glgV4',cx:'36%',cy:'26%',r:'65%'});glg.appendChild(mk('stop',{offset:'0%','stop-color':'rgba(255,255,255,0.06)'}));glg.appendChild(mk('stop',{offset:'35%','stop-color':'rgba(255,255,255,0.02)'}));glg.appendChild(mk('stop',{offset:'100%','stop-color':'transparent'}));defs.appendChild(glg);
var cpg=mk('radialGradient',{id:'cpgV4',cx:'38%',cy:'32%',r:'60%'});cpg.appendChild(mk('stop',{offset:'0%','stop-color':'#555'}));cpg.appendChild(mk('stop',{offset:'60%','stop-color':'#2a2a2a'}));cpg.appendChild(mk('stop',{offset:'100%','stop-color':'#111'}));defs.appendChild(cpg);
svg.appendChild(defs);

// SQUARE CASE
svg.appendChild(mk('rect',{x:10,y:10,width:440,height:440,rx:14,fill:'#070707'}));
svg.appendChild(mk('rect',{x:14,y:14,width:432,height:432,rx:12,fill:'url(#cgV4)',stroke:'#4a4a4a','stroke-width':0.6}));
svg.appendChild(mk('line',{x1:26,y1:15,x2:434,y2:15,stroke:'rgba(255,255,255,0.08)','stroke-width':1}));
[[42,42],[418,42],[42,418],[418,418]].forEach(function(s){var sx=s[0],sy=s[1];svg.appendChild(mk('circle',{cx:sx,cy:sy,r:9,fill:'#111',stroke:'#333','stroke-width':0.8}));svg.appendChild(mk('circle',{cx:sx,cy:sy,r:6,fill:'#0a0a0a',stroke:'#3a3a3a','stroke-width':0.5}));svg.appendChild(mk('line',{x1:sx-3.5,y1:sy,x2:sx+3.5,y2:sy,stroke:'#444','stroke-width':0.7}));svg.appendChild(mk('line',{x1:sx,y1:sy-3.5,x2:sx,y2:sy+3.5,stroke:'#444','stroke-width':0.7}));});

// DEPTH RECESS
svg.appendChild(mk('circle',{cx:cx,cy:cy,r:206,fill:'#080808'}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:206,fill:'none',stroke:'#000','stroke-width':2.5}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:203,fill:'none',stroke:'rgba(0,0,0,0.7)','stroke-width':5}));svg.appendChild(mk('path',{d:'M 75 315 A 205 205 0 0 0 385 315',fill:'none',stroke:'rgba(255,255,255,0.04)','stroke-width':2}));

// BEZEL
svg.appendChild(mk('circle',{cx:cx,cy:cy,r:199,fill:'url(#bzgV4)'}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:199,fill:'none',stroke:'#555','stroke-width':0.5}));
for(var ki=0;ki<90;ki++){var ka=ki*4,kp1=pol(ka,193),kp2=pol(ka,199);svg.appendChild(mk('line',{x1:kp1[0],y1:kp1[1],x2:kp2[0],y2:kp2[1],stroke:'#404040','stroke-width':0.4,opacity:'0.5'}));}
svg.appendChild(mk('circle',{cx:cx,cy:cy,r:193,fill:'none',stroke:'#1a1a1a','stroke-width':0.8}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:190,fill:'none',stroke:'#292929','stroke-width':1.2}));

// BEZEL SCREWS
for(var bi=0;bi<8;bi++){var ba=bi*45,bp=pol(ba,192);svg.appendChild(mk('circle',{cx:bp[0],cy:bp[1],r:4.5,fill:'#111',stroke:'#3a3a3a','stroke-width':0.5}));svg.appendChild(mk('circle',{cx:bp[0],cy:bp[1],r:3,fill:'#0a0a0a',stroke:'#333','stroke-width':0.4}));var slotA=ba+45,sd=(slotA-90)*Math.PI/180;svg.appendChild(mk('line',{x1:bp[0]+Math.cos(sd)*2.2,y1:bp[1]+Math.sin(sd)*2.2,x2:bp[0]-Math.cos(sd)*2.2,y2:bp[1]-Math.sin(sd)*2.2,stroke:'#444','stroke-width':0.6,'stroke-linecap':'round'}));}

// FACE
svg.appendChild(mk('circle',{cx:cx,cy:cy,r:188,fill:'url(#fagV4)'}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:188,fill:'url(#isgV4)'}));svg.appendChild(mk('circle',{cx:cx,cy:cy,r:188,fill:'none',stroke:'#2a2a2a','stroke-width':1}));

// TICKS
[0,500,1000,1500,2000].forEach(function(v){
  var a=v2a(v),t1=pol(a,181),t2=pol(a,149);
  svg.appendChild(mk('line',{
    x1:t1[0],y1:t1[1],x2:t2[0],y2:t2[1],
    stroke:'#f0f0f0','stroke-width':3.1,'stroke-linecap':'round'
  }));
});
for(var m=100;m<=400;m+=100){
  var a=v2a(m),t1=pol(a,180),t2=pol(a,160);
  svg.appendChild(mk('line',{
    x1:t1[0],y1:t1[1],x2:t2[0],y2:t2[1],
    stroke:'#f0f0f0','stroke-width':1.7,'stroke-linecap':'round'
  }));
}
[-500,-1000,-1500,-2000].forEach(function(v){
  var a=v2a(v),t1=pol(a,181),t2=pol(a,149);
  svg.appendChild(mk('line',{
    x1:t1[0],y1:t1[1],x2:t2[0],y2:t2[1],
    stroke:'#f0f0f0','stroke-width':3.1,'stroke-linecap':'round'
  }));
});
for(var m2=-100;m2>=-400;m2-=100){
  var a=v2a(m2),t1=pol(a,180),t2=pol(a,160);
  svg.appendChild(mk('line',{
    x1:t1[0],y1:t1[1],x2:t2[0],y2:t2[1],
    stroke:'#f0f0f0','stroke-width':1.7,'stroke-linecap':'round'
  }));
}

// NUMBERS
[{v:0,t:'0'},{v:500,t:'5'},{v:1000,t:'10'},{v:1500,t:'15'},{v:2000,t:'20'},{v:-500,t:'5'},{v:-1000,t:'10'},{v:-1500,t:'15'},{v:-2000,t:'20'}].forEach(function(nd){
  var r=nd.t.length>1?132:137;
  if(nd.v===0) r=142;
  var a=v2a(nd.v),np=pol(a,r);
  svg.appendChild(mk('text',{
    x:np[0],y:np[1],
    fill:'#e8e8e8',
    'font-size': nd.v===0 ? '22' : '25',
    'font-family':'Arial,Helvetica,sans-serif',
    'font-weight':'700',
    'text-anchor':'middle',
    'dominant-baseline':'central'
  })).textContent=nd.t;
});

// TEXT LABELS right of center
svg.appendChild(mk('text',{x:286,y:160,fill:'#d0d0d0','font-size':'15','font-family':'Arial,Helvetica,sans-serif','font-weight':'700','text-anchor':'middle'})).textContent='VERTICAL';
svg.appendChild(mk('text',{x:286,y:178,fill:'#d0d0d0','font-size':'15','font-family':'Arial,Helvetica,sans-serif','font-weight':'700','text-anchor':'middle'})).textContent='SPEED';
svg.appendChild(mk('text',{x:274,y:235,fill:'#b8b8b8','font-size':'8.5','font-family':'Arial,Helvetica,sans-serif','font-weight':'700','text-anchor':'middle'})).textContent='100 FEET';
svg.appendChild(mk('text',{x:274,y:247,fill:'#b8b8b8','font-size':'8.5','font-family':'Arial,Helvetica,sans-serif','font-weight':'700','text-anchor':'middle'})).textContent='PER MIN';

// UP / DOWN
var upCx=121, upCy=146;
svg.appendChild(mk('polygon',{
  points:
    (upCx-8)+','+(upCy+10)+' '+
    (upCx+2)+','+(upCy-18)+' '+
    (upCx+8)+','+(upCy-14)+' '+
    (upCx+1)+','+(upCy+12),
  fill:'#4d63c9'
}));
svg.appendChild(mk('text',{
  x:upCx+12,y:upCy+2,
  fill:'#d8d8d8',
  'font-size':'10',
  'font-family':'Arial,Helvetica,sans-serif',
  'font-weight':'700',
  'text-anchor':'start',
  'dominant-baseline':'central'
})).textContent='UP';

var dnCx=118, dnCy=298;
svg.appendChild(mk('polygon',{
  points:
    (dnCx-8)+','+(dnCy-10)+' '+
    (dnCx+2)+','+(dnCy+18)+' '+
    (dnCx+8)+','+(dnCy+14)+' '+
    (dnCx+1)+','+(dnCy-12),
  fill:'#a25a4d'
}));
svg.appendChild(mk('text',{
  x:dnCx+12,y:dnCy-1,
  fill:'#d8d8d8',
  'font-size':'10',
  'font-family':'Arial,Helvetica,sans-serif',
  'font-weight':'700',
  'text-anchor':'start',
  'dominant-baseline':'central'
})).textContent='DN';

// ===== LAYER ORDER: readout ON FACE → needle ON TOP → cap → glass =====

// 1) DIGITAL READOUT REMOVED FOR ANALOG C172 LOOK
var digiVsi={textContent:''};

// 2) NEEDLE — ON TOP of the readout, sweeps over it
var ndl=mk('g',{id:'vsi4Ndl'});
// Needle art points left (dial angle 270, where 0 fpm sits), so rotation = dial angle - 270.
ndl.setAttribute('transform','rotate(0,'+cx+','+cy+')');

// soft shadow tucked directly under the needle
ndl.appendChild(mk('polygon',{
  points:
    (cx-92)+','+(cy-2)+' '+
    (cx-12)+','+(cy+1)+' '+
    (cx+2)+','+(cy+5)+' '+
    (cx-12)+','+(cy+9)+' '+
    (cx-92)+','+(cy+4),
  fill:'rgba(0,0,0,0.18)'
}));

// rear hub section
ndl.appendChild(mk('polygon',{
  points:
    (cx+18)+','+cy+' '+
    (cx+9)+','+(cy-7)+' '+
    (cx-2)+','+(cy-7)+' '+
    (cx-8)+','+(cy-3)+' '+
    (cx-8)+','+(cy+3)+' '+
    (cx-2)+','+(cy+7)+' '+
    (cx+9)+','+(cy+7),
  fill:'#cfcfcf'
}));

// main white pointer (true tapered C172 style)
ndl.appendChild(mk('polygon',{
  points:
    // wide base just past cap
    (cx+8)+','+(cy-7)+' '+
	(cx-6)+','+(cy-7)+' '+

    // long smooth taper
    (cx-90)+','+(cy-5)+' '+
    (cx-140)+','+(cy-2)+' '+

    // tip
    (cx-155)+','+cy+' '+

    // mirror back
    (cx-140)+','+(cy+2)+' '+
    (cx-90)+','+(cy+5)+' '+
    (cx-12)+','+(cy+7)+' '+
    (cx+8)+','+(cy+7),
  fill:'#f4f4f4'
}));

svg.appendChild(ndl);

// 3) CENTER CAP — on top of needle
svg.appendChild(mk('circle',{cx:cx,cy:cy,r:12,fill:'#9f9f9f',stroke:'#7f7f7f','stroke-width':0.8}));
svg.appendChild(mk('circle',{cx:cx,cy:cy,r:6.5,fill:'#bdbdbd',stroke:'#8b8b8b','stroke-width':0.5}));
svg.appendChild(mk('circle',{cx:cx,cy:cy,r:1.8,fill:'#8a8a8a'}));

// 4) GLASS — on top of everything
svg.appendChild(mk('circle',{cx:cx,cy:cy,r:188,fill:'url(#glgV4)'}));svg.appendChild(mk('path',{d:'M 140 58 A 190 190 0 0 1 320 58',fill:'none',stroke:'rgba(255,255,255,0.035)','stroke-width':14,'stroke-linecap':'round'}));

// ANIMATION
var curA=0,tarA=0,raf=null;
function anim(){
  var d=tarA-curA;
  var moved=false;
  if(Math.abs(d)>0.1){curA+=d*0.1;moved=true}else{curA=tarA}
  ndl.setAttribute('transform','rotate('+curA+','+cx+','+cy+')');
  if(moved){raf=requestAnimationFrame(anim)}else{raf=null}
}
window.setVsi4=function(v){
  v=Math.max(-2000,Math.min(2000,v));
  if(document.getElementById('digiVsi4')){var sign=v>0?'+':'';document.getElementById('digiVsi4').textContent=sign+v+' fpm';}
  tarA=v2a(v)-270;
  if(!raf)raf=requestAnimationFrame(anim);
};
})();
</script>
";
    }
}
