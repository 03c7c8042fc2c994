// Stand-in for the platform's account, wallet, catalog and update server: in memory, for local
// runs and tests only. Billing answers unpaid: balances start at 0 and no CDKEY or game binding
// exists until a caller of this class (a test) adds one.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Jalnetia.Network.LegendPlatform.Backend;

public sealed class BackendError(int status, string? code, string? message) : Exception(message)
{
    public int Status { get; } = status;
    public string? Code { get; } = code;
    public string? Error { get; } = message;

    /// <summary>
    /// A 401 without a body, as the client expects for a missing or ended token.
    /// </summary>
    public static BackendError Unauthorized() => new(401, null, null);
}

public sealed class BackendStore
{
    private static readonly TimeSpan SmsCodeLifetime = TimeSpan.FromMinutes(5);
    private static readonly Dictionary<string, (string Name, decimal Price, string Tier, bool SingleVersion)> Products = new()
    {
        ["premium-monthly"] = ("尊享月卡（30天）", 88m, "premium", false),
        ["top-monthly"] = ("顶赞月卡（30天）", 288m, "top", false),
        ["single-premium"] = ("单版本尊享权益", 20m, "premium", true),
        ["single-top"] = ("单版本顶赞权益", 200m, "top", true)
    };
    private static readonly Dictionary<string, object> Benefits = new()
    {
        ["none"] = Benefit(0, 1, 0, 0, 0, 0, 0),
        ["premium"] = Benefit(1000, 5, 100, 100, 15, 2, 0),
        ["top"] = Benefit(20000, 10, 300, 500, 30, 5, 10)
    };

    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Code, DateTime ExpiresAt)> _smsCodes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (decimal Credit, decimal GiftCredit)> _cdKeys = new(StringComparer.OrdinalIgnoreCase);
    private int _nextNumericId = 1;

    public BackendStore(JsonObject catalog, JsonObject update)
    {
        Catalog = catalog;
        Update = update;
    }

    /// <summary>
    /// Served as is by GET api/client/catalog and GET api/client/update.
    /// </summary>
    public JsonObject Catalog { get; set; }
    public JsonObject Update { get; set; }

    public static BackendStore FromSeedFile(string path)
    {
        var seed = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        return new BackendStore(seed["catalog"]!.AsObject(), seed["update"]!.AsObject());
    }

    public void SendSmsCode(string? phoneNumber)
    {
        var phone = phoneNumber?.Trim() ?? string.Empty;
        if (!Regex.IsMatch(phone, @"^1\d{10}$"))
            throw new BackendError(400, "invalid_phone", "请输入正确的手机号");
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_gate)
        {
            if (_accounts.ContainsKey(phone))
                throw new BackendError(409, "phone_registered", "该手机号已注册");
            _smsCodes[phone] = (code, DateTime.UtcNow + SmsCodeLifetime);
        }
        Console.WriteLine($"短信验证码 {phone}: {code}");
    }

    /// <summary>
    /// The code last sent to the number, as a person reads it from the console.
    /// </summary>
    public string? IssuedSmsCode(string phoneNumber)
    {
        lock (_gate)
            return _smsCodes.TryGetValue(phoneNumber, out var sms) ? sms.Code : null;
    }

    public object Register(string? username, string? password, string? secondaryPassword, string? smsCode, bool remember)
    {
        var phone = username?.Trim() ?? string.Empty;
        lock (_gate)
        {
            if (!_smsCodes.TryGetValue(phone, out var sms) || sms.Code != smsCode?.Trim() || sms.ExpiresAt <= DateTime.UtcNow)
                throw new BackendError(400, "invalid_sms_code", "验证码错误或已过期");
            if (_accounts.ContainsKey(phone))
                throw new BackendError(409, "phone_registered", "该手机号已注册");
            CheckPasswords(password, secondaryPassword);

            _smsCodes.Remove(phone);
            var now = DateTime.UtcNow;
            var account = new Account
            {
                NumericId = _nextNumericId++,
                Username = phone,
                PasswordHash = Hash(password!),
                SecondaryPasswordHash = Hash(secondaryPassword!),
                CreatedAt = now
            };
            _accounts[phone] = account;
            return SignIn(account, remember);
        }
    }

    /// <summary>
    /// The secondary password is checked only when one is sent.
    /// </summary>
    public object Login(string? username, string? password, string? secondaryPassword, bool remember)
    {
        lock (_gate)
        {
            if (!_accounts.TryGetValue(username?.Trim() ?? string.Empty, out var account)
                || !Matches(password, account.PasswordHash)
                || (!string.IsNullOrEmpty(secondaryPassword) && !Matches(secondaryPassword, account.SecondaryPasswordHash)))
                throw new BackendError(400, "invalid_credentials", "账号或密码错误");
            return SignIn(account, remember);
        }
    }

    public void ResetPassword(string? username, string? secondaryPassword, string? newPassword)
    {
        lock (_gate)
        {
            if (!_accounts.TryGetValue(username?.Trim() ?? string.Empty, out var account)
                || !Matches(secondaryPassword, account.SecondaryPasswordHash))
                throw new BackendError(400, "invalid_secondary_password", "账号或二级密码错误");
            CheckPasswords(newPassword, secondaryPassword);
            account.PasswordHash = Hash(newPassword!);
            EndSessions(account, keepToken: null);
        }
    }

    public void Logout(string? token)
    {
        lock (_gate)
            _sessions.Remove(token ?? string.Empty);
    }

    public object Me(string? token)
    {
        lock (_gate)
            return ToUser(Authenticate(token));
    }

    /// <summary>
    /// Every other session of the user ends; the one that made the change stays.
    /// </summary>
    public void ChangePassword(string? token, string? currentPassword, string? secondaryPassword, string? newPassword)
    {
        lock (_gate)
        {
            var account = Authenticate(token);
            if (!Matches(currentPassword, account.PasswordHash) || !Matches(secondaryPassword, account.SecondaryPasswordHash))
                throw new BackendError(400, "invalid_password", "当前密码或二级密码错误");
            CheckPasswords(newPassword, secondaryPassword);
            account.PasswordHash = Hash(newPassword!);
            EndSessions(account, keepToken: token);
        }
    }

    public object SetFavorite(string? token, Guid gameId, bool favorite)
    {
        lock (_gate)
        {
            var account = Authenticate(token);
            if (favorite)
                account.Favorites.Add(gameId);
            else
                account.Favorites.Remove(gameId);
            return ToUser(account);
        }
    }

    /// <summary>
    /// Charged from the normal balance only. A monthly card gives 30 days of its tier, counted
    /// on from the current expiry when the same tier is still running; a single-version product
    /// needs one of the user's bindings.
    /// </summary>
    public object Purchase(string? token, string? productKey, Guid? bindingId)
    {
        lock (_gate)
        {
            var account = Authenticate(token);
            if (!Products.TryGetValue(productKey ?? string.Empty, out var product))
                throw new BackendError(400, "unknown_product", "商品不存在");
            var binding = account.Bindings.Find(item => item.Id == bindingId);
            if (product.SingleVersion && binding is null)
                throw new BackendError(400, "binding_required", "请选择已绑定的游戏版本");
            if (account.WalletBalance < product.Price)
                throw new BackendError(400, "insufficient_balance", "余额不足，请先充值");

            account.WalletBalance -= product.Price;
            account.TotalSpent += product.Price;
            if (product.SingleVersion)
            {
                binding!.SingleVersionTier = product.Tier;
            }
            else
            {
                var now = DateTime.UtcNow;
                var from = account.MonthlyTier == product.Tier && account.MonthlyExpiresAt > now ? account.MonthlyExpiresAt.Value : now;
                account.MonthlyTier = product.Tier;
                account.MonthlyExpiresAt = from.AddDays(30);
            }

            return new
            {
                productKey,
                productName = product.Name,
                chargedAmount = product.Price,
                walletBalance = account.WalletBalance,
                giftWalletBalance = account.GiftWalletBalance,
                totalWalletBalance = account.WalletBalance + account.GiftWalletBalance,
                chargedFromGift = 0m,
                chargedFromNormal = product.Price,
                user = ToUser(account),
                message = "购买成功：" + product.Name
            };
        }
    }

    public object RedeemCdKey(string? token, string? code)
    {
        lock (_gate)
        {
            var account = Authenticate(token);
            var key = code?.Trim() ?? string.Empty;
            if (!_cdKeys.Remove(key, out var credit))
                throw new BackendError(400, "invalid_cdkey", "CDKEY 不存在或已被使用");
            account.WalletBalance += credit.Credit;
            account.GiftWalletBalance += credit.GiftCredit;
            return new
            {
                kind = "wallet",
                kindName = "余额",
                tier = "none",
                tierName = "余额充值",
                days = 0,
                creditedAmount = credit.Credit,
                giftCreditedAmount = credit.GiftCredit,
                user = ToUser(account)
            };
        }
    }

    /// <summary>
    /// A transfer requested earlier completes on this read: the old game account is banned and
    /// its binding is gone.
    /// </summary>
    public object GameBindings(string? token)
    {
        lock (_gate)
        {
            var account = Authenticate(token);
            account.Bindings.RemoveAll(binding => binding.TransferStatus == "pending");
            return account.Bindings.ToList();
        }
    }

    public object RequestTransfer(string? token, Guid bindingId)
    {
        lock (_gate)
        {
            var binding = Authenticate(token).Bindings.Find(item => item.Id == bindingId)
                ?? throw new BackendError(404, "binding_not_found", "游戏绑定记录不存在");
            if (binding.TransferStatus == "pending")
                throw new BackendError(409, "transfer_pending", "转区申请正在处理");
            binding.TransferStatus = "pending";
            binding.TransferRequestedAt = DateTime.UtcNow;
            return new
            {
                requestId = Guid.NewGuid(),
                bindingId,
                gameKey = binding.GameKey,
                status = "pending",
                message = "已提交转区申请，正在永久封禁旧游戏账号",
                requestedAt = binding.TransferRequestedAt,
                completedAt = (DateTime?)null
            };
        }
    }

    /// <summary>
    /// Billing: only a test's own call credits a balance.
    /// </summary>
    public void CreditWallet(string username, decimal amount, decimal giftAmount = 0)
    {
        lock (_gate)
        {
            var account = _accounts[username];
            account.WalletBalance += amount;
            account.GiftWalletBalance += giftAmount;
        }
    }

    public void AddCdKey(string code, decimal credit, decimal giftCredit = 0)
    {
        lock (_gate)
            _cdKeys[code] = (credit, giftCredit);
    }

    /// <summary>
    /// Bindings come from the game server, which is not here; a test adds them.
    /// </summary>
    public Guid AddGameBinding(string username, string gameKey, string gameDisplayName, string gameAccount, string primaryCharacter)
    {
        var binding = new GameBinding
        {
            GameKey = gameKey,
            GameDisplayName = gameDisplayName,
            GameAccountMasked = gameAccount.Length > 4 ? gameAccount[..2] + "***" + gameAccount[^2..] : "***",
            PrimaryCharacter = primaryCharacter,
            BoundAt = DateTime.UtcNow
        };
        lock (_gate)
            _accounts[username].Bindings.Add(binding);
        return binding.Id;
    }

    public bool HasSession(string username)
    {
        lock (_gate)
            return _sessions.Values.Any(session => session.Account.Username == username && session.ExpiresAt > DateTime.UtcNow);
    }

    private object SignIn(Account account, bool remember)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var session = new Session(account, DateTime.UtcNow.AddDays(remember ? 30 : 1));
        _sessions[token] = session;
        account.LastLoginAt = DateTime.UtcNow;
        return new { token, expiresAt = session.ExpiresAt, user = ToUser(account) };
    }

    private Account Authenticate(string? token)
    {
        if (token is null || !_sessions.TryGetValue(token, out var session))
            throw BackendError.Unauthorized();
        if (session.ExpiresAt <= DateTime.UtcNow)
        {
            _sessions.Remove(token);
            throw BackendError.Unauthorized();
        }
        return session.Account;
    }

    private void EndSessions(Account account, string? keepToken)
    {
        foreach (var token in _sessions.Where(pair => pair.Value.Account == account && pair.Key != keepToken).Select(pair => pair.Key).ToList())
            _sessions.Remove(token);
    }

    private static void CheckPasswords(string? password, string? secondaryPassword)
    {
        if (password is null || password.Length is < 6 or > 64)
            throw new BackendError(400, "invalid_password", "密码长度需要为 6 至 64 位");
        if (secondaryPassword is null || secondaryPassword.Length is < 6 or > 32)
            throw new BackendError(400, "invalid_secondary_password", "二级密码长度需要为 6 至 32 位");
    }

    private static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToHexString(salt) + ":" + Convert.ToHexString(SHA256.HashData([.. salt, .. Encoding.UTF8.GetBytes(password)]));
    }

    private static bool Matches(string? password, string stored)
    {
        var salt = Convert.FromHexString(stored[..stored.IndexOf(':')]);
        var hash = SHA256.HashData([.. salt, .. Encoding.UTF8.GetBytes(password ?? string.Empty)]);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(stored[(stored.IndexOf(':') + 1)..]));
    }

    private static object ToUser(Account account)
    {
        var isMember = account.MonthlyTier != "none" && account.MonthlyExpiresAt > DateTime.UtcNow;
        var tier = isMember ? account.MonthlyTier : "none";
        return new
        {
            id = account.Id,
            numericId = account.NumericId,
            username = account.Username,
            createdAt = account.CreatedAt,
            lastLoginAt = account.LastLoginAt,
            totalSpent = account.TotalSpent,
            walletBalance = account.WalletBalance,
            giftWalletBalance = account.GiftWalletBalance,
            isMonthlyMember = isMember,
            monthlyTier = tier,
            monthlyExpiresAt = isMember ? account.MonthlyExpiresAt : null,
            userTypeName = tier switch { "premium" => "尊享月卡用户", "top" => "顶赞月卡用户", _ => "普通用户" },
            benefits = Benefits[tier],
            favoriteGameIds = account.Favorites.ToList()
        };
    }

    private static object Benefit(int currency, int trigger, int experience, int dropRate, int corpse, int cut, int execute) => new
    {
        initialCurrency = currency,
        currencyTriggerPercent = trigger,
        experienceMultiplierPercent = experience,
        initialDropRatePercent = dropRate,
        extraCorpseChancePercent = corpse,
        cutChancePercent = cut,
        executeThresholdPercent = execute
    };

    private sealed class Account
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int NumericId { get; init; }
        public string Username { get; init; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        public string SecondaryPasswordHash { get; init; } = string.Empty;
        public DateTime CreatedAt { get; init; }
        public DateTime LastLoginAt { get; set; }
        public decimal TotalSpent { get; set; }
        public decimal WalletBalance { get; set; }
        public decimal GiftWalletBalance { get; set; }
        public string MonthlyTier { get; set; } = "none";
        public DateTime? MonthlyExpiresAt { get; set; }
        public HashSet<Guid> Favorites { get; } = [];
        public List<GameBinding> Bindings { get; } = [];
    }

    private sealed class GameBinding
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string GameKey { get; init; } = string.Empty;
        public string GameDisplayName { get; init; } = string.Empty;
        public string GameAccountMasked { get; init; } = string.Empty;
        public string PrimaryCharacter { get; init; } = string.Empty;
        public DateTime BoundAt { get; init; }
        public string? TransferStatus { get; set; }
        public DateTime? TransferRequestedAt { get; set; }
        public string? SingleVersionTier { get; set; }
    }

    private sealed record Session(Account Account, DateTime ExpiresAt);
}
