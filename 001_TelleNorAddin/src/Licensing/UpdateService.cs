using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using Autodesk.Revit.UI;
using TelleNor.Addin.Localization;
using TelleNor.Licensing.Tokens;
using TelleNor.Licensing.Updates;

namespace TelleNor.Addin.Licensing;

/// <summary>
/// Composition root for the soft update notice: background release check and a marker so
/// each version is announced once.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// Shorter timeout than licensing because the update check is optional.
    /// </summary>
    private static readonly Lazy<HttpClient> Http = new(() => new HttpClient
    {
        BaseAddress = new Uri("https://license.creviatools.com/"),
        Timeout = TimeSpan.FromSeconds(10),
    });

    /// <summary>
    /// A new store per call, so every read reflects what another thread or a previous start saved.
    /// </summary>
    private static UpdateStateStore Store() => new(UpdateStateStore.DefaultPath());

    /// <summary>Startup-scoped background fetch; never touches the command flow.</summary>
    public static void StartBackgroundCheck()
    {
        try
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await new UpdateChecker(Http.Value, Store()).CheckIfDueAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Fire-and-forget is deliberate — a failed check never touches the command flow.
                }
            });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Nothing to do when even the dispatch fails.
        }
    }

    /// <summary>The installed version, parsed for comparison against releases.</summary>
    public static Version InstalledVersion() =>
        UpdatePolicy.ParseVersion(LicenseService.ProductVersion) ?? new Version(0, 0, 0);

    /// <summary>The notice for display; falls back to None on any store/parse issue.</summary>
    public static UpdateNotice Current(TokenClaims? claims)
    {
        try
        {
            // A missing or unparsable release JSON reaches Evaluate as a null release rather than
            // throwing here.
            return UpdatePolicy.Evaluate(InstalledVersion(),
                UpdatePolicy.ParseRelease(Store().Load().ReleaseJson), claims);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return UpdateNotice.None;
        }
    }

    public static string ManageLink(TokenClaims? claims)
    {
        try
        {
            return UpdatePolicy.ManageLink(UpdatePolicy.ParseRelease(Store().Load().ReleaseJson), claims);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Falls back to the claims-only link when the stored release cannot be read.
            return UpdatePolicy.ManageLink(null, claims);
        }
    }

    /// <summary>The dialog body, including release notes for the display language. Null when
    /// there is no update to show.</summary>
    public static string? Text(UpdateNotice notice)
    {
        if (!notice.Available || notice.Release is null)
        {
            return null;
        }

        // The short date pattern follows the current culture; "-" stands in for an absent date.
        var date = notice.Release.Date?.ToString("d", CultureInfo.CurrentCulture) ?? "-";
        var head = notice.Kind == UpdateKind.RenewalBlocked
            ? Strings.Format("update_renew_needed", notice.Release.VersionText,
                date, notice.UpdatesEnded?.ToString("d", CultureInfo.CurrentCulture) ?? "-")
            : Strings.Format("update_available", notice.Release.VersionText, date);

        var notes = UpdatePolicy.NotesFor(notice.Release, CultureInfo.CurrentUICulture);
        // The notes line is added only when notes exist for the UI language.
        return notes.Length == 0 ? head : head + "\n" + Strings.Format("update_notes", notes);
    }

    /// <summary>The command link's label — renewal links say "renew", updates stay download.</summary>
    public static string LinkText(UpdateNotice notice)
    {
        if (notice.Kind == UpdateKind.RenewalBlocked)
        {
            return Strings.Get("update_renew");
        }

        return notice.ToAppStore
            ? Strings.Get("update_open_store")
            : Strings.Format("update_download", notice.Release?.VersionText ?? "");
    }

    /// <summary>Opens the link only when the update policy accepts it; everything else is ignored.</summary>
    public static void Open(string? link)
    {
        // Every opened URL passes through SafeLink, so a link from the release data never reaches
        // the shell unchecked.
        var url = UpdatePolicy.SafeLink(link);
        if (url is null)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No browser handler / policy-blocked shell — nothing to do in-plugin.
        }
    }

    /// <summary>Shows the update notice once per version; any failure is swallowed.</summary>
    public static void ShowOnceIfAvailable(TokenClaims? claims)
    {
        try
        {
            var notice = Current(claims);
            var store = Store();
            var state = store.Load();
            if (!UpdatePolicy.ShouldShowNotice(notice, state))
            {
                return;
            }

            // The marker is saved before the dialog shows, so a crash or dismissal still counts
            // the version as announced; the next start does not repeat it.
            state.NoticeShownFor = notice.Release!.VersionText;
            store.Save(state);

            var dialog = new TaskDialog(Strings.Get("update_title"))
            {
                MainInstruction = Strings.Get("update_title"),
                MainContent = Text(notice) ?? "",
                CommonButtons = TaskDialogCommonButtons.Close,
            };
            if (notice.Link is not null)
            {
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, LinkText(notice));
            }

            if (dialog.Show() == TaskDialogResult.CommandLink1)
            {
                Open(notice.Link);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The notice is optional; the next start tries again.
        }
    }
}
