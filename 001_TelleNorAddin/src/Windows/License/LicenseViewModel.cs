/*
 * Drives the licence window around one LicenseManager and a status snapshot taken from it. Each
 * async command runs through Run, which marks the model busy, then reloads the status and
 * refreshes every derived property and command state. Report turns an activation result into the
 * message text and, for a device limit that allows a move, into a move offer. Move then either
 * signs in again with Autodesk or asks for an e-mail code that ConfirmCodeCommand checks. Release
 * requests, diagnostics export and update or manage links only build text and links from the
 * status.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelleNor.Addin.Licensing;
using TelleNor.Core.Diagnostics;
using TelleNor.Licensing;
using TelleNor.Licensing.Policy;
using TelleNor.Licensing.Tokens;
using TelleNor.Licensing.Updates;
using BrandStrings = TelleNor.Addin.Localization.Strings;

namespace TelleNor.Addin.Windows.License
{
    /// <summary>
    /// Licence window: activation by key or Autodesk sign-in, moving a licence to
    /// this device, trial, renewal, release, support requests and diagnostics.
    /// </summary>
    public sealed class LicenseViewModel : ObservableObject
    {
        /// <summary>
        /// The status is read only through this manager; the local copy is refreshed after each
        /// command.
        /// </summary>
        private readonly LicenseManager _manager;
        /// <summary>
        /// Null when no Autodesk user is signed in, which turns off Autodesk sign-in and the trial.
        /// </summary>
        private readonly string _autodeskUser;
        private readonly RevitFacts _facts;
        /// <summary>
        /// While true every async command is disabled.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True once a move code was e-mailed; reset when the offer ends or the code can no longer
        /// be used.
        /// </summary>
        private bool _codeSent;
        // Channel of the pending move offer (email or autodesk); null when there is none.
        private string? _moveVerify;
        private string? _lastError;
        /// <summary>
        /// Moves left as reported with the offer; null shows "-" in MoveText.
        /// </summary>
        private int? _moveLeft;
        /// <summary>
        /// Snapshot that all derived properties read; replaced in Run after each command.
        /// </summary>
        private LicenseStatus _status;
        private string _key = "";
        private string _code = "";
        private string _message = "";

        public Uri SupportUri { get; } = new Uri("mailto:support@creviatools.com");

        public LicenseViewModel(LicenseManager manager, string? autodeskUser, RevitFacts? facts = null)
        {
            _facts = facts ?? new RevitFacts();

            _manager = manager;
            // Blank or whitespace names count as not signed in.
            _autodeskUser = string.IsNullOrWhiteSpace(autodeskUser) ? null : autodeskUser;
            _status = manager.Current();

            // These two are plain RelayCommands and stay out of the refresh loop, which casts to
            // AsyncRelayCommand.
            ExportDiagnosticsCommand = new RelayCommand(ExportDiagnostics);
            RequestReleaseCommand = new RelayCommand(RequestRelease);

            // Only enabled for a key that is not blank after trimming; an e-mail channel is
            // assumed if a move is offered.
            ActivateCommand = new AsyncRelayCommand(() => Run(async () =>
            {
                var a = await _manager.ActivateAsync(LicenseKey.Trim());
                Report(a, VerifyEmail);
            }), () => !IsBusy && LicenseKey.Trim().Length > 0);

            AutodeskCommand = new AsyncRelayCommand(() => Run(async () =>
            {
                var a = await _manager.ActivateAutodeskAsync(_autodeskUser);
                Report(a, VerifyAutodesk);
            }), () => !IsBusy && CanUseAutodesk);

            // Move is only offered after Report has set a pending offer.
            MoveCommand = new AsyncRelayCommand(() => Run(Move), () => !IsBusy && ShowMove);
            ConfirmCodeCommand = new AsyncRelayCommand(() => Run(async () =>
            {
                var a = await _manager.MoveWithCodeAsync(LicenseKey.Trim(), Code.Trim());
                Report(a, VerifyEmail, moved: true);
            }), () => !IsBusy && CodeSent && Code.Trim().Length == 6);

            TrialCommand = new AsyncRelayCommand(() => Run(async () =>
            {
                var a = await _manager.StartTrialAsync(_autodeskUser);
                // Passing no channel means a device limit here gives no move offer, only the error
                // text.
                Report(a, null, okKey: "license_trial_started");
            }), () => !IsBusy && CanStartTrial);

            RenewCommand = new AsyncRelayCommand(() => Run(async () =>
            {
                var a = await _manager.RenewAsync();
                Report(a, null, okKey: "license_renewed");
            }), () => !IsBusy && HasLicense);

            DeactivateCommand = new AsyncRelayCommand(() => Run(async () =>
            {
                // The plan is read before the release, from the status that was current when the
                // command started.
                var perpetual = IsPerpetual;
                var (ok, error, remaining) = await _manager.DeactivateAsync();
                _lastError = ok ? null : error;
                // The remaining move count is shown only for a non-perpetual licence when the
                // server reports one.
                Message = !ok
                    ? ErrorText(error)
                    // a perpetual licence never shows remaining moves
                    : perpetual || remaining == null
                        ? BrandStrings.Get("license_released")
                        : BrandStrings.Format("license_deactivated",
                            remaining.Value.ToString(CultureInfo.CurrentCulture));
            }), () => !IsBusy && HasLicense);
        }

        public ICommand ActivateCommand { get; }
        public ICommand AutodeskCommand { get; }
        public ICommand MoveCommand { get; }
        public ICommand ConfirmCodeCommand { get; }
        public ICommand TrialCommand { get; }
        public ICommand RenewCommand { get; }
        public ICommand DeactivateCommand { get; }
        public ICommand RequestReleaseCommand { get; }
        public ICommand ExportDiagnosticsCommand { get; }

        public string LicenseKey
        {
            get => _key;
            // Any edit to the key drops a pending move offer and its code, since both belong to
            // the key that was typed.
            set { if (SetProperty(ref _key, value ?? "")) { ClearMove(); Refresh(); } }
        }

        public string Code
        {
            get => _code;
            set { if (SetProperty(ref _code, value ?? "")) { ((AsyncRelayCommand)ConfirmCodeCommand).NotifyCanExecuteChanged(); } }
        }

        public string Message { get => _message; private set => SetProperty(ref _message, value); }
        /// <summary>
        /// Turning busy on or off refreshes everything, so commands re-check whether they may run.
        /// </summary>
        public bool IsBusy { get => _busy; private set { if (SetProperty(ref _busy, value)) { Refresh(); } } }

        public bool HasLicense => _status.Claims != null;
        public bool IsProvisional => _status.Provisional;
        public bool CanUseAutodesk => _autodeskUser != null;
        public bool AutodeskSignInHint => _autodeskUser == null;
        /// <summary>
        /// A trial is only offered with no licence stored and no provisional activation.
        /// </summary>
        public bool CanStartTrial => _status.Claims == null && !_status.Provisional;
        public bool AllowsCreateLegend => _status.AllowsCreateLegend;
        // Plan of the stored licence only.
        private bool IsPerpetual => _status.Claims?.Plan == "perpetual";

        public bool ShowActivation => _status.OffersActivation;
        /// <summary>
        /// The offer also hides once the status stops offering activation, even though _moveVerify
        /// is still set.
        /// </summary>
        public bool ShowMove => _moveVerify != null && _status.OffersActivation;
        public string MoveText => BrandStrings.Format(
            "license_move_text", _moveLeft?.ToString(CultureInfo.CurrentCulture) ?? "-");

        /// <summary>
        /// A sent code no longer counts once the offer is hidden.
        /// </summary>
        public bool CodeSent => _codeSent && ShowMove;
        /// <summary>
        /// Also shown after a release error, so a user without a perpetual licence stored can still
        /// ask for release.
        /// </summary>
        public bool ShowRequestRelease => IsPerpetual
            || _lastError == "perpetual_locked"
            || _lastError == "release_not_authorized";

        /// <summary>
        /// Label for the licence state; an active trial shows the trial plan name.
        /// </summary>
        public static string StateLabel(LicenseStatus status) =>
            status.IsTrial && status.AllowsCreateLegend
                ? BrandStrings.Get("license_plan_trial")
                : BrandStrings.Get("license_state_" + status.State.ToString().ToLowerInvariant());

        public string StateText => StateLabel(_status);

        /// <summary>
        /// Provisional comes first, then no licence, then the plan key, e.g. plan "perpetual" reads
        /// "license_plan_perpetual".
        /// </summary>
        public string PlanText => _status.Provisional
            ? BrandStrings.Get("license_plan_provisional")
            : _status.Claims == null
                ? BrandStrings.Get("license_plan_none")
                // an active trial is already named by the state; a lapsed one keeps its plan name
                : _status.IsTrial && _status.AllowsCreateLegend
                    ? ""
                    : BrandStrings.Get("license_plan_" + _status.Claims.Plan);

        /// <summary>
        /// Trials and missing licences show no channel; a licence whose channel is not "autodesk"
        /// shows as direct.
        /// </summary>
        public string ChannelText =>
            _status.Provisional ? BrandStrings.Get("license_channel_autodesk")
            : _status.Claims == null || _status.IsTrial ? ""
            : BrandStrings.Get(_status.Claims.Channel == VerifyAutodesk
                ? "license_channel_autodesk" : "license_channel_direct");

        public string TransferNote => BrandStrings.Get(
            IsPerpetual ? "license_transfer_note_perpetual" : "license_transfer_note");

        public string DetailText
        {
            get
            {
                // Short date in the user's local time and culture.
                static string Date(DateTimeOffset d) =>
                    d.ToLocalTime().ToString("d", CultureInfo.CurrentCulture);

                if (_status.Provisional)
                {
                    return BrandStrings.Get("license_provisional");
                }

                var claims = _status.Claims;
                var reason = _status.Reason == LimitReason.None ? ""
                    : BrandStrings.Get("license_reason_" + _status.Reason.ToString().ToLowerInvariant());

                if (claims == null)
                {
                    return reason;
                }

                // Perpetual shows the updates-until date or "-"; grace shows expiry plus 7 days;
                // any other case shows PaidOrExpiry.
                var date = claims.Plan == "perpetual"
                    ? BrandStrings.Format("license_updates_until",
                        claims.UpdatesUntil.HasValue ? Date(claims.UpdatesUntil.Value) : "-")
                    : _status.State == LicenseState.Grace
                        ? BrandStrings.Format("license_grace_until", Date(claims.ExpiresAt.AddDays(7)))
                        // a subscription shows its paid time when that runs past the expiry
                        : BrandStrings.Format("license_valid_until", Date(PaidOrExpiry(claims)));
                // The limit reason goes on a second line only when there is one.
                return reason.Length == 0 ? date : date + "\n" + reason;
            }
        }

        // Subscriptions show the later of paid-until and expiry.
        private static DateTimeOffset PaidOrExpiry(TokenClaims c) =>
            LicensePlans.IsSubscription(c.Plan) && c.PaidUntil.HasValue && c.PaidUntil.Value > c.ExpiresAt
                ? c.PaidUntil.Value : c.ExpiresAt;

        private async System.Threading.Tasks.Task Move()
        {
            if (_moveVerify == VerifyAutodesk)
            {
                // Autodesk channel: sign-in with the same Autodesk account moves the
                // licence to this device, with no e-mail code.
                var answer = await _manager.ActivateAutodeskAsync(_autodeskUser, move: true);
                Report(answer, VerifyAutodesk, moved: true);
                return;
            }

            // The current UI culture name is sent with the request.
            var r = await _manager.RequestMoveCodeAsync(LicenseKey.Trim(), CultureInfo.CurrentUICulture.Name);
            _lastError = r.Ok ? null : r.Error;

            if (r.CodeSent)
            {
                _codeSent = true;
                // Clearing the code also re-checks the confirm command.
                Code = "";
                Message = BrandStrings.Get("license_code_sent");
            }
            else
            {
                // the quota case ends the offer. The other reasons keep the
                // key in the field so the user is not asked to type it a second time.
                if (r.Error == "transfer_limit")
                {
                    ClearMove();
                }

                // Any error other than the quota keeps the offer and the key.
                Message = ErrorText(r.Error);
            }
        }

        private async System.Threading.Tasks.Task Run(Func<System.Threading.Tasks.Task> action)
        {
            // Callers rely on this wrapper for the busy state; an exception from the action still
            // runs the finally block and then propagates.
            IsBusy = true;
            Message = BrandStrings.Get("license_working");
            try { await action(); }
            finally
            {
                // Status is reloaded whether the action succeeded or failed.
                _status = _manager.Current();
                if (_status.AllowsCreateLegend)
                {
                    // a successful activation makes the offer disappear on its own
                    ClearMove();
                }
                // Must come after the status reload, because the IsBusy setter triggers Refresh
                // and so shows the new status.
                IsBusy = false;
            }
        }

        /// <summary>
        /// verify is the channel of the form used, or null where no move offer may follow.
        /// </summary>
        private void Report(ActivationResult r, string? verify, bool moved = false,
            string okKey = "license_activated")
        {
            _lastError = r.Ok ? null : r.Error;
            if (r.Ok)
            {
                // A provisional result takes precedence over the moved and okKey texts.
                Message = r.Provisional ? BrandStrings.Get("license_activated_provisional")
                    : moved ? BrandStrings.Format("license_moved",
                        r.TransfersLeft?.ToString(CultureInfo.CurrentCulture) ?? "-")
                    : BrandStrings.Get(okKey);
                return;
            }

            // The device is at its limit and a move is allowed: the next step is an
            // offer, not an error screen.
            if (r.Error == "device_limit" && r.CanMove && verify != null)
            {
                // The channel from the result wins; otherwise an Autodesk form gives Autodesk and
                // any other form gives e-mail.
                _moveVerify = r.Verify == VerifyAutodesk
                    ? VerifyAutodesk
                    // a result without the channel is decided by the form the user used.
                    : verify == VerifyAutodesk ? VerifyAutodesk : VerifyEmail;
                _moveLeft = r.TransfersLeft;
                // A new offer always starts without a sent code.
                _codeSent = false;
                Message = BrandStrings.Get("license_error_device_limit");
                return;
            }

            // A used-up, locked or expired code cannot be confirmed any more.
            if (r.Error == "transfer_limit" || r.Error == "code_locked"
                || r.Error == "code_expired")
            {
                _codeSent = false;
            }

            // The move quota is used up, so the offer ends.
            if (r.Error == "transfer_limit")
            {
                ClearMove();
            }

            var text = ErrorText(r.Error);
            // Only an invalid code with a known attempt count gets the count appended.
            if (r.Error == "code_invalid" && r.AttemptsLeft != null)
            {
                text += " " + BrandStrings.Format(
                    "license_attempts_left", r.AttemptsLeft.Value.ToString(CultureInfo.CurrentCulture));
            }

            Message = text;
        }

        private void ClearMove()
        {
            _moveVerify = null;
            _moveLeft = null;
            _codeSent = false;
        }

        /// <summary>
        /// Compared with the channel in the result and in the stored claims.
        /// </summary>
        private const string VerifyEmail = "email";
        private const string VerifyAutodesk = "autodesk";

        // Error text shown in the form next to the action.
        public static string ErrorText(string? code)
        {
            // A null code is treated as a server error.
            var key = "license_error_" + (code ?? "server");
            var text = BrandStrings.Get(key);
            // The lookup returns the key itself when no text exists, so unknown codes fall back to
            // the server error text.
            if (text == key)
            {
                text = BrandStrings.Get("license_error_server");
            }

            // Errors with their own next step get no support contact line.
            var offersNextStep = code == "network"
                || code == "device_limit"
                || code == "code_invalid"
                || code == "code_expired"
                || code == "code_locked"
                || code == "code_rate_limited";
            // These codes return the text alone; any other code gets a support contact line
            // appended.
            if (offersNextStep)
            {
                return text;
            }

            return text + "\n" + BrandStrings.Format("license_contact_support", "support@creviatools.com");
        }

        private void RequestRelease()
        {
            // Reference comes from the licence subject, else the trimmed key, else "-".
            var reference = _status.Claims != null
                ? DiagnosticsRules.LicenseReference(_status.Claims.Subject)
                : LicenseKey.Trim().Length > 0 ? LicenseKey.Trim() : "-";
            Message = BrandStrings.Format(
                "license_release_request_text", "support@creviatools.com", reference);
            var subject = BrandStrings.Get("license_release_mail_subject");
            var body = BrandStrings.Format("license_release_mail_body", reference);
            // Subject and body are escaped so line breaks and symbols survive in the mailto link.
            ReleaseMailUri = new Uri(
                "mailto:support@creviatools.com?subject=" + Uri.EscapeDataString(subject)
                + "&body=" + Uri.EscapeDataString(body));
            // The property has no backing SetProperty, so change notices are raised by hand.
            OnPropertyChanged(nameof(ReleaseMailUri));
            OnPropertyChanged(nameof(HasReleaseMail));
        }

        // The draft e-mail, with the licence reference already filled in. Not
        // created until the release request is asked for.
        public Uri? ReleaseMailUri { get; private set; }
        public bool HasReleaseMail => ReleaseMailUri != null;
        public string ReleaseMailText => BrandStrings.Get("license_release_mail_link");

        private void ExportDiagnostics()
        {
            // A null path means the export failed; on success only the file name is shown, not the
            // folder.
            var path = DiagnosticsExporter.Export(_facts);
            Message = path != null
                ? BrandStrings.Format("diagnostics_saved", System.IO.Path.GetFileName(path), "support@creviatools.com")
                : BrandStrings.Format("diagnostics_failed", "support@creviatools.com");
        }

        public string SupportLabel => BrandStrings.Get("license_support_label") + " ";

        // Announced update for the current licence.
        private UpdateNotice Update => UpdateService.Current(_status.Claims);
        public bool HasUpdate => Update.Available;

        // Management link for the current licence, if any.
        private string? ManageLink => UpdateService.ManageLink(_status.Claims);
        /// <summary>
        /// Hidden for provisional activations even when a link exists.
        /// </summary>
        public bool HasManage => ManageLink != null && !_status.Provisional;
        public Uri? ManageUri => ManageLink == null ? null : new Uri(ManageLink);
        public string UpdateText => UpdateService.Text(Update) ?? "";
        public string UpdateLinkText => Update.Link == null ? "" : UpdateService.LinkText(Update);
        public Uri? UpdateUri => Update.Link == null ? null : new Uri(Update.Link);

        // Support contact for license recovery requests.
        public string SupportEmail => "support@creviatools.com";

        /// <summary>
        /// Raises change notices for every property derived from the status or the move state; a
        /// new derived property must be listed here to update in the window.
        /// </summary>
        private void Refresh()
        {
            foreach (var p in new[]
            {
                nameof(HasLicense), nameof(IsProvisional), nameof(CanStartTrial),
                nameof(StateText), nameof(PlanText), nameof(ChannelText), nameof(DetailText),
                nameof(AllowsCreateLegend), nameof(ShowActivation), nameof(ShowMove), nameof(MoveText),
                nameof(CodeSent), nameof(ShowRequestRelease), nameof(TransferNote), nameof(HasUpdate),
                nameof(UpdateText), nameof(UpdateLinkText), nameof(UpdateUri), nameof(HasManage),
                nameof(ManageUri)
            })
            {
                OnPropertyChanged(p);
            }

            // Only AsyncRelayCommands can be listed, as each one is cast before notifying.
            foreach (var c in new ICommand[]
            {
                ActivateCommand, AutodeskCommand, MoveCommand, ConfirmCodeCommand,
                TrialCommand, RenewCommand, DeactivateCommand
            })
            {
                ((AsyncRelayCommand)c).NotifyCanExecuteChanged();
            }
        }
    }
}
