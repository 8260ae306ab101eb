using System;
using System.Security.Cryptography;

namespace TelleNor.Licensing.Tokens
{
    /// <summary>
    /// Base64URL canônico do token (RFC 4648, sem padding). Contrato com a API:
    /// payload base64url, signature raw r||s base64url, chave pública raw X||Y.
    /// </summary>
    public static class Base64Url
    {
        public static string Encode(byte[] data)
            => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>Decodifica estritamente base64url sem padding; recusa alfabeto inválido ou padding residual.</summary>
        public static bool TryDecode(string text, out byte[] data)
        {
            data = Array.Empty<byte>();
            // A length of 4n+1 can never be valid base64, so it is refused before decoding.
            if (text == null || text.Length % 4 == 1) return false;
            foreach (var c in text)
            {
                var ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                         || c == '-' || c == '_';
                if (!ok) return false;
            }
            var standard = text.Replace('-', '+').Replace('_', '/');
            // Adds only the padding needed: a length of 6 gets "==" to reach 8.
            standard += new string('=', (4 - standard.Length % 4) % 4);
            try { data = Convert.FromBase64String(standard); return true; }
            catch (FormatException) { return false; }
        }
    }

    /// <summary>ECDSA P-256 (ES256), contrato com a assinatura do servidor.</summary>
    public sealed class EcdsaP256Verifier : ISignatureVerifier
    {
        public const string Es256 = "ES256";
        public string Algorithm => Es256;

        /// <summary>
        /// Public key 64 bytes raw (X||Y). signature 64 raw (r||s). Qualquer formato/erro → false
        /// (sem exceção vazando para a camada de licença).
        /// </summary>
        public bool Verify(byte[] payload, byte[] signature, byte[] publicKey)
        {
            // Anything other than exactly 64 bytes (32-byte X/Y or r/s on P-256) is refused
            // without trying other formats such as DER.
            if (payload == null || signature == null || publicKey == null
                || signature.Length != 64 || publicKey.Length != 64) return false;

            var x = new byte[32];
            var y = new byte[32];
            Buffer.BlockCopy(publicKey, 0, x, 0, 32);
            Buffer.BlockCopy(publicKey, 32, y, 0, 32);

            try
            {
                using (var ecdsa = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = x, Y = y },
                }))
                {
                    // VerifyData on .NET expects raw r||s (IEEE P1363), which matches the server
                    // format.
                    return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256);
                }
            }
            catch (CryptographicException) { return false; }
        }
    }
}
