using System;
using System.Threading;
using System.Threading.Tasks;
using TelleNor.Licensing.Activation;
using TelleNor.Licensing.Policy;
using TelleNor.Licensing.Storage;
using TelleNor.Licensing.Tokens;

namespace TelleNor.Licensing
{
    /// <summary>Resultado uniforme das ações de ativação/movimento.</summary>
    public sealed class ActivationResult
    {
        public bool Ok { get; set; }
        /// <summary>Erro da API (invalid_key, not_entitled, device_limit, rate_limited, bad_code...) ou da camada.</summary>
        public string Error { get; set; }
        /// <summary>Erro de limite de postos: a licença pode ser movida para este posto.</summary>
        public bool CanMove { get; set; }
        /// <summary>Status do código de verificação quando necessário.</summary>
        public string Verify { get; set; }
        public int? TransfersLeft { get; set; }
        public int? AttemptsLeft { get; set; }
        /// <summary>Ativação só com o Autodesk ID (provisória); use CompletePendingAsync em background.</summary>
        public bool Provisional { get; set; }
        /// <summary>Código de movimento enviado por e-mail.</summary>
        public bool CodeSent { get; set; }

        public static ActivationResult Fail(string error) => new ActivationResult { Error = error };
    }

    /// <summary>
    /// Orquestra a licença do cliente: ativação por chave, movimento, trial, renovação,
    /// desativação e estado offline atual.
    /// </summary>
    public sealed class LicenseManager
    {
        public static readonly TimeSpan DailyCheck = TimeSpan.FromDays(1);

        private readonly LicenseCache _cache;
        private readonly TokenVerifier _verifier;
        private readonly ILicenseApi _api;
        private readonly Func<DateTimeOffset> _now;
        private readonly string _device;
        private readonly DateTimeOffset _buildReleaseDate;
        private readonly OfflinePolicyOptions _options;
        private readonly PendingAutodeskStore _pending;
        private readonly IEntitlementChecker _entitlement;

        public LicenseManager(LicenseCache cache, TokenVerifier verifier, ILicenseApi api,
            string device, DateTimeOffset buildReleaseDate, Func<DateTimeOffset> now = null,
            OfflinePolicyOptions options = null,
            PendingAutodeskStore pending = null, IEntitlementChecker entitlement = null)
        {
            _cache = cache;
            _verifier = verifier;
            _api = api;
            _device = device;
            _buildReleaseDate = buildReleaseDate;
            _now = now ?? (() => DateTimeOffset.UtcNow);
            _options = options ?? new OfflinePolicyOptions();
            _pending = pending;
            _entitlement = entitlement;
        }

        /// <summary>
        /// Direito atual, verificado offline: token assinado, âncora monotônica do relógio e
        /// política offline. Sem token → Limitada (ou provisória ainda válida).
        /// </summary>
        public LicenseStatus Current()
        {
            var now = _now();
            var cache = _cache.Load();
            if (cache == null || cache.Token.Length == 0)
            {
                // Ativação provisória (só Autodesk ID): se a confirmação já aconteceu dentro
                // da validade, vale como direito válido offline.
                var pending = _pending?.Load();
                // Pending activation counts only while VerifiedAt is within ProvisionalValidity of
                // now and no more than five minutes in the future, so a clock moved backwards
                // cannot stretch it.
                if (pending != null && now - pending.VerifiedAt <= AutodeskStore.ProvisionalValidity
                    && pending.VerifiedAt <= now + TimeSpan.FromMinutes(5))
                    return new LicenseStatus(LicenseState.Valid, LimitReason.None, null, true);

                // sem licença: trial é caminho feliz, não erro
                return new LicenseStatus(LicenseState.Limited, LimitReason.NoLicense);
            }

            // Observe reports whether the clock moved back relative to the stored anchor; the
            // anchor is saved only when it moves forward, so a rolled-back clock never pulls it
            // back.
            var (clockBack, clockSeen) = MonotonicClock.Observe(now, cache.LastSeen);
            if (!clockBack && clockSeen != cache.LastSeen)
            {
                cache.LastSeen = clockSeen; // avança âncora (idempotente e monotônico)
                _cache.Save(cache);
            }

            // The token is checked against the current time and this device, so a token copied
            // from another machine fails here and the offline policy decides the state.
            var verified = _verifier.Verify(cache.Token, new TokenValidation { Now = now, Device = _device });
            return OfflinePolicy.Evaluate(verified, now, clockBack, _buildReleaseDate, _options);
        }

