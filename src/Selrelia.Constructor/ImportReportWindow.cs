/*
 * Shows the outcome of a batch of result imports as a dialog: a header line with totals per
 * outcome and a scrollable card for each report, styled by outcome. All content comes from the
 * reports list passed to the constructor, and the Close button dismisses the dialog.
 */
using System.IO; using System.Linq; using System.Windows.Controls;
using Selrelia.Core; using Selrelia.Core.IO;
using static Selrelia.UI.Ui;
namespace Selrelia.Constructor;
public sealed class ImportReportWindow : DialogBase
{
    public ImportReportWindow(List<ImportReport> reports) : base(Loc.S("Результат импорта"), 860, 600)
    {
        // The four totals cover Imported, Duplicate, DuplicateParticipant and Failed, so
        // Suspicious reports get a card but appear in none of the totals.
        int ok = reports.Count(r => r.Outcome == ImportOutcome.Imported), dup = reports.Count(r => r.Outcome == ImportOutcome.Duplicate),
            rep = reports.Count(r => r.Outcome == ImportOutcome.DuplicateParticipant), bad = reports.Count(r => r.Outcome == ImportOutcome.Failed);
        var list = V();
        foreach (var r in reports)
        {
            // Style key prefix: Duplicate, DuplicateParticipant and Suspicious all map to Warn,
            // and the card background uses the same key plus Soft, e.g. WarnSoft.
            string kind = r.Outcome == ImportOutcome.Imported ? "Ok" : r.Outcome == ImportOutcome.Failed ? "Err" : "Warn";
            string tag = r.Outcome switch { ImportOutcome.Imported => Loc.S("✓ Импортирован"), ImportOutcome.Duplicate => Loc.S("↺ Уже был импортирован"),
                ImportOutcome.DuplicateParticipant => Loc.S("⚠ Не учтён: повтор кода"), ImportOutcome.Suspicious => Loc.S("⛔ Файл изменён — не учтён"), _ => Loc.S("✗ Не принят") };
            list.Children.Add(M(Card(V(T(tag + " — " + System.IO.Path.GetFileName(r.File), 13, true, kind), T(r.Message, 12.5, false, "Muted"), Muted(r.File, 11)), 10, kind + "Soft"), 0, 0, 0, 5));
        }
        Content = new Border { Padding = new System.Windows.Thickness(20), Child = V(H(Loc.S("Импорт результатов"), 22),
            M(T(Loc.F("Принято: {0} · повторов (пропущено): {1} · дубликатов по коду: {2} · с ошибками: {3}", ok, dup, rep, bad), 14, false, "Muted"), 0, 4, 0, 12),
            new ScrollViewer { Content = list, Height = 400, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto },
            M(Btn(Loc.S("Закрыть"), Close), 0, 12, 0, 0)) };
    }
}
