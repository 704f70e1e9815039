namespace Selrelia.Core.IO;

/// <summary>Защита импорта: обнаружение дубликатов, злоупотреблений и попыток обхода.
/// Файлы — недоверенные входные данные, поэтому каждый импорт проверяем на разумные пределы:
/// размеры, число вложений, формат. Сообщения об ошибках — переводимые фразы.</summary>
public enum ImportOutcome { Imported, Duplicate, Failed, DuplicateParticipant, Suspicious }

public static class Limits
{
    /// <summary>Предел на одно изображение в листах и документах.</summary>
    public const long MaxMediaBytes = 10 * 1024 * 1024;
    /// <summary>Предел на распакованный проект (проект + все вложения сразу).</summary>
    public const long MaxProjectBytes = 400 * 1024 * 1024;
    /// <summary>
    /// Cap on a publication package, checked before the package is parsed and when a payload is
    /// read from a program copy.
    /// </summary>
    public const long MaxPackageBytes = 256 * 1024 * 1024;
    /// <summary>Предел выгрузки результата (со скриншотами ответов).</summary>
    public const long MaxResultBytes = 150 * 1024 * 1024;
    /// <summary>
    /// Most entries any archive passed to CheckArchive may hold.
    /// </summary>
    public const int MaxEntries = 3000;
    public const int MaxAttachmentsPerResult = 100;
}
