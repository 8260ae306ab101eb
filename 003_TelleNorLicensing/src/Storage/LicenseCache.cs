/*
 * Keeps this device's license token and a pending Autodesk ID activation as JSON files under the
 * local application data folder, each encrypted with DPAPI for the current user. ProtectedJsonFile
 * does all disk work: a write turns the JSON into UTF-8, protects the bytes and replaces the file
 * through a temporary copy, and a read reverses this. Read, Write and Delete catch the listed
 * file, JSON and crypto exceptions and return null or false. LicenseCache and PendingAutodeskStore
 * map their data classes to snake_case fields, with dates stored as Unix seconds.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelleNor.Licensing.Storage
{
    /// <summary>
    /// DPAPI (escopo do usuário): o arquivo só abre nesta conta e neste computador. Onde não há
    /// DPAPI, Protect/Unprotect falham e os arquivos protegidos ficam vazios.
    /// </summary>
    public class DpapiProtector
    {
        /// <summary>
        /// Virtual so a subclass can replace the protection; ProtectedJsonFile calls only Protect
        /// and Unprotect.
        /// </summary>
        public virtual byte[] Protect(byte[] data)
            => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

        public virtual byte[] Unprotect(byte[] data)
            => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
    }

    /// <summary>Arquivo JSON protegido, gravado via arquivo temporário. Falha → null/false, sem exceção.</summary>
    internal sealed class ProtectedJsonFile
    {
        private readonly string _path;
        private readonly DpapiProtector _protector;

        public ProtectedJsonFile(string path, DpapiProtector protector)
        {
            _path = path;
            _protector = protector;
        }

        public static string DefaultPath(string name)
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TelleNor", "License", name);

        public JsonObject Read()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                // Content that parses to an array or a scalar also gives null through the cast,
                // the same result as a missing file.
                return JsonNode.Parse(_protector.Unprotect(File.ReadAllBytes(_path))) as JsonObject;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException
                || ex is CryptographicException || ex is PlatformNotSupportedException)
            {
                return null;
            }
        }

        public bool Write(JsonObject data)
        {
            try
            {
                // Protection runs before any disk change, so a CryptographicException returns
                // false and leaves the existing file as it was.
                var bytes = _protector.Protect(System.Text.Encoding.UTF8.GetBytes(data.ToJsonString()));
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                var temp = _path + ".tmp";
                // The bytes go to "<path>.tmp" first and then overwrite the target in one move, so
                // the target is only ever replaced by a complete file.
                File.WriteAllBytes(temp, bytes);
                File.Move(temp, _path, true);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is CryptographicException || ex is PlatformNotSupportedException)
            {
                return false;
            }
        }

        public bool Delete()
        {
            // File.Delete does not throw for a missing file, so this returns true then; a missing
            // folder raises DirectoryNotFoundException, an IOException, and returns false.
            try { File.Delete(_path); return true; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Only string values count: a number or a boolean at this field gives null.
        /// </summary>
        public static string Text(JsonNode node)
            => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

        /// <summary>
        /// Reads whole Unix seconds: 0 gives 1970-01-01 00:00 UTC, while a string or a fractional
        /// number gives null.
        /// </summary>
        public static DateTimeOffset? Date(JsonNode node)
            => node is JsonValue value && value.TryGetValue<long>(out var seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds) : (DateTimeOffset?)null;
    }

    public sealed class LicenseCacheData
    {
        public string Token { get; set; } = "";
        public DateTimeOffset? LastSuccessfulValidation { get; set; }
        /// <summary>Âncora do relógio monotônico.</summary>
        public DateTimeOffset? LastSeen { get; set; }
    }

    /// <summary>Token da licença deste posto, protegido por DPAPI.</summary>
    public sealed class LicenseCache
    {
        private readonly ProtectedJsonFile _file;

        public LicenseCache(string path, DpapiProtector protector) { _file = new ProtectedJsonFile(path, protector); }

        public static string DefaultPath() => ProtectedJsonFile.DefaultPath("license.dat");

        public LicenseCacheData Load()
        {
            var json = _file.Read();
            // Null means no usable cache, whether the file is missing, unreadable or not an
            // object; a missing token becomes an empty string instead.
            if (json == null) return null;
            return new LicenseCacheData
            {
                Token = ProtectedJsonFile.Text(json["token"]) ?? "",
                LastSuccessfulValidation = ProtectedJsonFile.Date(json["last_successful_validation"]),
                LastSeen = ProtectedJsonFile.Date(json["last_seen"]),
            };
        }

        /// <summary>
        /// Null dates are written as JSON null, which Date reads back as null, so Save and Load
        /// round-trip.
        /// </summary>
        public bool Save(LicenseCacheData data) => _file.Write(new JsonObject
        {
            ["token"] = data.Token ?? "",
            ["last_successful_validation"] = data.LastSuccessfulValidation?.ToUnixTimeSeconds(),
            ["last_seen"] = data.LastSeen?.ToUnixTimeSeconds(),
        });

        public bool Delete() => _file.Delete();
    }

    /// <summary>Ativação provisória só com o Autodesk ID, à espera do serviço de licença.</summary>
    public sealed class PendingAutodesk
    {
        public string UserId { get; set; }
        public DateTimeOffset VerifiedAt { get; set; }
        public DateTimeOffset? LastTry { get; set; }
    }

    public sealed class PendingAutodeskStore
    {
        private readonly ProtectedJsonFile _file;

        public PendingAutodeskStore(string path, DpapiProtector protector) { _file = new ProtectedJsonFile(path, protector); }

        public static string DefaultPath() => ProtectedJsonFile.DefaultPath("pending-autodesk.dat");

        public PendingAutodesk Load()
        {
            var json = _file.Read();
            var verified = json == null ? null : ProtectedJsonFile.Date(json["verified_at"]);
            // The null-conditional access covers the case where Read returned null.
            var user = ProtectedJsonFile.Text(json?["user_id"]);
            // Both verified_at and user_id are required; if either is missing, the whole record
            // counts as no pending activation.
            if (verified == null || string.IsNullOrEmpty(user)) return null;
            // json cannot be null here, because verified is only set when json was read.
            return new PendingAutodesk { UserId = user, VerifiedAt = verified.Value, LastTry = ProtectedJsonFile.Date(json["last_try"]) };
        }

        /// <summary>
        /// VerifiedAt is never null, so verified_at is always written, and Load can read the record
        /// back as long as UserId is not empty.
        /// </summary>
        public bool Save(PendingAutodesk pending) => _file.Write(new JsonObject
        {
            ["user_id"] = pending.UserId,
            ["verified_at"] = pending.VerifiedAt.ToUnixTimeSeconds(),
            ["last_try"] = pending.LastTry?.ToUnixTimeSeconds(),
        });

        public bool Delete() => _file.Delete();
    }
}
