/*
 * Plain data rows for the results views: one row per attempt and one per question, with display
 * values as ready-made strings plus links back to the analytics records.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Selrelia.Core;
using Selrelia.Core.Analytics;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.UI;

namespace Selrelia.Constructor;

/// <summary>
/// One attempt as a display row; only Percent is numeric, and the other values are text.
/// </summary>
public class AttemptVm
{
    public int N { get; set; }
    public string Participant { get; set; } = "";
    public string Code { get; set; } = "";
    public string Status { get; set; } = "";
    public string Score { get; set; } = "";
    public double Percent { get; set; }
    public string Result { get; set; } = "";
    public string Duration { get; set; } = "";
    public string Counted { get; set; } = "";
    public string Variant { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>
    /// The AttemptRow this line stands for; null unless set.
    /// </summary>
    public AttemptRow? Row { get; set; }
}

/// <summary>
/// Per-question counts of how attempts went, plus percentages preformatted as text.
/// </summary>
public class QuestionVm
{
    public string Text { get; set; } = "";
    public string Topic { get; set; } = "";
    public int Difficulty { get; set; }
    public int Attempts { get; set; }
    public int Shown { get; set; }
    public int NotDrawn { get; set; }
    public int Answered { get; set; }
    public int Correct { get; set; }
    public int Partial { get; set; }
    public int Wrong { get; set; }
    public int Skipped { get; set; }
    public int Pending { get; set; }
    public string PctAnswered { get; set; } = "";
    public string PctShown { get; set; } = "";
    /// <summary>
    /// The QuestionStat these numbers belong to; null unless set.
    /// </summary>
    public QuestionStat? Stat { get; set; }
}
