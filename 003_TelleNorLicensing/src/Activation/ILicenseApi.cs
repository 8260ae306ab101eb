using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TelleNor.Licensing.Activation
{
    /// <summary>Resposta da API de licença. Toda recusa traz Error ("network", "server" ou o código da API).</summary>
    public sealed class LicenseApiResult
    {
        public bool Ok { get; set; }
        public string Token { get; set; }
        public string Error { get; set; }
        public bool CanMove { get; set; }
        /// <summary>Canal do movimento: "email" ou "autodesk".</summary>
        public string Verify { get; set; }
        public int? TransfersLeft { get; set; }
        public int? AttemptsLeft { get; set; }
    }

    /// <summary>Resposta do pedido de código de movimento (enviado por e-mail).</summary>
    public sealed class MoveCodeResult
    {
        public bool Sent { get; set; }
        public string Error { get; set; }
        public int? TransfersLeft { get; set; }
    }

    public interface ILicenseApi
    {
        Task<LicenseApiResult> ActivateAsync(string licenseKey, string device, CancellationToken cancel);
        Task<LicenseApiResult> ActivateAutodeskAsync(string autodeskUserId, string device, bool move, CancellationToken cancel);
        Task<MoveCodeResult> RequestMoveCodeAsync(string licenseKey, string device, string language, CancellationToken cancel);
        Task<LicenseApiResult> MoveAsync(string licenseKey, string device, string code, CancellationToken cancel);
        Task<LicenseApiResult> StartTrialAsync(string device, string autodeskUserId, CancellationToken cancel);
        Task<LicenseApiResult> RenewAsync(string token, string device, CancellationToken cancel);
        Task<LicenseApiResult> DeactivateAsync(string token, string device, CancellationToken cancel);
    }

    /// <summary>Direito da conta Autodesk na App Store: true, false ou null (indeciso/fora do ar).</summary>
    public interface IEntitlementChecker
    {
        Task<bool?> CheckAsync(string autodeskUserId, CancellationToken cancel);
    }

    /// <summary>Prazos da ativação provisória pelo Autodesk ID.</summary>
    public static class AutodeskStore
    {
        public static readonly TimeSpan ProvisionalValidity = TimeSpan.FromDays(7);
        public static readonly TimeSpan RecheckInterval = TimeSpan.FromDays(1);
    }

    /// <summary>Formato da chave do e-mail de compra: FL-XXXX-XXXX-XXXX(-XXXX...).</summary>
    public static class LicenseKeyFormat
    {
        private static readonly Regex Key = new Regex(@"^FL-[A-Z0-9]{4}(?:-[A-Z0-9]{4}){2,}$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static bool IsAcceptable(string key) => !string.IsNullOrWhiteSpace(key) && Key.IsMatch(key);
    }
}
