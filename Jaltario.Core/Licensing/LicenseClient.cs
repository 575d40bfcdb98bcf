using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Jaltario.Core.Licensing;

/// <summary>
/// Activation + periodic renewal + encrypted backup upload/download.
/// Server calls are best-effort: a network failure never locks a running
/// desktop — it only means the cached token keeps counting down.
/// </summary>
public class LicenseClient
{
    private readonly ILicenseStore _store;
    private readonly HttpClient _http;
    private readonly string _product;
    private readonly string _deviceId;
    private readonly string _version;
    private readonly string _publicKeyPem;

    private LicenseState _state;

    /// <summary>
    /// The stored state is loaded once here; every later change goes through _state and is written
    /// back with _store.Save.
    /// </summary>
    public LicenseClient(ILicenseStore store, HttpClient http,
        string product, string deviceId, string version, string publicKeyPem)
    {
        _store = store;
        _http = http;
        _product = product;
        _deviceId = deviceId;
        _version = version;
        _publicKeyPem = publicKeyPem;
        _state = _store.Load();
    }

    public LicenseState State => _state;
    /// <summary>
    /// Both the key and a token must be present; a key saved without a token still counts as not
    /// activated.
    /// </summary>
    public bool IsActivated => _state.ActivationKey.Length > 0 && _state.Token.Length > 0;

    /// <summary>Human-readable reason for the last failed server call.</summary>
    public string? LastError { get; private set; }

    /// <summary>Current status, using the device's trusted clock.</summary>
    public LicenseEvaluation Evaluate(DateTime? nowUtc = null)
    {
        // A server rejection overrides the token's own dates, so a token with valid signature and
        // dates still reports Rejected until a later renewal succeeds.
        if (_state.RejectedByServer)
        {
            var tokenPayload = LicenseCodec.Verify(_state.Token, _publicKeyPem);
            return new LicenseEvaluation(LicenseStatus.Rejected, tokenPayload, 0);
        }

        // Verify returns null for a missing or forged token, and that null is passed on to
        // LicenseRules.Evaluate.
        var payload = LicenseCodec.Verify(_state.Token, _publicKeyPem);
        return LicenseRules.Evaluate(payload, _product, _deviceId,
            nowUtc ?? TrustedNow, _state.LastSeenUtc);
    }

    /// <summary>
    /// Device's estimate of server UTC. Seeded by RenewAsync and advanced by
    /// Touch(); the DateTime.UtcNow fallback only matters before the first
    /// server contact ever happens.
    /// </summary>
    public DateTime TrustedNow => DateTime.UtcNow.AddSeconds(_state.ClockOffsetSeconds);

    /// <summary>Advance the offline clock; call once per app-start day.</summary>
    public void Touch(DateTime? nowUtc = null)
    {
        var now = nowUtc ?? TrustedNow;
        // The offline clock only moves forward, so setting the device clock back cannot regain
        // offline days.
        if (now <= _state.LastSeenUtc)
        {
            return;
        }

        _state.LastSeenUtc = now;
        _store.Save(_state);
    }

