using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using TelleNor.Licensing.Storage;
using TelleNor.Licensing.Tokens;

namespace TelleNor.Tests.Licensing;

/// <summary>
/// Signs tokens with a key made in memory for a ring the test builds itself; the product's ring
/// never knows this key.
/// </summary>
public sealed class TestTokens : IDisposable
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public SigningKeyRing Ring(string keyId = "test")
    {
        var q = _key.ExportParameters(false).Q;
        return new SigningKeyRing(new Dictionary<string, byte[]> { [keyId] = q.X!.Concat(q.Y!).ToArray() });
    }

    public string Sign(JsonObject payload, string keyId = "test")
    {
        var head = Base64Url.Encode(Encoding.UTF8.GetBytes(new JsonObject { ["alg"] = "ES256", ["kid"] = keyId }.ToJsonString()));
        var body = Base64Url.Encode(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var signature = _key.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256);
        return head + "." + body + "." + Base64Url.Encode(signature);
    }

    public static JsonObject Payload(string device, DateTimeOffset issued, DateTimeOffset expires, string plan = "subscription") => new()
    {
        ["sub"] = "lic_0123456789abcdef", ["plan"] = plan, ["channel"] = "direct", ["device"] = device,
        ["iat"] = issued.ToUnixTimeSeconds(), ["exp"] = expires.ToUnixTimeSeconds(),
    };

    public void Dispose() => _key.Dispose();
}

/// <summary>Keeps the bytes as they are, so protected stores work where the platform has no DPAPI.</summary>
public sealed class PlainProtector : DpapiProtector
{
    public override byte[] Protect(byte[] data) => data;
    public override byte[] Unprotect(byte[] data) => data;
}
