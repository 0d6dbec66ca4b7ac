/*
 * Builds a self-contained HTML string for the F/A-18C up-front controller: an SVG shell into whose
 * hfScrews, hfDyn and hfDisp groups the embedded script draws the screws, keys, knobs and display
 * windows. The script publishes window.set* functions for display text, knob angles, the ADF lever
 * and brightness, and brightness scales all lit display text from 0.45 opacity at 0 to 1 at 1.
 * Presses resolve to the nearest hbtn ancestor, run through fire and reach writeValue only if that
 * global exists. Volume and brightness presses send the stored level plus or minus 0.1, rounded to
 * tenths, so 0.3 becomes 0.4; held knob halves repeat after 400 ms.
 */
namespace HangarControl.Services.TouchPanel;

public static partial class GaugeLibraryStore
{
    /// <summary>
    /// Self-contained SVG and script for the F/A-18C up-front controller gauge: scratchpad,
    /// option, cueing and COMM channel displays, the keypad and function keys, the ADF switch and
    /// the volume, brightness and COMM knobs.
    ///
    /// Every control acts on mousedown/touchstart and sends its value through writeValue; the
    /// knob halves repeat while held. The displays, knobs and ADF lever are set from the
    /// aircraft through the window.set* functions.
    /// </summary>
    private static string Fa18cUfcHtml()
        => @"
<svg id='fa18ufc' viewBox='0 0 960 760' width='100%' height='100%' preserveAspectRatio='none'
     style='display:block;width:100%;height:100%;font-family:Arial Narrow,Arial,sans-serif;'>
  <defs>
    <linearGradient id='hfCase' gradientUnits='userSpaceOnUse' x1='0' y1='0' x2='0' y2='760'>
      <stop offset='0%' stop-color='#30312f'/>
      <stop offset='30%' stop-color='#242624'/>
      <stop offset='100%' stop-color='#20211f'/>
    </linearGradient>
    <linearGradient id='hfKey' x1='0' y1='0' x2='0%' y2='100%'>
      <stop offset='0%' stop-color='#373936'/>
      <stop offset='55%' stop-color='#242623'/>
      <stop offset='100%' stop-color='#171917'/>
    </linearGradient>
    <linearGradient id='hfKeyHi' x1='0' y1='0' x2='0%' y2='100%'>
      <stop offset='0%' stop-color='rgba(255,255,255,.16)'/>
      <stop offset='100%' stop-color='rgba(255,255,255,0)'/>
    </linearGradient>
    <radialGradient id='hfRound' cx='40%' cy='35%' r='75%'>
      <stop offset='0%' stop-color='#aaa9a1'/>
      <stop offset='55%' stop-color='#777a74'/>
      <stop offset='100%' stop-color='#454844'/>
    </radialGradient>
    <radialGradient id='hfKnob' cx='38%' cy='32%' r='80%'>
      <stop offset='0%' stop-color='#666963'/>
      <stop offset='60%' stop-color='#333633'/>
      <stop offset='100%' stop-color='#171917'/>
    </radialGradient>
    <radialGradient id='hfScrew' cx='34%' cy='28%' r='80%'>
      <stop offset='0%' stop-color='#9a9da1'/>
      <stop offset='50%' stop-color='#5c5f63'/>
      <stop offset='100%' stop-color='#333633'/>
    </radialGradient>
    <linearGradient id='hfWin' x1='0' y1='0' x2='0%' y2='100%'>
      <stop offset='0%' stop-color='#142b20'/>
      <stop offset='100%' stop-color='#071b12'/>
    </linearGradient>
    <pattern id='hfPhosphor' width='3.2' height='3.2' patternUnits='userSpaceOnUse'>
      <rect width='2.35' height='2.35' rx='.35' fill='#91d68b'/>
    </pattern>
    <linearGradient id='hfBezel' x2='0%' y2='100%'>
      <stop offset='0%' stop-color='#6b6c64'/><stop offset='15%' stop-color='#3a3c36'/><stop offset='85%' stop-color='#222420'/><stop offset='100%' stop-color='#53564f'/>
    </linearGradient>
    <linearGradient id='hfGlass' x2='0%' y2='100%'>
      <stop offset='0%' stop-color='#a9c1a8' stop-opacity='.11'/><stop offset='45%' stop-color='#a9c1a8' stop-opacity='.015'/><stop offset='100%' stop-color='#000' stop-opacity='.14'/>
    </linearGradient>
    <pattern id='hfGrain' width='13' height='11' patternUnits='userSpaceOnUse'>
      <path d='M1 2h1 M8 7h1 M4 10h1' stroke='#b6b5a7' stroke-opacity='.07'/>
      <path d='M5 4h1 M11 9h1' stroke='#000' stroke-opacity='.15'/>
    </pattern>
    <filter id='hfGlow' x='-10%' y='-30%' width='120%' height='160%'>
      <feGaussianBlur stdDeviation='0.8' result='b'/>
      <feMerge><feMergeNode in='b'/><feMergeNode in='SourceGraphic'/></feMerge>
    </filter>
    <style>
      .hbtn{cursor:pointer;}
      #hfDisp,#hfScrews,.hLeg,.hKt{pointer-events:none;}
      #hfDyn>g:not(.hbtn)>:not(.hbtn){pointer-events:none;}
      .hDsp,.hGhost{letter-spacing:0;white-space:pre;}
      .hbtn .face{transition:transform .045s ease;}
      .hbtn.pressed .face{transform:translate(1px,2px);}
      .hbtn .press{opacity:0;transition:opacity .045s ease;}
      .hbtn.pressed .press{opacity:.35;}
      .hbtn text{pointer-events:none;user-select:none;}
      .hLeg{fill:#d9d9cf;font-weight:700;letter-spacing:.4px;pointer-events:none;user-select:none;}
      .hKt{fill:#e0e0d6;font-weight:700;pointer-events:none;user-select:none;}
      .hDsp{fill:#91d68b;font-family:Consolas,Lucida Console,Courier New,monospace;font-weight:700;pointer-events:none;user-select:none;}
      .hGhost{fill:#79aa75;opacity:.10;font-family:Consolas,Lucida Console,Courier New,monospace;font-weight:700;pointer-events:none;user-select:none;}
      .hDsp,.hGhost{fill:url(#hfPhosphor);}
    </style>
  </defs>

  <!-- Panel -->
  <rect x='3' y='3' width='954' height='754' rx='22' fill='url(#hfCase)' stroke='#050506' stroke-width='6'/>
  <rect x='7' y='7' width='946' height='746' rx='19' fill='none' stroke='rgba(200,210,225,.10)' stroke-width='2'/>
  <rect x='10' y='10' width='940' height='740' rx='13' fill='url(#hfGrain)' pointer-events='none'/>
  <path d='M16 548 H944 M16 553 H944' stroke='#090a09' stroke-width='3' pointer-events='none'/>
  <!-- Function row recess -->
  <rect x='14' y='560' width='932' height='188' rx='14' fill='url(#hfCase)' stroke='#090a09' stroke-width='4'/>

  <rect x='19' y='565' width='922' height='177' rx='10' fill='none' stroke='#66685f' stroke-opacity='.45' pointer-events='none'/>
  <g id='hfScrews'></g>
  <g id='hfDyn'></g>
  <g id='hfDisp'></g>

  <!-- Panel legends -->
  <g class='hLeg' text-anchor='middle' font-size='22'>
    <text x='92' y='44'>I/P</text>
    <text x='92' y='146'>ADF</text>
    <text x='92' y='300'>VOL</text>
    <text x='92' y='428'>COMM 1</text>
    <text x='880' y='44'>BRT</text>
    <text x='880' y='138' font-size='17'>DIM</text>
    <text x='880' y='300'>VOL</text>
    <text x='880' y='428'>COMM 2</text>
  </g>
  <g class='hLeg' text-anchor='end' font-size='18'>
    <text x='46' y='186'>1</text>
    <text x='46' y='218'>OFF</text>
    <text x='46' y='250'>2</text>
  </g>

</svg>
<script>
  window.HC_NO_LERP=true;
  (function(){
    var svg=document.getElementById('fa18ufc');
    var dyn=document.getElementById('hfDyn');
    var disp=document.getElementById('hfDisp');
    var NS='http://www.w3.org/2000/svg';
    function mk(t,a){var e=document.createElementNS(NS,t);if(a)for(var k in a)e.setAttribute(k,a[k]);return e;}
    function W(s,v){if(typeof writeValue==='function')writeValue(s,(v===undefined?1:v));}
    function clamp(v,a,b){return Math.max(a,Math.min(b,v));}

    [[30,30],[930,30],[30,540],[930,540],[480,540],[30,730],[930,730],[480,730]].forEach(function(p){
      var g=document.getElementById('hfScrews');
      g.appendChild(mk('circle',{cx:p[0],cy:p[1],r:11,fill:'#0b0c0d'}));
      g.appendChild(mk('circle',{cx:p[0],cy:p[1],r:8.5,fill:'url(#hfScrew)'}));
      g.appendChild(mk('path',{d:'M'+(p[0]-5)+' '+(p[1]-2)+' L'+(p[0]+5)+' '+(p[1]+2),stroke:'#1b1c1e','stroke-width':2.2}));
    });

    function txt(parent,x,y,s,fs,cls,anchor){var t=mk('text',{x:x,y:y,'text-anchor':anchor||'middle','class':cls||'hKt','font-size':fs});t.textContent=s;parent.appendChild(t);return t;}

    // Square key. lines: [[text,size],...] stacked and centred.
    function makeKey(c){
      var g=mk('g',{'class':'hbtn',id:c.s});var face=mk('g',{'class':'face'});
      var w=c.w||74,h=c.h||66,rx=c.rx||7,x=c.x,y=c.y;
      face.appendChild(mk('rect',{x:x-4,y:y-4,width:w+8,height:h+8,rx:rx+2,fill:'#090a09',stroke:'#454741','stroke-width':1}));
      face.appendChild(mk('rect',{x:x,y:y+3,width:w,height:h,rx:rx,fill:'#050506'}));
      face.appendChild(mk('rect',{x:x,y:y,width:w,height:h,rx:rx,fill:'url(#hfKey)',stroke:'#3a3d41','stroke-width':1.5}));
      face.appendChild(mk('rect',{x:x+4,y:y+4,width:w-8,height:h-8,rx:rx-2,fill:'none',stroke:'#777970','stroke-opacity':.48,'stroke-width':1.4}));
      face.appendChild(mk('path',{d:'M'+(x+8)+' '+(y+h-5)+' H'+(x+w-8),stroke:'#090a09','stroke-width':2}));
      var cx=x+w/2,lines=c.t,tot=0,gap=3;
      lines.forEach(function(l){tot+=l[1]*0.8;});tot+=gap*(lines.length-1);
      var yy=y+h/2-tot/2;
      lines.forEach(function(l){yy+=l[1]*0.8;txt(face,cx,yy,l[0],l[1]);yy+=gap;});
      g.appendChild(face);
      g.appendChild(mk('rect',{'class':'press',x:x,y:y,width:w,height:h,rx:rx,fill:'#000'}));
      dyn.appendChild(g);return g;
    }
    // Round push button (I/P and the option select buttons).
    function makeRound(c){
      var g=mk('g',{'class':'hbtn',id:c.s});var face=mk('g',{'class':'face'});
      face.appendChild(mk('circle',{cx:c.cx,cy:c.cy,r:c.r+7,fill:'#171917',stroke:'#3a3d41','stroke-width':2}));
      face.appendChild(mk('circle',{cx:c.cx,cy:c.cy+2,r:c.r,fill:'#050506'}));
      face.appendChild(mk('circle',{cx:c.cx,cy:c.cy,r:c.r,fill:'url(#hfRound)',stroke:'#b1b2a8','stroke-width':3}));
      face.appendChild(mk('circle',{cx:c.cx,cy:c.cy,r:c.r-5,fill:'#454944',stroke:'#686c64','stroke-width':1}));
      g.appendChild(face);
      g.appendChild(mk('circle',{'class':'press',cx:c.cx,cy:c.cy,r:c.r,fill:'#000'}));
      dyn.appendChild(g);return g;
    }
    // Green display window with a faint unlit background, returns the text element.
    function bezel(x,y,w,h){
      disp.appendChild(mk('rect',{x:x-6,y:y-9,width:w+12,height:h+18,rx:3,fill:'url(#hfBezel)',stroke:'#111310','stroke-width':2}));
      disp.appendChild(mk('rect',{x:x-2,y:y-2,width:w+4,height:h+4,rx:2,fill:'#080e0a'}));
      disp.appendChild(mk('rect',{x:x,y:y,width:w,height:h,rx:1,fill:'url(#hfWin)'}));
      disp.appendChild(mk('rect',{x:x,y:y,width:w,height:h,rx:1,fill:'url(#hfGlass)'}));
      [x+8,x+w-8].forEach(function(px){[y-5,y+h+5].forEach(function(py){
        disp.appendChild(mk('circle',{cx:px,cy:py,r:4,fill:'#111310',stroke:'#92938a','stroke-width':1}));
        disp.appendChild(mk('path',{d:'M'+(px-2)+' '+py+' h4',stroke:'#51554d','stroke-width':1}));
      });});
    }
    function makeWin(x,y,w,h,fs,anchor,tx,ghost){
      bezel(x,y,w,h);
      var base=y+h/2+fs*0.36;
      if(ghost){var gt=txt(disp,tx,base,ghost,fs,'hGhost',anchor);gt.setAttribute('xml:space','preserve');}
      var t=txt(disp,tx,base,'',fs,'hDsp',anchor);
      t.setAttribute('xml:space','preserve');t.setAttribute('filter','url(#hfGlow)');
      return t;
    }
    // Rotary knob. Left half turns it down, right half up; optional centre cap is a push (pull).
    function makeKnob(c){
      var grp=mk('g');
      grp.appendChild(mk('circle',{cx:c.cx,cy:c.cy+3,r:c.r,fill:'#050506'}));
      grp.appendChild(mk('circle',{cx:c.cx,cy:c.cy,r:c.r,fill:'url(#hfKnob)',stroke:'#4a4d51','stroke-width':2}));
      var ptr=mk('g');
      for(var i=0;i<32;i++){var a=i*Math.PI/16;ptr.appendChild(mk('line',{x1:c.cx+Math.cos(a)*(c.r-9),y1:c.cy+Math.sin(a)*(c.r-9),x2:c.cx+Math.cos(a)*(c.r-2),y2:c.cy+Math.sin(a)*(c.r-2),stroke:'#101210','stroke-width':2.5}));}
      ptr.appendChild(mk('circle',{cx:c.cx,cy:c.cy,r:c.r-10,fill:'url(#hfKnob)',stroke:'#777a70','stroke-opacity':.45,'stroke-width':1}));
      if(c.pointer){
        ptr.appendChild(mk('rect',{x:c.cx-c.r*0.14,y:c.cy-c.r*0.86,width:c.r*0.28,height:c.r*1.1,rx:c.r*0.08,fill:'#c9ccd0'}));
        ptr.appendChild(mk('path',{d:'M'+(c.cx-c.r*0.22)+' '+(c.cy-c.r*0.62)+' L'+c.cx+' '+(c.cy-c.r*0.98)+' L'+(c.cx+c.r*0.22)+' '+(c.cy-c.r*0.62)+' Z',fill:'#c9ccd0'}));
      }
      grp.appendChild(ptr);
      [[c.down,-1],[c.up,1]].forEach(function(p){
        var hg=mk('g',{'class':'hbtn',id:p[0]});
        if(c.repeat)hg.setAttribute('data-repeat',c.repeat);
        hg.appendChild(mk('path',{'class':'press',d:'M'+c.cx+' '+(c.cy-c.r)+' A'+c.r+' '+c.r+' 0 0 '+(p[1]<0?0:1)+' '+c.cx+' '+(c.cy+c.r)+' Z',fill:'#000','pointer-events':'all'}));
        grp.appendChild(hg);
      });
      // Turn arrows
      grp.appendChild(mk('path',{d:'M'+(c.cx-c.r-14)+' '+(c.cy+8)+' l8 -14 l8 14',fill:'none',stroke:'rgba(230,232,236,.55)','stroke-width':2.5,'pointer-events':'none',transform:'rotate(-90 '+(c.cx-c.r-6)+' '+c.cy+')'}));
      grp.appendChild(mk('path',{d:'M'+(c.cx+c.r-2)+' '+(c.cy+8)+' l8 -14 l8 14',fill:'none',stroke:'rgba(230,232,236,.55)','stroke-width':2.5,'pointer-events':'none',transform:'rotate(90 '+(c.cx+c.r+6)+' '+c.cy+')'}));
      if(c.pull){
        var pg=mk('g',{'class':'hbtn',id:c.pull});var pf=mk('g',{'class':'face'});
        pf.appendChild(mk('circle',{cx:c.cx,cy:c.cy,r:c.r*0.48,fill:'#252825',stroke:'#85877d','stroke-width':3}));
        txt(pf,c.cx,c.cy+6,'PULL',15,'hLeg');
        pg.appendChild(pf);
        pg.appendChild(mk('circle',{'class':'press',cx:c.cx,cy:c.cy,r:c.r*0.48,fill:'#000'}));
        grp.appendChild(pg);
      }
      dyn.appendChild(grp);
      return {rot:function(deg){ptr.setAttribute('transform','rotate('+deg+' '+c.cx+' '+c.cy+')');}};
    }

    // ---------- DISPLAYS (text comes straight from the jet's UFC) ----------
    // Scratchpad: two 2 character fields on the left, the number field right aligned after them.
    var spWinX=150,spWinY=48,spWinW=330,spWinH=70;
    bezel(spWinX,spWinY,spWinW,spWinH);
    function spText(x,anchor,ghost){
      var base=spWinY+spWinH/2+36*0.36;
      var g=txt(disp,x,base,ghost,36,'hGhost',anchor);g.setAttribute('xml:space','preserve');
      var t=txt(disp,x,base,'',36,'hDsp',anchor);t.setAttribute('xml:space','preserve');t.setAttribute('filter','url(#hfGlow)');return t;
    }
    var sp1=spText(160,'start','88'),sp2=spText(214,'start','88'),spN=spText(472,'end','88888888');

    var opt=[],cue=[];
    for(var i=0;i<5;i++){
      var oy=48+i*100;
      opt.push(makeWin(588,oy,212,70,50,'start',618,'8888'));
      cue[i]=txt(disp,591,oy+35+50*0.36,'',50,'hDsp','start');
      cue[i].setAttribute('xml:space','preserve');cue[i].setAttribute('filter','url(#hfGlow)');
      makeRound({cx:527,cy:oy+35,r:26,s:'setOsb'+(i+1)});
    }
    var c1=makeWin(52,446,80,74,58,'middle',92,'88');
    var c2=makeWin(840,446,80,74,58,'middle',880,'88');

    var lit=[sp1,sp2,spN,c1,c2].concat(opt).concat(cue);
    function setT(el,v){el.textContent=(v===null||v===undefined)?'':String(v);}
    window.setSp1=function(v){setT(sp1,v);};
    window.setSp2=function(v){setT(sp2,v);};
    window.setSpNum=function(v){setT(spN,v);};
    window.setComm1Ch=function(v){setT(c1,v);};
    window.setComm2Ch=function(v){setT(c2,v);};
    [1,2,3,4,5].forEach(function(n){
      window['setOpt'+n]=function(v){setT(opt[n-1],v);};
      window['setCue'+n]=function(v){setT(cue[n-1],v);};
    });

    // ---------- KEYS ----------
    makeRound({cx:92,cy:84,r:24,s:'setIp'});

    var cols=[176,276,376],rows=[154,250,346,442];
    var keys=[
      ['setKey1',[['1',34]]],['setKey2',[['N',16],['2',30]]],['setKey3',[['3',34]]],
      ['setKey4',[['W',16],['4',30]]],['setKey5',[['5',34]]],['setKey6',[['E',16],['6',30]]],
      ['setKey7',[['7',34]]],['setKey8',[['S',16],['8',30]]],['setKey9',[['9',34]]],
      ['setClr',[['CLR',24]]],['setKey0',[['-',18],['0',30]]],['setEnt',[['ENT',24]]]
    ];
    keys.forEach(function(k,i){makeKey({x:cols[i%3],y:rows[Math.floor(i/3)],w:82,h:70,s:k[0],t:k[1]});});

    makeKey({x:840,y:166,w:80,h:70,s:'setEmcon',t:[['EM',20],['CON',20]]});

    var fx=[166,258,350,442,534,626,718],fs=[['setAp','A/P'],['setIff','IFF'],['setTcn','TCN'],['setIls','ILS'],['setDl','D/L'],['setBcn','BCN'],['setOnOff','ON/OFF']];
    fs.forEach(function(f,i){makeKey({x:fx[i],y:616,w:80,h:74,s:f[0],t:f[1]==='ON/OFF'?[['ON',20],['OFF',20]]:[[f[1],24]]});});

    // ---------- ADF 1 / OFF / 2 (reads cockpit argument 107: 1 = 1, 0 = OFF, -1 = 2) ----------
    var adfPos=0;
    var adfLever=mk('g');
    dyn.appendChild(mk('circle',{cx:92,cy:212,r:22,fill:'#0b0c0d',stroke:'#4a4d51','stroke-width':2}));
    adfLever.appendChild(mk('rect',{x:86,y:174,width:12,height:40,rx:5,fill:'url(#hfScrew)',stroke:'#8c8f86','stroke-width':1}));
    adfLever.appendChild(mk('circle',{cx:92,cy:176,r:9,fill:'url(#hfRound)',stroke:'#b5b6ae','stroke-width':1}));
    dyn.appendChild(adfLever);
    (function(){
      var up=mk('g',{'class':'hbtn',id:'setAdfUp'});up.appendChild(mk('rect',{'class':'press',x:60,y:166,width:64,height:46,rx:8,fill:'#000','pointer-events':'all'}));dyn.appendChild(up);
      var dn=mk('g',{'class':'hbtn',id:'setAdfDn'});dn.appendChild(mk('rect',{'class':'press',x:60,y:212,width:64,height:46,rx:8,fill:'#000','pointer-events':'all'}));dyn.appendChild(dn);
    })();
    window.setAdf=function(v){adfPos=+v||0;adfLever.setAttribute('transform',adfPos>0.5?'':(adfPos<-0.5?'rotate(180 92 212)':'translate(92 212) scale(1 0.22) translate(-92 -212)'));};
    window.setAdf(0);

    // ---------- KNOBS ----------
    // Volume and brightness: absolute 0 to 1 in steps of 0.1, the way the cockpit knob moves.
    var lvl={setVol1:0,setVol2:0,setBrt:0};
    var kVol1=makeKnob({cx:92,cy:352,r:32,down:'setVol1Dn',up:'setVol1Up',pointer:true,repeat:'140'});
    var kVol2=makeKnob({cx:880,cy:352,r:32,down:'setVol2Dn',up:'setVol2Up',pointer:true,repeat:'140'});
    var kBrt=makeKnob({cx:880,cy:88,r:28,down:'setBrtDn',up:'setBrtUp',pointer:true,repeat:'140'});
    function knobDeg(v){return -135+270*clamp(+v||0,0,1);}
    window.setVol1=function(v){lvl.setVol1=clamp(+v||0,0,1);kVol1.rot(knobDeg(v));};
    window.setVol2=function(v){lvl.setVol2=clamp(+v||0,0,1);kVol2.rot(knobDeg(v));};
    window.setBrt=function(v){lvl.setBrt=clamp(+v||0,0,1);kBrt.rot(knobDeg(v));var o=(0.45+0.55*lvl.setBrt).toFixed(3);for(var li=0;li<lit.length;li++)lit[li].setAttribute('opacity',o);};
    window.setVol1(0);window.setVol2(0);window.setBrt(1);

    // COMM channel knobs: one detent per click, centre cap pulls the knob.
    var cang={c1:0,c2:0};
    var kC1=makeKnob({cx:86,cy:654,r:54,down:'setComm1Dn',up:'setComm1Up',pull:'setComm1Pull',repeat:'260'});
    var kC2=makeKnob({cx:874,cy:654,r:54,down:'setComm2Dn',up:'setComm2Up',pull:'setComm2Pull',repeat:'260'});

    // What a press does, by button id.
    function fire(id){
      switch(id){
        case 'setAdfUp': W('setAdf',adfPos>0.5?1:adfPos+1); return;
        case 'setAdfDn': W('setAdf',adfPos<-0.5?-1:adfPos-1); return;
        case 'setVol1Up': W('setVol1',Math.round(clamp(lvl.setVol1+0.1,0,1)*10)/10); return;
        case 'setVol1Dn': W('setVol1',Math.round(clamp(lvl.setVol1-0.1,0,1)*10)/10); return;
        case 'setVol2Up': W('setVol2',Math.round(clamp(lvl.setVol2+0.1,0,1)*10)/10); return;
        case 'setVol2Dn': W('setVol2',Math.round(clamp(lvl.setVol2-0.1,0,1)*10)/10); return;
        case 'setBrtUp': W('setBrt',Math.round(clamp(lvl.setBrt+0.1,0,1)*10)/10); return;
        case 'setBrtDn': W('setBrt',Math.round(clamp(lvl.setBrt-0.1,0,1)*10)/10); return;
        case 'setComm1Up': cang.c1+=22.5;kC1.rot(cang.c1);W(id); return;
        case 'setComm1Dn': cang.c1-=22.5;kC1.rot(cang.c1);W(id); return;
        case 'setComm2Up': cang.c2+=22.5;kC2.rot(cang.c2);W(id); return;
        case 'setComm2Dn': cang.c2-=22.5;kC2.rot(cang.c2);W(id); return;
      }
      W(id);
    }

    // ---------- INTERACTION ----------
    // Every key fires on press. Knob halves repeat while held, like turning the knob.
    var held=null,rpt=null;
    function findBtn(el){while(el&&el!==svg){if(el.classList&&el.classList.contains('hbtn'))return el;el=el.parentNode;}return null;}
    function stopRpt(){clearTimeout(rpt);clearInterval(rpt);rpt=null;}
    function onDown(evt){
      var b=findBtn(evt.target);if(!b)return;
      evt.preventDefault();
      b.classList.add('pressed');held=b;fire(b.id);
      var r=b.getAttribute('data-repeat');
      if(r){stopRpt();rpt=setTimeout(function(){rpt=setInterval(function(){if(held===b)fire(b.id);},+r);},400);}
    }
    function onUp(){stopRpt();held=null;var ps=document.querySelectorAll('.hbtn.pressed');for(var i=0;i<ps.length;i++)ps[i].classList.remove('pressed');}
    svg.addEventListener('mousedown',onDown);
    svg.addEventListener('touchstart',onDown,{passive:false});
    document.addEventListener('mouseup',onUp);
    document.addEventListener('touchend',onUp);
    document.addEventListener('touchcancel',onUp);
  })();
</script>
";

    /// <summary>
    /// Formats a double with the invariant culture, so the text does not depend on the current
    /// thread culture: under a culture whose decimal separator is a comma, 0.5 still gives "0.5",
    /// and 1 gives "1" with no decimal part.
    /// </summary>
    private static string BasicNum(double v) =>
        v.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