        /// <summary>
        /// Success requires the token to verify locally and be persisted; a server "ok" with an
        /// unverifiable or unsaved token is reported as "server".
        /// </summary>
        private ActivationResult Accept(LicenseApiResult result)
        {
            // API refusals pass through CanMove, Verify and the counters so the caller can offer a
            // move or show the remaining attempts.
            if (!result.Ok)
                return new ActivationResult { Error = result.Error ?? "server", CanMove = result.CanMove,
                    Verify = result.Verify, TransfersLeft = result.TransfersLeft, AttemptsLeft = result.AttemptsLeft };

            var now = _now();
            var verified = _verifier.Verify(result.Token, new TokenValidation { Now = now, Device = _device });
            if (!verified.IsValid)
                return ActivationResult.Fail("server"); // token inválido = falha da camada

            var existing = _cache.Load();
            // The new cache keeps the larger of now and the previous LastSeen, so re-activating
            // cannot reset the clock anchor backwards.
            var (_, mono) = MonotonicClock.Observe(now, existing?.LastSeen);
            var saved = _cache.Save(new LicenseCacheData
            { Token = result.Token, LastSuccessfulValidation = now, LastSeen = mono });

            // Provisória antiga vira desnecessária depois de um comprovante real.
            if (saved) _pending?.Delete();
            // Token recebido mas não persistido: o chamador não deve dar entitlement.
            if (!saved) return ActivationResult.Fail("server");

            return new ActivationResult { Ok = true, TransfersLeft = result.TransfersLeft };
        }

        /// <summary>Indisponibilidade do serviço (rede ou servidor caído), não resposta da API.</summary>
        private static bool ServiceDown(string error) => error == "network" || error == "server";

        /// <summary>Ativa com a chave do e-mail de compra.</summary>
        public async Task<ActivationResult> ActivateAsync(string licenseKey, CancellationToken cancel = default)
        {
            if (!LicenseKeyFormat.IsAcceptable(licenseKey)) return ActivationResult.Fail("invalid_key");
            return Accept(await _api.ActivateAsync(licenseKey, _device, cancel).ConfigureAwait(false));
        }

        /// <summary>
        /// Ativa pelo Autodesk ID. Se o serviço estiver fora, consulta o direito da conta;
        /// se confirmado, concede uma ativação provisória neste dispositivo.
        /// </summary>
        public async Task<ActivationResult> ActivateAutodeskAsync(string autodeskUserId, bool move = false,
            CancellationToken cancel = default)
        {
            if (string.IsNullOrWhiteSpace(autodeskUserId)) return ActivationResult.Fail("not_entitled");
            var user = autodeskUserId.Trim();
            var result = Accept(await _api.ActivateAutodeskAsync(user, _device, move, cancel).ConfigureAwait(false));
            // The account check runs only when the service is down and both fallback stores are
            // present; any API refusal is returned as it is.
            if (result.Ok || !ServiceDown(result.Error) || _entitlement == null || _pending == null)
                return result;

            var fallback = await _entitlement.CheckAsync(user, cancel).ConfigureAwait(false);
            // CheckAsync has three outcomes: true grants provisional use, false is a firm refusal,
            // and null (undecided) keeps the original outage error.
            if (fallback == true)
            {
                // VerifiedAt starts the provisional validity window and LastTry starts the recheck
                // interval, both at activation time.
                _pending.Save(new PendingAutodesk { UserId = user, VerifiedAt = _now(), LastTry = _now() });
                return new ActivationResult { Ok = true, Provisional = true };
            }
            if (fallback == false) return ActivationResult.Fail("not_entitled");
            return result;
        }

        /// <summary>
        /// Efetiva a ativação provisória quando o serviço volta. Recusa da API apaga a
        /// provisória. Com o serviço fora, reconfirma o direito da conta no intervalo previsto.
        /// </summary>
        public async Task<bool> CompletePendingAsync(CancellationToken cancel = default)
        {
            var pending = _pending?.Load();
            if (pending == null) return false;

            var result = Accept(await _api.ActivateAutodeskAsync(pending.UserId, _device, false, cancel)
                .ConfigureAwait(false));
            if (result.Ok) return true;

            // Resposta real da API recusando: a provisória deixa de valer.
            if (!ServiceDown(result.Error))
            {
                _pending.Delete();
                return false;
            }

            // The account is rechecked at most once per RecheckInterval; a null LastTry counts as
            // due.
            if (_entitlement != null && (pending.LastTry == null
                    || _now() - pending.LastTry.Value >= AutodeskStore.RecheckInterval))
            {
                var fallback = await _entitlement.CheckAsync(pending.UserId, cancel).ConfigureAwait(false);
                if (fallback == false)
                {
                    _pending.Delete();
                    return false;
                }
                // Only a positive check extends validity; an undecided result updates LastTry
                // alone, so the provisional activation still lapses at ProvisionalValidity.
                if (fallback == true) pending.VerifiedAt = _now();
                pending.LastTry = _now();
                _pending.Save(pending);
            }
            return false;
        }

