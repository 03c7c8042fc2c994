/*
 * Manages a client account against a backend HTTP API. Login and registration post the credentials
 * with a machine id and keep the returned bearer token in memory. When asked to remember, they
 * also save that token to a DPAPI-encrypted session file, which RestoreSessionAsync later decrypts
 * and checks against the profile endpoint. Authorized calls build their request through
 * CreateAuthorizedRequest from the current _token, so methods that need a session check it first
 * and throw when it is blank. Non-success responses become AccountServiceException through
 * CreateErrorAsync. Remembered username/password pairs live in a second encrypted file that uses
 * extra entropy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Jalnetia.Network.LegendPlatform;

public sealed class AccountService
{
    /// <summary>
    /// Extra entropy used only for the credentials file; the session file is protected with none,
    /// so each file must be unprotected with the same entropy it was written with or Unprotect
    /// throws.
    /// </summary>
    private static readonly byte[] CredentialEntropy = Encoding.UTF8.GetBytes("Jalnetia.Network.Credentials.v1");
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Read once per instance and sent with login, registration and password reset.
    /// </summary>
    private readonly string _machineId = MachineIdProvider.GetMachineId();
    /// <summary>
    /// Both persisted files sit in a Data folder under the application's base directory.
    /// </summary>
    private string DataDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "Data");
    private string SessionFile => Path.Combine(DataDirectory, "account-session.bin");
    private string CredentialsFile => Path.Combine(DataDirectory, "account-credentials.bin");
    /// <summary>
    /// Current bearer token; null or blank means no session, and CreateAuthorizedRequest reads it
    /// at the moment each request is built.
    /// </summary>
    private string? _token;

    /// <summary>
    /// Decrypts the saved session, discards it if the token is blank or the expiry has passed, then
    /// confirms the token with the profile endpoint. Every failing path, including a 401 (null
    /// profile), a null body or any exception, ends with the token cleared and the file deleted.
    /// </summary>
    public async Task<AccountUser?> RestoreSessionAsync()
    {
        if (!File.Exists(SessionFile))
            return null;

        try
        {
            var encrypted = await File.ReadAllBytesAsync(SessionFile);
            var plaintext = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var saved = JsonSerializer.Deserialize<SavedAccountSession>(Encoding.UTF8.GetString(plaintext), _jsonOptions);

            // Uses <= against UtcNow, so a session whose ExpiresAt equals the current instant
            // already counts as expired.
            if (saved is null || string.IsNullOrWhiteSpace(saved.Token) || saved.ExpiresAt <= DateTime.UtcNow)
            {
                ClearSavedSession();
                return null;
            }

            // Must be set before GetProfileAsync, because the authorized request copies _token
            // into its header.
            _token = saved.Token;
            var user = await GetProfileAsync();
            if (user is not null)
                return user;
        }
        catch
        {
            // Treat an unreadable local token as expired. The user can log in again.
        }

        // Reached when the profile came back null or any step above threw.
        _token = null;
        ClearSavedSession();
        return null;
    }

    /// <summary>
    /// Login sends no SMS code; registration reuses the same request shape with one added.
    /// </summary>
    public Task<AccountUser> LoginAsync(string username, string password, bool remember, string? secondaryPassword = null)
        => AuthenticateAsync("api/account/login", username, password, secondaryPassword, remember);

    public Task<AccountUser> RegisterAsync(string username, string password, string secondaryPassword, bool remember, string smsCode)
        => AuthenticateAsync("api/account/register", username, password, secondaryPassword, remember, smsCode);

    /// <summary>
    /// Unauthenticated call; a non-success status is thrown as an AccountServiceException.
    /// </summary>
    public async Task SendRegistrationCodeAsync(string phoneNumber)
    {
        using var response = await BackendApi.Client.PostAsJsonAsync(
            "api/account/sms/send",
            new { phoneNumber },
            _jsonOptions);

        if (!response.IsSuccessStatusCode)
            throw await CreateErrorAsync(response);
    }

    /// <summary>
    /// Sent without a bearer token; the account is identified by username plus secondary password.
    /// On success the local session is dropped, so the old token cannot be restored on the next
    /// start.
    /// </summary>
    public async Task ResetPasswordWithSecondaryAsync(string username, string secondaryPassword, string newPassword)
    {
        using var response = await BackendApi.Client.PutAsJsonAsync(
            "api/account/password/reset",
            new
            {
                username,
                secondaryPassword,
                newPassword,
                machineId = _machineId
            },
            _jsonOptions);

        if (!response.IsSuccessStatusCode)
            throw await CreateErrorAsync(response);

        _token = null;
        ClearSavedSession();
    }

    /// <summary>
    /// Returns the pair only when the username is non-blank and the password non-empty (a
    /// whitespace password still passes). Otherwise, including on decryption or JSON failure, the
    /// file is deleted and null is returned.
    /// </summary>
    public RememberedAccountCredentials? LoadRememberedCredentials()
    {
        if (!File.Exists(CredentialsFile))
            return null;

        try
        {
            var encrypted = File.ReadAllBytes(CredentialsFile);
            var plaintext = ProtectedData.Unprotect(encrypted, CredentialEntropy, DataProtectionScope.CurrentUser);
            var saved = JsonSerializer.Deserialize<RememberedAccountCredentials>(
                Encoding.UTF8.GetString(plaintext), _jsonOptions);

            if (saved is not null && !string.IsNullOrWhiteSpace(saved.Username) && !string.IsNullOrEmpty(saved.Password))
                return saved;
        }
        catch
        {
            // Fall through: unreadable data is discarded below.
        }

        ClearRememberedCredentials();
        return null;
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the target, so a reader never sees a partial
    /// file. If any step throws, the existing credentials file is deleted instead of being left in
    /// place.
    /// </summary>
    public void SaveRememberedCredentials(string username, string password)
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            var json = JsonSerializer.Serialize(new RememberedAccountCredentials
            {
                Username = username,
                Password = password
            }, _jsonOptions);
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), CredentialEntropy, DataProtectionScope.CurrentUser);
            var temp = CredentialsFile + ".tmp";
            File.WriteAllBytes(temp, encrypted);
            File.Move(temp, CredentialsFile, overwrite: true);
        }
        catch
        {
            ClearRememberedCredentials();
        }
    }

    /// <summary>
    /// Deletion errors are swallowed, so callers never see an exception from here.
    /// </summary>
    public void ClearRememberedCredentials()
    {
        try
        {
            if (File.Exists(CredentialsFile))
                File.Delete(CredentialsFile);
        }
        catch { }
    }


    /// <summary>
    /// Server-side logout is attempted only when a token exists, and its response status is
    /// ignored. The local token and session file are cleared either way.
    /// </summary>
    public async Task LogoutAsync()
    {
        if (!string.IsNullOrWhiteSpace(_token))
        {
            try
            {
                using var request = CreateAuthorizedRequest(HttpMethod.Post, "api/account/logout");
                using var _ = await BackendApi.Client.SendAsync(request);
            }
            catch
            {
                // Removing the stored token below is still a successful local logout.
            }
        }

        _token = null;
        ClearSavedSession();
    }

    public Task<AccountUser?> RefreshProfileAsync()
        => GetProfileAsync();

    /// <summary>
    /// bindingId is optional and goes out as null when omitted; a null response body is treated as
    /// invalid data.
    /// </summary>
    public async Task<WalletPurchaseResult> PurchaseWalletAsync(string productKey, Guid? bindingId = null)
    {
        if (string.IsNullOrWhiteSpace(_token))
            throw new AccountServiceException("登录状态已失效，请重新登录");

        using var request = CreateAuthorizedRequest(HttpMethod.Post, "api/account/wallet/purchase");
        request.Content = JsonContent.Create(new { productKey, bindingId }, options: _jsonOptions);
        using var response = await BackendApi.Client.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw await CreateErrorAsync(response);

        return await response.Content.ReadFromJsonAsync<WalletPurchaseResult>(_jsonOptions)
            ?? throw new AccountServiceException("账号服务器返回了无效数据");
    }

    public async Task<CdKeyRedeemResult> RedeemCdKeyAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(_token))
            throw new AccountServiceException("登录状态已失效，请重新登录");

        using var request = CreateAuthorizedRequest(HttpMethod.Post, "api/account/cdkeys/redeem");
        request.Content = JsonContent.Create(new { code }, options: _jsonOptions);
        using var response = await BackendApi.Client.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw await CreateErrorAsync(response);

        return await response.Content.ReadFromJsonAsync<CdKeyRedeemResult>(_jsonOptions)
            ?? throw new AccountServiceException("账号服务器返回了无效数据");
    }

    public async Task<AccountUser> SetFavoriteAsync(Guid gameId, bool favorite)
    {
        if (string.IsNullOrWhiteSpace(_token))
            throw new AccountServiceException("登录状态已失效，请重新登录");

        using var request = CreateAuthorizedRequest(HttpMethod.Put, $"api/account/favorites/{gameId}");
        request.Content = JsonContent.Create(new { favorite }, options: _jsonOptions);
        using var response = await BackendApi.Client.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw await CreateErrorAsync(response);

        return await response.Content.ReadFromJsonAsync<AccountUser>(_jsonOptions)
            ?? throw new AccountServiceException("账号服务器返回了无效数据");
    }

    /// <summary>
    /// Unlike the other authorized calls, a null body yields an empty list instead of an exception.
    /// </summary>
    public async Task<IReadOnlyList<GameBindingInfo>> GetGameBindingsAsync()
    {
        if (string.IsNullOrWhiteSpace(_token))
            throw new AccountServiceException("登录状态已失效，请重新登录");

        using var request = CreateAuthorizedRequest(HttpMethod.Get, "api/account/game-bindings");
        using var response = await BackendApi.Client.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw await CreateErrorAsync(response);

        return await response.Content.ReadFromJsonAsync<List<GameBindingInfo>>(_jsonOptions)
               ?? new List<GameBindingInfo>();
    }

    public async Task<GameTransferRequestResult> RequestGameTransferAsync(Guid bindingId)
    {
        if (string.IsNullOrWhiteSpace(_token))
            throw new AccountServiceException("登录状态已失效，请重新登录");
        // Rejected locally, so no request is sent for an empty id.
        if (bindingId == Guid.Empty)
            throw new AccountServiceException("游戏绑定记录无效");

        // The D format gives the hyphenated 36-character form in the path.
        using var request = CreateAuthorizedRequest(HttpMethod.Post, $"api/account/game-bindings/{bindingId:D}/transfer");
        // Sends an empty JSON object as the body.
        request.Content = JsonContent.Create(new { }, options: _jsonOptions);
        using var response = await BackendApi.Client.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw await CreateErrorAsync(response);

        return await response.Content.ReadFromJsonAsync<GameTransferRequestResult>(_jsonOptions)
               ?? throw new AccountServiceException("账号服务器返回了无效数据");
    }

    /// <summary>
    /// On success the current token and saved session are left as they are.
    /// </summary>
    public async Task ChangePasswordAsync(string currentPassword, string secondaryPassword, string newPassword)
    {
        if (string.IsNullOrWhiteSpace(_token))
            throw new AccountServiceException("登录状态已失效，请重新登录");

        using var request = CreateAuthorizedRequest(HttpMethod.Put, "api/account/password");
        request.Content = JsonContent.Create(new
        {
            currentPassword,
            secondaryPassword,
            newPassword
        }, options: _jsonOptions);

        using var response = await BackendApi.Client.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw await CreateErrorAsync(response);
    }

    /// <summary>
    /// Shared by login and registration. A response is accepted only if it carries a non-blank
    /// token and username. With remember false, any previously saved session file is deleted, so an
    /// older remembered login cannot be restored later.
    /// </summary>
    private async Task<AccountUser> AuthenticateAsync(string path, string username, string password, string? secondaryPassword, bool remember, string? smsCode = null)
    {
        using var response = await BackendApi.Client.PostAsJsonAsync(
            path,
            new
            {
                username,
                password,
                secondaryPassword,
                machineId = _machineId,
                remember,
                smsCode
            },
            _jsonOptions);

        if (!response.IsSuccessStatusCode)
            throw await CreateErrorAsync(response);

        var result = await response.Content.ReadFromJsonAsync<AccountAuthResult>(_jsonOptions)
                     ?? throw new AccountServiceException("账号服务器返回了无效数据");

        if (string.IsNullOrWhiteSpace(result.Token) || string.IsNullOrWhiteSpace(result.User.Username))
            throw new AccountServiceException("账号服务器返回了无效数据");

        // The token is kept in memory whatever remember says; remember only controls whether it is
        // written to disk.
        _token = result.Token;
        if (remember)
            await SaveSessionAsync(result.Token, result.ExpiresAt);
        else
            ClearSavedSession();
        return result.User;
    }

    /// <summary>
    /// A 401 returns null instead of throwing, which lets RestoreSessionAsync treat it as an
    /// expired token. Other failures throw, and a success body can still deserialize to null.
    /// </summary>
    private async Task<AccountUser?> GetProfileAsync()
    {
        using var request = CreateAuthorizedRequest(HttpMethod.Get, "api/account/me");
        using var response = await BackendApi.Client.SendAsync(request);

        if (response.StatusCode == HttpStatusCode.Unauthorized)
            return null;

        if (!response.IsSuccessStatusCode)
            throw await CreateErrorAsync(response);

        return await response.Content.ReadFromJsonAsync<AccountUser>(_jsonOptions);
    }

    /// <summary>
    /// With a null _token the Authorization header carries the Bearer scheme with no parameter; the
    /// public callers check _token before reaching here.
    /// </summary>
    private HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string path)
    {
        return new HttpRequestMessage(method, path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _token) }
        };
    }

    /// <summary>
    /// Uses CurrentUser scope, so only the same Windows user can decrypt the file.
    /// </summary>
    private async Task SaveSessionAsync(string token, DateTime expiresAt)
    {
        Directory.CreateDirectory(DataDirectory);
        var session = new SavedAccountSession { Token = token, ExpiresAt = expiresAt };
        var json = JsonSerializer.Serialize(session, _jsonOptions);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);

        // Never expose a half-written token to another process.
        string temp = SessionFile + ".tmp";
        await File.WriteAllBytesAsync(temp, encrypted);
        File.Move(temp, SessionFile, overwrite: true);
    }

    /// <summary>
    /// Unlike ClearRememberedCredentials, this lets file errors propagate to the caller.
    /// </summary>
    private void ClearSavedSession()
    {
        if (File.Exists(SessionFile))
            File.Delete(SessionFile);
    }

    /// <summary>
    /// Prefers the server's Error text and Code when Error is non-blank. Otherwise, including on an
    /// unreadable body, it falls back to a fixed message per status; for example, a 502 produces
    /// the generic message ending in （502）.
    /// </summary>
    private static async Task<AccountServiceException> CreateErrorAsync(HttpResponseMessage response)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<AccountApiError>();
            if (!string.IsNullOrWhiteSpace(error?.Error))
                return new AccountServiceException(error.Error, error.Code);
        }
        catch
        {
            // Ignore invalid error bodies and produce a stable user-facing message below.
        }

        return new AccountServiceException(response.StatusCode switch
        {
            HttpStatusCode.TooManyRequests => "操作过于频繁，请稍后再试",
            HttpStatusCode.ServiceUnavailable => "账号服务暂时不可用",
            _ => $"账号服务请求失败（{(int)response.StatusCode}）"
        });
    }
}

/// <summary>
/// Carries an optional machine-readable code from the server alongside the message.
/// </summary>
public sealed class AccountServiceException : Exception
{
    public AccountServiceException(string message, string? code = null) : base(message)
    {
        Code = code;
    }

    public string? Code { get; }
}

public sealed class AccountUser
{
    public Guid Id { get; set; }
    public int NumericId { get; set; }
    public string Username { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime LastLoginAt { get; set; }
    public decimal TotalSpent { get; set; }
    public decimal WalletBalance { get; set; }
    public decimal GiftWalletBalance { get; set; }
    /// <summary>
    /// Computed, not stored: a wallet of 30 with a gift wallet of 5 gives 35.
    /// </summary>
    public decimal TotalWalletBalance => WalletBalance + GiftWalletBalance;
    public bool IsMonthlyMember { get; set; }
    public string MonthlyTier { get; set; } = "none";
    public DateTime? MonthlyExpiresAt { get; set; }
    public string UserTypeName { get; set; } = "普通用户";
    public AccountMembershipBenefits Benefits { get; set; } = new();
    public List<Guid> FavoriteGameIds { get; set; } = new();
}

public sealed class WalletPurchaseResult
{
    public string ProductKey { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal ChargedAmount { get; set; }
    public decimal WalletBalance { get; set; }
    public decimal GiftWalletBalance { get; set; }
    public decimal TotalWalletBalance { get; set; }
    public decimal ChargedFromGift { get; set; }
    public decimal ChargedFromNormal { get; set; }
    public AccountUser User { get; set; } = new();
    public string Message { get; set; } = string.Empty;
}

public sealed class CdKeyRedeemResult
{
    public string Kind { get; set; } = string.Empty;
    public string KindName { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty;
    public string TierName { get; set; } = string.Empty;
    public int Days { get; set; }
    public decimal CreditedAmount { get; set; }
    public decimal GiftCreditedAmount { get; set; }
    public AccountUser User { get; set; } = new();
}

public sealed class AccountMembershipBenefits
{
    public int InitialCurrency { get; set; }
    public int ExperienceMultiplierPercent { get; set; }
    public int InitialDropRatePercent { get; set; }
    public int ExtraCorpseChancePercent { get; set; }
    public int CutChancePercent { get; set; }
    public int ExecuteThresholdPercent { get; set; }
    /// <summary>
    /// Defaults to 1 when the JSON omits it; the other benefit fields default to 0.
    /// </summary>
    public int CurrencyTriggerPercent { get; set; } = 1;
}

public sealed class GameBindingInfo
{
    public Guid Id { get; set; }
    public string GameKey { get; set; } = string.Empty;
    public string GameDisplayName { get; set; } = string.Empty;
    public string GameAccountMasked { get; set; } = string.Empty;
    public string PrimaryCharacter { get; set; } = string.Empty;
    public DateTime BoundAt { get; set; }
    public string? TransferStatus { get; set; }
    public DateTime? TransferRequestedAt { get; set; }
    public string? TransferMessage { get; set; }
}

public sealed class GameTransferRequestResult
{
    public Guid RequestId { get; set; }
    public Guid BindingId { get; set; }
    public string GameKey { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Message { get; set; }
    public DateTime RequestedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}

internal sealed class AccountAuthResult
{
    public string Token { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public AccountUser User { get; set; } = new();
}

/// <summary>
/// Plain shape that is serialized, encrypted and written as the session file.
/// </summary>
internal sealed class SavedAccountSession
{
    public string Token { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

/// <summary>
/// Plaintext shape of the remembered credentials before encryption.
/// </summary>
public sealed class RememberedAccountCredentials
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

internal sealed class AccountApiError
{
    public string? Code { get; set; }
    public string Error { get; set; } = string.Empty;
}
