/*
 * Builds the server's HTML pages as plain strings. Every page goes through Page, which wraps a
 * body in a shared shell with inline CSS and, when a script is given, prepends the small DOM
 * helper H. Home only redirects to /join/ plus the cleaned code. Join, Board and Captcha embed a
 * session code or challenge id as script constants, and their scripts then talk to the server with
 * fetch: the join and board scripts use /api/v1/, and the captcha script uses /captcha/. The join
 * script takes a participant from session details through entry, an optional captcha, the attempt
 * with autosaved answers, submission and the result.
 */
using System.Net;
namespace Selrelia.Server;

/// <summary>Страницы сервера: главная, вход участника из браузера, табло для проектора, проверка «я не робот».
/// Простой HTML со встроенным скриптом: всё остальное идёт через тот же API, что у приложения.</summary>
public static class Pages
{
    /// <summary>
    /// Null becomes an empty string; each server-side value written into page markup goes through
    /// this.
    /// </summary>
    static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Shared by every page; the scripts rely on its class names, such as mut, err, pre, big, card,
    /// q, opt, pic, pin, bar, sm and sec.
    /// </summary>
    const string Css = """
        body{font:16px/1.45 system-ui,sans-serif;margin:0;background:#f4f6fa;color:#1c2330}
        main{max-width:820px;margin:0 auto;padding:24px 16px 80px}
        h1{font-size:26px;margin:0 0 8px}h2{font-size:20px}
        .mut{color:#667085}.err{color:#b42318}.pre{white-space:pre-wrap}.big{font-size:24px;font-weight:600}
        input,select,textarea{font:inherit;padding:8px;border:1px solid #c9d0db;border-radius:8px;box-sizing:border-box;max-width:100%}
        input:not([type=radio]):not([type=checkbox]):not([type=file]),textarea{width:100%}
        label{display:block;margin:10px 0}
        button{font:inherit;padding:9px 18px;border:0;border-radius:8px;background:#2f6fed;color:#fff;cursor:pointer;margin:6px 6px 0 0}
        button.sec{background:#e4e9f2;color:#1c2330}button.sm{padding:2px 9px}button:disabled{opacity:.4}
        .q,.card{background:#fff;border:1px solid #dde3ec;border-radius:12px;padding:16px;margin:14px 0}
        .qt{font-size:18px;font-weight:600;white-space:pre-wrap}
        .opt{border:1px solid #dde3ec;border-radius:8px;padding:8px 12px;margin:6px 0;cursor:pointer}
        img{max-width:100%;display:block;margin:6px 0}
        .pic{position:relative;display:inline-block;cursor:crosshair}.pic img{margin:0}
        .pin{position:absolute;width:22px;height:22px;margin:-11px 0 0 -11px;border:3px solid #2f6fed;border-radius:50%;background:#fffb;font-size:12px;text-align:center;line-height:22px;pointer-events:none}
        .on{outline:3px solid #2f6fed}
        .bar{position:sticky;bottom:0;background:#f4f6fa;padding:10px 0;border-top:1px solid #dde3ec}
        table{border-collapse:collapse;width:100%}td,th{padding:6px 10px;border-bottom:1px solid #dde3ec;text-align:left;vertical-align:top}
        iframe{width:100%;height:420px;border:1px solid #dde3ec;border-radius:12px;background:#fff}
        """;

    // Общий помощник разметки для скриптов: h('p',{class:'mut'},'текст', …).
    const string H = """
        const h=(t,a,...c)=>{const e=document.createElement(t);for(const k in a||{}){const v=a[k];if(k.startsWith('on'))e.addEventListener(k.slice(2),v);else if(v!==false&&v!=null)e.setAttribute(k,v===true?'':v)}for(const x of c.flat(9))if(x!=null&&x!==false)e.append(x.nodeType?x:String(x));return e};
        const M=document.querySelector('main'),show=(...c)=>{M.replaceChildren(...c.flat(9).filter(x=>x!=null&&x!==false));scrollTo(0,0)};
        const fmt=x=>Math.round(x*100)/100;
        """;

