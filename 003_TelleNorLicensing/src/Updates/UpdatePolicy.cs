using System;
using System.Collections.Generic;
using System.Text.Json;
using TelleNor.Licensing.Policy;
using TelleNor.Licensing.Tokens;
using static TelleNor.Licensing.JsonFields;

namespace TelleNor.Licensing.Updates
{
    /// <summary>
    /// Release descrita no manifesto de versão (JSON): <c>version</c>, <c>date</c>
    /// (<c>yyyy-MM-dd</c>), links e notas por idioma.
    /// </summary>
    public sealed class ReleaseInfo
    {
        /// <summary>Data de release (<c>date</c>, <c>yyyy-MM-dd</c>).</summary>
        public DateTimeOffset? Date { get; set; }
        public Version Version { get; set; } = new Version(0, 0, 0);
        /// <summary>Texto original da versão no manifesto.</summary>
        public string VersionText { get; set; } = "0.0.0";
        public string DownloadUrl { get; set; }
        public string AppStoreUrl { get; set; }
        public string RenewUrl { get; set; }
        public string ManageUrl { get; set; }
        /// <summary>Notas, uma por idioma, curtas.</summary>
        public IReadOnlyDictionary<string, string> Notes { get; set; } =
            new Dictionary<string, string>();
    }

    public sealed class UpdateNotice
    {
        public UpdateKind Kind { get; set; }
        public ReleaseInfo Release { get; set; }
        /// <summary>Link do botão: download ou renovação (host checado).</summary>
        public string Link { get; set; }
        public bool ToAppStore { get; set; }
        /// <summary>Data até quando há atualizações cobertas (quando é renovação).</summary>
        public DateTimeOffset? UpdatesEnded { get; set; }
        public bool Available => Kind != UpdateKind.None;
        public static readonly UpdateNotice None = new UpdateNotice();
    }

    /// <summary>Estado local: última checagem e último release comprovado.</summary>
    public sealed class UpdateState
    {
        public DateTimeOffset? LastCheck { get; set; }
        public string ReleaseJson { get; set; }
        /// <summary>
        /// Última versão mostrada ao usuário. Evita repetir o mesmo aviso, mas não esconde
        /// o aviso de outra release.
        /// </summary>
        public string NoticeShownFor { get; set; }
    }

    /// <summary>
    /// Política offline de atualização: a rede só fornece o manifesto; o que mostrar é
    /// decidido aqui a partir da versão instalada, da release e dos dados da licença.
    /// </summary>
    public static class UpdatePolicy
    {
        /// <summary>No máximo uma checagem por dia.</summary>
        public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
        /// <summary>Hosts aceitos nos links dos botões (defesa em profundidade).</summary>
        private static readonly HashSet<string> Hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "vendor.example", "www.vendor.example", "apps.autodesk.com",
            "polar.sh", "buy.polar.sh", "sandbox.polar.sh",
        };

        public const string DefaultRenewUrl = "https://buy.polar.sh/polar_cl_CHECKOUT_LINK_PLACEHOLDER";
        public const string DefaultManageUrl = "https://polar.sh/vendor-org/portal";

        public static IReadOnlyCollection<string> AllowedHosts => Hosts;

        /// <summary>
        /// O link só passa com HTTPS e host permitido. Qualquer outro → null
        /// (o aplicativo fica sem botão).
        /// </summary>
        public static string SafeLink(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
            if (uri.Scheme != Uri.UriSchemeHttps) return null;
            // AbsoluteUri returns the normalised form, not the original text; the host is compared
            // without regard to case.
            return Hosts.Contains(uri.Host) ? uri.AbsoluteUri : null;
        }

