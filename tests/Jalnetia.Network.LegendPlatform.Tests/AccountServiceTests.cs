/*
 * Exercises the client's AccountService end to end against the shared test backend, which each
 * test class starts in InitializeAsync. Every test first registers its own account through
 * RegisterAsync. That helper asks the service to send a code, reads the issued code straight from
 * TestBackend.Store, and registers with it. The store is also used directly to set up state the
 * client cannot create, such as wallet credit, CD keys and game bindings, and to inspect
 * server-side sessions. The assertions check returned values and the server's refusal messages as
 * they surface through AccountServiceException.
 */
namespace Jalnetia.Network.LegendPlatform.Tests;

/// <summary>
/// The client's AccountService against the backend stand-in; remember stays false because DPAPI
/// is Windows only.
/// </summary>
public class AccountServiceTests : IAsyncLifetime
{
    private const string Password = "secret-1";
    private const string SecondaryPassword = "second-1";
    /// <summary>
    /// Random start in [10,000,000, 80,000,000); RegisterAsync increments it atomically, so each
    /// registration in a run gets its own number even when tests run in parallel, and it stays
    /// eight digits long.
    /// </summary>
    private static int _nextPhone = Random.Shared.Next(10_000_000, 80_000_000);

    public Task InitializeAsync() => TestBackend.StartAsync();

    /// <summary>
    /// Nothing is stopped here, so the backend started in InitializeAsync keeps running after the
    /// test.
    /// </summary>
    public Task DisposeAsync() => Task.CompletedTask;

    private static async Task<(AccountService Service, AccountUser User)> RegisterAsync()
    {
        var service = new AccountService();
        // Example: if the counter was 12,345,678, this gives "13912345679", an eleven-digit
        // number.
        var phone = "139" + Interlocked.Increment(ref _nextPhone);
        await service.SendRegistrationCodeAsync(phone);
        var code = TestBackend.Store.IssuedSmsCode(phone)!;
        var user = await service.RegisterAsync(phone, Password, SecondaryPassword, remember: false, code);
        return (service, user);
    }

    [Fact]
    public async Task RegisterWithIssuedCodeThenLogIn()
    {
        var (_, registered) = await RegisterAsync();

        // A fresh AccountService instance shows that login works without the session of the
        // instance that registered.
        var user = await new AccountService().LoginAsync(registered.Username, Password, remember: false, SecondaryPassword);

        Assert.Equal(registered.Id, user.Id);
        Assert.Equal("普通用户", user.UserTypeName);
    }

    [Fact]
    public async Task RefusalsShowTheServerMessage()
    {
        var (service, user) = await RegisterAsync();

        var wrongPassword = await Assert.ThrowsAsync<AccountServiceException>(
            () => new AccountService().LoginAsync(user.Username, "wrong-password", remember: false));
        Assert.Equal("账号或密码错误", wrongPassword.Message);
        Assert.Equal("invalid_credentials", wrongPassword.Code);

        var wrongCode = await Assert.ThrowsAsync<AccountServiceException>(
            () => new AccountService().RegisterAsync("13700000000", Password, SecondaryPassword, false, "000000"));
        Assert.Equal("验证码错误或已过期", wrongCode.Message);

        // Guid.Empty gets its own message, distinct from the not-found message checked in
        // TransferredBindingIsPendingThenGone.
        var emptyId = await Assert.ThrowsAsync<AccountServiceException>(() => service.RequestGameTransferAsync(Guid.Empty));
        Assert.Equal("游戏绑定记录无效", emptyId.Message);
    }

    [Fact]
    public async Task ResetWithSecondaryPasswordReplacesThePassword()
    {
        var (_, user) = await RegisterAsync();
        var service = new AccountService();

        // The wrong secondary password must fail and leave the password as it was before the right
        // one replaces it.
        await Assert.ThrowsAsync<AccountServiceException>(
            () => service.ResetPasswordWithSecondaryAsync(user.Username, "wrong-second", "new-secret"));
        await service.ResetPasswordWithSecondaryAsync(user.Username, SecondaryPassword, "new-secret");

        await Assert.ThrowsAsync<AccountServiceException>(() => service.LoginAsync(user.Username, Password, false));
        Assert.Equal(user.Id, (await service.LoginAsync(user.Username, "new-secret", false)).Id);
    }

    [Fact]
    public async Task ChangePasswordEndsOtherSessionsAndTheOldPassword()
    {
        var (service, user) = await RegisterAsync();
        // The second instance logs in to get its own token, which the password change should end.
        var otherDevice = new AccountService();
        await otherDevice.LoginAsync(user.Username, Password, false);

        await service.ChangePasswordAsync(Password, SecondaryPassword, "changed-1");

        await Assert.ThrowsAsync<AccountServiceException>(() => new AccountService().LoginAsync(user.Username, Password, false));
        await new AccountService().LoginAsync(user.Username, "changed-1", false);
        // The instance that changed the password keeps a working session.
        Assert.NotNull(await service.RefreshProfileAsync());
        // The ended token gets a 401 without an error body, so the status code shows.
        var ended = await Assert.ThrowsAsync<AccountServiceException>(() => otherDevice.GetGameBindingsAsync());
        Assert.Equal("账号服务请求失败（401）", ended.Message);
        // RefreshProfileAsync gives null instead of throwing once the session has ended.
        Assert.Null(await otherDevice.RefreshProfileAsync());
    }