    /// <summary>Re-point an activated install at a moved/renamed server URL.</summary>
    public void ReplaceServer(string oldUrl, string newUrl)
    {
        // Only the install still pointing at oldUrl is moved, compared case-insensitively, so a
        // repeated call changes nothing.
        if (!string.Equals(_state.ServerUrl, oldUrl, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _state.ServerUrl = newUrl;
        _store.Save(_state);
    }

    /// <summary>First activation: exchange the activation key for a token.</summary>
    public async Task<bool> ActivateAsync(string serverUrl, string activationKey,
        CancellationToken ct = default)
    {
        // The URL is normalised without a trailing slash because paths are joined with a leading
        // "/".
        serverUrl = serverUrl.Trim().TrimEnd('/');
        // The key is stored upper-cased, so the same key typed in any case derives the same backup
        // password.
        activationKey = activationKey.Trim().ToUpperInvariant();

        var (outcome, token) = await PostAsync(serverUrl, "api/v1/activate", activationKey, ct);
        // Both Rejected and Offline leave the existing state untouched, so a failed activation
        // never discards a working one.
        if (outcome != RenewOutcome.Renewed)
        {
            return false;
        }

        // A fresh state clears any old token, offset and rejection flag, but keeps LastBackupUtc.
        _state = new LicenseState
        {
            ActivationKey = activationKey,
            ServerUrl = serverUrl,
            LastBackupUtc = _state.LastBackupUtc,
        };
        AcceptToken(token!);
        return true;
    }

    /// <summary>Best-effort renewal. Also escapes a stale kill-switch.</summary>
    public async Task<RenewOutcome> RenewAsync(CancellationToken ct = default)
    {
        // With no key there is nothing to renew; this is reported as Offline so no kill-switch is
        // set.
        if (_state.ActivationKey.Length == 0)
        {
            return RenewOutcome.Offline;
        }

        var (outcome, token) = await PostAsync(_state.ServerUrl, "api/v1/renew",
            _state.ActivationKey, ct);

        switch (outcome)
        {
            case RenewOutcome.Renewed:
                AcceptToken(token!);
                break;
            // Only a decisive server "no" sets the flag; Offline leaves the state as it is and the
            // token keeps counting down.
            case RenewOutcome.Rejected:
                _state.RejectedByServer = true;
                _store.Save(_state);
                break;
        }

        return outcome;
    }

    private void AcceptToken(string token)
    {
        // PostAsync has already verified this token with the same key, so payload is not null
        // here.
        var payload = LicenseCodec.Verify(token, _publicKeyPem);
        _state.Token = token;
        _state.RejectedByServer = false;
        // IssuedAt was signed by the server a moment ago, so the gap to the
        // local clock is the device's clock error. Untouched on Offline —
        // the estimate stays whatever it was, which is all we have.
        _state.ClockOffsetSeconds = (payload!.IssuedAt - DateTime.UtcNow).TotalSeconds;
        // Resetting to IssuedAt lets a server-signed time replace an earlier LastSeenUtc, even one
        // that is later.
        _state.LastSeenUtc = payload.IssuedAt;
        _store.Save(_state);
    }

    /// <summary>Local backup-file password, derived from our secret.</summary>
    public string BackupPassword() =>
        Convert.ToHexString(HKDF.DeriveKey(HashAlgorithmName.SHA256,
            System.Text.Encoding.UTF8.GetBytes(_state.ActivationKey), 32,
            System.Text.Encoding.UTF8.GetBytes("jaltario-backup-v1"),
            System.Text.Encoding.UTF8.GetBytes(_product)));

    /// <summary>Upload the already-encrypted backup file to the server.</summary>
    public async Task<bool> UploadBackupAsync(string backupFilePath,
        CancellationToken ct = default)
    {
        LastError = null;
        try
        {
            await using var file = File.OpenRead(backupFilePath);
            using var content = new StreamContent(file);
            content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

            using var request = new HttpRequestMessage(HttpMethod.Post,
                _state.ServerUrl + "/api/v1/backup")
            { Content = content };
            AddAuth(request);

            // The file stream is read during SendAsync, so it must stay open until the response
            // arrives.
            using var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                LastError = $"رفض السيرفر النسخة الاحتياطية ({(int)response.StatusCode}).";
                return false;
            }

            // LastBackupUtc is only updated after the server accepts the upload.
            _state.LastBackupUtc = DateTime.UtcNow;
            _store.Save(_state);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or IOException or InvalidOperationException)
        {
            LastError = "تعذر رفع النسخة الاحتياطية. تحقق من الإنترنت.";
            return false;
        }
    }

    /// <summary>
    /// Download the latest server backup — the portable-install restore path.
    /// The caller still restores through the normal file-restore flow, which
    /// supplies the backup password exactly as for a manually chosen file.
    /// </summary>
    public async Task<bool> DownloadLatestBackupAsync(string targetPath,
        CancellationToken ct = default)
    {
        LastError = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                _state.ServerUrl + "/api/v1/backup/latest");
            AddAuth(request);

            // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
            // backup in memory.
            using var response = await _http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, ct);

            if (!response.IsSuccessStatusCode)
            {
                LastError = response.StatusCode == System.Net.HttpStatusCode.NotFound
                    ? "لا توجد نسخة احتياطية على السيرفر."
                    : $"تعذر تنزيل النسخة ({(int)response.StatusCode}).";
                return false;
            }

            // The body goes to a side file that replaces the target only once complete, so an
            // error response or a broken download never overwrites an existing file.
            var partial = targetPath + ".part";
            await using (var target = File.Create(partial))
                await response.Content.CopyToAsync(target, ct);
            File.Move(partial, targetPath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or IOException or InvalidOperationException)
        {
            LastError = "تعذر تنزيل النسخة الاحتياطية. تحقق من الإنترنت.";
            return false;
        }
    }

    private void AddAuth(HttpRequestMessage request)
    {
        request.Headers.Add("X-Jaltario-Key", _state.ActivationKey);
        request.Headers.Add("X-Jaltario-Device", _deviceId);
    }

    private async Task<(RenewOutcome, string?)> PostAsync(string serverUrl, string path,
        string key, CancellationToken ct)
    {
        LastError = null;
        try
        {
            using var response = await _http.PostAsJsonAsync(
                serverUrl + "/" + path,
                new ActivateRequest(key, _deviceId, _product, _version), ct);

            var body = await response.Content.ReadFromJsonAsync<LicenseResponse>(ct);
            // A token counts only if it verifies with the public key; an unsigned "ok" is treated
            // as unreachable.
            if (body is not null && body.Ok && body.Token is not null
                && LicenseCodec.Verify(body.Token, _publicKeyPem) is not null)
            {
                return (RenewOutcome.Renewed, body.Token);
            }

            // Only a parsed body that says Ok=false counts as rejection; a null body falls through
            // to Offline.
            if (body is not null && !body.Ok)
            {
                // A decisive "no" — the server knows the key/device isn't good.
                LastError = body.Error ?? "رفض السيرفر الطلب.";
                return (RenewOutcome.Rejected, null);
            }

            // Unparseable / empty / wrong-signature reply — e.g. some ISP DNS
            // block pages answer with HTTP 200 HTML. That is "unreachable",
            // never grounds for a kill-switch.
            LastError = "رد غير متوقع من السيرفر.";
            return (RenewOutcome.Offline, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or System.Text.Json.JsonException or InvalidOperationException
            or UriFormatException)
        {
            LastError = "تعذر الاتصال بالسيرفر. تحقق من الإنترنت.";
            return (RenewOutcome.Offline, null);
        }
    }
}
