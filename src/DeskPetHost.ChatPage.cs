/*
 * Builds the HTML page that the chat popup shows in a WebView2 control, with styles and a script
 * that runs the whole chat UI. The script posts JSON objects carrying a type field through
 * chrome.webview.postMessage. The host answers by calling global functions such as hostChats,
 * hostOpenChat, hostThink, hostDelta, hostReply, hostAttached and hostPinState. The mode, current
 * chat id, chat list, pending attachments and pin flag live in the script's closure. A send adds a
 * user bubble and a pending bot bubble and disables the send button. hostThink and hostDelta
 * update that bubble, and hostReply finalizes it, re-enables sending and refreshes the chat list.
 */
namespace CyreTra;

internal sealed partial class DeskPetHost : IDisposable
{
    private sealed partial class ChatPopup : Form
    {
        /// <summary>
        /// Returns the page text after passing it through FinalizeSidechatHtml. Without
        /// PopoSidechatRender, setAnswer replaces the answer's text, so each hostDelta should carry
        /// the whole answer so far. Only attachments that have an id and have finished uploading
        /// are sent, and host upload results are matched to their placeholders by file name.
        /// applyPrefix first strips any known skill prefix, so "翻译：hi" becomes "搜新闻：hi". Escape
        /// closes an open side drawer, and otherwise posts close. Popup menus sit 10px above their
        /// button, move below it if their top would fall under 8px, and keep 8px side margins.
        /// </summary>
        private static string BuildHtml()
            => FinalizeSidechatHtml("""
<!DOCTYPE html><html><head><meta charset=utf-8>
<!-- 20261117t878 pin+upload; 20261119t897 render -->
<meta name=viewport content="width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no">
<style>html{-webkit-text-size-adjust:100%}</style>
<style>
html,body{margin:0;height:100%;font-family:system-ui,"Segoe UI","Microsoft YaHei UI",sans-serif;background:#f0f9ff;overflow:hidden;color:#0f172a}
#panel{position:relative;display:flex;flex-direction:column;height:100%;border-radius:20px;overflow:hidden;box-sizing:border-box;
background:linear-gradient(165deg,#f0f9ff,#ffffff);
border:1px solid rgba(14,165,233,.32);box-shadow:0 18px 44px rgba(15,23,42,.26)}
.hd{display:flex;align-items:center;gap:8px;padding:10px 12px;border-bottom:1px solid rgba(186,230,253,.7);
background:linear-gradient(90deg,#e0f2fe,#ffffff);cursor:move;user-select:none;-webkit-user-select:none;flex:0 0 auto;z-index:2}
.hd .title{flex:1;min-width:0;font:800 14px/1.2 system-ui;color:#0c4a6e}
.hd .sub{display:block;font:600 10px/1.2 system-ui;color:#64748b;margin-top:2px}
.x{border:0;width:30px;height:30px;border-radius:999px;background:#e2e8f0;color:#0f172a;font:900 16px/1 system-ui;cursor:pointer;flex:0 0 auto;
transition:transform .15s ease,background .15s ease,box-shadow .15s ease}
.x:hover{background:#cbd5e1;transform:scale(1.08);box-shadow:0 4px 10px rgba(15,23,42,.12)}
.x:active{transform:scale(.92)}
.pin{border:0;width:30px;height:30px;border-radius:999px;background:#e2e8f0;color:#0f172a;font:800 14px/1 system-ui;cursor:pointer;flex:0 0 auto;display:inline-flex;align-items:center;justify-content:center;
transition:transform .15s ease,background .15s ease,box-shadow .15s ease}
.pin:hover{background:#cbd5e1;transform:scale(1.08);box-shadow:0 4px 10px rgba(15,23,42,.12)}
.pin:active{transform:scale(.92)}
.pin.on{background:linear-gradient(135deg,#0284c7,#0ea5e9);color:#fff;box-shadow:0 4px 12px rgba(14,165,233,.35)}
.plus{border:0;width:36px;height:36px;border-radius:999px;background:#e0f2fe;color:#0369a1;font:800 22px/1 system-ui;cursor:pointer;flex:0 0 auto;margin-bottom:6px}
.plus:hover{background:#bae6fd}
.att-rail{display:none;flex-wrap:wrap;gap:6px;padding:8px 12px 0;flex:0 0 auto;background:#fff}
.att-chip{display:inline-flex;align-items:center;gap:4px;max-width:100%;border-radius:999px;background:#e0f2fe;color:#0c4a6e;font:700 11px/1.2 system-ui;padding:4px 8px}
.att-chip.up{opacity:.7}
.att-x{border:0;background:transparent;cursor:pointer;font:900 12px/1 system-ui;color:#64748b;padding:0 0 0 2px}
.modes{display:flex;flex-wrap:nowrap;gap:6px;padding:8px 10px;border-bottom:1px solid rgba(226,232,240,.9);align-items:center;flex:0 0 auto;z-index:2;background:#f8fafc}
.btn-side{border:0;width:32px;height:32px;border-radius:12px;background:#e0f2fe;color:#0369a1;cursor:pointer;flex:0 0 auto;display:inline-flex;align-items:center;justify-content:center;
transition:transform .18s ease,box-shadow .18s ease,background .18s ease,filter .18s ease}
.btn-side:hover{transform:translateY(-1px) scale(1.06);box-shadow:0 6px 16px rgba(14,165,233,.28);filter:brightness(1.08)}
.btn-side:active{transform:scale(.96)}
.btn-side svg{width:16px;height:16px;display:block}
.chip{border:0;border-radius:999px;padding:6px 10px;font:700 11px system-ui;background:#e0f2fe;color:#0369a1;cursor:pointer;
transition:transform .18s ease,box-shadow .18s ease,background .18s ease,color .18s ease,filter .18s ease}
.chip:hover{transform:translateY(-1px) scale(1.06);box-shadow:0 6px 16px rgba(14,165,233,.28);filter:brightness(1.08)}
.chip:active{transform:scale(.96);filter:brightness(.96)}
.chip.on{background:linear-gradient(135deg,#0284c7,#0ea5e9);color:#fff;box-shadow:0 4px 12px rgba(14,165,233,.35)}
.chip.on:hover{transform:translateY(-1px) scale(1.08);box-shadow:0 8px 18px rgba(14,165,233,.42)}
.chip.ghost{background:#f1f5f9;color:#334155;margin-left:auto}
@keyframes chipPop{0%{transform:scale(.86)}55%{transform:scale(1.12)}100%{transform:scale(1)}}
.chip-pop{animation:chipPop .32s cubic-bezier(.2,1.4,.3,1)}
.msgs{flex:1;overflow:auto;padding:12px;display:flex;flex-direction:column;gap:10px;background:#f8fafc}
.msg{max-width:92%;padding:10px 12px;border-radius:14px;font:500 13px/1.5 system-ui;white-space:pre-wrap;word-break:break-word}
.msg.user{align-self:flex-end;background:linear-gradient(135deg,#0284c7,#0ea5e9);color:#fff;border-bottom-right-radius:6px}
.msg.bot{align-self:flex-start;background:#fff;color:#0f172a;border:1px solid #e2e8f0;border-bottom-left-radius:6px;box-shadow:0 4px 14px rgba(15,23,42,.06)}
.msg.sys{align-self:center;background:transparent;color:#64748b;font-size:11px;padding:2px 6px}
.popo-think,.popo-think-orb,.popo-think-spin,.popo-think-a,.popo-think-a *,.think-label{user-select:none!important;-webkit-user-select:none!important;-webkit-touch-callout:none!important;pointer-events:none!important}
.popo-think{display:none;align-items:center;gap:8px;margin:0 0 8px;min-height:40px}
.msg.bot.streaming .popo-think,.msg.bot.thinking .popo-think,.msg.bot.pending .popo-think{display:flex}
.popo-think-orb{position:relative;width:36px;height:36px;flex:0 0 36px;border-radius:11px;overflow:hidden;background:#cfefff;box-shadow:inset 0 0 0 1px rgba(14,165,233,.18);transform:translateZ(0);-webkit-backface-visibility:hidden;backface-visibility:hidden}
.popo-think-spin{position:absolute;left:0;top:0;width:72px;height:72px;transform:scale(0.5);transform-origin:0 0;transform:translateZ(0) scale(0.5);-webkit-backface-visibility:hidden}
.popo-think-a{position:absolute;inset:0;pointer-events:none;display:block;filter:url(#popoThinkGoo);transform:translateZ(0)}
.popo-think-a i{position:absolute;width:22px;height:22px;margin:0;border-radius:50%;background:#0284c7;will-change:left,top;animation:popoThinkA 3s cubic-bezier(.45,.05,.55,.95) infinite}
.popo-think-a i:nth-child(1){animation-delay:0s}
.popo-think-a i:nth-child(2){animation-delay:-1s}
.popo-think-a i:nth-child(3){animation-delay:-2s}
@keyframes popoThinkA{0%,100%{left:38px;top:10px}16%{left:38px;top:10px}33%{left:26px;top:40px}49%{left:26px;top:40px}66%{left:8px;top:26px}82%{left:8px;top:26px}}
.think-label{font:700 12px system-ui;color:#0369a1;white-space:nowrap}
.think-fold{display:none;margin:0 0 8px}
.think-fold.on{display:block}
.think-fold-sum{cursor:pointer;list-style:none;color:rgba(12,74,110,.72);font:700 12px system-ui;user-select:none;padding:2px 0}
.think-fold-sum::-webkit-details-marker{display:none}
.think-fold-sum::before{content:"▶ ";display:inline-block;transition:transform .28s cubic-bezier(.32,.72,0,1)}
.think-fold.is-open>.think-fold-sum::before{transform:rotate(90deg)}
.think-fold-body{display:grid;grid-template-rows:0fr;transition:grid-template-rows .38s cubic-bezier(.32,.72,0,1)}
.think-fold.is-open>.think-fold-body{grid-template-rows:1fr}
.think-fold-body-inner{overflow:hidden;min-height:0}
.think-txt{margin:4px 0 0;padding:8px 10px;border-radius:12px;background:#f1f5f9;border:1px solid #e2e8f0;color:#64748b;font:500 12px/1.45 system-ui;white-space:pre-wrap;
opacity:0;transform:translateY(-6px);transition:opacity .32s ease,transform .38s cubic-bezier(.32,.72,0,1)}
.think-fold.is-open .think-txt{opacity:1;transform:none}
.answer{white-space:pre-wrap}

.skills{display:flex;flex-wrap:wrap;gap:8px;padding:8px 14px 8px;max-height:104px;overflow:auto;align-content:flex-start;-webkit-overflow-scrolling:touch;background:#fff;border-top:1px solid rgba(226,232,240,.8);flex:0 0 auto;z-index:2}
.skill-bubble{border:0;display:inline-flex;align-items:center;gap:6px;padding:7px 12px 7px 8px;border-radius:999px;cursor:pointer;
font:800 12px/1 system-ui;color:#0c4a6e;background:linear-gradient(135deg,#e0f2fe,#f5f3ff);
box-shadow:inset 0 0 0 1px rgba(14,165,233,.28),0 4px 10px rgba(14,165,233,.10);
transition:transform .18s ease,box-shadow .18s ease,filter .18s ease}
.skill-bubble:hover{transform:translateY(-2px) scale(1.05);box-shadow:inset 0 0 0 1px rgba(14,165,233,.5),0 8px 18px rgba(14,165,233,.22);filter:brightness(1.05)}
.skill-bubble:active{transform:translateY(1px) scale(.96);filter:brightness(.96)}
.skill-bubble .sk-ico{width:22px;height:22px;border-radius:8px;display:inline-flex;align-items:center;justify-content:center;
background:linear-gradient(135deg,#0284c7,#6366f1);color:#fff;font:900 11px/1 system-ui;box-shadow:0 3px 8px rgba(99,102,241,.35)}
.skill-bubble .sk-ico svg{width:13px;height:13px;display:block}
.composer{display:flex;align-items:flex-end;gap:10px;padding:16px 14px 18px;border-top:1px solid rgba(186,230,253,.7);background:#fff;flex:0 0 auto;z-index:2}
.input-slot{position:relative;flex:1;min-width:0;isolation:isolate}
@property --input-glow-angle{syntax:"<angle>";initial-value:0deg;inherits:false}
@keyframes inputGlowSpin{to{--input-glow-angle:360deg}}
.input-slot::before{content:"";position:absolute;inset:-3px;border-radius:16px;padding:3px;box-sizing:border-box;
background:conic-gradient(from var(--input-glow-angle,0deg),#38bdf8,#818cf8,#e879f9,#22d3ee,#38bdf8);
-webkit-mask:linear-gradient(#000 0 0) content-box,linear-gradient(#000 0 0);-webkit-mask-composite:xor;
mask:linear-gradient(#000 0 0) content-box,linear-gradient(#000 0 0);mask-composite:exclude;
opacity:.72;filter:saturate(1.05);pointer-events:none;z-index:0;animation:inputGlowSpin 3.2s linear infinite;
transition:inset .22s ease,padding .22s ease,opacity .22s ease,filter .22s ease,border-radius .22s ease}
.input-slot:focus-within::before,.input-slot.is-glow-hot::before{inset:-6px;padding:6px;border-radius:18px;opacity:1;filter:brightness(1.28) saturate(1.25)}
.input-slot>*{position:relative;z-index:1}
textarea{width:100%;box-sizing:border-box;resize:none;border:1px solid #bae6fd;border-radius:12px;padding:10px 12px;font:500 14px/1.4 system-ui;min-height:48px;outline:none;background:#f8fafc;color:#0f172a}
.send{border:0;border-radius:12px;min-width:72px;min-height:48px;font:800 14px system-ui;cursor:pointer;background:linear-gradient(135deg,#0284c7,#0ea5e9);color:#fff;
transition:transform .12s ease,box-shadow .12s ease,filter .12s ease}
.send:hover{transform:translateY(-1px) scale(1.04);box-shadow:0 8px 18px rgba(2,132,199,.4);filter:brightness(1.08)}
.send:active{transform:translateY(1px) scale(.94);box-shadow:0 2px 8px rgba(2,132,199,.3);filter:brightness(.95)}
.send:disabled{opacity:.5;transform:none;box-shadow:none;filter:none}
#sideMask{position:absolute;inset:0;z-index:50;background:rgba(15,23,42,.32);opacity:0;pointer-events:none;transition:opacity .32s ease}
#sideMask.on{opacity:1;pointer-events:auto}
#sideDraw{position:absolute;top:0;left:0;bottom:0;width:min(78%,280px);z-index:51;display:flex;flex-direction:column;
transform:translateX(-105%);transition:transform .42s cubic-bezier(.32,.72,0,1);pointer-events:none;
background:linear-gradient(180deg,#f0f9ff,#fff 40%);border-right:1px solid rgba(14,165,233,.22);box-shadow:18px 0 40px rgba(15,23,42,.18)}
#sideDraw.on{transform:translateX(0);pointer-events:auto}
.sd-hd{display:flex;align-items:center;gap:8px;padding:14px 12px 10px;flex:0 0 auto}
.sd-hd strong{flex:1;font:800 14px system-ui;color:#0c4a6e}
.sd-x{border:0;width:30px;height:30px;border-radius:999px;background:#e2e8f0;font:900 16px/1 system-ui;cursor:pointer}
.sd-new{margin:0 12px 10px;border:0;border-radius:12px;padding:10px 12px;font:800 13px system-ui;cursor:pointer;color:#fff;
background:linear-gradient(135deg,#0284c7,#0ea5e9);box-shadow:0 6px 14px rgba(2,132,199,.28)}
.sd-new:hover{filter:brightness(1.06)}
.sd-list{flex:1;overflow:auto;padding:0 10px 14px;display:flex;flex-direction:column;gap:6px}
.sd-item{border:0;text-align:left;border-radius:12px;padding:10px 10px;background:#fff;color:#0f172a;cursor:pointer;
box-shadow:inset 0 0 0 1px #e2e8f0;font:700 12px/1.35 system-ui}
.sd-item:hover{box-shadow:inset 0 0 0 1px #7dd3fc;background:#f0f9ff}
.sd-item.on{box-shadow:inset 0 0 0 1px #0ea5e9;background:#e0f2fe}
.sd-item small{display:block;margin-top:3px;color:#64748b;font:600 10px system-ui}
.sd-empty{color:#64748b;font:600 12px system-ui;padding:16px 8px;text-align:center}

.sd-item{display:flex;align-items:center;gap:6px;width:100%;box-sizing:border-box}
.sd-item .t{flex:1;min-width:0;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;font:700 12px/1.35 system-ui;color:#0f172a}
.sd-item .chip{flex-shrink:0;border:0;background:transparent;cursor:pointer;font-size:11px;font-weight:800;color:#0369a1;padding:2px 4px}
.sd-item .chip.del{color:#be123c}
.sd-item .chip:hover{text-decoration:underline}
.drama-dur-menu,.ppt-tpl-menu{position:fixed;z-index:80;display:flex;flex-direction:column;gap:4px;min-width:160px;max-width:240px;max-height:220px;overflow:auto;padding:8px;border-radius:14px;background:#fff;box-shadow:0 12px 32px rgba(15,23,42,.22),inset 0 0 0 1px rgba(14,165,233,.25)}
.drama-dur-menu{flex-direction:row;flex-wrap:wrap;min-width:220px}
.drama-dur-opt,.ppt-tpl-opt{border:0;border-radius:10px;padding:8px 10px;text-align:left;cursor:pointer;font:800 12px system-ui;color:#0c4a6e;background:#f0f9ff}
.drama-dur-opt:hover,.ppt-tpl-opt:hover{background:#e0f2fe}
.ppt-tpl-opt{display:flex;flex-direction:column;gap:2px;width:100%}
.ppt-tpl-opt small{font:600 10px system-ui;color:#64748b}
.ppt-tpl-head{font:800 12px system-ui;color:#0c4a6e;padding:2px 4px 6px}
.skill-hidden-file{position:absolute;width:0;height:0;opacity:0;pointer-events:none}
</style></head><body>
<svg xmlns="http://www.w3.org/2000/svg" width="72" height="72" viewBox="0 0 72 72" aria-hidden="true" style="position:absolute;width:72px;height:72px;left:0;top:0;overflow:visible;pointer-events:none;opacity:0;z-index:-1"><defs><filter id="popoThinkGoo" x="-50%" y="-50%" width="200%" height="200%" color-interpolation-filters="sRGB" primitiveUnits="userSpaceOnUse"><feGaussianBlur in="SourceGraphic" stdDeviation="6.4" result="blur"/><feColorMatrix in="blur" mode="matrix" values="1 0 0 0 0  0 1 0 0 0  0 0 1 0 0  0 0 0 18 -7" result="goo"/><feBlend in="SourceGraphic" in2="goo"/></filter></defs></svg>
<div id=panel>
  <div class=hd id=hd>
    <div class=title>🫧 泡泡旁聊<span class=sub>拖标题移动 · Esc/× 关闭</span></div>
    <button type=button class=x id=btnClose title=关闭>×</button>
    <button type=button class="x pin" id=btnPin title=永久置顶 aria-label=永久置顶 aria-pressed=true>📌</button>
  </div>
  <div class=modes id=modes></div>
  <div class=msgs id=msgs><div class="msg sys">跟泡泡说说吧</div></div>
  <div class=skills id=skills role=list aria-label="技能"></div>
  <input type=file id=skillFile accept="image/*" class=skill-hidden-file />
  <div class=att-rail id=attRail></div>
  <div class=composer>
    <button type=button class=plus id=btnPlus title="上传文件/图片" aria-label="上传文件">+</button>
    <input type=file id=chatFile multiple hidden accept="image/*,.txt,.md,.py,.cpp,.h,.hpp,.c,.json,.csv,.log,.pdf,.docx,.pptx,.xlsx,.xlsm,.rtf,.doc" />
    <div class=input-slot id=inputSlot>
      <textarea id=inp rows=2 placeholder="跟泡泡说…"></textarea>
    </div>
    <button type=button class=send id=btnSend>发送</button>
  </div>
  <div id=sideMask></div>
  <aside id=sideDraw aria-hidden=true>
    <div class=sd-hd><strong>会话</strong><button type=button class=sd-x id=btnSideClose title=关闭>×</button></div>
    <button type=button class=sd-new id=btnSideNew>＋ 新会话</button>
    <div class=sd-list id=sideList></div>
  </aside>
</div>
<script>
(function(){
  const chromeWv = window.chrome && window.chrome.webview;
  function post(o){ try{ if(chromeWv) chromeWv.postMessage(JSON.stringify(o)); }catch(e){} }

  const PBP_BUILD = '20261117t878';
  let pendingAtts = [];
  let pinOn = true;
  function renderAtt(){
    const rail = $('attRail'); if(!rail) return;
    rail.innerHTML = '';
    if(!pendingAtts.length){ rail.style.display='none'; return; }
    rail.style.display='flex';
    pendingAtts.forEach(function(a,i){
      const chip=document.createElement('span');
      chip.className='att-chip'+(a.uploading?' up':'');
      const lab=document.createElement('span'); lab.textContent=a.name||a.id||'文件'; chip.appendChild(lab);
      const x=document.createElement('button'); x.type='button'; x.className='att-x'; x.textContent='\u00d7';
      x.addEventListener('click', function(ev){ ev.preventDefault(); ev.stopPropagation(); pendingAtts.splice(i,1); renderAtt(); });
      chip.appendChild(x); rail.appendChild(chip);
    });
  }
  function applyPinBtn(on){
    pinOn = !!on;
    const b = $('btnPin');
    if(b){ b.classList.toggle('on', pinOn); b.setAttribute('aria-pressed', pinOn?'true':'false'); b.title = pinOn ? '取消永久置顶' : '永久置顶'; }
  }
  window.hostPinState = function(on){ applyPinBtn(!!on); };
  window.hostAttached = function(data){
    try{ if(typeof data==='string') data=JSON.parse(data); }catch(e){ return; }
    if(!data) return;
    if(data.error){ pendingAtts = pendingAtts.filter(function(a){ return !(a.uploading && a.name===data.name); }); renderAtt(); append('sys', '上传失败：'+data.error); return; }
    if(data.id){
      const ix = pendingAtts.findIndex(function(a){ return a.uploading && a.name && data.name && a.name===data.name; });
      if(ix>=0) pendingAtts.splice(ix,1,data); else pendingAtts.push(data);
      renderAtt();
    }
  };
  function collectPasteFiles(cd){
    const files=[]; if(!cd) return files;
    const items=cd.items;
    if(items && items.length){
      for(let i=0;i<items.length;i++){
        const it=items[i]; if(!it || it.kind!=='file') continue;
        try{ const f=it.getAsFile(); if(f) files.push(f); }catch(e){}
      }
    }
    if((!files.length) && cd.files && cd.files.length){
      for(let j=0;j<cd.files.length;j++){ if(cd.files[j]) files.push(cd.files[j]); }
    }
    return files;
  }
  function fileToPayload(file){
    return new Promise(function(resolve,reject){
      const r=new FileReader();
      r.onload=function(){
        const s=String(r.result||'');
        const i=s.indexOf(',');
        resolve({name:file.name||'paste.bin', mime:file.type||'', data: i>=0?s.slice(i+1):s});
      };
      r.onerror=function(){ reject(new Error('读取文件失败')); };
      r.readAsDataURL(file);
    });
  }
  function uploadFilesJs(fileList){
    const files=[];
    if(fileList && fileList.length){ for(let i=0;i<fileList.length;i++) files.push(fileList[i]); }
    if(!files.length) return;
    files.forEach(function(file){
      const slot={name:file.name||'未命名', mime:file.type||'', uploading:true};
      pendingAtts.push(slot); renderAtt();
      fileToPayload(file).then(function(p){
        post({type:'upload', name:p.name, mime:p.mime, data:p.data});
      }).catch(function(err){
        const ix=pendingAtts.indexOf(slot); if(ix>=0) pendingAtts.splice(ix,1); renderAtt();
        append('sys','上传失败：'+(err&&err.message||'异常'));
      });
    });
  }
  let mode = 'fast';
  const MODES = [
    {id:'fast', label:'Fast', model:'gemma4:e4b'},
    {id:'normal', label:'Pro', model:'qwen3:8b'},
    {id:'ultra', label:'Ultra', model:'gpt-oss:20b'}
  ];
  let curId = '';
  let lastChats = [];
  function $(id){ return document.getElementById(id); }
  function refreshChats(){ post({type:'list_chats'}); }
  function renderSideList(){
    const box = $('sideList'); if(!box) return;
    box.innerHTML='';
    const list = lastChats || [];
    if(!list.length){
      const e=document.createElement('div'); e.className='sd-empty'; e.textContent='还没有对话'; box.appendChild(e); return;
    }
    list.forEach(function(s){
      const id = String(s.id || '');
      const row=document.createElement('div');
      row.className='sd-item'+(id && id===String(curId||'')?' on':'');
      row.setAttribute('role','button');
      row.tabIndex=0;
      const title = s.title || '对话';
      const tEl=document.createElement('span'); tEl.className='t'; tEl.textContent=title;
      const ren=document.createElement('button'); ren.type='button'; ren.className='chip'; ren.textContent='改名';
      ren.addEventListener('click', function(ev){ ev.preventDefault(); ev.stopPropagation(); renameChat(id, title); });
      const del=document.createElement('button'); del.type='button'; del.className='chip del'; del.textContent='删';
      del.addEventListener('click', function(ev){ ev.preventDefault(); ev.stopPropagation(); deleteChat(id); });
      row.appendChild(tEl); row.appendChild(ren); row.appendChild(del);
      row.addEventListener('click', function(){ openChat(id); closeSide(); });
      box.appendChild(row);
    });
  }
  function paintMsgs(msgs){
    const box=$('msgs'); if(!box) return;
    box.innerHTML='';
    (msgs||[]).forEach(function(m){
      const role = (m.role||'').toLowerCase();
      const text = m.content || m.text || '';
      if(role==='sys' || role==='system'){ append('sys', text); return; }
      if(role==='user'){ append('user', text); return; }
      const bot = makeBot('');
      const ans = bot.querySelector('.answer') || bot;
      if(window.PopoSidechatRender) PopoSidechatRender.paint(ans, text, {streaming:false}); else ans.textContent = text;
    });
    box.scrollTop = box.scrollHeight;
  }
  function openChat(id){
    id = String(id||'');
    if(!id) return;
    post({type:'open_chat', chat_id:id, id:id});
  }
  function startNew(){
    post({type:'new_chat'});
    closeSide();
  }
  function renameChat(id, currentTitle){
    const next = prompt('新的对话名称', currentTitle || '新对话');
    if(next == null) return;
    const title = String(next).trim().slice(0, 40);
    if(!title) return;
    post({type:'rename_chat', chat_id:id, title:title});
  }
  function deleteChat(id){
    if(!confirm('删除这个对话？')) return;
    post({type:'delete_chat', chat_id:id});
  }
  function openSide(){
    refreshChats();
    const mask=$('sideMask'), draw=$('sideDraw');
    if(mask) mask.classList.add('on');
    if(draw){ draw.classList.add('on'); draw.setAttribute('aria-hidden','false'); }
  }
  window.hostChats = function(data){
    try{
      if(typeof data === 'string') data = JSON.parse(data);
    }catch(e){ return; }
    lastChats = (data && data.chats) || [];
    if(data && data.current) curId = String(data.current);
    renderSideList();
  };
  window.hostOpenChat = function(data){
    try{
      if(typeof data === 'string') data = JSON.parse(data);
    }catch(e){ return; }
    const chat = (data && data.chat) || data || {};
    curId = String(chat.id || '');
    paintMsgs(chat.messages || []);
    if(!chat.messages || !chat.messages.length){
      const box=$('msgs'); if(box) box.innerHTML='';
      append('sys', chat.title ? ('对话：'+chat.title) : '新对话');
    }
    renderSideList();
    const inp=$('inp'); if(inp) inp.focus();
  };
  window.hostNotifyNew = function(){
    curId = '';
    const box=$('msgs'); if(box) box.innerHTML='';
    append('sys','新对话');
    const inp=$('inp'); if(inp){ inp.value=''; inp.focus(); }
    renderSideList();
    closeSide();
  };

  function closeSide(){
    const mask=$('sideMask'), draw=$('sideDraw');
    if(mask) mask.classList.remove('on');
    if(draw){ draw.classList.remove('on'); draw.setAttribute('aria-hidden','true'); }
  }
  function renderModes(popId){
    const box = $('modes'); if(!box) return;
    box.innerHTML = '';
    const side = document.createElement('button');
    side.type='button';
    side.className='btn-side';
    side.id='btnSide';
    side.title='会话';
    side.setAttribute('aria-label','打开会话侧栏');
    side.innerHTML='<svg viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="2.4" stroke-linecap="round"><path d="M5 7h14M5 12h14M5 17h10"/></svg>';
    side.addEventListener('click', ev => { ev.preventDefault(); ev.stopPropagation(); openSide(); });
    box.appendChild(side);
    MODES.forEach(m => {
      const b = document.createElement('button');
      b.type = 'button';
      b.className = 'chip' + (m.id===mode ? ' on' : '');
      b.textContent = m.label;
      b.addEventListener('click', ev => {
        ev.preventDefault(); ev.stopPropagation();
        const changed = mode !== m.id;
        mode = m.id; renderModes(changed ? m.id : null); post({type:'mode', mode});
      });
      box.appendChild(b);
    });
    const neu = document.createElement('button');
    neu.type='button';
    neu.className='chip ghost';
    neu.id='btnNew';
    neu.textContent='新会话';
    neu.addEventListener('click', ev => { ev.preventDefault(); ev.stopPropagation(); startNew(); });
    box.appendChild(neu);
    if(popId){
      const on = box.querySelector('.chip.on');
      if(on){ on.classList.remove('chip-pop'); void on.offsetWidth; on.classList.add('chip-pop'); }
    }
  }
  function append(role, text){
    const box = $('msgs'); if(!box) return null;
    if(role==='bot') return makeBot(text||'');
    const d = document.createElement('div');
    d.className = 'msg ' + role;
    d.textContent = text || '';
    box.appendChild(d);
    box.scrollTop = box.scrollHeight;
    return d;
  }
  function makeBot(text){
    const box = $('msgs'); if(!box) return null;
    const d = document.createElement('div');
    d.className = 'msg bot';
    d.innerHTML = '<div class="popo-think" aria-hidden="true" unselectable="on"><div class="popo-think-orb"><div class="popo-think-spin"><span class="popo-think-a"><i></i><i></i><i></i></span></div></div><span class="think-label">思考中</span></div>'
      + '<div class="answer"></div>';
    const ans = d.querySelector('.answer');
    if(ans && text && text!=='…'){ if(window.PopoSidechatRender) PopoSidechatRender.paint(ans, text, {streaming:false}); else ans.textContent = text; }
    box.appendChild(d);
    box.scrollTop = box.scrollHeight;
    return d;
  }
  function currentBot(){
    const box = $('msgs');
    return box && (box.querySelector('.msg.bot.pending') || box.querySelector('.msg.bot.streaming') || box.querySelector('.msg.bot.thinking'));
  }
  function setThink(bot, text, live){
    if(!bot) return;
    bot.classList.add('streaming','thinking');
  }
  function setAnswer(bot, text){
    if(!bot) return;
    const ans = bot.querySelector('.answer') || bot;
    if(window.PopoSidechatRender) PopoSidechatRender.paint(ans, text||'', {streaming: !!(bot.classList.contains('streaming')||bot.classList.contains('pending'))}); else ans.textContent = text || '';
    const box = $('msgs'); if(box) box.scrollTop = box.scrollHeight;
  }
  window.hostSeed = function(t){
    const inp = $('inp'); if(!inp) return;
    inp.value = t || ''; inp.focus();
  };
  window.hostQueue = function(t){ hostSeed(t); doSend(); };
  window.hostThink = function(t){
    let bot = currentBot();
    if(!bot){ bot = makeBot(''); }
    if(!bot) return;
    bot.classList.add('pending','streaming','thinking');
  };
  window.hostDelta = function(t){
    let bot = currentBot();
    if(!bot){ bot = makeBot(''); if(bot) bot.classList.add('pending','streaming'); }
    if(!bot) return;
    bot.classList.add('streaming');
    if(t) bot.classList.remove('thinking');
    setAnswer(bot, t||'');
  };
  window.hostReply = function(t){
    const box = $('msgs');
    const text = (t == null ? '' : String(t));
    let bot = currentBot();
    if(bot){
      bot.classList.remove('pending','streaming','thinking');
      setAnswer(bot, text);
    } else if(text){
      append('bot', text);
    }
    if(box) box.scrollTop = box.scrollHeight;
    const btn = $('btnSend'); if(btn) btn.disabled = false;
    try { post({type:'ui_reply', len: text.length, preview: text.slice(0, 160)}); } catch(e) {}
    refreshChats();
  };
  function doSend(){
    const inp = $('inp'); if(!inp) return;
    const text = (inp.value || '').trim();
    const atts = pendingAtts.filter(function(a){ return a && a.id && !a.uploading; });
    if(!text && !atts.length) return;
    inp.value = '';
    pendingAtts = pendingAtts.filter(function(a){ return !(a && a.id && !a.uploading); });
    renderAtt();
    let userShow = text || ('附件：' + atts.map(function(a){ return a.name || a.id; }).join('、'));
    if(text && atts.length) userShow = text + '\n附件：' + atts.map(function(a){ return a.name || a.id; }).join('、');
    append('user', userShow);
    const bot = makeBot(''); if(bot) bot.classList.add('pending','streaming','thinking');
    if(bot){ const lab = bot.querySelector('.think-label'); if(lab) lab.textContent='思考中'; }
    const btn = $('btnSend'); if(btn) btn.disabled = true;
    const row = MODES.find(function(x){ return x.id===mode; }) || MODES[0];
    post({type:'send', text, mode: mode, model: (row && row.model) || '', ppt_template: (window.__pptTemplateId||''), attachments: atts.map(function(a){ return a.id; })});
  }
  try { renderModes(); } catch(e) {}
  try { renderSideList(); } catch(e) {}
  try { refreshChats(); } catch(e) {}
  const btnClose = $('btnClose');
  if(btnClose) btnClose.addEventListener('click', ev => { ev.preventDefault(); ev.stopPropagation(); post({type:'close'}); });
  const btnPin = $('btnPin');
  if(btnPin) btnPin.addEventListener('click', ev => {
    ev.preventDefault(); ev.stopPropagation();
    applyPinBtn(!pinOn);
    post({type:'pin', on: pinOn});
  });
  const btnPlus = $('btnPlus');
  const chatFile = $('chatFile');
  if(btnPlus) btnPlus.addEventListener('click', ev => {
    ev.preventDefault(); ev.stopPropagation();
    if(chromeWv){ post({type:'pick_files'}); }
    else if(chatFile){ try{ chatFile.value=''; }catch(e){} chatFile.click(); }
  });
  if(chatFile) chatFile.addEventListener('change', function(){
    uploadFilesJs(chatFile.files);
    try{ chatFile.value=''; }catch(e){}
  });
  const skillFile = $('skillFile');
  if(skillFile && !skillFile._boundUpload){
    skillFile._boundUpload = true;
    skillFile.addEventListener('change', function(){
      uploadFilesJs(skillFile.files);
      try{ skillFile.value=''; }catch(e){}
    });
  }
  document.addEventListener('paste', function(e){
    try{
      const files = collectPasteFiles(e.clipboardData);
      if(!files.length) return;
      e.preventDefault();
      uploadFilesJs(files);
    }catch(err){ append('sys','粘贴上传失败'); }
  });
  const btnSend = $('btnSend');
  if(btnSend) btnSend.addEventListener('click', ev => { ev.preventDefault(); ev.stopPropagation(); doSend(); });

  const SITE_HTML = 'https://site-builder.example/html/';
  const QUICK_PREFIX_RE = /^(搜图|AI画图|画图|生成视频|AI短剧·(?:15秒|30秒|1分钟|2分钟)|AI短剧|生成PPT|做表格|写文档|搜新闻|查天气|拍照解题|看图说话|改作文|翻译|总结一下|写日记|做海报|修图|列清单|讲笑话|出练习题|旅行规划|做饭菜谱|帮我想想|Search images|AI Draw|Generate video|AI drama · (?:15s|30s|1m|2m)|AI drama|Make PPT|Make spreadsheet|Write document|Search news|Check weather|Photo solve|Caption photo|Edit essay|Translate|Summarize|Write diary|Make poster|Edit photo|Make checklist|Tell a joke|Practice quiz|Travel plan|Recipe|Help me think)[:：]\s*/iu;
  const SKILL_ITEMS = [
    {id:'make-app', label:'生成应用', kind:'make-app'},
    {id:'search-img', label:'搜图', prefix:'搜图：'},
    {id:'draw', label:'画图', prefix:'画图：'},
    {id:'video', label:'生成视频', prefix:'生成视频：'},
    {id:'drama', label:'AI短剧', kind:'drama'},
    {id:'photo-solve', label:'拍照解题', prefix:'拍照解题：', attach:true},
    {id:'jd-shop', label:'京东购物', kind:'openApp', app:'shop'},
    {id:'buy-list', label:'购物清单', kind:'openApp', app:'buylist'},
    {id:'caption', label:'看图说话', prefix:'看图说话：', attach:true},
    {id:'ppt', label:'做PPT', prefix:'生成PPT：', kind:'ppt'},
    {id:'sheet', label:'做表格', prefix:'做表格：'},
    {id:'doc', label:'写文档', prefix:'写文档：'},
    {id:'essay', label:'改作文', prefix:'改作文：'},
    {id:'trans', label:'翻译', prefix:'翻译：'},
    {id:'sum', label:'总结', prefix:'总结一下：'},
    {id:'news', label:'搜新闻', prefix:'搜新闻：'},
    {id:'weather', label:'查天气', prefix:'查天气：'},
    {id:'poster', label:'做海报', prefix:'做海报：'},
    {id:'edit-photo', label:'修图', prefix:'修图：', attach:true},
    {id:'checklist', label:'列清单', prefix:'列清单：'},
    {id:'diary', label:'写日记', prefix:'写日记：'},
    {id:'quiz', label:'出练习题', prefix:'出练习题：'},
    {id:'travel', label:'旅行规划', prefix:'旅行规划：'},
    {id:'recipe', label:'做饭菜谱', prefix:'做饭菜谱：'},
    {id:'joke', label:'讲笑话', prefix:'讲笑话：'},
    {id:'ideas', label:'帮我想想', prefix:'帮我想想：'}
  ];
  function openMakeApp(){
    post({type:'skill', skill:'make-app', url:SITE_HTML});
    if(!chromeWv){
      try{ window.open(SITE_HTML, '_blank', 'noopener'); }catch(e){ location.href=SITE_HTML; }
    }
  }
  function applyPrefix(prefix){
    const inp = $('inp'); if(!inp) return;
    const cur = (inp.value || '').trim();
    const stripped = cur.replace(QUICK_PREFIX_RE, '');
    inp.value = (prefix || '') + stripped;
    inp.focus();
    try{ const pos = inp.value.length; inp.setSelectionRange(pos, pos); }catch(e){}
    inp.dispatchEvent(new Event('input'));
  }
  function showDramaMenu(anchor, onPick){
    document.querySelectorAll('.drama-dur-menu,.ppt-tpl-menu').forEach(function(el){ el.remove(); });
    const menu=document.createElement('div'); menu.className='drama-dur-menu'; menu.setAttribute('role','menu');
    [{label:'15秒', prefix:'AI短剧·15秒：'},{label:'30秒', prefix:'AI短剧·30秒：'},{label:'1分钟', prefix:'AI短剧·1分钟：'},{label:'2分钟', prefix:'AI短剧·2分钟：'}].forEach(function(o){
      const b=document.createElement('button'); b.type='button'; b.className='drama-dur-opt'; b.textContent=o.label;
      b.addEventListener('click', function(e){ e.preventDefault(); e.stopPropagation(); menu.remove(); onPick(o.prefix); });
      menu.appendChild(b);
    });
    document.body.appendChild(menu);
    const r=anchor.getBoundingClientRect();
    const mw=menu.offsetWidth||220, mh=menu.offsetHeight||52;
    let left=Math.round(r.left+r.width/2-mw/2);
    left=Math.max(8, Math.min(left, window.innerWidth-mw-8));
    let top=Math.round(r.top-mh-10); if(top<8) top=Math.round(r.bottom+10);
    menu.style.left=left+'px'; menu.style.top=top+'px';
    const close=function(ev){ if(menu.contains(ev.target)||ev.target===anchor) return; menu.remove(); document.removeEventListener('pointerdown', close, true); };
    setTimeout(function(){ document.addEventListener('pointerdown', close, true); }, 0);
  }
  function showPptMenu(anchor, onPick){
    document.querySelectorAll('.drama-dur-menu,.ppt-tpl-menu').forEach(function(el){ el.remove(); });
    const menu=document.createElement('div'); menu.className='ppt-tpl-menu';
    const head=document.createElement('div'); head.className='ppt-tpl-head'; head.textContent='选择 PPT 模板'; menu.appendChild(head);
    const opts=[{id:'', name:'自动', intro:'由 AI 自动挑选'}];
    (function add(id,name,intro){ opts.push({id:id,name:name,intro:intro||''}); });
    opts.forEach(function(o){
      const b=document.createElement('button'); b.type='button'; b.className='ppt-tpl-opt'; b.textContent=o.name||'模板';
      if(o.intro){ const s=document.createElement('small'); s.textContent=o.intro; b.appendChild(s); }
      b.addEventListener('click', function(e){ e.preventDefault(); e.stopPropagation(); menu.remove(); onPick(o.id||''); });
      menu.appendChild(b);
    });
    document.body.appendChild(menu);
    const r=anchor.getBoundingClientRect();
    const mw=menu.offsetWidth||200, mh=menu.offsetHeight||80;
    let left=Math.round(r.left+r.width/2-mw/2);
    left=Math.max(8, Math.min(left, window.innerWidth-mw-8));
    let top=Math.round(r.top-mh-10); if(top<8) top=Math.round(r.bottom+10);
    menu.style.left=left+'px'; menu.style.top=top+'px';
    const close=function(ev){ if(menu.contains(ev.target)||ev.target===anchor) return; menu.remove(); document.removeEventListener('pointerdown', close, true); };
    setTimeout(function(){ document.addEventListener('pointerdown', close, true); }, 0);
  }
  function triggerAttach(){
    const fi = $('skillFile') || document.getElementById('fileInput');
    if(fi){ try{ fi.click(); }catch(e){} }
    else { post({type:'skill', skill:'attach'}); }
  }
  function activateSkill(it, btn){
    if(it.kind==='make-app'){ openMakeApp(); return; }
    if(it.kind==='drama'){ showDramaMenu(btn, applyPrefix); return; }
    if(it.kind==='ppt'){
      showPptMenu(btn, function(tplId){
        try{ window.__pptTemplateId = tplId||''; }catch(e){}
        applyPrefix(it.prefix||'生成PPT：');
      });
      return;
    }
    if(it.kind==='openApp'){
      post({type:'skill', skill:'open-app', app:it.app||''});
      try{ if(window.PopoApps && PopoApps.open) PopoApps.open(it.app, {}); }catch(e){}
      return;
    }
    applyPrefix(it.prefix||'');
    if(it.attach) triggerAttach();
  }
  function renderSkills(){
    const box = $('skills'); if(!box) return;
    box.innerHTML='';
    SKILL_ITEMS.forEach(function(it){
      const b=document.createElement('button');
      b.type='button'; b.className='skill-bubble'; b.dataset.skill=it.id;
      b.title = it.kind==='make-app' ? '打开泡泡建站并自动登录' : (it.attach ? ('填入「'+(it.prefix||'')+'」并打开相册') : ('填入「'+(it.prefix||'')+'」，再写你要的内容'));
      if(it.kind==='make-app'){
        b.innerHTML='<span class="sk-ico" aria-hidden="true">＋</span>生成应用';
      } else {
        b.textContent=it.label;
      }
      b.addEventListener('click', function(ev){ ev.preventDefault(); ev.stopPropagation(); activateSkill(it, b); });
      box.appendChild(b);
    });
  }
  renderSkills();

  const inp = $('inp');
  const slot = $('inputSlot');
  if(inp){
    inp.addEventListener('keydown', e => {
      if(e.key==='Enter' && !e.shiftKey){ e.preventDefault(); doSend(); }
      if(e.key==='Escape' && !($('sideDraw') && $('sideDraw').classList.contains('on'))){ e.preventDefault(); e.stopPropagation(); post({type:'close'}); }
    });
    inp.addEventListener('pointerdown', ev => { ev.stopPropagation(); if(slot) slot.classList.add('is-glow-hot'); });
    inp.addEventListener('focus', () => { if(slot) slot.classList.add('is-glow-hot'); });
    inp.addEventListener('blur', () => { if(slot) slot.classList.remove('is-glow-hot'); });
  }
  const hd = $('hd');
  if(hd) hd.addEventListener('pointerdown', e => {
    if(e.button!==0) return;
    const t = e.target;
    if(t && t.closest && t.closest('button')) return;
    post({type:'drag'});
  });
  const mask = $('sideMask');
  if(mask) mask.addEventListener('click', function(){ closeSide(); });
  const bsc = $('btnSideClose');
  if(bsc) bsc.addEventListener('click', function(ev){ ev.preventDefault(); closeSide(); });
  const bsn = $('btnSideNew');
  if(bsn) bsn.addEventListener('click', function(ev){ ev.preventDefault(); startNew(); });
  document.addEventListener('keydown', e => {
    if(e.key==='Escape'){
      if($('sideDraw') && $('sideDraw').classList.contains('on')){ closeSide(); e.preventDefault(); return; }
      post({type:'close'});
    }
  });
})();
</script></body></html>
""");
    }
}
