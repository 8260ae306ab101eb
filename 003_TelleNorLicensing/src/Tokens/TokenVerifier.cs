using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using static TelleNor.Licensing.JsonFields;

namespace TelleNor.Licensing.Tokens
{
    /// <summary>Verificação de assinatura de um algoritmo (ES256: EcdsaP256Verifier).</summary>
    public interface ISignatureVerifier
    {
        string Algorithm { get; }
        bool Verify(byte[] payload, byte[] signature, byte[] publicKey);
    }

    /// <summary>Contexto da verificação: hora atual e hash deste posto.</summary>
    public sealed class TokenValidation
    {
        public DateTimeOffset Now { get; set; }
        public string Device { get; set; }
    }

    /// <summary>Claims do payload do token (JSON snake_case, datas em segundos Unix).</summary>
    public sealed class TokenClaims
    {
        public string Subject { get; set; }
        public string Plan { get; set; }
        /// <summary>"autodesk" (App Store) ou "direct".</summary>
        public string Channel { get; set; }
        public string Device { get; set; }
        public DateTimeOffset IssuedAt { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
        public DateTimeOffset? PaidUntil { get; set; }
        public DateTimeOffset? UpdatesUntil { get; set; }
    }

    public enum TokenFailure { None, Malformed, UnknownKey, BadSignature, OtherDevice, NotYetValid, Expired }

    /// <summary>
    /// Resultado da verificação. Claims só vem preenchido para token genuíno deste posto, mesmo
    /// vencido (a política offline decide carência e bloqueio).
    /// </summary>
    public sealed class TokenVerification
    {
        public TokenVerification(TokenFailure failure, TokenClaims claims = null)
        {
            Failure = failure;
            Claims = claims;
        }

        public TokenFailure Failure { get; }
        public TokenClaims Claims { get; }
        public bool IsValid => Failure == TokenFailure.None;
    }

    /// <summary>
    /// Chaves públicas de assinatura do produto, por key id (rotação). Só chaves públicas
    /// (X||Y, 64 bytes); nenhuma chave privada fica no cliente.
    /// </summary>
    public sealed class SigningKeyRing
    {
        private readonly IReadOnlyDictionary<string, byte[]> _keys;

        public SigningKeyRing(IReadOnlyDictionary<string, byte[]> keys, ISignatureVerifier verifier = null)
        {
            _keys = keys ?? new Dictionary<string, byte[]>();
            Verifier = verifier ?? new EcdsaP256Verifier();
        }

        public ISignatureVerifier Verifier { get; }

        public bool TryGet(string keyId, out byte[] publicKey)
        {
            publicKey = null;
            return keyId != null && _keys.TryGetValue(keyId, out publicKey);
        }

        /// <summary>
        /// As chaves públicas de produção do fornecedor entram aqui. Este repositório não traz
        /// nenhuma: sem chave conhecida nenhum token verifica, e nada é liberado.
        /// </summary>
        public static SigningKeyRing Product() => new SigningKeyRing(new Dictionary<string, byte[]>());
    }

    /// <summary>
    /// Token JWS compacto: b64u(header {alg, kid}) . b64u(payload) . b64u(assinatura r||s),
    /// assinado sobre o texto ASCII "header.payload". Nunca lança exceção.
    /// </summary>
    public sealed class TokenVerifier
    {
        private static readonly TimeSpan Skew = TimeSpan.FromMinutes(5);
        private readonly SigningKeyRing _ring;

        public TokenVerifier(SigningKeyRing ring) { _ring = ring; }

        public TokenVerification Verify(string token, TokenValidation validation)
        {
            try
            {
                var parts = (token ?? "").Split('.');
                if (parts.Length != 3
                    || !Base64Url.TryDecode(parts[0], out var header)
                    || !Base64Url.TryDecode(parts[1], out var payload)
                    || !Base64Url.TryDecode(parts[2], out var signature))
                    return new TokenVerification(TokenFailure.Malformed);

                using var head = JsonDocument.Parse(header);
                if (Text(head.RootElement, "alg") != _ring.Verifier.Algorithm)
                    return new TokenVerification(TokenFailure.Malformed);
                if (!_ring.TryGet(Text(head.RootElement, "kid"), out var key))
                    return new TokenVerification(TokenFailure.UnknownKey);
                if (!_ring.Verifier.Verify(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, key))
                    return new TokenVerification(TokenFailure.BadSignature);

                using var body = JsonDocument.Parse(payload);
                var root = body.RootElement;
                var exp = Date(root, "exp");
                if (exp == null) return new TokenVerification(TokenFailure.Malformed);
                var claims = new TokenClaims
                {
                    Subject = Text(root, "sub"),
                    Plan = Text(root, "plan"),
                    Channel = Text(root, "channel"),
                    Device = Text(root, "device"),
                    IssuedAt = Date(root, "iat") ?? DateTimeOffset.MinValue,
                    ExpiresAt = exp.Value,
                    PaidUntil = Date(root, "paid_until"),
                    UpdatesUntil = Date(root, "updates_until"),
                };
                // Token de outro posto não vale aqui, nem mostra dados de licença.
                if (!string.Equals(claims.Device, validation.Device, StringComparison.OrdinalIgnoreCase))
                    return new TokenVerification(TokenFailure.OtherDevice);
                if (claims.IssuedAt > validation.Now + Skew)
                    return new TokenVerification(TokenFailure.NotYetValid, claims);
                return new TokenVerification(validation.Now > claims.ExpiresAt ? TokenFailure.Expired : TokenFailure.None, claims);
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is ArgumentException
                || ex is FormatException)
            {
                return new TokenVerification(TokenFailure.Malformed);
            }
        }
    }
}
