/*
 * Supplies the rules for a diagnostics bundle: which logs to include, how to scrub personal or
 * secret text, and how to name the archive. Logs are kept when at most 14 days old, newest first,
 * up to 40. Redact replaces tokens, license keys, e-mail addresses, 64-digit hex strings and
 * Windows user folder names with bracketed placeholders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelleNor.Core.Diagnostics
{
    public static class DiagnosticsRules
    {
        public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);
        public const int MaxLogs = 40;
        public const long MaxLogBytes = 2 * 1024 * 1024;

        private static readonly Regex LicenseKey = new Regex(
            @"\bFL-[A-Z0-9]{4}(?:-[A-Z0-9]{4}){2,}\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex Email = new Regex(
            @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}",
            RegexOptions.CultureInvariant);

        private static readonly Regex Jws = new Regex(
            @"\beyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b",
            RegexOptions.CultureInvariant);

        private static readonly Regex Hex64 = new Regex(
            @"\b[a-fA-F0-9]{64}\b", RegexOptions.CultureInvariant);

        private static readonly Regex UserPath = new Regex(
            @"(?i)([A-Z]:\\Users\\)([^\\/\r\n""]+)", RegexOptions.CultureInvariant);

        /// <summary>
        /// Each pattern runs on the output of the one before. Null or empty input gives an empty
        /// string.
        /// </summary>
        public static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var value = Jws.Replace(text, "[token]");
            value = LicenseKey.Replace(value, "[license key]");
            // A single fixed address is left in place, matched without regard to case, and every
            // other address becomes [e-mail].
            value = Email.Replace(value, m => m.Value.Equals("support@vendor.example",
                StringComparison.OrdinalIgnoreCase) ? m.Value : "[e-mail]");
            value = Hex64.Replace(value, "[hash]");
            // Keeps the drive and Users folder and hides only the next path segment, so
            // C:\Users\someone\Docs becomes C:\Users\[user]\Docs.
            value = UserPath.Replace(value, "$1[user]");
            return value;
        }

        public static IReadOnlyList<string> SelectLogs(
            IEnumerable<(string Name, DateTimeOffset Written)> logs, DateTimeOffset now)
        {
            // A log stamped later than now has a negative age, so it passes the age filter.
            return logs.Where(l => now - l.Written <= MaxAge)
                .OrderByDescending(l => l.Written)
                .Take(MaxLogs)
                .Select(l => l.Name)
                .ToList();
        }

        /// <summary>
        /// Shows at most the first 12 characters of the subject, or a dash when it is null or
        /// empty.
        /// </summary>
        public static string LicenseReference(string subject)
        {
            return string.IsNullOrEmpty(subject) ? "-"
                : (subject.Length > 12 ? subject.Substring(0, 12) : subject);
        }

        /// <summary>
        /// Stamps the local time to the minute with invariant culture, so digits don't depend on
        /// the machine locale. Two bundles made in the same minute get the same name.
        /// </summary>
        public static string FileName(DateTimeOffset localNow)
        {
            return "TelleNor-Diagnostics-" +
                   localNow.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".zip";
        }
    }
}