    [Fact]
    public async Task LogoutEndsTheTokenOnTheServer()
    {
        var (service, user) = await RegisterAsync();
        // HasSession looks at the server's session table, not at the client.
        Assert.True(TestBackend.Store.HasSession(user.Username));

        await service.LogoutAsync();

        Assert.False(TestBackend.Store.HasSession(user.Username));
        Assert.Null(await service.RefreshProfileAsync());
        // After logout the refusal carries the re-login message, not the bare 401 status text seen
        // in ChangePasswordEndsOtherSessionsAndTheOldPassword.
        var refused = await Assert.ThrowsAsync<AccountServiceException>(() => service.PurchaseWalletAsync("premium-monthly"));
        Assert.Equal("登录状态已失效，请重新登录", refused.Message);
    }

    [Fact]
    public async Task PurchaseNeedsBalanceAndChangesMembership()
    {
        var (service, user) = await RegisterAsync();

        // A new account has no balance, so the first purchase must fail.
        var unpaid = await Assert.ThrowsAsync<AccountServiceException>(() => service.PurchaseWalletAsync("premium-monthly"));
        Assert.Equal("余额不足，请先充值", unpaid.Message);

        // The 100 goes to the wallet and the 5 counts only toward the total. The 88 charge leaves
        // 100 − 88 = 12 in the wallet and 12 + 5 = 17 in total.
        TestBackend.Store.CreditWallet(user.Username, 100m, 5m);
        var result = await service.PurchaseWalletAsync("premium-monthly");

        Assert.Equal(88m, result.ChargedAmount);
        Assert.Equal(12m, result.WalletBalance);
        Assert.Equal(17m, result.User.TotalWalletBalance);
        Assert.True(result.User.IsMonthlyMember);
        Assert.Equal("premium", result.User.MonthlyTier);
        Assert.Equal(1000, result.User.Benefits.InitialCurrency);
        Assert.True(result.User.MonthlyExpiresAt > DateTime.UtcNow.AddDays(29));
    }

    [Fact]
    public async Task SingleVersionPurchaseNeedsOneOfTheUsersBindings()
    {
        var (service, user) = await RegisterAsync();
        TestBackend.Store.CreditWallet(user.Username, 50m);

        // A random binding id that the user does not own is refused.
        var noBinding = await Assert.ThrowsAsync<AccountServiceException>(() => service.PurchaseWalletAsync("single-premium", Guid.NewGuid()));
        Assert.Equal("请选择已绑定的游戏版本", noBinding.Message);

        var bindingId = TestBackend.Store.AddGameBinding(user.Username, "xiangrui-fugu", "祥瑞复古", "player01", "战士");
        // The wallet falls from 50 to 30, so this product costs 20, and it grants no monthly
        // membership.
        var result = await service.PurchaseWalletAsync("single-premium", bindingId);
        Assert.Equal(30m, result.User.WalletBalance);
        Assert.False(result.User.IsMonthlyMember);
    }

    [Fact]
    public async Task CdKeyOnlyRedeemsAKeyThatExistsOnce()
    {
        var (service, _) = await RegisterAsync();
        // "TEST" followed by 12 upper-case hex digits from a new Guid, so the key is unique to
        // this test.
        var code = "TEST" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();

        // The key is not yet in the store, so redeeming fails.
        await Assert.ThrowsAsync<AccountServiceException>(() => service.RedeemCdKeyAsync(code));

        // On a new account the first amount is credited and the total becomes 30 + 5 = 35.
        TestBackend.Store.AddCdKey(code, 30m, 5m);
        var result = await service.RedeemCdKeyAsync(code);
        Assert.Equal(30m, result.CreditedAmount);
        Assert.Equal(35m, result.User.TotalWalletBalance);

        // A used key gets the same message as a key that does not exist.
        var reused = await Assert.ThrowsAsync<AccountServiceException>(() => service.RedeemCdKeyAsync(code));
        Assert.Equal("CDKEY 不存在或已被使用", reused.Message);
    }

    [Fact]
    public async Task FavouritesAreAddedAndRemoved()
    {
        var (service, _) = await RegisterAsync();
        var gameId = Guid.NewGuid();

        // Setting true gives a list with just this id, and setting false empties it again.
        Assert.Equal([gameId], (await service.SetFavoriteAsync(gameId, true)).FavoriteGameIds);
        Assert.Empty((await service.SetFavoriteAsync(gameId, false)).FavoriteGameIds);
    }

    [Fact]
    public async Task TransferredBindingIsPendingThenGone()
    {
        var (service, user) = await RegisterAsync();
        Assert.Empty(await service.GetGameBindingsAsync());
        var bindingId = TestBackend.Store.AddGameBinding(user.Username, "dameng-chenmo", "大梦沉默", "player02", "法师");

        var binding = Assert.Single(await service.GetGameBindingsAsync());
        Assert.Equal(bindingId, binding.Id);
        // The game account is returned masked: "player02" comes back as "pl***02".
        Assert.Equal("pl***02", binding.GameAccountMasked);

        var transfer = await service.RequestGameTransferAsync(bindingId);
        Assert.Equal("pending", transfer.Status);
        Assert.Equal(bindingId, transfer.BindingId);

        // Once a transfer is requested, the binding leaves the list and a second request finds no
        // record.
        Assert.Empty(await service.GetGameBindingsAsync());
        var gone = await Assert.ThrowsAsync<AccountServiceException>(() => service.RequestGameTransferAsync(bindingId));
        Assert.Equal("游戏绑定记录不存在", gone.Message);
    }
}
