/*
 * Builds the result a participant sees after an attempt, takes attachments and input-signal
 * batches during an attempt, and gives reviewers the signal and address-group overview of a
 * session. GradeAttempt collects the stored answers, any manual grades and the attempt's variant,
 * and passes them to Scorer. ResultView wraps that grade according to the session's release,
 * feedback and explanation settings. Participant writes first look up the participant's active
 * attempt, while reviewer calls go through SessionFor before reading or updating signals.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Dapper;
using Selrelia.Core.Engine; using Selrelia.Core.IO; using Selrelia.Core.Model; using Selrelia.Core.Protocol;
namespace Selrelia.Server;
public partial class App {
    /// <summary>
    /// Manual grades are keyed by question id; ToDictionary throws if two rows share a question id
    /// for the same attempt. The pass mark comes from the session settings.
    /// </summary>
    GradeResult GradeAttempt(SqliteConnection c,SqliteTransaction t,SessionRow s,AttRow a){
        var pub=GetPub(s.PublicationId); var answers=LoadAnswers(c,a.Id,t);
        var manual=c.Query<(string qid,double pts,string comment,string reviewer,DateTime at)>("SELECT question_id, points, comment, reviewer, at FROM manual_grades WHERE attempt_id=@a",new{a=a.Id},t).ToDictionary(x=>x.qid,x=>new ManualGrade{QuestionId=x.qid,Points=x.pts,Comment=x.comment,Reviewer=x.reviewer,At=x.at});
        return Scorer.Grade(pub.Full,Json.De<Variant>(a.VariantJson),answers,manual,s.Settings.PassPercent);
    }
    public AttemptResultView ResultView(SqliteConnection c,SqliteTransaction t,SessionRow s,AttRow a){
        var settings=s.Settings;
        // DurationSec stays 0 until the attempt is submitted; the cast truncates, so 750.9 seconds
        // between start and submit gives 750.
        var v=new AttemptResultView{AttemptId=a.Id,State=a.State,DurationSec=a.SubmittedAt is null?0:(int)(a.SubmittedAt.Value-a.StartedAt).TotalSeconds};
        // Voided and still-active attempts return before the release check, so no grading runs for
        // them.
        if(a.State=="voided"){v.Message="Результат аннулирован преподавателем.";return v;}
        if(a.State=="active"){v.Message="Попытка ещё идёт.";return v;}
        v.Released=ResultsReleased(s,settings);
        // Any release mode other than the two named ones gets the plain "submitted" message.
        if(!v.Released){v.Message=settings.ResultsRelease switch{"after_close"=>"Работа сдана. Результат будет открыт после завершения сессии.","manual"=>"Работа сдана. Результат откроет преподаватель.",_=>"Работа сдана." };return v;}
        var pub=GetPub(s.PublicationId); var g=GradeAttempt(c,t,s,a);
        // With feedback "none" only the per-item list is emptied; the grade's totals are still
        // returned.
        var hide=settings.Feedback=="none"; v.Breakdown=!hide; if(hide)g.Items=new();
        v.Grade=g;
        v.Incomplete=g.Incomplete; v.Message=g.PendingReview?"Итог неполный: часть ответов ожидает ручной проверки.":"Готово.";
        // Explanations and correct keys go out in practice mode or when explicitly enabled, but
        // never when feedback is "none".
        if((settings.Mode=="practice"||settings.ShowExplanations)&&!hide){
            v.Explanations=pub.Full.Project.Questions.Where(q=>!string.IsNullOrWhiteSpace(q.Explanation)).ToDictionary(q=>q.Id,q=>q.Explanation);
            v.CorrectKeys=new();
            // Key per type: correct choice ids for Single and Multiple, accepted answers for
            // ShortText, the stored choice order for Ordering, and pair ids passed through
            // VariantBuilder.Obf with the publication hash for Matching. Other types get an empty
            // list. Indexer assignment overwrites a repeated question id, whereas the ToDictionary
            // call above would throw.
            foreach(var q in pub.Full.Project.Questions) v.CorrectKeys[q.Id]=q.Type switch{QuestionType.Single or QuestionType.Multiple=>q.Choices.Where(x=>x.Correct).Select(x=>x.Id).ToList(),QuestionType.ShortText=>q.AcceptedAnswers.ToList(),QuestionType.Ordering=>q.Choices.Select(x=>x.Id).ToList(),QuestionType.Matching=>q.Pairs.Select(pr=>VariantBuilder.Obf(pr.Id,pub.Full.Hash)).ToList(),_=>new()};
        }
        // Only non-empty reviewer comments are included, and Comments is left unset when there are
        // none.
        var manual=c.Query<(string qid,string comment)>("SELECT question_id, comment FROM manual_grades WHERE attempt_id=@a AND comment<>''",new{a=a.Id},t).ToDictionary(x=>x.qid,x=>x.comment);
        if(manual.Count>0)v.Comments=manual;
        return v;
    }
    public AttemptResultView GetResult(PartCtx ctx,string? attemptId=null){
        using var c=Db.Open();
        var s=c.QueryFirst<SessionRow>("SELECT * FROM sessions WHERE id=@i",new{i=ctx.S.Id});
        // Without an id, the highest-numbered attempt of the caller is used. With an id, the
        // participant filter keeps the lookup to the caller's own attempts.
        var a=attemptId is null?c.QueryFirstOrDefault<AttRow>("SELECT * FROM attempts WHERE participant_id=@p ORDER BY number DESC",new{p=ctx.P.Id}):c.QueryFirstOrDefault<AttRow>("SELECT * FROM attempts WHERE id=@i AND participant_id=@p",new{i=attemptId,p=ctx.P.Id});
        if(a is null)throw new ApiException(404,"no_attempt","Попытка не найдена.");
        // No transaction is open here, so the grading queries run on the plain connection.
        return ResultView(c,null!,s,a);
    }
    public AttachmentRef SaveAttachment(PartCtx ctx,string questionId,string? name,byte[] data){
        if(data.Length==0)throw new ApiException(400,"empty","Файл пустой.");
        // The size limit is checked before sniffing the content. The message uses whole megabytes
        // by integer division, so 10485760 bytes reads as 10.
        if(data.Length>Opt.MaxAttachmentBytes)throw new ApiException(413,"too_large",$"Вложение больше {Opt.MaxAttachmentBytes/1024/1024} МБ.");
        // The type is taken from the file content, not from the supplied name.
        var sniff=ImageSniffer.Detect(data)??throw new ApiException(415,"bad_type","Допустимы только изображения PNG, JPEG, GIF, BMP, WebP.");
        CheckDisk();
        // Only the file-name part is kept, control characters are dropped and the result is cut to
        // 80 characters. A missing name becomes "screenshot." plus the sniffed extension.
        var safeName=new string(Path.GetFileName(name??"screenshot."+sniff.Ext).Where(ch=>!char.IsControl(ch)).Take(80).ToArray());
        return Db.Tx((c,t)=>{
            var s=c.QueryFirst<SessionRow>("SELECT * FROM sessions WHERE id=@i",new{i=ctx.S.Id},t);
            var a=c.QueryFirstOrDefault<AttRow>("SELECT * FROM attempts WHERE participant_id=@p AND state='active'",new{p=ctx.P.Id},t)??throw new ApiException(409,"attempt_closed","Попытка не активна: вложения не принимаются.");
            EnsureWritable(c,t,a,s,true);
            var q=GetPub(s.PublicationId).Full.Project.Q(questionId);
            var v=Json.De<Variant>(a.VariantJson);
            // The question must exist in the project, be part of this attempt's variant, and be a
            // type that needs manual review.
            if(q is null||v.Item(questionId) is null||!QuestionTypeInfo.NeedsManualReview(q.Type))throw new ApiException(400,"bad_question","К этому заданию нельзя прикрепить файл.");
            // The count is checked inside the same transaction that inserts the row.
            if(c.ExecuteScalar<long>("SELECT COUNT(*) FROM attachments WHERE attempt_id=@a AND question_id=@q",new{a=a.Id,q=questionId},t)>=q.MaxAttachments)throw new ApiException(409,"too_many",$"Для этого задания допустимо вложений: {q.MaxAttachments}.");
            // Files are stored as AttDir/session id/attempt id/attachment id.
            var id=Ids.New(); var d=Path.Combine(AttDir,s.Id,a.Id);Directory.CreateDirectory(d);
            var path=Path.Combine(d,id);File.WriteAllBytes(path,data);
            var hash=Ids.Sha256Hex(data);
            c.Execute("INSERT INTO attachments(id,attempt_id,question_id,name,mime,size,sha256,path,created_at) VALUES(@i,@a,@q,@n,@m,@z,@h,@p,@t)",new{i=id,a=a.Id,q=questionId,n=safeName,m=sniff.Mime,z=data.Length,h=hash,p=path,t=Now()},t);
            return new AttachmentRef{Id=id,QuestionId=questionId,Name=safeName,Mime=sniff.Mime,Size=data.Length,Sha256=hash};
        });
    }
    public byte[] GetMediaForParticipant(PartCtx ctx,string mediaId){
        return GetMedia(ctx.S.PublicationId,mediaId);
    }
    public void IngestInputSignals(PartCtx ctx, InputSignalBatch b){
        // Batches are rejected before any database work when input signals are disabled.
        var settings=ctx.S.Settings; if(!settings.Input.Enabled)throw new ApiException(409,"signals_disabled","Сигналы ввода в этой сессии выключены; данные не принимаются.");
        using var c=Db.Open();
        var a=c.QueryFirstOrDefault<AttRow>("SELECT * FROM attempts WHERE participant_id=@p AND state='active'",new{p=ctx.P.Id})??throw new ApiException(409,"attempt_closed","Попытка не активна.");
        // Every accepted batch is stored raw, whether or not it crosses a threshold.
        c.Execute("INSERT INTO input_events(session_id,attempt_id,data_json,at) VALUES(@s,@a,@d,@t)",new{s=ctx.S.Id,a=a.Id,d=Json.Ser(b),t=Now()});
        var p=settings.Input;
        // Signal keys combine a kind prefix with the attempt id, so later batches for the same
        // attempt and kind reuse one key.
        if(b.MaxBurst>=p.RapidClickBurst)UpsertSignal(c,ctx.S.Id,"rapid_clicks","rc:"+a.Id,$"Серия из {b.MaxBurst} очень быстрых однотипных кликов (интервал ≤ {p.RapidClickMs} мс); серий за попытку: {b.RapidBursts}","warning",a.Id,ctx.P.Id,Json.Ser(b));
        // Needs a non-null variation, enough samples and a low enough variation; a variation of
        // 0.042 is shown as 4.2%.
        if(b.IntervalCv is {} cv&&b.IntervalSamples>=p.RegularityMinEvents&&cv<=p.RegularityCv)UpsertSignal(c,ctx.S.Id,"regular_intervals","ri:"+a.Id,$"Необычно ровные интервалы между кликами: вариация {cv*100:0.#}% на {b.IntervalSamples} событиях","warning",a.Id,ctx.P.Id,Json.Ser(b));
        // The focus limits are fixed at 5 losses or 120 seconds, and the signal is logged only as
        // "info".
        if(b.FocusLosses>=5||b.FocusLostSeconds>=120)UpsertSignal(c,ctx.S.Id,"focus","fc:"+a.Id,$"Контекст: окно теста теряло фокус {b.FocusLosses} раз, суммарно {b.FocusLostSeconds:0} с (это может быть нормально — уведомления, смена окна)","info",a.Id,ctx.P.Id,Json.Ser(b));
    }
    public ReviewView GetReview(UserCtx u,string sessionId){
        var s=SessionFor(u,sessionId);var settings=s.Settings;
        using var c=Db.Open();
        // IP groups are built only if the session enables them and neither the session nor the
        // server runs in LAN mode.
        var v=new ReviewView{IpSignalsEnabled=settings.IpSignals&&!settings.Lan&&!Opt.Lan,InputSignalsEnabled=settings.Input.Enabled,Limits="Сигналы — подсказка для ручной проверки, а не доказательство. Один адрес часто означает общий роутер класса, общежитие или VPN. Быстрые клики бывают у обычных пользователей, регулярность — у мышей с автокликом и у людей, которые уверенно проходят знакомый тест. Сигналы не меняют баллы и ничего не аннулируют автоматически."};
        // Unresolved signals sort first, because false orders before true, and newest come first
        // within each part.
        v.Signals=c.Query<(string id,string kind,string sev,string summary,DateTime at,DateTime? res,string by,string? aid,string? pid,string? data)>("SELECT id, kind, severity, summary, created_at, resolved_at, resolved_by, attempt_id, participant_id, data_json FROM signals WHERE session_id=@s ORDER BY resolved_at IS NOT NULL, created_at DESC",new{s=sessionId}).Select(x=>new SignalView{Id=x.id,Kind=x.kind,Severity=x.sev,Summary=x.summary,CreatedAt=x.at,Resolved=x.res is not null,ResolvedBy=x.by,AttemptId=x.aid,ParticipantId=x.pid}).ToList();
        if(v.IpSignalsEnabled){
            // The window is at least one minute, so an IpWindowMinutes of 0 looks back 1 minute.
            var cutoff=Now().AddMinutes(-Math.Max(settings.IpWindowMinutes,1));
            var events=c.Query<(string ipg,string? pid,string? aid,string kind)>("SELECT ip_group, participant_id, attempt_id, kind FROM ip_events WHERE session_id=@s AND at>@t",new{s=sessionId,t=cutoff}).ToList();
            // Full addresses are read only while the session's IpFullUntil is in the future, with
            // one address taken per group.
            var full=s.IpFullUntil is {} fullUntil&&fullUntil>Now()?c.Query<(string ipg,string ip)>("SELECT ip_group, ip FROM ip_full WHERE session_id=@s AND expires_at>@t",new{s=sessionId,t=Now()}).GroupBy(x=>x.ipg).ToDictionary(g=>g.Key,g=>g.Select(x=>x.ip).Distinct().First()):new Dictionary<string,string>();
            int assigned=0;
            // Groups are ranked by distinct participants, and labels number that rank: a group
            // with three participants is labelled before one with a single participant.
            foreach(var ipGroup in events.GroupBy(e=>e.ipg).OrderByDescending(g=>g.Select(e=>e.pid).Where(p=>p!=null).Distinct().Count())){
                assigned++;
                var participants=ipGroup.Where(e=>e.pid!=null).Select(e=>e.pid!).Distinct().ToList();
                // OverThreshold is set when the distinct participant count reaches the session
                // threshold.
                v.IpGroups.Add(new IpGroupView{Label=$"Адрес-группа {assigned}",Participants=participants.Count,Attempts=ipGroup.Where(e=>e.aid!=null).Select(e=>e.aid).Distinct().Count(),Starts=ipGroup.Count(e=>e.kind=="start"),Submits=ipGroup.Count(e=>e.kind=="submit"),Registrations=ipGroup.Count(e=>e.kind=="register"),Joins=ipGroup.Count(e=>e.kind=="join"),WindowMinutes=settings.IpWindowMinutes,OverThreshold=participants.Count>=settings.IpParticipantThreshold,FullIp=full.GetValueOrDefault(ipGroup.Key),ParticipantIds=participants});
            }
        }
        return v;
    }
    public void ResolveSignal(UserCtx u,string sessionId,string signalId,string? note){
        var s=SessionFor(u,sessionId);using var c=Db.Open();
        // Filtering on session id as well makes a signal from another session return 404.
        // Resolving again overwrites the time and the resolver.
        if(c.Execute("UPDATE signals SET resolved_at=@t, resolved_by=@u WHERE id=@i AND session_id=@s",new{t=Now(),u=u.Login,i=signalId,s=sessionId})==0)throw new ApiException(404,"not_found","Сигнал не найден.");
        // A null note leaves the audit text as the signal id followed by ". ".
        Audit(c,s.OrgId,sessionId,u.Login,"signal.resolve",signalId+". "+note);
    }
}
