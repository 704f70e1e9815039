using System.Text; using Selrelia.Core; using Selrelia.Core.Engine; using Selrelia.Core.IO; using Selrelia.Core.Model;
using static Selrelia.Core.Loc;

namespace Selrelia.Constructor;

public static class ExeExporter
{
    // Собирает .exe участника: движок + пакет публикации.
    public static string Export(MainWindow w,ProjectFile pf,Publication pub,string kind,ExeConfig cfg,string outPath,bool keepSeal=false)
    {
        var stub=Activation.PlayerStub();
        // Overwrites fields on the caller's cfg object; earlier values for these are lost.
        cfg.Kind=kind;cfg.Title=pub.Title;cfg.CreatedAt=DateTime.UtcNow;
        if(!keepSeal){cfg.ExportId=Ids.Long();cfg.SealKey=Ids.Long();} // вставка в готовый .exe: печать берём из пакета
        cfg.PassPercent=pub.Project.PassPercent;
        if(Licensing.State.IsTrial)cfg.Notice=S("Создано в ознакомительном режиме Тестографа."); // в exe попадает ознакомительный режим
        var media=pf.MediaFor(pub);
        // For "control" the package gets StudentView.Make(pub) instead of pub, but media still
        // comes from the full publication.
        var pkg=PackageIO.Write(kind=="control"?StudentView.Make(pub):pub,media,cfg);
        w.Store.SavePublication(pub,media); // публикация сохраняется вместе с медиа
        ExeBundle.Build(stub,outPath,pkg);
        // Runs only after Build succeeds, so a failed build registers no seal.
        ExportRegistry.Register(cfg.ExportId,cfg.SealKey); // реестр экспортированных .exe с печатью
        return outPath;
    }

    // exe с подключением к серверу — движок + только данные подключения (тест грузится с сервера по коду)
    public static string ExportInvite(string serverUrl,string code,string inviteToken,string title,string outPath,string serverName)
    {
        var stub=Activation.PlayerStub();
        var cfg=new ExeConfig{Kind="invite",ServerUrl=serverUrl,SessionCode=code,InviteToken=inviteToken,Title=title,ServerName=serverName};
        var pub=new Selrelia.Core.Model.Publication{Title=title,StudentView=true,Project=new Selrelia.Core.Model.Project{Title=title},Hash="invite"};
        // No media; the package carries only connection data from cfg.
        var pkg=PackageIO.Write(pub,new Dictionary<string,byte[]>(),cfg);
        ExeBundle.Build(stub,outPath,pkg);
        return outPath;
    }
}
