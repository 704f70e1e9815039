/*
 * Runs a test for a participant in one of two ways, chosen by the config Kind. Offline, the
 * publication inside the package is played, each attempt is saved as a numbered JSON file in a
 * per-file folder, and a .tmres result is written to Documents and optionally uploaded. With
 * "invite", the window joins a server session, takes the attempt from it and sends changes through
 * NetSync, with a 15-second timer renewing the display deadline and sending input signals. Both
 * paths go through Play, which sets _s. The Persist callbacks save state to disk after every
 * change.
 */
using System.Diagnostics; using System.IO; using System.Windows; using System.Windows.Controls; using System.Windows.Threading;
using Selrelia.Client;
using Selrelia.Core; using Selrelia.Core.Engine; using Selrelia.Core.IO; using Selrelia.Core.Model; using Selrelia.Core.Play; using Selrelia.Core.Protocol;
using Selrelia.UI; using static Selrelia.UI.Ui;

namespace Selrelia.Player;

/// <summary>Окно участника: тест из пакета внутри программы (автономно) или с сервера по приглашению (kind "invite").</summary>
public sealed class PlayerWindow:Window
{
    readonly ExeConfig _cfg; readonly Publication _pub; readonly Dictionary<string,byte[]> _media;
    readonly string _dir;   // сохранения попыток этого файла на компьютере участника
    PlaySession? _s;
    /// <summary>
    /// _pushing stops Push from starting a second send loop. _ending stops NetFinish from running
    /// twice while a submit is awaited.
    /// </summary>
    TmClient? _c; NetSync? _sync; InputAggregator? _agg; bool _pushing,_ending;
    readonly DispatcherTimer _beat=new(){Interval=TimeSpan.FromSeconds(15)};

