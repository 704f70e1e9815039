using System.Text.Json;
using System.Text.Json.Serialization;
using Selrelia.Core.Engine;
using Selrelia.Core.Model;

namespace Selrelia.Core.Play;

/// <summary>
/// Set by PlaySession.Touch: network mode gives PendingSync (or keeps Offline), other modes give
/// Saved, and a failed disk write gives Error.
/// </summary>
public enum SaveStatus
{
    Saved,          // телеметрия на бэкенде и локально записаны (боевой режим)
    PendingSync,    // локально, бэкенд ещё не получил
    Submitted,      // работа завершена, итог записан
    Offline,        // бэкенд не подключён (демо-режим)
    Error,          // сбой записи локально
    Closed,         // сервер закрыл попытку
}