        /// <summary>Pede por e-mail o código para mover a licença para este posto.</summary>
        public async Task<ActivationResult> RequestMoveCodeAsync(string licenseKey, string language,
            CancellationToken cancel = default)
        {
            if (!LicenseKeyFormat.IsAcceptable(licenseKey)) return ActivationResult.Fail("invalid_key");
            // If no language is given, the e-mail defaults to English.
            var r = await _api.RequestMoveCodeAsync(licenseKey, _device, language ?? "en", cancel)
                .ConfigureAwait(false);
            return r.Sent ? new ActivationResult { Ok = true, CodeSent = true }
                          : new ActivationResult { Error = r.Error ?? "server", TransfersLeft = r.TransfersLeft };
        }

        /// <summary>Movimento autorizado pelo código de verificação no e-mail de compra.</summary>
        public async Task<ActivationResult> MoveWithCodeAsync(string licenseKey, string code,
            CancellationToken cancel = default)
        {
            if (!LicenseKeyFormat.IsAcceptable(licenseKey)) return ActivationResult.Fail("invalid_key");
            // A null code is sent as empty so the API answers with its own code error.
            return Accept(await _api.MoveAsync(licenseKey, _device, code ?? "", cancel).ConfigureAwait(false));
        }

        /// <summary>Inicia a trial neste posto (Autodesk ID opcional).</summary>
        public async Task<ActivationResult> StartTrialAsync(string autodeskUserId,
            CancellationToken cancel = default)
            => Accept(await _api.StartTrialAsync(_device,
                string.IsNullOrWhiteSpace(autodeskUserId) ? null : autodeskUserId, cancel).ConfigureAwait(false));

        /// <summary>
        /// Renova usando o token atual (servidor decide). revoked/moved → licença local
        /// removida, estado vira NoLicense.
        /// </summary>
        public async Task<ActivationResult> RenewAsync(CancellationToken cancel = default)
        {
            var cache = _cache.Load();
            if (cache == null || cache.Token.Length == 0) return ActivationResult.Fail("not_entitled");

            var result = await _api.RenewAsync(cache.Token, _device, cancel).ConfigureAwait(false);
            // For revoked or moved, the local license is removed before returning, so Current()
            // falls back to NoLicense.
            if (result.Error == "revoked" || result.Error == "moved")
            {
                _cache.Delete();
                return ActivationResult.Fail(result.Error);
            }
            return result.Ok ? Accept(result) : ActivationResult.Fail(result.Error ?? "server");
        }

        /// <summary>
        /// Desativa a licença e libera este posto (para uso em outro).
        /// </summary>
        public async Task<(bool ok, string error, int? transfersLeft)> DeactivateAsync(
            CancellationToken cancel = default)
        {
            var cache = _cache.Load();
            if (cache == null || cache.Token.Length == 0) return (false, "not_entitled", null);

            var result = await _api.DeactivateAsync(cache.Token, _device, cancel).ConfigureAwait(false);
            // Revoked or moved also count as a successful deactivation: the seat is already free
            // on the server, so the local cache is deleted.
            if (result.Error != null && result.Error != "revoked" && result.Error != "moved")
                return (false, result.Error, result.TransfersLeft);

            _cache.Delete();
            return (true, null, result.TransfersLeft);
        }

        /// <summary>Heartbeat diário é devido? Falha → false (sem efeito, sem bloqueio).</summary>
        public bool ShouldCheckNow()
        {
            try
            {
                var status = Current();
                // A due renewal takes priority, even for plans that otherwise skip the daily
                // check.
                if (ShouldRenew(status)) return true;
                // Trial não chama API por dia.
                var plan = status.Claims?.Plan;
                if (status.Provisional || plan == null || plan == "trial"
                    || !LicensePlans.IsKnown(plan)) return false;
                var cache = _cache.Load();
                if (cache == null) return false;
                var now = _now();
                var elapsed = cache.LastSuccessfulValidation == null
                    ? (TimeSpan?)null : now - cache.LastSuccessfulValidation.Value;
                // The check is due after 24h since the last validation, or when that validation
                // lies more than five minutes in the future (clock set back).
                return (elapsed.HasValue && elapsed.Value >= DailyCheck)
                    || (cache.LastSuccessfulValidation.HasValue
                        && cache.LastSuccessfulValidation.Value > now + TimeSpan.FromMinutes(5));
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException)) { return false; }
        }

        /// <summary>Renovação é oportuna? (renew_soon, carência ou assinatura lapsada recuperável.)</summary>
        public static bool ShouldRenew(LicenseStatus status) =>
            status.State == LicenseState.RenewSoon || status.State == LicenseState.Grace ||
            status.Reason == LimitReason.SubscriptionLapsed;
    }
}
