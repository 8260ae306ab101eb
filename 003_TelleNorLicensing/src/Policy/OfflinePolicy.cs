using System;
using TelleNor.Licensing.Tokens;

namespace TelleNor.Licensing.Policy
{
    public sealed class OfflinePolicyOptions
    {
        /// <summary>Antes do vencimento do token: renovação oportuna.</summary>
        public TimeSpan RenewSoonWindow { get; set; } = TimeSpan.FromDays(3);
        /// <summary>Depois do vencimento: carência (a janela de licença mostra ExpiresAt + 7 dias).</summary>
        public TimeSpan GracePeriod { get; set; } = TimeSpan.FromDays(7);
    }

    public static class LicensePlans
    {
        public const string Trial = "trial";
        public const string Perpetual = "perpetual";
        public const string Subscription = "subscription";

        public static bool IsKnown(string plan) => plan == Trial || plan == Perpetual || IsSubscription(plan);
        public static bool IsSubscription(string plan) => plan == Subscription;
    }

    /// <summary>Âncora de relógio que nunca volta: detecta relógio atrasado entre execuções.</summary>
    public static class MonotonicClock
    {
        /// <summary>Mesma tolerância de 5 minutos usada no resto da licença.</summary>
        public static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(5);

        public static (bool clockBack, DateTimeOffset seen) Observe(DateTimeOffset now, DateTimeOffset? lastSeen)
        {
            if (lastSeen == null) return (false, now);
            if (now < lastSeen.Value - Tolerance) return (true, lastSeen.Value);
            return (false, now > lastSeen.Value ? now : lastSeen.Value);
        }
    }

    /// <summary>Decide o direito sem rede, a partir do token verificado e do relógio.</summary>
    public static class OfflinePolicy
    {
        public static LicenseStatus Evaluate(TokenVerification verified, DateTimeOffset now, bool clockBack,
            DateTimeOffset buildReleaseDate, OfflinePolicyOptions options)
        {
            // Token não genuíno (forjado, chave desconhecida, outro posto): nenhum dado de licença.
            var claims = verified.Claims;
            if (claims == null)
                return new LicenseStatus(LicenseState.Limited,
                    verified.Failure == TokenFailure.OtherDevice ? LimitReason.OtherDevice : LimitReason.TokenInvalid);

            // Relógio atrasado (ou token emitido "no futuro"): só uma renovação online resolve.
            if (clockBack || verified.Failure == TokenFailure.NotYetValid)
                return new LicenseStatus(LicenseState.Blocked, LimitReason.ClockMovedBack, claims);

            if (claims.Plan == LicensePlans.Trial)
                return now <= claims.ExpiresAt
                    ? new LicenseStatus(LicenseState.Valid, LimitReason.None, claims)
                    : new LicenseStatus(LicenseState.Limited, LimitReason.TrialExpired, claims);

            // Perpétua cobre só builds lançados até updates_until.
            if (claims.Plan == LicensePlans.Perpetual
                && (claims.UpdatesUntil == null || buildReleaseDate > claims.UpdatesUntil.Value))
                return new LicenseStatus(LicenseState.Limited, LimitReason.UpdatesEnded, claims);

            if (LicensePlans.IsSubscription(claims.Plan) && claims.PaidUntil.HasValue && now > claims.PaidUntil.Value)
                return new LicenseStatus(LicenseState.Limited, LimitReason.SubscriptionLapsed, claims);

            if (now < claims.ExpiresAt - options.RenewSoonWindow)
                return new LicenseStatus(LicenseState.Valid, LimitReason.None, claims);
            if (now <= claims.ExpiresAt)
                return new LicenseStatus(LicenseState.RenewSoon, LimitReason.None, claims);
            if (now <= claims.ExpiresAt + options.GracePeriod)
                return new LicenseStatus(LicenseState.Grace, LimitReason.None, claims);
            return new LicenseStatus(LicenseState.Blocked, LimitReason.NetworkRequired, claims);
        }
    }
}
