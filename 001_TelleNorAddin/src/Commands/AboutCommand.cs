/*
 * Shows a read-only About task dialog in Revit, with the product version, localized text, the
 * licence state and a support contact, and then acts on the command link the user picked. The
 * update notice comes from the claims of the same licence status that fills the dialog text. It is
 * appended only when an update is available, and its link is offered only when the notice carries
 * one. The second link exports diagnostics and reports the saved file name or a failure. The third
 * opens the privacy page through the shell.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltatro.Revit;
using TelleNor.Addin.Licensing;
using TelleNor.Addin.Localization;
using TelleNor.Addin.Windows.License;
using TelleNor.Licensing.Updates;

namespace TelleNor.Addin.Commands;

/// <summary>
/// Product identity dialog — version, company, website, licence state, contact.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class AboutCommand : IExternalCommand
{
    private const string Support = "support@creviatools.com";
    private const string PrivacyUrl = "https://creviatools.com/privacy/";

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var language = data.Application.Application.Language;
        // The scope opened here is disposed only when Execute returns, so every Strings lookup
        // below, including those after the dialog closes, runs inside it.
        using var _ = VeltatroCulture.Apply(language);

        var status = LicenseService.Current();
        var dialog = new TaskDialog(Strings.Get("about_title"))
        {
            MainInstruction = "TelleNor " + LicenseService.ProductVersion,
            MainContent = Strings.Format("about_text",
                "Veltatro Tools",
                "https://creviatools.com",
                language + " → " + VeltatroCulture.For(language).Name,
                LicenseViewModel.StateLabel(status),
                Support),
            CommonButtons = TaskDialogCommonButtons.Close,
        };

        // Uses the claims of the status read above, so the update notice and the licence label
        // describe the same licence state.
        var notice = UpdateService.Current(status.Claims);
        if (notice.Available)
        {
            dialog.MainContent += "\n\n" + UpdateService.Text(notice);
            if (notice.Link is not null)
            {
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, UpdateService.LinkText(notice));
            }
        }

        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Strings.Get("diagnostics_button"),
            Strings.Get("diagnostics_tip"));
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, Strings.Get("privacy_button"),
            PrivacyUrl);

        var picked = dialog.Show();
        // CommandLink1 exists only when notice.Link was non-null, so this branch never passes a
        // missing link to Open.
        if (picked == TaskDialogResult.CommandLink1)
        {
            UpdateService.Open(notice.Link);
        }
        else if (picked == TaskDialogResult.CommandLink2)
        {
            var app = data.Application.Application;
            // The language fact joins Revit's numeric language value, formatted with the invariant
            // culture, and the current UI culture name.
            var path = DiagnosticsExporter.Export(new RevitFacts
            {
                Version = app.VersionNumber,
                Build = app.VersionBuild,
                Language = ((int)app.Language).ToString(CultureInfo.InvariantCulture) + " / " + CultureInfo.CurrentUICulture.Name,
            });
            // A null path means the export failed. On success only the file name is shown, not the
            // full folder path.
            TaskDialog.Show(Strings.Get("about_title"), path is null
                ? Strings.Format("diagnostics_failed", Support)
                : Strings.Format("diagnostics_saved", Path.GetFileName(path), Support));
        }
        else if (picked == TaskDialogResult.CommandLink3)
        {
            OpenPrivacy();
        }

        // Succeeded is returned whichever button was picked, even when the export or the browser
        // launch failed.
        return Result.Succeeded;
    }

    private static void OpenPrivacy()
    {
        try
        {
            // UseShellExecute lets the system's default handler open the address instead of
            // treating it as an executable to run.
            Process.Start(new ProcessStartInfo(PrivacyUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The message includes the address, so the user can still open it by hand.
            TaskDialog.Show(Strings.Get("about_title"), Strings.Format("privacy_open_failed", PrivacyUrl));
        }
    }
}
