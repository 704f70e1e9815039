/*
 * Lets the author run the current project through the participant player without storing results.
 * The constructor wraps the project in a version-0 publication with a computed hash and applies
 * the project theme, restoring the default on close. Pick shows the mode choice, Begin starts a
 * play session and mounts the player, and Finish grades it locally and shows the result, whose
 * Close leads back to Pick. Begin must run before Finish, since Finish reads the session that
 * Begin stores in _s.
 */
using System.Windows; using System.Windows.Controls;
using Selrelia.Core; using Selrelia.Core.Engine; using Selrelia.Core.IO; using Selrelia.Core.Model; using Selrelia.Core.Play;
using Selrelia.UI; using static Selrelia.UI.Ui;
using static Selrelia.Core.Loc;

namespace Selrelia.Constructor;

public sealed class PreviewWindow:Window
{
    readonly MainWindow _w; readonly Publication _pub; PlaySession? _s; readonly string _mode="practice";
    public PreviewWindow(MainWindow w)
    {
        _w=w;
        Title=Loc.S("Предпросмотр: как участник (результаты не создаются)");Width=1180;Height=820;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        UseLayoutRounding=true;
        var p=Json.Clone(w.WS.P);
        _pub=new Publication{ProjectId=p.Id,VersionNo=0,Title=p.Title,Project=p};
        _pub.Hash=StudentView.ComputeHash(p);
        Ui.ApplyTheme(p.Theme);SetResourceReference(BackgroundProperty,"Bg"); // предпросмотр тестируется в цвете публикации
        Closed+=(_,_)=>Ui.ApplyTheme(new Theme()); // вернуть цвет конструктора
        Pick();
    }
    void Pick()
    {
        var sp=V(H(Loc.S("Пройти как участник"),26),M(Muted(Loc.S("Тот же проигрыватель, что получит участник. Ответы нигде не сохраняются и результатов не создают."),13),0,4,0,16));
        sp.Children.Add(M(Btn(Loc.S("Режим «Тренировка» (с проверкой и пояснениями)"),()=>Begin("practice")),0,0,0,8));
        sp.Children.Add(M(Btn(Loc.S("Режим «Контрольная» (ключ скрыт)"),()=>Begin("control"),"secondary"),0,0,0,8));
        Content=new Border{Padding=new Thickness(40),Child=sp,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
    }
    void Begin(string mode)
    {
        // Control mode plays the StudentView.Make form of the publication, and practice plays it
        // as built.
        var pub=mode=="control"?StudentView.Make(_pub):_pub;
        PlaySession s;
        try{s=PlaySession.StartNew(pub,_w.WS.File.MediaData,mode,new ParticipantInfo{Name=Loc.S("Предпросмотр")});}
        catch(SelectionException sx){Err(Loc.S("Не удалось собрать набор вопросов: ")+sx.Message+"\n"+string.Join("\n",sx.Details),Loc.S("Предпросмотр"),this);return;}
        s.Preview=true;_s=s;
        var opt=new PlayerOptions{Title=_pub.Title,Preview=true,ModeLabel=mode=="control"?Loc.S("Контрольная"):Loc.S("Тренировка")};
        // Submitting and running out of time both end in Finish.
        opt.OnSubmitRequested=Finish;opt.OnTimeUp=Finish;
        // Module projects use ModuleHost, which gets Finish as its completion callback.
        if(_pub.Project.Kind==ProjectKind.Module)
        {
            var mh=new ModuleHost(s,opt,_pub.Project,Finish);
            Content=new Border{Padding=new Thickness(16),Child=mh.Root};
            return;
        }
        Content=new Border{Padding=new Thickness(20,14,20,16),Child=new PlayerView(s,opt)};
    }
    void Finish()
    {
        var s=_s!;s.MarkSubmitted("submitted");
        var res=s.GradeLocal();
        Content=new ResultView(s,res,new ResultOptions{Title=Loc.S("Предпросмотр завершён"),Message=Loc.S("Результаты не сохранены."),RetryMistakes=null,Close=Pick});
    }
}