    /// <summary>
    /// The title is encoded but the body is inserted as is, so callers must encode their own
    /// values. The $$ raw string keeps single braces in CSS and script literal. A script is emitted
    /// only when non-empty, and H is always prepended, so h, show, fmt and M exist in every page
    /// script.
    /// </summary>
    static string Page(string title, string body, string script = "") => $$"""
        <!doctype html>
        <html lang="ru"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
        <title>{{E(title)}}</title><style>{{Css}}</style></head>
        <body><main>{{body}}</main>{{(script == "" ? "" : "<script>" + H + script + "</script>")}}</body></html>
        """;

    /// <summary>Главная: имя сервера и поле кода сессии.</summary>
    public static string Home(App app) => Page(app.Opt.Name, $$"""
        <h1>{{E(app.Opt.Name)}}</h1>
        <p class="mut">Сервер тестирования. Введите код сессии, который дал преподаватель.</p>
        <form class="card" onsubmit="event.preventDefault();var c=this.code.value.replace(/[^0-9a-zа-яё]/gi,'');if(c)location.href='/join/'+encodeURIComponent(c)">
        <label>Код сессии<input name="code" autocomplete="off" placeholder="ABCD-1234" autofocus></label>
        <button>Войти</button></form>
        """);

    /// <summary>Страница участника: сведения о сессии, вход (приглашение, капча), попытка, сдача, результат.</summary>
    public static string Join(App app, string code, string baseUrl)
    {
        // In the script, init loads the session by code and tries to resume with a stored token,
        // dropping the token only on a 401; otherwise form asks for the fields the settings
        // require and join posts them. If a captcha is needed and there is no invite, the captcha
        // step polls the challenge every 1.5 seconds and calls join again with the pass. play
        // shows an active attempt, or the status card with the last result, and polls again every
        // 4 seconds while nothing can start and the session is not finished. The countdown
        // subtracts the server-to-local clock offset.
        var c = App.NormalizeCode(code);   // только буквы и цифры — безопасно и в HTML, и в скрипте
        // The body is just a loading note that the script replaces. URL0 is the address shown to
        // the participant: baseUrl without trailing slashes plus "/join/" and the code,
        // JSON-serialized so it becomes a valid script string literal.
        return Page(app.Opt.Name, """<p class="mut">Загрузка…</p><noscript>Для работы страницы включите JavaScript.</noscript>""",
            $"const CODE='{c}',URL0={System.Text.Json.JsonSerializer.Serialize(baseUrl.TrimEnd('/') + "/join/" + c)};" + JoinJs);
    }

