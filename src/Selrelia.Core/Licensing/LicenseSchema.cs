/*
 * Describes what a license grants and supplies the built-in limit sets. LicensePayload holds the
 * plan, the validity window and a LicenseLimits object. LicenseState pairs an optional payload
 * with a status, a message, the days left and the effective limits, and it starts with trial
 * limits and status Missing. Each read of a Plans property builds a new LicenseLimits, so a caller
 * can change the returned object without affecting later reads. ForPlan maps a plan string to one
 * of these sets.
 */
using System.Security.Cryptography;
using Selrelia.Core.Model;

namespace Selrelia.Core.Licensing;

/// <summary>
/// Лимиты тарифа: численные лимиты и флаги возможностей. null в лимите = «не ограничено».
/// </summary>
public class LicenseLimits
{
    public int? MaxQuestions { get; set; }
    public int? MaxParticipantsPerSession { get; set; }
    public int? MaxActiveSessions { get; set; }
    public int? MaxTeachers { get; set; }
    public int? MaxOrganizations { get; set; }
    public int? StorageMb { get; set; }
    public bool Hosted { get; set; }
    /// <summary>
    /// Capability flags default to true, so a limits object created without setting them enables
    /// these features; only Hosted defaults to false.
    /// </summary>
    public bool ExeExport { get; set; } = true;
    public bool LanServer { get; set; } = true;
    public bool Tournaments { get; set; } = true;
    public bool Pdf { get; set; } = true;
}

/// <summary>
/// Содержимое файла лицензии.
/// </summary>
public class LicensePayload
{
    public string Id { get; set; } = Ids.New();
    public string Kind { get; set; } = "author";
    public string Plan { get; set; } = "author";         // author | hosting | org-server
    public string Licensee { get; set; } = "";
    public DateTime IssuedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// NotBefore is set five minutes before creation time, so a fresh payload is already in effect
    /// at its own IssuedAt.
    /// </summary>
    public DateTime NotBefore { get; set; } = DateTime.UtcNow.AddMinutes(-5);
    public DateTime ExpiresAt { get; set; } = DateTime.UtcNow.AddYears(1);
    public int GraceDays { get; set; } = 14;
    public LicenseLimits Limits { get; set; } = new();
    public string? Contact { get; set; }
    public string? OrderRef { get; set; }
    public string? OrgId { get; set; }
    public string? MachineId { get; set; }
}

public class LicenseState
{
    public LicensePayload? Payload { get; set; }
    public LicenseStatus Status { get; set; } = LicenseStatus.Missing;
    public string Message { get; set; } = "";
    public int DaysLeft { get; set; }
    /// <summary>
    /// Each new LicenseState gets its own trial limits object, because Plans.Trial builds a new
    /// instance on every read.
    /// </summary>
    public LicenseLimits Effective { get; set; } = Plans.Trial;
    /// <summary>
    /// Both Valid and Missing allow creation, so having no license at all does not block it; any
    /// other status does.
    /// </summary>
    public bool CanCreate => Status is LicenseStatus.Valid or LicenseStatus.Missing;
    /// <summary>
    /// IsTrial depends only on whether Payload is null, not on Status.
    /// </summary>
    public bool IsTrial => Payload == null;
}

public static class Plans
{
    public static LicenseLimits Trial => new()
    { MaxQuestions = 15, MaxParticipantsPerSession = 5, MaxActiveSessions = 1,
      MaxTeachers = 1, MaxOrganizations = 1, StorageMb = 100, ExeExport = true, LanServer = true, Tournaments = false, Pdf = false };
    /// <summary>
    /// Author leaves questions, teachers, organizations and storage null, which means unlimited. It
    /// caps only participants per session at 100 and active sessions at 3.
    /// </summary>
    public static LicenseLimits Author => new()
    { MaxParticipantsPerSession = 100, MaxActiveSessions = 3,
      ExeExport = true, LanServer = true, Tournaments = true, Pdf = true };
    public static LicenseLimits Hosting => new()
    { MaxParticipantsPerSession = 300, MaxActiveSessions = 5, StorageMb = 1024, Hosted = true,
      ExeExport = true, LanServer = true, Tournaments = true, Pdf = true };
    /// <summary>
    /// OrgServer caps teachers and organizations but leaves active sessions, questions and storage
    /// unlimited.
    /// </summary>
    public static LicenseLimits OrgServer => new()
    { MaxTeachers = 50, MaxOrganizations = 20, MaxParticipantsPerSession = 1000,
      ExeExport = true, LanServer = true, Tournaments = true, Pdf = true };
    /// <summary>
    /// Matching is exact and case-sensitive, so "Hosting", "", "author" or any unknown string all
    /// give Author limits; ForPlan never returns Trial.
    /// </summary>
    public static LicenseLimits ForPlan(string plan) => plan switch
    {
        "hosting" => Hosting,
        "org-server" => OrgServer,
        _ => Author, // неизвестный тариф трактуется как author
    };
}
