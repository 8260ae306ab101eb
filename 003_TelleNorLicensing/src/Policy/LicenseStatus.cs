using TelleNor.Licensing.Tokens;

namespace TelleNor.Licensing.Policy
{
    /// <summary>Estado da licença; a chave de texto é license_state_ + nome em minúsculas.</summary>
    public enum LicenseState
    {
        Valid,
        RenewSoon,
        /// <summary>Prazo vencido, ainda dentro da carência de renovação.</summary>
        Grace,
        Limited,
        Blocked,
    }

    /// <summary>Motivo da limitação; a chave de texto é license_reason_ + nome em minúsculas.</summary>
    public enum LimitReason
    {
        None,
        NoLicense,
        NetworkRequired,
        SubscriptionLapsed,
        ClockMovedBack,
        TokenInvalid,
        OtherDevice,
        TrialExpired,
        UpdatesEnded,
    }

    /// <summary>Direito atual. Claims null = sem dados de licença (ou token não genuíno).</summary>
    public sealed class LicenseStatus
    {
        public LicenseStatus(LicenseState state, LimitReason reason, TokenClaims claims = null, bool provisional = false)
        {
            State = state;
            Reason = reason;
            Claims = claims;
            Provisional = provisional;
        }

        public LicenseState State { get; }
        public LimitReason Reason { get; }
        public TokenClaims Claims { get; }
        /// <summary>Ativação só com o Autodesk ID, ainda sem token.</summary>
        public bool Provisional { get; }
        public bool AllowsCreateLegend =>
            State == LicenseState.Valid || State == LicenseState.RenewSoon || State == LicenseState.Grace;
        public bool IsTrial => Claims?.Plan == LicensePlans.Trial;
        /// <summary>Quem não pode criar legendas, ou está na trial, pode ativar uma licença.</summary>
        public bool OffersActivation => !AllowsCreateLegend || IsTrial;
    }
}
