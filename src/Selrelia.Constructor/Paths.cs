/*
 * Keeps the application's on-disk state under one root directory: named subfolders created on
 * access, JSON files for settings, export registrations and recent projects, and a workspace for
 * the open project with its draft autosave. Workspace.Open and Save both move the path to the top
 * of the recent list, matching paths case-insensitively and keeping at most 12 entries. Save also
 * deletes the draft, and AutoSaveDraft writes one into the drafts folder, named by project id.
 * Reads of settings and of the recent list fall back to empty defaults on any error, whereas the
 * export registry swallows only JSON parse errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selrelia.Core;
using Selrelia.Core.Model;
using CIo = Selrelia.Core.IO;

namespace Selrelia.Constructor;

/// <summary>Каталоги приложения: настройки, недавние проекты, черновики и локальные сервера сдачи.</summary>
public static class Paths
{
    /// <summary>Корневой каталог данных приложения: по умолчанию «LocalAppData\Testograf».</summary>
    public static string Root { get; set; } =    Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Testograf");
    /// <summary>
    /// Each access combines the path with Root and creates the folder, so callers never need to
    /// check that it exists.
    /// </summary>
    public static string Drafts => Dir("drafts");
    public static string Results => Dir("results");
    public static string LanData => Dir("lan-data");
    public static string Exports => Dir("exports");

    private static string Dir(string n)
    {
        var d = Path.Combine(Root, n); Directory.CreateDirectory(d); return d;
    }
    /// <summary>
    /// Creates the root folder but not the file itself; it only returns the combined path.
    /// </summary>
    public static string File(string n) { Directory.CreateDirectory(Root); return Path.Combine(Root, n); }

    /// <summary>
    /// Three candidate locations are tried in order: a player subfolder, the base directory itself,
    /// and a player folder beside the parent. The full path of the first one that exists is
    /// returned, or null if none exists.
    /// </summary>
    public static string? PlayerStub()
    {
        // рядом с программой (распакованный комплект) или в выводе сборки
        var baseDir = AppContext.BaseDirectory;
        foreach (var c in new[] { Path.Combine(baseDir, "player", "TestografPlayer.exe"), Path.Combine(baseDir, "TestografPlayer.exe"), Path.Combine(baseDir, "..", "player", "TestografPlayer.exe") })
            if (System.IO.File.Exists(c)) return Path.GetFullPath(c);
        return null;
    }
}
/// <summary>Настройки приложения (язык, адрес активации и каталог выгрузки), хранятся в settings.json.</summary>
public class AppSettings
{
    /// <summary>По умолчанию — https://tests.lorrotro.com</summary>
    public const string DefaultActivationUrl = "https://tests.lorrotro.com";
    public string? ExportDir { get; set; }
    public string? ActivationUrl { get; set; }
    public string? Lang { get; set; }
    /// <summary>
    /// A missing file, a null result from deserialising, or any exception all yield default
    /// settings. Save likewise discards every error, so a failed write goes unnoticed.
    /// </summary>
    public static AppSettings Load() { try { var f = Paths.File("settings.json"); return File.Exists(f) ? Json.De<AppSettings>(File.ReadAllBytes(f)) ?? new() : new(); } catch { return new(); } }
    public void Save() { try { File.WriteAllBytes(Paths.File("settings.json"), Json.SerBytes(this)); } catch { } }

    /// <summary>Куда кладётся выгрузка по умолчанию: параметр, а иначе «Документы\Testograf\Экспорт».</summary>
    public string ExportFolder => ExportDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Testograf", Loc.S("Экспорт"));
}
/// <summary>Соответствие «номер экспорта → ключ печати», хранится в exports.json.</summary>
public static class ExportRegistry
{
    /// <summary>
    /// Only JsonException is caught, so I/O errors reach the caller.
    /// </summary>
    private static Dictionary<string, string> Load() { try { var f = Paths.File("exports.json"); return File.Exists(f) ? Json.De<Dictionary<string, string>>(File.ReadAllBytes(f)) ?? new() : new(); } catch (System.Text.Json.JsonException) { return new(); } }
    /// <summary>
    /// Read-modify-write of the whole map: an existing id is overwritten, and the write is not
    /// guarded.
    /// </summary>
    public static void Register(string exportId, string sealKey) { var d = Load(); d[exportId] = sealKey; File.WriteAllBytes(Paths.File("exports.json"), Json.SerBytes(d)); }
    /// <summary>
    /// A null or empty id returns null without reading the file.
    /// </summary>
    public static string? Lookup(string? exportId) => string.IsNullOrEmpty(exportId) ? null : Load().GetValueOrDefault(exportId!);
}

public class RecentItem { public string Path { get; set; } = ""; public string Title { get; set; } = ""; public DateTime At { get; set; } }

/// <summary>Открытый проект и его автосохранение-черновик.</summary>
public sealed class Workspace
{
    public CIo.ProjectFile? File { get; private set; }
    /// <summary>
    /// Reading P while nothing is open throws, so callers check Has first.
    /// </summary>
    public Selrelia.Core.Model.Project P => File!.Project;
    public bool Dirty { get; private set; }
    public bool Has => File != null;
    /// <summary>
    /// The draft is keyed by project id, not by file path, so two copies of one project share a
    /// single draft.
    /// </summary>
    public string DraftPath => File == null ? "" : System.IO.Path.Combine(Paths.Drafts, File.Project.Id + ".tmproj");

    public event Action? Changed, Saved;

    public void New(string title, Selrelia.Core.Model.ProjectKind kind)
    {
        File = CIo.ProjectFile.NewTest(title); File.Project.Kind = kind; File.Project.Language = Loc.Lang;
        // Module projects start with an explanation section; a new project is dirty because it has
        // never been saved.
        if (kind == Selrelia.Core.Model.ProjectKind.Module)
            File.Project.Sections.Add(new Selrelia.Core.Model.Section { Title = Loc.S("Введение"), Kind = Selrelia.Core.Model.SectionKind.Explanation,
                Body = Loc.S("# Заголовок раздела\nОпишите тему. Можно использовать **жирный** текст и списки:\n- пункт\n- ещё пункт") });
        Dirty = true; Changed?.Invoke();
    }
    public void Use(CIo.ProjectFile f) { File = f; Dirty = false; Changed?.Invoke(); }
    public void Mark() { Dirty = true; Changed?.Invoke(); }

    public void Open(string path)
    {
        // The file is loaded before the recent list is touched, so a failed load leaves that list
        // unchanged.
        var f = CIo.ProjectFile.Load(path);
        var recent = Recent.Load();
        recent.RemoveAll(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
        recent.Insert(0, new RecentItem { Path = path, Title = f.Project.Title, At = DateTime.Now });
        Recent.Save(recent.Take(12).ToList());
        File = f; Dirty = false; Changed?.Invoke();
    }
    /// <summary>Новее ли черновик файла (подсказка «есть несохранённые изменения»).</summary>
    public bool HasNewerDraft(string path)
    {
        // The file is loaded only to learn the project id; the UTC write times of draft and file
        // are then compared. Only InvalidFileException returns false; any other exception
        // propagates.
        try { var f = CIo.ProjectFile.Load(path); var draft = System.IO.Path.Combine(Paths.Drafts, f.Project.Id + ".tmproj"); return System.IO.File.Exists(draft) && System.IO.File.GetLastWriteTimeUtc(draft) > System.IO.File.GetLastWriteTimeUtc(path); }
        catch (CIo.InvalidFileException) { return false; }
    }
    public void OpenDraftOf(string path)
    {
        var f = CIo.ProjectFile.Load(path);
        var d = CIo.ProjectFile.Load(System.IO.Path.Combine(Paths.Drafts, f.Project.Id + ".tmproj"));
        // The draft's path is pointed back at the real file so that a later Save overwrites the
        // file, not the draft. Dirty stays true, so the content counts as unsaved.
        d.Path = path; File = d; Dirty = true; Changed?.Invoke();
    }
    public void Save(string? path = null)
    {
        if (File == null) return;
        // The target is the argument if given, otherwise the current path; with neither, the save
        // throws before anything is written.
        File.Save(path ?? File.Path ?? throw new InvalidOperationException(Loc.S("Путь не задан")));
        Dirty = false;
        // Removing the draft is best-effort; a failure here does not undo the save.
        try { System.IO.File.Delete(DraftPath); } catch { }
        var recent = Recent.Load();
        recent.RemoveAll(r => string.Equals(r.Path, File.Path, StringComparison.OrdinalIgnoreCase));
        recent.Insert(0, new RecentItem { Path = File.Path!, Title = File.Project.Title, At = DateTime.Now });
        Recent.Save(recent.Take(12).ToList());
        // Saved fires before Changed.
        Saved?.Invoke(); Changed?.Invoke();
    }
    public bool AutoSaveDraft()
    {
        if (File == null || !Dirty) return false;
        // The path is saved and restored around the draft write so the project keeps pointing at
        // its own file. Dirty stays true, and any non-I/O exception propagates.
        try { var own = File.Path; File.Save(DraftPath); File.Path = own; return true; } catch (IOException) { return false; }
    }
}

public static class Recent
{
    public static List<RecentItem> Load()
    {
        // Any failure while reading yields an empty list.
        try { return System.IO.File.Exists(Paths.File("recent.json")) ? Json.De<List<RecentItem>>(System.IO.File.ReadAllBytes(Paths.File("recent.json"))) ?? new() : new(); }
        catch { return new(); }
    }
    /// <summary>
    /// Write errors are ignored, so the recent list can silently go stale.
    /// </summary>
    public static void Save(List<RecentItem> l) { try { System.IO.File.WriteAllBytes(Paths.File("recent.json"), Json.SerBytes(l)); } catch { } }
}
