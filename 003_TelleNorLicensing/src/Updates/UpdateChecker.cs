using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelleNor.Licensing.Updates
{
    /// <summary>
    /// Estado das checagens de update em arquivo local (<c>update.json</c>): última checagem,
    /// release comprovada e último aviso mostrado.
    /// </summary>
    public sealed class UpdateStateStore
    {
        private readonly string _path;
        public UpdateStateStore(string path) { _path = path; }

        /// <summary>Padrão: <c>%LOCALAPPDATA%\TelleNor\Updates\update.json</c>.</summary>
        public static string DefaultPath()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "TelleNor", "Updates", "update.json");

        public UpdateState Load()
        {
            try
            {
                if (!File.Exists(_path)) return new UpdateState();
                using var document = JsonDocument.Parse(File.ReadAllText(_path, System.Text.Encoding.UTF8));
                var root = document.RootElement;
                var state = new UpdateState();
                // Seconds since the Unix epoch; values out of range raise
                // ArgumentOutOfRangeException and the whole state falls back to empty.
                if (root.TryGetProperty("last_check", out var last) && last.ValueKind == JsonValueKind.Number)
                    state.LastCheck = DateTimeOffset.FromUnixTimeSeconds(last.GetInt64());
                if (root.TryGetProperty("release", out var rel) && rel.ValueKind == JsonValueKind.String)
                    state.ReleaseJson = rel.GetString();
                if (root.TryGetProperty("notice_shown_for", out var shown)
                    && shown.ValueKind == JsonValueKind.String)
                    state.NoticeShownFor = shown.GetString();
                return state;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is JsonException || ex is ArgumentOutOfRangeException)
            {
                return new UpdateState();
            }
        }

        /// <summary>Salva (criando a pasta) via arquivo temporário. Falha de disco → false, sem efeito.</summary>
        public bool Save(UpdateState state)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                var document = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["last_check"] = state.LastCheck?.ToUnixTimeSeconds(),
                    ["release"] = state.ReleaseJson,
                    ["notice_shown_for"] = state.NoticeShownFor,
                };
                var json = JsonSerializer.Serialize(document);
                // Written to a temp file and then moved, so a failed write leaves the previous
                // file intact; between Delete and Move there is a short window with no file.
                var temp = _path + ".tmp";
                File.WriteAllText(temp, json, new System.Text.UTF8Encoding(false));
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(temp, _path);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>
    /// Checagem de updates em background: busca o manifesto no máximo uma vez por dia e
    /// guarda a release válida no estado. Falha de rede/timeout só registra a checagem.
    /// </summary>
    public sealed class UpdateChecker
    {
        private readonly HttpClient _http;
        private readonly UpdateStateStore _store;
        private readonly Func<DateTimeOffset> _now;

        public UpdateChecker(HttpClient http, UpdateStateStore store, Func<DateTimeOffset> now = null)
        {
            _http = http;
            _store = store;
            _now = now ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Busca o manifesto se a checagem for devida. Retorna true quando a checagem foi
        /// feita; false quando não era devida ou falhou (a tentativa conta como checagem).
        /// </summary>
        public async Task<bool> CheckIfDueAsync(CancellationToken cancel = default)
        {
            try
            {
                var state = _store.Load();
                var now = _now();
                if (!UpdatePolicy.ShouldCheck(state.LastCheck, now)) return false;

                // LastCheck is updated even when the response fails or is invalid, so an unstable
                // server is not queried again within 24h.
                state.LastCheck = now;
                using (var response = await _http.GetAsync("v1/version", cancel).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // Só guarda manifesto válido e de tamanho razoável.
                        if (content.Length <= 16384 && UpdatePolicy.ParseRelease(content) != null)
                            state.ReleaseJson = content;
                    }
                }
                _store.Save(state);
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException
                || ex is OperationCanceledException || ex is IOException
                || ex is InvalidOperationException || ex is UnauthorizedAccessException)
            {
                // falha de rede → só registra a checagem
                try { var state = _store.Load(); state.LastCheck = _now(); _store.Save(state); }
                catch (IOException) { }
                return false;
            }
        }
    }
}