    /// <summary>
    /// Client state: tok is the bearer token kept in localStorage under 'tm:' plus CODE; ck is a
    /// random 16-byte hex key created once under 'tm:key' and sent with each join; ans maps
    /// question ids to answers; and dirty holds the ids not yet sent. set stamps an answer with a
    /// seq of at least one above the previous one and restarts a 700 ms debounce. save sends the
    /// dirty answers with baseRev; on failure it marks them dirty again and retries after 5
    /// seconds, or reloads through play on a 409. For a full publication, matching answer ids are
    /// rebuilt as the first 12 hex digits of the local SHA-256 of 'r:' plus the pair id, ':' and
    /// the hash.
    /// </summary>
    const string JoinJs = """
        const A='/api/v1/',invite=new URLSearchParams(location.search).get('invite')||'';
        let tok=localStorage.getItem('tm:'+CODE)||'',pub,P,ans={},dirty=new Set(),st,tm,media={};
        let ck=localStorage.getItem('tm:key');if(!ck){ck=[...crypto.getRandomValues(new Uint8Array(16))].map(x=>x.toString(16).padStart(2,'0')).join('');localStorage.setItem('tm:key',ck)}
        const T=s=>Date.parse(/Z|[+-]\d\d:\d\d$/.test(s)?s:s+'Z');
        const TT={single:'Один ответ',multiple:'Несколько ответов',shortText:'Короткий ответ',open:'Развёрнутый ответ',screenshot:'Ответ со скриншотом',matching:'Сопоставление',ordering:'Упорядочивание',area:'Область на изображении',pins:'Метки на изображении'};
        const ST={correct:'верно',partial:'частично',wrong:'неверно',skipped:'нет ответа',pending:'на проверке',notShown:'не показан'};
        async function api(m,p,b,raw){const o={method:m,headers:{}};if(tok)o.headers.Authorization='Bearer '+tok;
          if(raw)o.body=raw;else if(b!==undefined){o.headers['Content-Type']='application/json';o.body=JSON.stringify(b)}
          const r=await fetch(A+p,o),t=await r.text();let j=null;try{j=t?JSON.parse(t):null}catch(e){}
          if(!r.ok){const e=new Error(j&&j.message||('Ошибка сервера: '+r.status));e.status=r.status;e.code=j&&j.code;throw e}return j}
        const fail=e=>show(pub?h('h1',{},pub.title):null,h('p',{class:'err'},e.message),h('button',{onclick:init},'Повторить'));
        function info(){const s=pub,n=s.notice;return [h('h1',{},s.title),s.projectTitle&&s.projectTitle!==s.title?h('p',{class:'mut'},s.projectTitle):null,
          h('p',{class:'mut'},{exam:'Экзамен',practice:'Тренировка',tournament:'Турнир'}[s.mode]||s.mode,' · вопросов: ',s.questions,s.settings.durationMinutes?' · время: '+s.settings.durationMinutes+' мин.':''),
          s.description?h('p',{class:'pre'},s.description):null,s.instructions?h('div',{class:'card pre'},s.instructions):null,s.message?h('p',{class:'err'},s.message):null,
          n?h('details',{},h('summary',{},'Какие данные сохраняются'),h('p',{},'Что сохраняется:'),h('ul',{},n.collected.map(x=>h('li',{},x))),h('p',{},'Кто видит:'),h('ul',{},n.visibleTo.map(x=>h('li',{},x))),
            h('p',{},'Где хранится: ',n.storage),h('ul',{},n.retention.map(x=>h('li',{},x))),h('p',{},'Не собирается:'),h('ul',{},n.notCollected.map(x=>h('li',{},x))),n.inputSignalsNote?h('p',{},n.inputSignalsNote):null):null]}
        async function init(){try{pub=await api('GET','sessions/by-code/'+CODE)}catch(e){return fail(e)}
          if(tok)try{return await play()}catch(e){if(e.status!==401)return fail(e);tok='';localStorage.removeItem('tm:'+CODE)}
          form()}
        function form(err,r={}){const s=pub.settings,f={},fld=(k,l,need)=>h('label',{},l+(need?' *':''),f[k]=h('input',{name:k,value:r[k]||'',required:need}));
          show(info(),h('form',{class:'card',onsubmit:e=>{e.preventDefault();const q={};for(const k in f)q[k]=f[k].value.trim();join(q)}},
            s.anonymous?h('p',{class:'mut'},'Анонимный режим: имя не запрашивается.'):fld('name','Фамилия и имя',s.requireName&&!invite),
            s.allowNickname||s.mode==='tournament'?fld('nickname','Псевдоним (для рейтинга)'):null,
            s.requireCode?fld('participantCode','Код участника',true):null,
            invite?h('p',{class:'mut'},'Вход по индивидуальному приглашению.'):null,err?h('p',{class:'err'},err):null,
            h('button',{},'Войти')),h('p',{class:'mut'},'Адрес этой страницы: ',URL0))}
        async function join(r,pass){const q={...r,inviteToken:invite||null,clientKey:ck,captchaPass:pass||null};
          if(pub.captchaRequired&&!invite&&!pass)return captcha(r);
          try{const j=await api('POST','sessions/'+CODE+'/join',q);tok=j.token;localStorage.setItem('tm:'+CODE,tok);pub=j.session||pub;await play()}
          catch(e){if(e.code==='captcha_required'&&!pass)return captcha(r);form(e.message,r)}}
        async function captcha(r){let c;try{c=await api('POST','captcha/begin',{code:CODE})}catch(e){return form(e.message,r)}
          show(h('h1',{},pub.title),h('iframe',{src:c.url,title:'Проверка'}),h('p',{class:'mut'},'После проверки вход продолжится сам.'));
          const t=setInterval(async()=>{try{const s=await api('GET','captcha/'+c.challengeId+'/status');
            if(s.pass){clearInterval(t);join(r,s.pass)}else if(s.state!=='pending'){clearInterval(t);form('Проверка не завершена ('+s.state+'). Попробуйте ещё раз.',r)}}catch(e){}},1500)}
        async function play(){clearTimeout(tm);const s=await api('GET','play/state');
          if(s.attemptState==='active')return attempt(await api('GET','play/attempt'));
          let res=null;if(s.attemptId)try{res=await api('GET','play/result?attempt='+encodeURIComponent(s.attemptId))}catch(e){res={message:e.message}}
          show(info(),h('div',{class:'card'},h('p',{},'Участник: ',h('b',{},s.displayName)),h('p',{class:'mut'},'Попыток использовано: ',s.attemptsUsed,' из ',s.attemptsAllowed),
            s.message?h('p',{},s.message):null,s.canStart?h('button',{onclick:start},s.attemptsUsed?'Начать новую попытку':'Начать'):null),res?result(res):null);
          if(!s.canStart&&!s.attemptId&&s.sessionState!=='finished')tm=setTimeout(()=>play().catch(fail),4000)}   // ожидание старта турнира
        async function start(){try{attempt(await api('POST','play/start'))}catch(e){fail(e)}}
        function result(r){const g=r.grade,qs=P&&P.publication?P.publication.project.questions:[],qt=id=>(qs.find(q=>q.id===id)||{}).text;
          return h('div',{class:'card'},h('h2',{},'Результат'),h('p',{},r.message),
            g?h('p',{class:'big'},fmt(g.earned),' из ',fmt(g.max),' (',fmt(g.percent),'%)',g.pendingReview?'':g.passed?' — зачёт':' — не зачтено'):null,
            g&&r.breakdown&&g.items.length?h('table',{},g.items.map((it,i)=>h('tr',{},h('td',{},i+1),h('td',{class:'pre'},qt(it.questionId)||'',
              r.explanations&&r.explanations[it.questionId]?h('div',{class:'mut'},r.explanations[it.questionId]):null,r.comments&&r.comments[it.questionId]?h('div',{},'Комментарий: ',r.comments[it.questionId]):null),
              h('td',{},ST[it.status]||it.status),h('td',{},fmt(it.earned),'/',fmt(it.max))))):null)}
        // ---------- попытка ----------
        function note(t,bad){const n=document.getElementById('note');if(n){n.textContent=t;n.className=bad?'err':'mut'}}
        function set(id,p){const a=ans[id]||(ans[id]={questionId:id});Object.assign(a,p);a.seq=Math.max(Date.now(),(a.seq||0)+1);a.at=new Date().toISOString();
          dirty.add(id);clearTimeout(st);st=setTimeout(save,700);note('Сохраняется…')}
        async function save(){clearTimeout(st);if(!dirty.size)return true;const l=[...dirty].map(k=>ans[k]);dirty.clear();
          try{const r=await api('PUT','play/attempt/answers',{baseRev:P.rev,answers:l});P.rev=r.rev;note('Ответы сохранены в '+new Date().toLocaleTimeString());return true}
          catch(e){l.forEach(a=>{if(!dirty.has(a.questionId))dirty.add(a.questionId)});note(e.message,1);if(e.status===409)play().catch(fail);else st=setTimeout(save,5000);return false}}
        function img(id){const e=h('img',{alt:'Изображение'});
          (media[id]||(media[id]=fetch(A+'play/media/'+encodeURIComponent(id),{headers:{Authorization:'Bearer '+tok}}).then(r=>r.ok?r.blob():null).then(b=>b&&URL.createObjectURL(b)))).then(u=>{if(u)e.src=u});return e}
        function attempt(p){if(p.state!=='active')return play();P=p;ans=p.answers||{};dirty.clear();const pr=p.publication.project,seen=new Set();
          const qs=p.variant.items.map(it=>[pr.questions.find(q=>q.id===it.questionId),it]).filter(x=>x[0]);
          const clock=h('span',{class:'mut'}),off=T(p.serverTime)-Date.now();
          show(h('h1',{},pub.title),h('p',{class:'mut'},'Вопросов: ',qs.length,' ',clock),qs.map(([q,it],i)=>{const cs=q.caseId&&!seen.has(q.caseId)&&pr.cases.find(c=>c.id===q.caseId);if(cs)seen.add(q.caseId);
              return [cs?h('div',{class:'card'},h('b',{},cs.title),h('p',{class:'pre'},cs.text),cs.imageId?img(cs.imageId):null):null,quest(q,it,i)]}),
            h('div',{class:'bar'},h('button',{onclick:submit},'Сдать работу'),' ',h('span',{id:'note',class:'mut'},'Ответы сохраняются автоматически.')));
          if(p.deadlineAt){const end=T(p.deadlineAt),tick=async()=>{const s=Math.max(0,Math.round((end-Date.now()-off)/1000));clock.textContent='· осталось '+Math.floor(s/60)+':'+String(s%60).padStart(2,'0');
            if(s>0)tm=setTimeout(tick,1000);else{await save();setTimeout(()=>play().catch(fail),3500)}};tick()}}
        async function submit(){if(!confirm('Сдать работу? После сдачи ответы изменить нельзя.'))return;clearTimeout(tm);if(!await save())return;
          try{await api('POST','play/attempt/submit',{clientSubmitId:P.attemptId+'-web'});await play()}catch(e){if(e.status===409)play().catch(fail);else note(e.message,1)}}
        function sha(s){const b=[...new TextEncoder().encode(s)],n=b.length,K=[],H=[],w=[],r=(x,k)=>x>>>k|x<<32-k;   // SHA-256 (hex): crypto.subtle есть только на https и localhost
          for(let c=2,i=0;i<64;c++){let p=1;for(let d=2;d*d<=c;d++)if(c%d<1)p=0;if(p){if(i<8)H[i]=Math.pow(c,1/2)*2**32|0;K[i++]=Math.pow(c,1/3)*2**32|0}}
          b.push(128);while(b.length%64-56)b.push(0);b.push(0,0,0,0,n>>>21&255,n>>>13&255,n>>>5&255,n<<3&255);
          for(let o=0;o<b.length;o+=64){const v=H.slice();for(let i=0;i<64;i++){w[i]=i<16?b[o+4*i]<<24|b[o+4*i+1]<<16|b[o+4*i+2]<<8|b[o+4*i+3]:(r(w[i-2],17)^r(w[i-2],19)^w[i-2]>>>10)+w[i-7]+(r(w[i-15],7)^r(w[i-15],18)^w[i-15]>>>3)+w[i-16]|0;
            const [a,B,c,d,e,f,g,k]=v,t=k+(r(e,6)^r(e,11)^r(e,25))+(e&f^~e&g)+K[i]+w[i]|0;v.unshift(t+(r(a,2)^r(a,13)^r(a,22))+(a&B^a&c^B&c)|0);v[4]=v[4]+t|0;v.pop()}for(let i=0;i<8;i++)H[i]=H[i]+v[i]|0}
          return H.map(x=>(x>>>0).toString(16).padStart(8,'0')).join('')}
        function quest(q,it,i){const a=ans[q.id]||{},b=h('section',{class:'q'},h('div',{class:'mut'},i+1,'. ',TT[q.type]||q.type,' · ',fmt(q.points),' б.'),h('p',{class:'qt'},q.text));
          if(q.imageId&&q.type!=='area'&&q.type!=='pins')b.append(img(q.imageId));
          const txt=(id,l)=>(l.find(c=>c.id===id)||{}).text||'';
          switch(q.type){
          case 'single':case 'multiple':for(const id of it.options){const c=q.choices.find(x=>x.id===id);if(!c)continue;
              b.append(h('label',{class:'opt'},h('input',{type:q.type==='single'?'radio':'checkbox',name:'q'+q.id,value:id,checked:(a.choices||[]).includes(id),
                onchange:()=>set(q.id,{choices:[...b.querySelectorAll('input:checked')].map(x=>x.value)})}),' ',c.text,c.imageId?img(c.imageId):null))}
            if(q.type==='multiple')b.append(h('p',{class:'mut'},'Можно выбрать несколько вариантов.'));break;
          case 'shortText':b.append(h('input',{value:a.text||'',oninput:e=>set(q.id,{text:e.target.value})}));break;
          case 'open':case 'screenshot':b.append(h('textarea',{rows:6,oninput:e=>set(q.id,{text:e.target.value})},a.text||''));
            if(q.type==='screenshot'){const l=h('span',{class:'mut'},(a.attachments||[]).length?'Прикреплено файлов: '+a.attachments.length:'');
              b.append(h('p',{},'Скриншот: ',h('input',{type:'file',accept:'image/*',onchange:async e=>{const f=e.target.files[0];if(!f)return;l.textContent='Загрузка…';
                try{const r=await api('POST','play/attempt/attachments?questionId='+encodeURIComponent(q.id)+'&name='+encodeURIComponent(f.name),undefined,f);
                  set(q.id,{attachments:[...((ans[q.id]||{}).attachments||[]),r.id]});l.textContent='Прикреплён: '+r.name}catch(er){l.textContent=er.message;l.className='err'}}}),' ',l))}break;
          case 'matching':{const rc=q.choices.length?q.choices:q.pairs.map(x=>({id:sha('r:'+x.id+':'+P.publication.hash).slice(0,12),text:x.right}));   // полная публикация: правые тексты в pairs, id как у ученической
            b.append(h('p',{class:'mut'},'Для каждого элемента слева выберите подходящий справа.'),h('table',{},q.pairs.map(pr=>h('tr',{},h('td',{},pr.left),h('td',{},
              h('select',{onchange:e=>{const m={...((ans[q.id]||{}).matches||{})};if(e.target.value)m[pr.id]=e.target.value;else delete m[pr.id];set(q.id,{matches:m})}},
                h('option',{value:''},'— выберите —'),it.options.map(id=>h('option',{value:id,selected:(a.matches||{})[pr.id]===id},txt(id,rc)))))))));break}
          case 'ordering':{let o=(a.order&&a.order.length?a.order:it.options).slice();const ol=h('ol',{}),mv=(k,d)=>{[o[k],o[k+d]]=[o[k+d],o[k]];draw();set(q.id,{order:o.slice()})},
              draw=()=>ol.replaceChildren(...o.map((id,k)=>h('li',{},txt(id,q.choices),' ',h('button',{type:'button',class:'sm sec',disabled:k===0,onclick:()=>mv(k,-1)},'▲'),h('button',{type:'button',class:'sm sec',disabled:k===o.length-1,onclick:()=>mv(k,1)},'▼'))));
            draw();b.append(h('p',{class:'mut'},'Расставьте элементы в правильном порядке кнопками ▲ ▼.'),ol,h('button',{type:'button',class:'sec',onclick:()=>set(q.id,{order:o.slice()})},'Порядок верный'));break}
          case 'area':case 'pins':{const pins=q.type==='pins',n=pins?q.regions.length:1,pt=pins?(a.pins||[]).slice(0,n):[a.x!=null?{x:a.x,y:a.y}:null];while(pt.length<n)pt.push(null);
            let cur=Math.max(0,pt.findIndex(x=>!x));const im=img(q.imageId),lay=h('span',{}),bs=pins?q.regions.map((g,k)=>h('button',{type:'button',class:'sm sec',onclick:()=>{cur=k;draw()}},(k+1)+(g.label?'. '+g.label:''))):[];
            const draw=()=>{lay.replaceChildren(...pt.map((p,k)=>p&&h('span',{class:'pin',style:'left:'+p.x*100+'%;top:'+p.y*100+'%'},pins?k+1:'')).filter(Boolean));bs.forEach((x,k)=>x.className='sm '+(k===cur?'':'sec'))};
            im.addEventListener('click',e=>{const r=im.getBoundingClientRect(),c=v=>Math.min(1,Math.max(0,v)),p={x:c((e.clientX-r.left)/r.width),y:c((e.clientY-r.top)/r.height)};pt[cur]=p;
              if(pins){set(q.id,{pins:pt.slice()});const nx=pt.findIndex(x=>!x);if(nx>=0)cur=nx}else set(q.id,{x:p.x,y:p.y});draw()});
            b.append(h('p',{class:'mut'},pins?'Выберите номер метки и нажмите на изображение там, где находится нужный объект.':'Нажмите на изображение там, где находится нужный элемент.'),pins?h('p',{},bs):'',h('div',{class:'pic'},im,lay));draw();break}}
          return b}
        init();
        """;