    public PlayerWindow(ExePayload pkg)
    {
        _cfg=pkg.Config;_pub=pkg.Publication;_media=pkg.Media;
        Title=Caption+" — "+Loc.S("Тестограф");Width=1180;Height=820;WindowStartupLocation=WindowStartupLocation.CenterScreen;
        UseLayoutRounding=true;SetResourceReference(BackgroundProperty,"Bg");
        // For invites the folder name is the first 16 hex characters of a SHA-256 over server URL,
        // session code and invite token. Each invite therefore gets its own folder. Offline
        // packages use their export id.
        _dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Testograf","player",
            _cfg.Kind=="invite"?Ids.Sha256Hex(_cfg.ServerUrl+"|"+_cfg.SessionCode+"|"+_cfg.InviteToken)[..16]:_cfg.ExportId);
        // сигналы ввода: только счётчики и интервалы, и только когда сессия их просит
        PreviewMouseDown+=(_,e)=>_agg?.Click(DateTime.UtcNow,e.OriginalSource.GetType().Name);
        // Until Enter creates an aggregator, _agg is null and these handlers do nothing.
        PreviewKeyDown+=(_,_)=>_agg?.Activity(DateTime.UtcNow);
        Deactivated+=(_,_)=>_agg?.FocusLost(DateTime.UtcNow);
        Activated+=(_,_)=>_agg?.FocusGained(DateTime.UtcNow);
        _beat.Tick+=(_,_)=>Beat();
        if(_cfg.Kind=="invite")NetStart();else Resume();
    }
    string Caption=>string.IsNullOrEmpty(_cfg.Title)?_pub.Title:_cfg.Title;

    StackPanel Head() // название, объявление и сервер — на первом экране
    {
        var sp=V(M(H(Caption,26),0,0,0,12));
        if(!string.IsNullOrEmpty(_cfg.Notice))sp.Children.Add(M(Banner(_cfg.Notice!,"Warn"),0,0,0,12));
        if(!string.IsNullOrEmpty(_cfg.ServerName))sp.Children.Add(M(Muted(Loc.F("Сервер: {0}",_cfg.ServerName!)),0,0,0,12));
        return sp;
    }
    /// <summary>
    /// Every non-test screen is shown through here: left-aligned, padded and no wider than 760.
    /// </summary>
    void Page(UIElement e)=>Content=new Border{Padding=new Thickness(40),Child=e,MaxWidth=760,HorizontalAlignment=HorizontalAlignment.Left};
    /// <summary>
    /// A message screen under the header. When a button label is given, the button runs onAgain;
    /// this is how the retry screens work.
    /// </summary>
    void Note(string text,string? again=null,Action? onAgain=null)
    {
        var sp=Head();sp.Children.Add(M(T(text,15),0,0,0,12));
        if(again!=null)sp.Children.Add(Btn(again,onAgain,"primary"));
        Page(sp);
    }

    /// <summary>
    /// Module projects get a ModuleHost instead of PlayerView. blocked is passed on so the view can
    /// hide tasks.
    /// </summary>
    void Play(PlaySession s,Action submit,Action timeUp,string? mode,Func<bool>? blocked=null)
    {
        _s=s;
        var opt=new PlayerOptions{Title=s.Pub.Title,ModeLabel=mode,OnSubmitRequested=submit,OnTimeUp=timeUp,Blocked=blocked};
        if(s.Pub.Project.Kind==ProjectKind.Module){Content=new Border{Padding=new Thickness(16),Child=new ModuleHost(s,opt,s.Pub.Project,submit).Root};return;}
        var v=new PlayerView(s,opt); // время попытки уже вышло: таймер сразу сдал её, и на экране уже результат
        if(!s.Finished)Content=new Border{Padding=new Thickness(20,14,20,16),Child=v};
    }

    // ── попытка на диске: состояние при каждом изменении + вложения; при новом запуске попытка продолжается ──
    static void Save(PlaySession s,string file)
    {
        // Each attachment file is written only if it is not there yet. State goes to a .tmp file
        // and is then moved over the real file, so a break during writing leaves the previous save
        // intact.
        Directory.CreateDirectory(file+".att");
        foreach(var (id,data) in s.AttachmentData){var f=Path.Combine(file+".att",id);if(!File.Exists(f))File.WriteAllBytes(f,data);}
        File.WriteAllBytes(file+".tmp",Json.SerBytes(s.S));File.Move(file+".tmp",file,true);
    }
    static AttemptState? Load(string file)
    {
        // A missing, unreadable or malformed save gives null, and the caller starts fresh instead
        // of failing.
        try{return File.Exists(file)?Json.De<AttemptState>(File.ReadAllBytes(file)):null;}
        catch(Exception ex) when(ex is IOException or System.Text.Json.JsonException){return null;}
    }
    static PlaySession WithAttachments(PlaySession s,string file)
    {
        // Only attachments whose files exist are loaded back; the rest stay absent from
        // AttachmentData.
        foreach(var a in s.S.Attachments){var f=Path.Combine(file+".att",a.Id);if(File.Exists(f))s.AttachmentData[a.Id]=File.ReadAllBytes(f);}
        return s;
    }

    // ── автономно: попытки этого файла — {номер}.json ──
    string StateFile(int n)=>Path.Combine(_dir,n+".json");
    /// <summary>
    /// Counts saved attempts as the number of .json files. With 1.json and 2.json present, Used is
    /// 2, Resume checks 2.json and a new attempt becomes 3.json.
    /// </summary>
    int Used=>Directory.Exists(_dir)?Directory.GetFiles(_dir,"*.json").Length:0;
    string? ModeName=>_cfg.Kind=="control"?Loc.S("Контрольная"):_cfg.Kind=="practice"?Loc.S("Тренировка"):null;

    void Resume()
    {
        var f=StateFile(Used);
        // A save is resumed only if it is still active and was made for this exact publication
        // hash.
        if(Load(f) is {State:"active"} st&&st.PublicationHash==_pub.Hash){Offline(WithAttachments(new PlaySession(_pub,_media,st),f),f);return;}
        // MaxAttempts of 0 means no limit.
        if(_cfg.MaxAttempts>0&&Used>=_cfg.MaxAttempts){Note(Loc.S("Все попытки на этом компьютере уже использованы."));return;}
        Start();
    }
    void Start()
    {
        // The inputs update these locals as the user types, and the Start button reads them when
        // clicked.
        string name="",nick="",code="";
        var sp=Head();
        if(!_cfg.Anonymous)sp.Children.Add(Field(Loc.S("Фамилия и имя"),Input("",t=>name=t.Trim(),width:360)));
        if(!_cfg.Anonymous&&_cfg.AllowNickname)sp.Children.Add(Field(Loc.S("Псевдоним"),Input("",t=>nick=t.Trim(),width:360)));
        if(_cfg.RequireCode)sp.Children.Add(Field(Loc.S("Код участника"),Input("",t=>code=t.Trim(),width:200)));
        if(_cfg.DurationMinutes is int d)sp.Children.Add(M(Muted(Loc.F("Время на работу: {0} мин.",d)),0,0,0,6));
        if(_cfg.MaxAttempts>0)sp.Children.Add(M(Muted(Loc.F("Попытка {0} из {1}.",Used+1,_cfg.MaxAttempts)),0,0,0,6));
        sp.Children.Add(M(Btn(Loc.S("Начать"),()=>
        {
            // A name is demanded only when the test is not anonymous.
            if(_cfg.RequireName&&!_cfg.Anonymous&&name==""){Err(Loc.S("Укажите фамилию и имя."),owner:this);return;}
            if(_cfg.RequireCode&&code==""){Err(Loc.S("Укажите код участника."),owner:this);return;}
            // Empty fields are passed on as null.
            Begin(new ParticipantInfo{Name=name==""?null:name,Nickname=nick==""?null:nick,Code=code==""?null:code,Anonymous=_cfg.Anonymous});
        },"primary"),0,8,0,0));
        Page(sp);
    }
    void Begin(ParticipantInfo who)
    {
        PlaySession s;
        // The new attempt number is Used+1, matching the file it will be saved to.
        try{s=PlaySession.StartNew(_pub,_media,_cfg.Kind,who,_cfg.DurationMinutes,_cfg.ExportId,Used+1);}
        catch(SelectionException sx){Err(Loc.S("Не удалось собрать набор вопросов: ")+sx.Message+"\n"+string.Join("\n",sx.Details),owner:this);return;}
        Offline(s,StateFile(Used+1));
    }
    void Offline(PlaySession s,string file)
    {
        // Every change to the session is written to this attempt's file.
        s.Feedback=_cfg.Feedback;s.Persist=_=>Save(s,file);
        Play(s,()=>Finish(s,"submitted"),()=>Finish(s,"expired"),ModeName);
    }
    async void Finish(PlaySession s,string reason)
    {
        // The submit button and the timer can both call this; only the first call acts.
        if(s.Finished)return;
        s.MarkSubmitted(reason);
        // A retry of mistakes makes no result file; only the result view is shown, without a save
        // option.
        if(s.S.Retry){Result(s,null,"",null,null,null);return;}
        var (pkg,atts)=s.BuildResult(_cfg.SealKey);
        var bytes=ResultIO.Write(pkg,atts);
        var who=pkg.Participant.Name??pkg.Participant.Nickname??pkg.Participant.Code??Loc.S("Аноним");
        // Characters not allowed in file names become '_'.
        var name=string.Concat(Loc.F("{0} — {1} — попытка {2}.tmres",pkg.Title,who,pkg.AttemptNumber).Select(ch=>Path.GetInvalidFileNameChars().Contains(ch)?'_':ch));
        string? path=null,msg=null,note=null;
        // If the copy in Documents fails, path stays null and the reason goes to note; the result
        // view still offers Save as.
        try{var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"Testograf",Loc.S("Результаты"));Directory.CreateDirectory(dir);path=Path.Combine(dir,name);File.WriteAllBytes(path,bytes);}
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){path=null;note=Loc.S("Не удалось сохранить файл результата: ")+ex.Message;}
        // Upload happens only when both URL and code are set. If it fails, the note is extended
        // and the local file stays.
        if(!string.IsNullOrEmpty(_cfg.UploadUrl)&&!string.IsNullOrEmpty(_cfg.UploadCode))
        {
            Note(Loc.S("Отправка результата преподавателю…"));
            try{using var c=new TmClient(_cfg.UploadUrl!);await c.UploadOfflineResultAsync(_cfg.UploadCode!,bytes);msg=Loc.S("Результат отправлен преподавателю.");}
            catch(ClientException cx){note=(note==null?"":note+"\n")+Loc.S("Результат не отправлен: ")+cx.Message+Loc.S(" Сохраните файл результата и передайте его преподавателю.");}
        }
        Result(s,bytes,name,path,msg,note);
    }
    void Result(PlaySession s,byte[]? bytes,string name,string? path,string? msg,string? note)
    {
        // The grade is computed locally only when results are shown at once. Without a grade, no
        // retry is offered.
        var g=_cfg.ShowResultImmediately?s.GradeLocal():null;
        bool review=_cfg.Feedback is not ("none" or "score"); // без разбора нет и работы над ошибками: она показала бы ответы
        Content=new ResultView(s,g,new ResultOptions{Title=s.S.Retry?Loc.S("Работа над ошибками завершена"):Loc.S("Работа сдана"),Message=msg,ExtraNote=note,SavedPath=path,
            ShowReview=review,RetryMistakes=_cfg.AllowRetry&&review&&g!=null?()=>Retry(s,g):null,
            SaveResult=bytes==null?null:()=>SaveAs(s,bytes,name,msg,note),Close=Close});
    }
    /// <summary>
    /// After a successful save, the result view is rebuilt with the chosen path.
    /// </summary>
    void SaveAs(PlaySession s,byte[] bytes,string name,string? msg,string? note)
    {
        var dlg=new Microsoft.Win32.SaveFileDialog{Filter=Loc.S("Результаты Тестографа (*.tmres)|*.tmres"),FileName=name};
        if(dlg.ShowDialog(this)!=true)return;
        try{File.WriteAllBytes(dlg.FileName,bytes);Result(s,bytes,name,dlg.FileName,msg,note);}
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){Err(Loc.S("Не удалось сохранить файл результата: ")+ex.Message,owner:this);}
    }
    void Retry(PlaySession done,GradeResult g)
    {
        // Questions marked wrong, partial or skipped go into the retry, for the same participant.
        var s=PlaySession.StartRetry(_pub,_media,g.Items.Where(i=>i.Status is QStatus.Wrong or QStatus.Partial or QStatus.Skipped).Select(i=>i.QuestionId),done.S.Participant);
        s.Feedback=_cfg.Feedback;
        Play(s,()=>Finish(s,"submitted"),()=>Finish(s,"expired"),Loc.S("Работа над ошибками"));
    }

    // ── по приглашению: вход на сервер, тест приходит оттуда ──
    string NetFile=>Path.Combine(_dir,"attempt.json");
    /// <summary>
    /// Kept for the whole window, so after a failed join the form comes back filled with what was
    /// typed.
    /// </summary>
    readonly JoinRequest _join=new();

    async void NetStart() // поля входа — те, что просит сессия (как на странице /join)
    {
        SessionSettings st;
        // One TmClient is made and reused. If the session cannot be read, a button calls NetStart
        // again.
        try{_c??=new TmClient(_cfg.ServerUrl!);st=(await _c.SessionAsync(_cfg.SessionCode!)).Settings;}
        catch(ClientException cx){Note(cx.Message,Loc.S("Проверить снова"),NetStart);return;}
        var sp=Head();
        if(!st.Anonymous)sp.Children.Add(Field(Loc.S("Фамилия и имя"),Input(_join.Name,t=>_join.Name=t.Trim(),width:360)));
        // Tournament mode always asks for a nickname.
        if(st.AllowNickname||st.Mode=="tournament")sp.Children.Add(Field(Loc.S("Псевдоним"),Input(_join.Nickname,t=>_join.Nickname=t.Trim(),width:360)));
        if(st.RequireCode)sp.Children.Add(Field(Loc.S("Код участника"),Input(_join.ParticipantCode,t=>_join.ParticipantCode=t.Trim(),width:200)));
        sp.Children.Add(Btn(Loc.S("Войти"),()=>Join(null),"primary"));
        Page(sp);
    }
    async void Join(string? captchaPass)
    {
        try
        {
            // ключ этого компьютера для файла: при новом запуске сервер узнаёт участника и его попытку
            var key=Path.Combine(_dir,"client.key");
            // The key is written once and read on every later join, so relaunching sends the same
            // value.
            if(!File.Exists(key)){Directory.CreateDirectory(_dir);File.WriteAllText(key,Ids.Long());}
            _join.InviteToken=_cfg.InviteToken!;_join.ClientKey=File.ReadAllText(key);_join.CaptchaPass=captchaPass!;
            // The token is kept on the client for all later calls.
            _c!.Token=(await _c.JoinAsync(_cfg.SessionCode!,_join)).Token;
        }
        catch(ClientException cx) when(cx.Code=="captcha_required"){Captcha();return;}
        catch(ClientException cx){Err(cx.Message,owner:this);NetStart();return;}
        Enter();
    }
    async void Captcha() // проверка «я не робот» — в браузере; вход продолжается по пропуску
    {
        try
        {
            var (id,url)=await _c!.CaptchaBeginAsync(_cfg.SessionCode!);
            if(!Uri.TryCreate(url,UriKind.Absolute,out var u)||u.Scheme!=Uri.UriSchemeHttp&&u.Scheme!=Uri.UriSchemeHttps)throw new ClientException(ErrorKind.BadAddress,Loc.S("По этому адресу отвечает не сервер Тестографа. Проверьте адрес.")); // открываем только веб-адрес, не файл и не программу
            Process.Start(new ProcessStartInfo(url){UseShellExecute=true});
            Note(Loc.S("Сервер просит пройти проверку «я не робот». Она открыта в браузере; после проверки вход продолжится сам."));
            // Polls every 2 seconds for as long as the status is "pending". A pass re-runs Join
            // with it, and any other status ends with an error.
            while(true)
            {
                await Task.Delay(2000);
                var (st,pass)=await _c.CaptchaStatusAsync(id);
                if(st=="passed"&&pass!=null){Join(pass);return;}
                if(st!="pending"){Err(Loc.S("Проверка не пройдена или истекла. Войдите ещё раз."),owner:this);NetStart();return;}
            }
        }
        catch(ClientException cx){Err(cx.Message,owner:this);NetStart();}
    }
    async void Enter()
    {
        try
        {
            // An active attempt is resumed, a new one is started if allowed, and otherwise the
            // server message is shown with a retry button.
            var ps=await _c!.PlayStateAsync();
            AttemptPayload p;
            if(ps.AttemptState=="active")p=await _c.AttemptAsync();
            else if(ps.CanStart)p=await _c.StartAsync();
            else{Note(string.IsNullOrEmpty(ps.Message)?Loc.S("Начать работу сейчас нельзя."):ps.Message,Loc.S("Проверить снова"),Enter);return;}
            // The server payload is combined with any locally saved attempt (null if none), and
            // attachments are reloaded from disk.
            var s=WithAttachments(await NetAttempt.FromPayloadAsync(_c,p,Load(NetFile)),NetFile);
            _sync=new NetSync(_c,s){LeaseUntil=p.LeaseUntil};
            // Input signals are collected only when the attempt enables them and sends their
            // settings.
            _agg=p.InputSignals&&p.InputSettings!=null?new InputAggregator(p.InputSettings):null;
            // Each change is saved locally first and then queued for sending.
            s.Persist=_=>{Save(s,NetFile);Push();};
            Ui.ApplyTheme(p.Publication.Project.Theme);
            Play(s,NetFinish,NetFinish,null,()=>_sync.LeaseExpired(DateTime.UtcNow)); // строгий режим: без продлённого срока задания скрыты
            _beat.Start();
            // Sends anything left pending from a resumed local save.
            Push();
        }
        catch(ClientException cx){Err(cx.Message,owner:this);NetStart();}
    }
    async void Push() // изменения уходят на сервер; без связи — повтор, пока не уйдут
    {
        // Nothing to do before Enter has set up the sync and session, or while a loop is already
        // running.
        if(_pushing||_sync==null||_s==null)return;
        _pushing=true;
        try
        {
            // Keeps sending while questions or uploads are pending. After a failed send it waits 5
            // seconds, unless the server has closed the attempt. A thrown error marks the save
            // status and ends the loop; the next Beat starts it again.
            while(_sync.ClosedReason==null&&!_s.Finished&&_s.S.PendingQuestions.Count+_s.S.PendingUploads.Count>0)
                if(!await _sync.PushAsync()&&_sync.ClosedReason==null)await Task.Delay(5000);
        }
        catch(ClientException cx){_s.SetStatus(SaveStatus.Error,cx.Message);}
        finally{_pushing=false;}
        // Once the server has closed the attempt, the result screen is shown.
        if(_sync.ClosedReason!=null)NetFinish();
    }
    async void Beat() // раз в 15 с: повтор отправки, продление срока показа, сигналы ввода
    {
        // The timer stops itself after the attempt ends.
        if(_s==null||_s.Finished){_beat.Stop();return;}
        Push();
        try
        {
            // Renews the display deadline from the server. If this stops, LeaseExpired eventually
            // blocks the tasks.
            _sync!.LeaseUntil=(await _c!.PlayStateAsync()).LeaseUntil;
            // Each signal batch is tagged with the question shown at that moment.
            if(_agg!=null){var b=_agg.Snapshot();b.QuestionId=_s.Current.Q.Id;await _c.SendSignalsAsync(b);}
        }
        catch(ClientException){} // нет связи: срок показа истечёт сам, ответы ждут на этом компьютере
    }
    async void NetFinish()
    {
        var s=_s!;
        if(_ending||s.Finished)return;
        _ending=true;_beat.Stop();
        // If the server has already closed the attempt, the submit call is skipped and its reason
        // is shown.
        var note=_sync!.ClosedReason;
        try{if(note==null)await _sync.SubmitAsync();}
        catch(ClientException cx) when(!cx.IsClosed){_ending=false;_beat.Start();Err(Loc.S("Работа не сдана: ")+cx.Message,owner:this);return;}
        catch(ClientException cx){note=cx.Message;}
        s.MarkSubmitted("closed");
        AttemptResultView? r=null;
        // If the result cannot be fetched, the view still opens with no grade and the error
        // appended to the note.
        try{r=await _c!.ResultAsync(s.S.AttemptId);}
        catch(ClientException cx){note=(note==null?"":note+"\n")+cx.Message;}
        // Without a server reply, the breakdown is shown by default. For non-matching questions
        // the correct keys become choice texts, falling back to the id: keys a and c with texts
        // Paris and Rome give "Paris; Rome".
        Content=new ResultView(s,r?.Grade,new ResultOptions{Title=Loc.S("Работа сдана"),Message=r?.Message,ExtraNote=note,ShowBreakdown=r?.Breakdown??true,
            Comments=r?.Comments,Explanations=r?.Explanations,Close=Close,
            CorrectFor=q=>q.Type!=QuestionType.Matching&&r?.CorrectKeys?.GetValueOrDefault(q.Id) is {Count:>0} k?string.Join("; ",k.Select(id=>q.Choices.FirstOrDefault(c=>c.Id==id)?.Text??id)):null});
    }
}