        /// <summary>
        /// Manifesto → candidato. Campos: <c>version</c>, <c>date</c>, <c>url</c>,
        /// <c>appstore_url</c>, <c>renew_url</c>, <c>manage_url</c> e <c>notes</c> por idioma.
        /// JSON ruim ou sem versão → null.
        /// </summary>
        public static ReleaseInfo ParseRelease(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;

                // Only a string version is accepted; numeric or missing values make the whole
                // manifest invalid.
                var version = ParseVersion(Text(root, "version"));
                if (version == null) return null;

                var release = new ReleaseInfo
                {
                    Version = version,
                    VersionText = Text(root, "version").Trim(),
                    // Link fora da lista de hosts vira null; a release continua válida.
                    DownloadUrl = SafeLink(Text(root, "url")),
                    AppStoreUrl = SafeLink(Text(root, "appstore_url")),
                    RenewUrl = SafeLink(Text(root, "renew_url")),
                    ManageUrl = SafeLink(Text(root, "manage_url")),
                };
                // Data opcional; formato inválido deixa Date vazio.
                if (DateTimeOffset.TryParseExact(Text(root, "date"), "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal
                        | System.Globalization.DateTimeStyles.AdjustToUniversal, out var date))
                    release.Date = date;

                var notes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (root.TryGetProperty("notes", out var notesNode)
                    && notesNode.ValueKind == JsonValueKind.Object)
                {
                    foreach (var item in notesNode.EnumerateObject())
                    {
                        if (item.Value.ValueKind == JsonValueKind.String)
                            notes[item.Name] = Shorten(item.Value.GetString() ?? "", 400);
                    }
                }
                release.Notes = notes;
                return release;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>Versão aceita "0.2.1", "0.2.1+painel" ou "0.2.1-beta.1": compara só major.minor.patch.</summary>
        public static Version ParseVersion(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var clean = text.Trim();
            // Cuts at the first '+', '-' or space: "0.2.1-beta.1" becomes "0.2.1".
            var cut = clean.IndexOfAny(new[] { '+', '-', ' ' });
            if (cut >= 0) clean = clean.Substring(0, cut);
            if (!Version.TryParse(clean, out var version)) return null;
            // A missing patch gives Build -1; it is normalised to 0, so "1.2" equals "1.2.0".
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
        }

        /// <summary>
        /// Nota no idioma da cultura (es, pt-br ou en); senão a nota em inglês; senão vazio.
        /// </summary>
        public static string NotesFor(ReleaseInfo release, System.Globalization.CultureInfo culture)
        {
            var code = culture.Name.ToLowerInvariant();
            // Any "pt" culture, including pt-PT, uses the "pt-br" note.
            var key = code.StartsWith("es", StringComparison.Ordinal) ? "es"
                : code.StartsWith("pt", StringComparison.Ordinal) ? "pt-br" : "en";
            if (release.Notes.TryGetValue(key, out var text)) return text;
            if (release.Notes.TryGetValue("en", out text)) return text;
            return "";
        }

        /// <summary>
        /// Avalia se há atualização para este usuário:
        /// <list type="bullet">
        ///   <item>Sem release mais nova que a instalada: nenhum aviso.</item>
        ///   <item>Canal Autodesk: botão para a App Store.</item>
        ///   <item>Perpétua com release posterior a <c>updates_until</c>: aviso de renovação
        ///   (link do manifesto ou o padrão).</item>
        ///   <item>Demais casos: aviso de download.</item>
        /// </list>
        /// </summary>
        public static UpdateNotice Evaluate(Version installed, ReleaseInfo release, TokenClaims claims)
        {
            // Only a strictly newer major.minor.patch triggers a notice; a pre-release of the same
            // number does not.
            if (release == null || release.Version <= installed) return UpdateNotice.None;

            var fromAutodesk = claims != null && claims.Channel == "autodesk";
            // Renewal is needed only when both dates are present; a release without a date always
            // becomes a plain download notice.
            if (claims != null && claims.Plan == "perpetual"
                && claims.UpdatesUntil.HasValue
                && release.Date.HasValue && release.Date.Value > claims.UpdatesUntil.Value)
            {
                return new UpdateNotice
                {
                    Kind = UpdateKind.RenewalBlocked,
                    Release = release,
                    UpdatesEnded = claims.UpdatesUntil,
                    ToAppStore = fromAutodesk,
                    Link = fromAutodesk ? release.AppStoreUrl : (release.RenewUrl ?? DefaultRenewUrl),
                };
            }

            return new UpdateNotice
            {
                Kind = UpdateKind.Download,
                Release = release,
                ToAppStore = fromAutodesk,
                Link = fromAutodesk ? release.AppStoreUrl : release.DownloadUrl,
            };
        }

        /// <summary>Mostra o aviso? Só uma vez por versão.</summary>
        public static bool ShouldShowNotice(UpdateNotice notice, UpdateState state)
            => notice.Available && notice.Release != null
               && !string.Equals(state.NoticeShownFor, notice.Release.VersionText, StringComparison.Ordinal);

        /// <summary>Link do portal de gestão da assinatura (fora do canal Autodesk).</summary>
        public static string ManageLink(ReleaseInfo release, TokenClaims claims)
        {
            if (claims == null || !LicensePlans.IsSubscription(claims.Plan)) return null;
            if (claims.Channel == "autodesk") return null;
            return release?.ManageUrl ?? DefaultManageUrl;
        }

        /// <remarks>
        /// Checa se nunca checou, se já passou o intervalo ou se a última checagem está
        /// no futuro (relógio atrasado).
        /// </remarks>
        public static bool ShouldCheck(DateTimeOffset? lastCheck, DateTimeOffset now)
            => lastCheck == null || now - lastCheck.Value >= CheckInterval || lastCheck.Value > now + TimeSpan.FromMinutes(5);

        private static string Shorten(string text, int max)
            => text.Length <= max ? text : text.Substring(0, max).TrimEnd() + "…";
    }
}