    /// <summary>Табло турнира для проектора: обновляется само.</summary>
    public static string Board(string code) => Page("Табло", """<p class="mut">Загрузка…</p>""", $"const CODE='{App.NormalizeCode(code)}';" + BoardJs);

    /// <summary>
    /// Reloads the public board every 5 seconds whether or not the request worked; network or JSON
    /// errors are ignored and the last content stays on screen. A duration shows as minutes and
    /// seconds, so 125 seconds gives 2:05, and a row without one shows its status.
    /// </summary>
    const string BoardJs = """
        async function load(){try{const r=await fetch('/api/v1/public/'+CODE+'/board'),b=await r.json();
          if(!r.ok)show(h('p',{class:'err'},b.message||'Табло недоступно.'));
          else show(h('h1',{},b.title),h('p',{class:'mut'},'Зарегистрировано: ',b.registered,' · пишут: ',b.running,' · закончили: ',b.finished,b.provisional?' · предварительно':''),
            b.note?h('p',{},b.note):null,b.rows.length?h('table',{class:'big'},h('tr',{},h('th',{},'Место'),h('th',{},'Участник'),h('th',{},'Баллы'),h('th',{},'Время')),
              b.rows.map(x=>h('tr',{},h('td',{},x.place),h('td',{},x.name),h('td',{},fmt(x.score),' / ',fmt(x.max)),h('td',{},x.durationSec?Math.floor(x.durationSec/60)+':'+String(x.durationSec%60).padStart(2,'0'):x.status)))):null)}
          catch(e){}setTimeout(load,5000)}
        load();
        """;

