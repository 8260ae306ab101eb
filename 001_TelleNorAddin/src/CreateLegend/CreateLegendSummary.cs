/*
 * Turns a legend-creation request and its result into localized text: a one-screen status, a
 * detailed report, and a TaskDialog that shows both. Failed and completed runs take separate
 * paths. A failed run states the reason for its fatal code. A completed run counts notices with
 * ResultSummaryRules over the failed items, warnings and card problems. Each entry line goes
 * through Line, which uses a key-specific template when the string table has one and a generic
 * line otherwise. Long lists are cut off with a "more" line.
 */
using System.Text;
using Veltatro.Revit;
using TelleNor.Addin.Localization;
using TelleNor.Core.CreateLegend;
using TelleNor.Revit.CreateLegend;
using Autodesk.Revit.UI;

namespace TelleNor.Addin.CreateLegend;

/// <summary>
/// Builds the conservative post-run summary. Warnings never turn a completed result into a failure.
/// </summary>
public static class CreateLegendSummary
{
    private static string F(string key, params object[] args) => Strings.Format(key, args);

    /// <summary>
    /// Formats metres with at most three decimals in the invariant culture, e.g. 2.0 gives "2" and
    /// 2.12345 gives "2.123".
    /// </summary>
    private static string M(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Request problems raised before a phase runs: their own localized lines.</summary>
    public static string Problem(RequestProblem problem, string grouping)
        => Strings.Format("req_" + problem.ToString(), grouping);

    /// <summary>Orchestrator keys map to their own reason lines; anything else stays generic.</summary>
    public static string Line((string Key, string Subject) entry)
    {
        var mapped = "msg_" + entry.Key;
        // Getting the key itself back counts as "no template for this key".
        var templated = Strings.Get(mapped);
        if (templated != mapped)
        {
            return Strings.FormatText(templated, entry.Subject);
        }

        // Without a subject the bare key is shown. With one, the generic line carries both the
        // subject and the key.
        return entry.Subject.Length > 0 ? F("msg_generic", entry.Subject, entry.Key) : entry.Key;
    }

    private static void List(StringBuilder text, string headerKey,
        IReadOnlyList<(string Key, string Subject)> entries, int max)
    {
        // An empty list adds neither a header nor lines.
        if (entries.Count == 0)
        {
            return;
        }

        // For example, 11 entries with max 8 give a header with 11, eight "- " lines and a "more"
        // line with 3.
        text.Append('\n').Append(F(headerKey, entries.Count)).Append('\n');
        foreach (var entry in entries.Take(max))
        {
            text.Append("- ").Append(Line(entry)).Append('\n');
        }

        if (entries.Count > max)
        {
            text.Append(F("create_more", entries.Count - max)).Append('\n');
        }
    }

    /// <summary>One-screen result for TaskDialog.MainContent: status, numbers, review flag.</summary>
    public static string Short(CreateLegendResult result)
    {
        if (!result.Completed)
        {
            // A null code is treated as phase_failed, whose message takes FatalStep, or an empty
            // string. Any other code reads its own "fatal_" string.
            var code = result.FatalCode ?? "phase_failed";
            var reason = code == "phase_failed"
                ? F("fatal_phase_failed", result.FatalStep ?? "")
                : Strings.Get("fatal_" + code);
            return Strings.Get("create_short_failed") + '\n' + reason;
        }

        // Built from the same three lists that Show passes, so the short text and the dialog title
        // agree on whether there are notices.
        var summary = ResultSummaryRules.Build(
            result.Failed, result.Warnings, result.CardProblems);

        // The displayed count is CreatedCopies plus one, e.g. 2 created copies are shown as 3.
        var copies = result.CreatedCopies + 1;
        var head = F("create_short_ok", result.LegendViewName, copies);
        if (summary.Notices == 0)
        {
            return head;
        }

        // The "more" suffix is added only when the summary reports extra items beyond the Review
        // names.
        var names = string.Join(", ", summary.Review) + (summary.MoreItems > 0 ? " " + F("create_short_more", summary.MoreItems) : "");
        return F("create_short_notices", result.LegendViewName, copies, summary.Notices)
            + (names.Trim().Length > 0 ? '\n' + F("create_short_review", names) : "");
    }

    public static void Show(CreateLegendRequest request, CreateLegendResult result, string support)
    {
        var problems = result.CardProblems;
        var summary = ResultSummaryRules.Build(
            result.Failed, result.Warnings, problems);

        // True for any failed run or any notice. It picks the title and decides whether the
        // support footer appears.
        var review_needed = !result.Completed || summary.Notices > 0;
        var dialog = new TaskDialog(Strings.Get("create_title"))
        {
            MainInstruction = result.Completed
                ? review_needed ? Strings.Get("create_short_title_notices") : Strings.Get("create_short_title_ok")
                : Strings.Get("create_short_title_failed"),
            MainContent = Short(result),
            ExpandedContent = Build(request, result),
            FooterText = review_needed ? support : "",
            CommonButtons = TaskDialogCommonButtons.Ok,
        };
        dialog.Show();
    }

    public static string Build(CreateLegendRequest request, CreateLegendResult result)
    {
        var text = new StringBuilder();
        // Uses the same fatal-code mapping as Short, so both texts give the same stop reason.
        if (!result.Completed)
        {
            text.Append(Strings.Get("create_stopped")).Append("\n\n");
            var code = result.FatalCode ?? "phase_failed";
            text.Append(code == "phase_failed" ? F("fatal_phase_failed", result.FatalStep ?? "") : Strings.Get("fatal_" + code)).Append('\n');
        }
        else
        {
            text.Append(Strings.Get("create_completed")).Append("\n\n");
        }

        // A run that stopped before a legend view was named gets no summary block, only the stop
        // reason and the lists below.
        if (result.LegendViewName.Length > 0)
        {
            // The argument order must match the placeholders of the create_summary template. Start
            // coordinates use three fixed decimals, while spacings go through M.
            text.Append(F("create_summary",
                Strings.Get("legend_action_" + result.LegendAction),
                result.LegendViewName, result.SeedId, result.SeedType,
                result.SelectedCopiedTypes, result.CreatedCopies,
                request.InfoDisplayStyle, request.FloorPlanPosition,
                result.DimensionsCreated, M(request.SpacingMeters),
                request.LayoutMode, request.LayoutCount, M(request.RowSpacingMeters),
                request.StartXMeters.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                request.StartYMeters.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                request.ViewModeLabel)).Append('\n');
            if (request.CardEnabled)
            {
                text.Append(F("cards_created", result.CardsCreated)).Append('\n');
            }
            if (request.MarkerOnly)
            {
                text.Append(F("markers_created", result.MarkersCreated)).Append('\n');
            }
            if (request.IsFrontElevation)
            {
                // The reference level and baseline lines appear only for front elevations that
                // produced a reference level, printed with five decimals.
                if (result.ReferenceLevelYFeet.HasValue)
                {
                    text.Append(F("create_reference_level",
                        result.ReferenceLevelYFeet.Value.ToString("0.00000",
                            System.Globalization.CultureInfo.InvariantCulture))).Append('\n');
                    // Only replaced_by_short takes a count in its template. Every other baseline
                    // code reads its own "baseline_" string.
                    var reason = result.BaselineCode == "replaced_by_short"
                        ? F("baseline_replaced_by_short", result.ShortNptCount)
                        : Strings.Get("baseline_" + result.BaselineCode);
                    text.Append(F("create_baseline", reason)).Append('\n');
                }
            }
        }

        // Caps are 8 failed items, 12 card problems and 10 warnings. Each overflow is summarised
        // by a "more" line.
        List(text, "create_failed_items", result.Failed, 8);
        if (result.CardProblems.Count > 0)
        {
            // Card problems are written inline because their header is a plain title followed by
            // the count, not a formatted template as in List.
            text.Append('\n').Append(Strings.Get("card_problems_title")).Append(' ').Append(result.CardProblems.Count).Append('\n');
            foreach (var entry in result.CardProblems.Take(12))
            {
                text.Append("- ").Append(Line(entry)).Append('\n');
            }
            if (result.CardProblems.Count > 12)
            {
                text.Append(F("create_more", result.CardProblems.Count - 12)).Append('\n');
            }
        }

        // Warnings come last, so failures and card problems are listed first in the expanded text.
        List(text, "create_warnings", result.Warnings, 10);
        return text.ToString();
    }
}
