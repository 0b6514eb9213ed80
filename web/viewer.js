'use strict';
(function(){
var token=new URLSearchParams(location.search).get('token')||'';
function q(path){return path+(path.indexOf('?')<0?'?':'&')+'token='+encodeURIComponent(token)}
function get(path){return fetch(q(path),{cache:'no-store'}).then(function(r){if(!r.ok)throw r.status;return r.json()})}
function $(id){return document.getElementById(id)}
function noop(){}
var TEXT={
de:{borders:'Feldgrenzen',numbers:'Feldnummern',pois:'POIs',bales:'Ballen',helpers:'Helfer',contracts:'Aufträge',none:'Keine Ebene',follow:'MinimapPlus folgen',waiting:'Warte auf das Spiel …',stale:'Daten veraltet',forbidden:'Zugriffscode ungültig',offline:'Verbindung unterbrochen',field:'Feld',players:'Spieler',fuel:'Kraftstoff',condition:'Zustand',selected:'Ausgewählt',cruise:'Tempomat',gear:'Gang',hours:'Betriebsstunden',noHelpers:'Keine Helfer aktiv',noContracts:'Keine Aufträge',unavailable:'Nicht verfügbar',left:'Std. übrig'},
en:{borders:'Field borders',numbers:'Field numbers',pois:'POIs',bales:'Bales',helpers:'Helpers',contracts:'Contracts',none:'No layer',follow:'Follow MinimapPlus',waiting:'Waiting for the game …',stale:'Data stale',forbidden:'Access code invalid',offline:'Connection lost',field:'Field',players:'Players',fuel:'Fuel',condition:'Condition',selected:'Selected',cruise:'Cruise control',gear:'Gear',hours:'Operating hours',noHelpers:'No active helpers',noContracts:'No contracts',unavailable:'Unavailable',left:'h left'}};
var lang='de';
function t(key){return (TEXT[lang]||TEXT.de)[key]}
var SLICES={};
('playerPosition 4 4,truck 112 4,tractor 220 4,harvester 328 4,car 436 4,wheelLoader 544 4,other 652 4,workerPosition 760 4,workerDirection 868 4,'+
'header 4 111,trailer 112 111,tool 220 111,toolTrailed 328 111,worker 436 111,horse 544 111,train 652 111,motorbike 760 111,ferry 868 111,'+
'tipStation 4 219,tipStationTrain 112 219,production 220 219,otherShop 328 219,otherHouse 436 219,loadingStationFuel 544 219,loadingStationElectricCharge 652 219,contract 760 219,loadingStation 868 219,'+
'otherAnimalDealer 4 327,animalsChicken 112 327,animalsPig 220 327,animalsSheep 328 327,animalsCow 436 327,animalsHorse 544 327,otherTrain 652 327,animalsBee 760 327,miniMapHotspot 868 327,'+
'contractConstruction 4 435,contractStone 112 435,contractWoodTransport 220 435,contractDeadwood 328 435,twister 436 435,exclamationMark 544 435,miniMapField 652 435,npc 760 435,pallet 868 435,'+
'missionBorder 4 543,rollercoaster 112 543,woodHarvester 220 543,workerDirectionArrow 328 543,boat 436 543,castle 544 543,fishPond 652 543,fishBreeding 652 651,wildlife 544 651,circle 764 547 201')
.split(',').forEach(function(item){var p=item.split(' ');SLICES[p[0]]=[+p[1],+p[2],p[3]?+p[3]:100]});

var canvas=$('map'),ctx=canvas.getContext('2d'),select=$('layer'),hoverBox=$('hover');
var state={active:false,players:[],vehicles:[]},features={fields:[],farmlands:[],pois:[],bales:[]},catalog={layers:[]};
var presentation=null,appliedChange=null,sent={},lastSent=null,view={zoom:1,u:.5,v:.5},followKey='';
var mapRevision=null,featureRevision=null,mapImage=null,atlas=new Image(),tinted={};
var layerImage=null,layerBounds=[0,0,1,1],layerLoaded='',layerPending=false,layerSignature='',activated={};
var preferredLayer=localStorage.getItem('wf-layer-choice')||'NONE';
var problem='',drawPending=false,catalogTimer=0,sendTimer=0;
atlas.onload=function(){tinted={};draw()};
atlas.src=q('/atlas.png');

function labels(){
  document.documentElement.lang=lang;
  Array.prototype.forEach.call(document.querySelectorAll('[data-text]'),function(e){e.textContent=t(e.getAttribute('data-text'))});
  fillLayerSelect();
}

function onState(s){
  state=s;problem='';
  if(s.uiLanguage&&s.uiLanguage!==lang&&TEXT[s.uiLanguage]){lang=s.uiLanguage;labels()}
  if(s.mapRevision!==mapRevision){mapRevision=s.mapRevision;loadMap()}
  if(s.featureRevision!==featureRevision){featureRevision=s.featureRevision;get('/api/features').then(function(f){features=f;draw()}).catch(noop)}
  if(s.presentation)applyPresentation(s.presentation);
  follow();fillLayerSelect();panels();requestLayerCatalog(state,true);draw();
}

function loadMap(){
  if(!(mapRevision>0)){mapImage=null;draw();return}
  var image=new Image();
  image.onload=function(){mapImage=image;draw()};
  image.onerror=function(){mapImage=null;draw()};
  image.src=q('/map.png')+'&r='+mapRevision;
}

function requestLayerCatalog(s,delayed){
  if(!s.active){catalog={layers:[]};fillLayerSelect();clearLayer();return}
  if(delayed){if(!catalogTimer)catalogTimer=setTimeout(function(){catalogTimer=0;requestLayerCatalog(state,false)},1000);return}
  get('/api/layers').then(function(c){catalog=c.active?c:{layers:[]};fillLayerSelect();chooseLayer()}).catch(noop);
}

function findLayer(id){return (catalog.layers||[]).filter(function(l){return l.id===id})[0]}
function wantedLayer(){return preferredLayer==='FOLLOW'?(state.minimapLayer||'NONE'):preferredLayer}

function chooseLayer(){
  var wanted=wantedLayer(),layer=findLayer(wanted),available=!!(layer&&layer.available);
  if(layer&&!available&&!(Date.now()-(activated[wanted]||0)<15000)){activated[wanted]=Date.now();fetch(q('/activate-layer?id='+encodeURIComponent(wanted))).catch(noop)}
  if(available||wanted==='NONE')loadDesiredLayer();else clearLayer()
}

function loadDesiredLayer(){
  var wanted=wantedLayer(),layer=findLayer(wanted);
  if(!layer){clearLayer();return}
  var key=wanted+'@'+layer.revision;
  if(key===layerLoaded||layerPending)return;
  layerPending=true;
  fetch(q('/layer.png?id='+encodeURIComponent(wanted))+'&r='+layer.revision).then(function(r){
    if(r.status!==200){layerPending=false;return}
    var bounds=(r.headers.get('X-SELVILOR-Layer-Bounds')||'0,0,1,1').split(',').map(Number),revision=r.headers.get('X-SELVILOR-Layer-Revision');
    return r.blob().then(function(blob){
      var image=new Image();
      image.onload=function(){
        layerPending=false;
        if(wantedLayer()!==wanted){URL.revokeObjectURL(image.src);return}
        if(layerImage)URL.revokeObjectURL(layerImage.src);
        layerImage=image;layerBounds=bounds;layerLoaded=wanted+'@'+(revision||layer.revision);draw();
      };
      image.onerror=function(){layerPending=false;URL.revokeObjectURL(image.src)};
      image.src=URL.createObjectURL(blob);
    });
  }).catch(function(){layerPending=false});
}

function clearLayer(){
  if(layerImage)URL.revokeObjectURL(layerImage.src);
  layerImage=null;layerLoaded='';draw();
}

function fillLayerSelect(){
  var items=[['NONE',t('none')]];
  if(state.minimapAvailable===true)items.push(['FOLLOW',t('follow')]);
  (catalog.layers||[]).forEach(function(l){items.push([l.id,(l.group?l.group+' · ':'')+l.title])});
  var signature=JSON.stringify(items)+preferredLayer;
  if(signature===layerSignature)return;
  layerSignature=signature;select.textContent='';
  items.forEach(function(item){var option=document.createElement('option');option.value=item[0];option.textContent=item[1];select.appendChild(option)});
  select.value=preferredLayer;
}

function storeLayer(){try{localStorage.setItem('wf-layer-choice',preferredLayer)}catch(e){}}
select.addEventListener('change',function(){
  preferredLayer=select.value;storeLayer();sendPresentation({layerId:preferredLayer});chooseLayer();
});

var CHECKS=['borders','numbers','pois','bales','helpers','contracts'];
CHECKS.forEach(function(id){
  $(id).addEventListener('change',function(){var change={};change[id]=$(id).checked;sendPresentation(change);panels();draw()});
});

function applyPresentation(p){
  if(sent[p.changeId]&&p.changeId!==lastSent)return;
  presentation=p;
  if(p.changeId===appliedChange)return;
  appliedChange=p.changeId;
  CHECKS.forEach(function(id){$(id).checked=!!p[id]});
  if(sent[p.changeId])return;
  view.zoom=p.zoom;view.u=p.centerU;view.v=p.centerV;followKey=p.followKey||'';
  if(p.layerId&&p.layerId!==preferredLayer){preferredLayer=p.layerId;storeLayer();chooseLayer()}
}

function sendPresentation(change){
  if(!presentation)return;
  var p=Object.assign({},presentation,change),id=Date.now().toString(36)+Math.random().toString(36).slice(2);
  p.changeId=id;sent[id]=true;lastSent=id;presentation=p;appliedChange=id;
  fetch(q('/api/presentation'),{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(p)}).catch(noop);
}

function sendView(){
  clearTimeout(sendTimer);
  sendTimer=setTimeout(function(){sendPresentation({zoom:round(view.zoom),centerU:round(view.u),centerV:round(view.v),followKey:followKey})},250);
}
function round(value){return Math.round(value*1e6)/1e6}
function clamp(value,min,max){return Math.max(min,Math.min(max,value))}

function follow(){
  if(!followKey)return;
  var split=followKey.indexOf(':'),kind=followKey.slice(0,split),id=followKey.slice(split+1);
  var list=kind==='vehicle'?state.vehicles:state.players;
  var marker=(list||[]).filter(function(m){return m.id===id})[0];
  if(marker){view.u=marker.u;view.v=marker.v}
}

function mapRect(){
  var width=canvas.clientWidth,height=canvas.clientHeight,aspect=mapImage?mapImage.naturalWidth/mapImage.naturalHeight:1;
  var baseWidth=Math.min(width,height*aspect),w=baseWidth*view.zoom,h=baseWidth/aspect*view.zoom;
  return {x:width/2-view.u*w,y:height/2-view.v*h,w:w,h:h};
}

function icon(name,color){
  var slice=SLICES[(name||'').replace(/^mapHotspots\./,'')];
  if(!slice||!atlas.naturalWidth||(name||'').indexOf('mapHotspots.')!==0)return null;
  var key=name+color;
  if(tinted[key])return tinted[key];
  var c=document.createElement('canvas'),g=c.getContext('2d'),s=slice[2];
  c.width=c.height=s;
  g.drawImage(atlas,slice[0],slice[1],s,s,0,0,s,s);
  g.globalCompositeOperation='multiply';g.fillStyle=color||'#ffffff';g.fillRect(0,0,s,s);
  g.globalCompositeOperation='destination-in';g.drawImage(atlas,slice[0],slice[1],s,s,0,0,s,s);
  return tinted[key]=c;
}

function iconSize(basis){return basis*Math.min(1.6,1+0.15*Math.log2(Math.max(1,view.zoom)))}

function drawIcon(name,x,y,size,rotation,color){
  var image=icon(name,color);
  ctx.save();ctx.translate(x,y);ctx.rotate(-(rotation||0));
  if(image)ctx.drawImage(image,-size/2,-size/2,size,size);
  else{ctx.fillStyle=color||'#ffffff';ctx.strokeStyle='#000';ctx.beginPath();ctx.arc(0,0,size/4,0,Math.PI*2);ctx.fill();ctx.stroke()}
  ctx.restore();
}

function label(text,x,y,color){
  ctx.font='bold 12px "Segoe UI",Arial,sans-serif';ctx.textAlign='center';ctx.textBaseline='middle';
  ctx.lineWidth=3;ctx.strokeStyle='rgba(0,0,0,.8)';ctx.strokeText(text,x,y);ctx.fillStyle=color||'#fff';ctx.fillText(text,x,y);
}

function hidden(list,farmId){return (list||[]).indexOf(farmId)>=0}
var POI_GROUPS={HUSBANDRY:'husbandries',SELLING:'selling',PRODUCTION:'productions',PURCHASE:'purchase'};

function draw(){if(!drawPending){drawPending=true;requestAnimationFrame(paint)}}
function paint(){
  drawPending=false;
  var width=canvas.clientWidth,height=canvas.clientHeight,ratio=window.devicePixelRatio||1;
  if(canvas.width!==Math.round(width*ratio)||canvas.height!==Math.round(height*ratio)){canvas.width=Math.round(width*ratio);canvas.height=Math.round(height*ratio)}
  ctx.setTransform(ratio,0,0,ratio,0,0);ctx.clearRect(0,0,width,height);
  if(!state.active){ctx.fillStyle='#919ca4';ctx.font='18px "Segoe UI",Arial,sans-serif';ctx.textAlign='center';ctx.fillText(problem||t('waiting'),width/2,height/2);status();return}
  var p=presentation||{},r=mapRect();
  function px(u,v){return [r.x+u*r.w,r.y+v*r.h]}
  if(mapImage)ctx.drawImage(mapImage,r.x,r.y,r.w,r.h);else{ctx.fillStyle='#2a3238';ctx.fillRect(r.x,r.y,r.w,r.h)}
  if(layerImage){ctx.globalAlpha=p.opacity==null?.7:p.opacity;ctx.drawImage(layerImage,r.x+layerBounds[0]*r.w,r.y+layerBounds[1]*r.h,layerBounds[2]*r.w,layerBounds[3]*r.h);ctx.globalAlpha=1}
  var localFarm=state.localFarmId,dedicated=state.sourceMode==='dedicated';
  (features.fields||[]).forEach(function(f){
    if(p.borders!==false&&f.points&&f.points.length>2){
      ctx.beginPath();f.points.forEach(function(point,i){var c=px(point[0],point[1]);if(i)ctx.lineTo(c[0],c[1]);else ctx.moveTo(c[0],c[1])});
      ctx.closePath();ctx.lineWidth=1.5;ctx.strokeStyle=f.color||'#fff';ctx.stroke();
    }
    if(p.numbers!==false&&f.number){var c=px(f.labelU,f.labelV);label(f.number,c[0],c[1],f.color)}
  });
  if(p.farmlands)(features.farmlands||[]).forEach(function(f){
    if(p.ownFarmlands&&f.ownerFarmId!==localFarm)return;
    if(hidden(p.hiddenPropertyFarms,f.ownerFarmId))return;
    var c=px(f.u,f.v);label(String(f.id),c[0],c[1],f.color);
  });
  if(p.pois!==false)(features.pois||[]).forEach(function(poi){
    if(p[POI_GROUPS[poi.category]||'otherPois']===false||hidden(p.hiddenPoiFarms,poi.ownerFarmId))return;
    var c=px(poi.u,poi.v);drawIcon(poi.icon,c[0],c[1],iconSize(24),0,poi.color);
  });
  if(p.bales)(features.bales||[]).forEach(function(b){
    if(hidden(p.hiddenBaleFarms,b.ownerFarmId)||(p.balesOwn&&!dedicated&&b.ownerFarmId!==localFarm))return;
    var c=px(b.u,b.v);drawIcon(b.icon,c[0],c[1],20,0,b.color);
  });
  (state.localGps||[]).forEach(function(line){
    ctx.beginPath();line.points.forEach(function(point,i){var c=px(point[0],point[1]);if(i)ctx.lineTo(c[0],c[1]);else ctx.moveTo(c[0],c[1])});
    ctx.lineWidth=line.role==='selected'?4:2;ctx.strokeStyle=line.color;ctx.stroke();
  });
  visibleMarkers().forEach(function(m){var c=px(m.u,m.v);drawIcon(m.icon,c[0],c[1],iconSize(m.kind==='player'?30:28),m.rotation,m.color)});
  status();
}

function visibleMarkers(){
  var p=presentation||{},list=[];
  if(p.vehicles!==false)(state.vehicles||[]).forEach(function(v){
    if((v.enterable?p.enterable!==false:p.nonEnterable)&&!hidden(p.hiddenVehicleFarms,v.farmId))list.push(v);
  });
  (state.players||[]).forEach(function(m){
    if((m.local?p.localPlayer!==false:p.otherPlayers!==false)&&!hidden(p.hiddenPlayerFarms,m.farmId))list.push(m);
  });
  return list;
}

function status(){
  var s=state,parts=[];
  if(problem)parts.push(problem);
  else if(!s.active)parts.push(t('waiting'));
  else{
    if(s.map&&s.map.name)parts.push(s.map.name);
    if(s.date||s.time)parts.push([s.date,s.time].filter(Boolean).join(' '));
    if(s.weather)parts.push(s.weather+(s.temperature!=null?' '+Math.round(s.temperature)+' °C':''));
    parts.push(t('players')+': '+s.playerCount);
    if(s.stale)parts.push(t('stale'));
  }
  $('status').textContent=parts.join(' · ');
}

function line(parent,text,className){
  var div=document.createElement('div');div.textContent=text;if(className)div.className=className;parent.appendChild(div);return div;
}
function panel(id,title){var e=$(id);e.textContent='';e.hidden=false;var h=document.createElement('h3');h.textContent=title;e.appendChild(h);return e}
function number(value,digits){return Number(value||0).toLocaleString(lang,{maximumFractionDigits:digits||0})}

function panels(){
  var p=presentation||{},hud=state.active&&state.localVehicleHud;
  if(!hud||!hud.values)$('hud').hidden=true;
  else{
    var v=hud.values,e=panel('hud',v.name||'');
    if(v.speed!=null)line(e,number(v.speed)+' '+(v.speedUnit||'')+' · '+number(v.rpm)+' RPM');
    if(v.gear!=null)line(e,t('gear')+' '+(v.gearGroup||'')+' '+v.gear+(v.automatic==='true'?' · Auto':''));
    if(v.cruise!=null)line(e,t('cruise')+' '+number(v.cruise)+' '+(v.speedUnit||'')+(v.cruiseActive==='true'?' ●':''));
    if(v.fuel!=null)line(e,t('fuel')+' '+(v.fuelType||'')+' '+number(v.fuel)+' / '+number(v.fuelCapacity),v.fuelLow==='true'?'muted':'');
    if(v.adBlue!=null)line(e,'AdBlue '+number(v.adBlue)+' / '+number(v.adBlueCapacity));
    if(v.repair!=null)line(e,t('condition')+' '+number(v.repair*100)+' %');
    if(v.operatingTime!=null)line(e,t('hours')+' '+number(v.operatingTime/3600000,1)+' h');
    hud.fills.forEach(function(f){line(e,(f.name||'')+': '+number(f.level)+' / '+number(f.capacity)+(f.info?' · '+f.info:''))});
    if(v.selectedName)line(e,t('selected')+': '+v.selectedName,'muted');
    hud.selectedFills.forEach(function(f){line(e,(f.name||'')+': '+number(f.level)+' / '+number(f.capacity))});
    hud.implements.forEach(function(i){line(e,(i.selected==='true'?'▶ ':'')+(i.name||'')+(i.additionalText?' · '+i.additionalText:''))});
    hud.extensions.forEach(function(x){var text=x.label||x.value||'';if(x.level!=null)text+=' '+number(x.level,2)+(x.maximum!=null?' / '+number(x.maximum,2):'');if(text.trim())line(e,text)});
    hud.vanillaVehicleText.concat(hud.vanillaInformationText).forEach(function(text){line(e,text,'muted')});
    if(hud.schema.length)schema(e,hud.schema);
  }
  var helpers=state.helperMonitor;
  if(!state.active||!p.helpers||!helpers||!helpers.supported)$('helperPanel').hidden=true;
  else{
    var h=panel('helperPanel',t('helpers'));
    if(!helpers.helpers.length)line(h,t('noHelpers'),'muted');
    helpers.helpers.forEach(function(x){
      line(h,(x.name||x.id)+(x.status?' · '+x.status:'')+(x.message?' · '+x.message:''));
      if(x.fuel!=null)line(h,(x.fuelName||t('fuel'))+' '+number(x.fuel)+' / '+number(x.fuelCapacity)+' '+(x.fuelUnit||''),'muted');
      x.fills.forEach(function(f){line(h,(f.name||'')+' '+number(f.level)+' / '+number(f.capacity)+' '+(f.unit||''),'muted')});
    });
  }
  var contracts=state.contractMonitor;
  if(!state.active||!p.contracts||!contracts||!contracts.supported)$('contractPanel').hidden=true;
  else{
    var c=panel('contractPanel',t('contracts'));
    if(!contracts.available)line(c,t('unavailable'),'muted');
    else if(!contracts.contracts.length)line(c,t('noContracts'),'muted');
    contracts.contracts.forEach(function(x){
      line(c,(x.title||'')+(x.field?' · '+t('field')+' '+x.field:''));
      var details=[x.status,x.completion!=null?Math.round(x.completion*100)+' %':'',x.reward!=null?number(x.reward):'',x.minutesLeft!=null?Math.floor(x.minutesLeft/60)+':'+('0'+Math.ceil(x.minutesLeft%60)).slice(-2)+' '+t('left'):''];
      line(c,details.filter(Boolean).join(' · '),'muted');
    });
  }
}

function schema(parent,entries){
  var c=document.createElement('canvas'),g=c.getContext('2d'),boxes=[];
  c.width=280;c.height=40;parent.appendChild(c);
  entries.forEach(function(e){var b=[+e.x,+e.y,+e.width,+e.height,+e.rotation||0,e.selected==='true'];if(b.slice(0,4).every(isFinite))boxes.push(b)});
  if(!boxes.length)return;
  var minX=Math.min.apply(null,boxes.map(function(b){return b[0]})),maxX=Math.max.apply(null,boxes.map(function(b){return b[0]+b[2]}));
  var minY=Math.min.apply(null,boxes.map(function(b){return b[1]})),maxY=Math.max.apply(null,boxes.map(function(b){return b[1]+b[3]}));
  var scale=Math.min(260/Math.max(maxX-minX,1e-6),32/Math.max(maxY-minY,1e-6));
  g.translate(140-(minX+maxX)/2*scale,20-(minY+maxY)/2*scale);
  boxes.forEach(function(b){
    g.save();g.translate((b[0]+b[2]/2)*scale,(b[1]+b[3]/2)*scale);g.rotate(b[4]);
    g.fillStyle='#8fa3b0';g.fillRect(-b[2]*scale/2,-b[3]*scale/2,b[2]*scale,b[3]*scale);
    if(b[5]){g.lineWidth=2;g.strokeStyle='#fff';g.strokeRect(-b[2]*scale/2,-b[3]*scale/2,b[2]*scale,b[3]*scale)}
    g.restore();
  });
}

function inside(points,u,v){
  var result=false;
  for(var i=0,j=points.length-1;i<points.length;j=i++){
    var a=points[i],b=points[j];
    if((a[1]>v)!==(b[1]>v)&&u<(b[0]-a[0])*(v-a[1])/(b[1]-a[1])+a[0])result=!result;
  }
  return result;
}

var hoverBusy=false,hoverState='',hoverAsked='',lastHover=null;
function hover(x,y,clientX,clientY,refresh){
  lastHover=[x,y,clientX,clientY];
  var r=mapRect(),u=(x-r.x)/r.w,v=(y-r.y)/r.h,text=[],key=u.toFixed(4)+','+v.toFixed(4);
  if(!state.active||u<0||u>1||v<0||v>1){hoverBox.hidden=true;return}
  var best=null,distance=16;
  visibleMarkers().forEach(function(m){var d=Math.hypot(r.x+m.u*r.w-x,r.y+m.v*r.h-y);if(d<distance){distance=d;best=m}});
  if(best)text.push(best.name+(best.farm?' · '+best.farm:''));
  var field=(features.fields||[]).filter(function(f){return f.points&&inside(f.points,u,v)})[0];
  if(field){
    text.push(t('field')+' '+field.number+(field.fruit?' · '+field.fruit:'')+(field.farm?' · '+field.farm:''));
    if(field.hasMission&&field.missionTitle)text.push(field.missionTitle+(field.missionStatus?' · '+field.missionStatus:''));
  }
  if(hoverState&&key===hoverAsked)text.push(hoverState);
  if(!hoverBusy&&(refresh||key!==hoverAsked)){
    hoverBusy=true;hoverAsked=key;
    get('/api/hover?u='+u.toFixed(6)+'&v='+v.toFixed(6)).then(function(j){hoverState=j.state||''}).catch(function(){hoverState=''})
      .then(function(){hoverBusy=false;if(lastHover)hover(lastHover[0],lastHover[1],lastHover[2],lastHover[3])});
  }
  if(!text.length){hoverBox.hidden=true;return}
  hoverBox.textContent=text.join('\n');hoverBox.hidden=false;
  hoverBox.style.left=(clientX+14)+'px';hoverBox.style.top=(clientY+14)+'px';
}

var drag=null;
canvas.addEventListener('mousedown',function(e){drag={x:e.clientX,y:e.clientY,u:view.u,v:view.v,moved:false};canvas.parentNode.classList.add('dragging')});
window.addEventListener('mousemove',function(e){
  if(!drag){if(e.target===canvas)hover(e.offsetX,e.offsetY,e.clientX,e.clientY);else{lastHover=null;hoverBox.hidden=true}return}
  var r=mapRect(),dx=e.clientX-drag.x,dy=e.clientY-drag.y;
  if(Math.abs(dx)+Math.abs(dy)>2)drag.moved=true;
  if(!drag.moved)return;
  followKey='';view.u=clamp(drag.u-dx/r.w,0,1);view.v=clamp(drag.v-dy/r.h,0,1);draw();
});
window.addEventListener('mouseup',function(){
  if(drag&&drag.moved)sendView();
  drag=null;canvas.parentNode.classList.remove('dragging');
});
canvas.addEventListener('wheel',function(e){
  e.preventDefault();
  var r=mapRect(),u=(e.offsetX-r.x)/r.w,v=(e.offsetY-r.y)/r.h;
  var zoom=clamp(view.zoom*Math.pow(1.2,-e.deltaY/100),1,16);
  if(zoom===view.zoom)return;
  view.zoom=zoom;
  if(!followKey){var n=mapRect();view.u=clamp(u-(e.offsetX-canvas.clientWidth/2)/n.w,0,1);view.v=clamp(v-(e.offsetY-canvas.clientHeight/2)/n.h,0,1)}
  draw();sendView();
},{passive:false});
window.addEventListener('resize',draw);
setInterval(function(){requestLayerCatalog(state,false)},3000);
setInterval(function(){if(lastHover&&!drag)hover(lastHover[0],lastHover[1],lastHover[2],lastHover[3],true)},1000);

labels();
get('/api/state').then(onState).catch(function(code){problem=code===403?t('forbidden'):t('offline');draw()});
var events=new EventSource(q('/events'));
events.addEventListener('state',function(e){onState(JSON.parse(e.data))});
events.onerror=function(){if(events.readyState===2){problem=problem||t('offline');draw()}};
})();