    /// <summary>Отдельная страница проверки «я не робот» по ссылке из Captcha.Begin.</summary>
    public static string Captcha(App app, string id)
    {
        // The challenge id comes from the page address and is looked up in the captcha service.
        var ch = app.Captcha.Get(id);
        // A missing challenge, one whose ExpiresAt is before the app clock, or one no longer
        // "pending" gets a static page with no script.
        if (ch == null || ch.ExpiresAt < app.Now() || ch.State != "pending")
            return Page("Проверка", "<h1>Проверка</h1><p class=\"err\">Проверка не найдена, устарела или уже завершена. Вернитесь в приложение и начните заново.</p>");
        // The id is URL-encoded before it is placed in the script. done posts the token to
        // /captcha/ plus the id plus /complete, removes the form on success, and otherwise resets
        // the Turnstile widget if it is loaded, so another try is possible.
        var post = $"const ID='{WebUtility.UrlEncode(id)}';" + """
            const R=document.getElementById('r');
            async function done(token){R.className='mut';R.textContent='Проверяем…';
              try{const r=await fetch('/captcha/'+ID+'/complete',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({token})}),j=await r.json();
                R.className=j.ok?'':'err';R.textContent=j.error||j.message||(j.ok?'Проверка пройдена.':'Проверка не пройдена.');if(j.ok)document.querySelector('form')?.remove();else if(window.turnstile)turnstile.reset()}
              catch(e){R.className='err';R.textContent='Нет связи с сервером.'}}
            """;
        // The "local" provider asks an arithmetic question from LocalQuestion, and the trimmed
        // typed answer is passed to done as the token. Any other provider value loads the
        // Turnstile widget with the configured site key, whose data-callback hands its token to
        // the same done.
        var body = app.Captcha.Provider == "local"
            ? $$"""
              <h1>Проверка «я не робот»</h1><form class="card" onsubmit="event.preventDefault();done(this.a.value.trim())">
              <label>Сколько будет {{E(app.Captcha.LocalQuestion(ch))}}?<input name="a" inputmode="numeric" autocomplete="off" autofocus></label>
              <button>Проверить</button></form><p id="r"></p>
              """
            : $$"""
              <h1>Проверка «я не робот»</h1><script src="https://challenges.cloudflare.com/turnstile/v0/api.js" async defer></script>
              <div class="cf-turnstile" data-sitekey="{{E(app.Opt.TurnstileSiteKey)}}" data-callback="done" data-language="ru"></div><p id="r"></p>
              """;
        // The result element #r that the script writes to exists in both bodies, and Page prepends
        // H before this script.
        return Page("Проверка", body, post);
    }
}
