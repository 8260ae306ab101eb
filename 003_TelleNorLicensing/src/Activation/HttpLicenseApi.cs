/*
 * Talks to the licence server with JSON POST requests, and asks the Autodesk App Store whether an
 * account holds the app. Every licence call goes through Send, which adds product_version, posts
 * relative to the HttpClient's base address and maps the outcome to a LicenseApiResult. That
 * result carries an Error on every refusal, so callers test Error instead of catching exceptions.
 * HttpEntitlementChecker gives a three-way answer, where null means the store could not decide.
 * Both classes take their HttpClient from the caller and read response fields through JsonFields.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static TelleNor.Licensing.JsonFields;

namespace TelleNor.Licensing.Activation
{
    /// <summary>
    /// Cliente HTTP da API de licença (JSON snake_case em v1/...). Falha de transporte ou timeout →
    /// "network"; 5xx ou corpo ilegível → "server"; recusa 4xx → o código de erro da API.
    /// </summary>
    public sealed class HttpLicenseApi : ILicenseApi
    {
        private readonly HttpClient _http;
        /// <summary>
        /// Sent both in each request body and in the User-Agent header; a null version becomes
        /// "0.0.0".
        /// </summary>
        private readonly string _productVersion;

        public HttpLicenseApi(HttpClient http, string productVersion)
        {
            _http = http;
            _productVersion = productVersion ?? "0.0.0";
        }

        public Task<LicenseApiResult> ActivateAsync(string licenseKey, string device, CancellationToken cancel)
            => Call("v1/activate", new Dictionary<string, object> { ["license_key"] = licenseKey, ["device"] = device }, cancel);

        public Task<LicenseApiResult> ActivateAutodeskAsync(string autodeskUserId, string device, bool move, CancellationToken cancel)
            => Call("v1/activate/autodesk", new Dictionary<string, object>
            { ["autodesk_user_id"] = autodeskUserId, ["device"] = device, ["move"] = move }, cancel);

        public async Task<MoveCodeResult> RequestMoveCodeAsync(string licenseKey, string device, string language,
            CancellationToken cancel)
        {
            var (sent, r) = await Send("v1/move/code", new Dictionary<string, object>
            { ["license_key"] = licenseKey, ["device"] = device, ["language"] = language }, cancel).ConfigureAwait(false);
            // Sent is true only when the server reported "sent" and gave no error. TransfersLeft
            // is passed through unchanged.
            return new MoveCodeResult { Sent = sent && r.Error == null, Error = r.Error, TransfersLeft = r.TransfersLeft };
        }

        public Task<LicenseApiResult> MoveAsync(string licenseKey, string device, string code, CancellationToken cancel)
            => Call("v1/move", new Dictionary<string, object>
            { ["license_key"] = licenseKey, ["device"] = device, ["code"] = code }, cancel);

        public Task<LicenseApiResult> StartTrialAsync(string device, string autodeskUserId, CancellationToken cancel)
            => Call("v1/trial", new Dictionary<string, object> { ["device"] = device, ["autodesk_user_id"] = autodeskUserId }, cancel);

        public Task<LicenseApiResult> RenewAsync(string token, string device, CancellationToken cancel)
            => Call("v1/renew", new Dictionary<string, object> { ["token"] = token, ["device"] = device }, cancel);

        public Task<LicenseApiResult> DeactivateAsync(string token, string device, CancellationToken cancel)
            => Call("v1/deactivate", new Dictionary<string, object> { ["token"] = token, ["device"] = device }, cancel);

        /// <summary>
        /// Drops the Sent flag, which only the move-code request reads.
        /// </summary>
        private async Task<LicenseApiResult> Call(string path, Dictionary<string, object> body, CancellationToken cancel)
            => (await Send(path, body, cancel).ConfigureAwait(false)).Result;

        /// <summary>Envia o pedido; Sent vem do campo "sent" da resposta (pedido de código de movimento).</summary>
        private async Task<(bool Sent, LicenseApiResult Result)> Send(string path, Dictionary<string, object> body,
            CancellationToken cancel)
        {
            // Written into the caller's dictionary, so every endpoint carries the version field.
            body["product_version"] = _productVersion;
            string text;
            int status;
            try
            {
                // The path is relative, so the HttpClient needs a BaseAddress. Without one,
                // SendAsync throws InvalidOperationException, which the catch below reports as
                // "network".
                using var request = new HttpRequestMessage(HttpMethod.Post, path)
                {
                    Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
                };
                request.Headers.TryAddWithoutValidation("User-Agent", "TelleNor/" + _productVersion);
                using var response = await _http.SendAsync(request, cancel).ConfigureAwait(false);
                status = (int)response.StatusCode;
                text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException
                || (ex is OperationCanceledException && !cancel.IsCancellationRequested) || ex is InvalidOperationException)
            {
                // Transport errors and timeouts become "network" with Sent false. HttpClient
                // reports a timeout as TaskCanceledException.
                return (false, new LicenseApiResult { Error = "network" });
            }

            // Any 5xx is "server" whatever its body says. A 4xx body is still parsed so the API's
            // own error code can be read.
            if (status >= 500) return (false, new LicenseApiResult { Error = "server" });
            try
            {
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                // Ok needs both a status below 300 and a JSON true in "ok", so a 200 with "ok":
                // false counts as a refusal. A field of the wrong JSON type reads as null or
                // false.
                var result = new LicenseApiResult
                {
                    Ok = status < 300 && Flag(root, "ok"),
                    Token = Text(root, "token"),
                    Error = Text(root, "error"),
                    CanMove = Flag(root, "can_move"),
                    Verify = Text(root, "verify"),
                    TransfersLeft = Number(root, "transfers_left"),
                    AttemptsLeft = Number(root, "attempts_left"),
                };
                // The same status test applies here, so a 4xx body with "sent": true still yields
                // false.
                var sent = status < 300 && Flag(root, "sent");
                // Toda recusa precisa de um erro: sem ele o chamador trataria como sucesso.
                if (!result.Ok && !sent && result.Error == null) result.Error = "server";
                // For example, a 404 with body {} returns Ok false, Sent false and Error "server".
                // A 200 with {"sent": true} from the move-code call keeps Error null.
                return (sent, result);
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
            {
                // An empty or non-JSON body makes JsonDocument.Parse throw JsonException, which is
                // reported as "server".
                return (false, new LicenseApiResult { Error = "server" });
            }
        }
    }

    /// <summary>
    /// Direito da conta na App Store da Autodesk (checkentitlement): IsValid → true/false; falha de
    /// rede, 5xx ou resposta ilegível → null (indeciso).
    /// </summary>
    public sealed class HttpEntitlementChecker : IEntitlementChecker
    {
        /// <summary>
        /// The entitlement query goes here when the HttpClient has no BaseAddress of its own.
        /// </summary>
        private static readonly Uri Store = new Uri("https://apps.autodesk.com/");
        private readonly HttpClient _http;
        private readonly string _appId;

        public HttpEntitlementChecker(HttpClient http, string appId)
        {
            _http = http;
            _appId = appId;
        }

        public async Task<bool?> CheckAsync(string autodeskUserId, CancellationToken cancel)
        {
            // Both values are URL-escaped and nulls become empty. For example, user "a b" and app
            // "x" give webservices/checkentitlement?userid=a%20b&appid=x relative to the base.
            var uri = new Uri(_http.BaseAddress ?? Store, "webservices/checkentitlement?userid="
                + Uri.EscapeDataString(autodeskUserId ?? "") + "&appid=" + Uri.EscapeDataString(_appId ?? ""));
            try
            {
                using var response = await _http.GetAsync(uri, cancel).ConfigureAwait(false);
                // Any non-success status, not just 5xx, counts as undecided.
                if (!response.IsSuccessStatusCode) return null;
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                // Only a literal JSON true or false in "IsValid" decides. A missing field, the
                // string "true" or a non-object root all give null.
                return document.RootElement.ValueKind == JsonValueKind.Object
                       && document.RootElement.TryGetProperty("IsValid", out var valid)
                       && (valid.ValueKind == JsonValueKind.True || valid.ValueKind == JsonValueKind.False)
                    ? valid.GetBoolean() : (bool?)null;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException
                || ex is InvalidOperationException || (ex is OperationCanceledException && !cancel.IsCancellationRequested))
            {
                // Network failures, timeouts and unreadable JSON all end as undecided rather than
                // as a denial.
                return null;
            }
        }
    }
}
