/*
 * Describes one validation finding: severity, code, message and optional question, section and
 * field; ToString prints a bracketed severity label before the message.
 */
namespace Selrelia.Core.Authoring;

public enum Severity { Error, Warning }

public class Issue
{
    public Severity Severity { get; set; }
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public string? QuestionId { get; set; }
    public string? SectionId { get; set; }
    public string? Field { get; set; }

    public override string ToString() =>
        "[" + (Severity == Severity.Error ? Loc.S("ошибка") : Loc.S("предупреждение")) + "] " + Message;
}
