/*
 * Wallet page that shows the user's balances and monthly tier, sells wallet products, redeems
 * CDKEYs and passes the self-service recharge URL to subscribers. Each successful purchase or
 * redemption replaces _user with the account returned by AccountService. It then redraws the
 * balance and membership text and raises AccountUpdated. Products whose key starts with single-
 * need a bound game version. LoadSingleVersionTargetsAsync fills in those versions on Loaded,
 * keeping the selector and both single-version buttons disabled until at least one binding
 * arrives.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Jalnetia.Network.LegendPlatform
{
    public partial class WalletView : UserControl
    {
        /// <summary>
        /// BindingId is sent with single-version purchases; DisplayName appears in the selector and
        /// the purchase confirmation.
        /// </summary>
        private sealed record SingleVersionOption(Guid BindingId, string DisplayName);

        private readonly AccountService _accountService;
        private readonly string _selfServiceUrl;
        private AccountUser _user;
        /// <summary>
        /// Stops re-entry, since pressing Enter calls the click handler even while a redemption is
        /// pending.
        /// </summary>
        private bool _cdKeyBusy;

        public event Action<AccountUser> AccountUpdated;
        public event Action<string> SelfServiceRechargeRequested;

        public WalletView(AccountUser user, AccountService accountService, string selfServiceUrl)
        {
            InitializeComponent();
            _user = user;
            _accountService = accountService;
            // A null URL becomes an empty string, so subscribers never receive null.
            _selfServiceUrl = selfServiceUrl?.Trim() ?? string.Empty;
            UpdateBalance();
            UpdateMembershipSummary();
            // Bindings are fetched on Loaded, which can fire again if the control is re-added,
            // refetching them.
            Loaded += WalletView_Loaded;
        }

        private async void WalletView_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadSingleVersionTargetsAsync();
        }

        private async void Purchase_Click(object sender, RoutedEventArgs e)
        {
            // The product key comes from the clicked button's Tag, so this one handler serves
            // every purchase button.
            if (sender is not Button button || button.Tag is not string productKey)
            {
                return;
            }
            Guid? bindingId = null;
            SingleVersionOption? selectedVersion = null;
            // Only single-version keys need a selected binding; monthly cards send a null binding
            // Id.
            if (productKey.StartsWith("single-", StringComparison.Ordinal))
            {
                if (SingleVersionSelector.SelectedItem is not SingleVersionOption option)
                {
                    StatusText.Text = "请先选择需要充值的游戏版本";
                    PlatformDialog.Show("请先选择需要充值的游戏版本", "星海钱包", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                selectedVersion = option;
                bindingId = option.BindingId;
            }
            // Declining returns before any button is disabled or request sent.
            if (!ConfirmPurchase(productKey, selectedVersion))
            {
                return;
            }

            // Only the clicked button is disabled during the request; finally re-enables it
            // whatever the outcome.
            button.IsEnabled = false;
            StatusText.Text = "正在处理购买...";
            try
            {
                var result = await _accountService.PurchaseWalletAsync(productKey, bindingId);
                _user = result.User;
                UpdateBalance();
                UpdateMembershipSummary();
                AccountUpdated?.Invoke(_user);
                // Shows the total and its normal and gift parts, each to two decimals.
                StatusText.Text = $"{result.Message}，总余额 ￥{result.TotalWalletBalance:0.00}（正常 ￥{result.WalletBalance:0.00} + 赠送 ￥{result.GiftWalletBalance:0.00}）";
            }
            catch (AccountServiceException ex)
            {
                StatusText.Text = ex.Message;
                PlatformDialog.Show(ex.Message, "星海钱包", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any other exception, network errors included, gets a generic status and a
                // warning dialog carrying its message.
                StatusText.Text = "购买请求失败";
                PlatformDialog.Show("购买请求失败：\n" + ex.Message, "星海钱包", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private async System.Threading.Tasks.Task LoadSingleVersionTargetsAsync()
        {
            SingleVersionSelector.IsEnabled = false;
            SinglePremiumPurchaseButton.IsEnabled = false;
            SingleTopPurchaseButton.IsEnabled = false;
            try
            {
                var bindings = await _accountService.GetGameBindingsAsync();
                // Sorted by game display name, then by game key for ties; each option's text joins
                // the display name and the masked account.
                var options = bindings
                    .OrderBy(item => item.GameDisplayName)
                    .ThenBy(item => item.GameKey)
                    .Select(item => new SingleVersionOption(item.Id, item.GameDisplayName + " · " + item.GameAccountMasked))
                    .ToList();
                SingleVersionSelector.ItemsSource = options;
                // With no bindings the selector and buttons stay disabled, and the status points
                // the user to binding an account.
                if (options.Count == 0)
                {
                    SingleVersionStatusText.Text = "请先在个人中心绑定游戏账号。";
                    return;
                }
                // Preselecting the first entry gives single-version purchases a target without
                // another click.
                SingleVersionSelector.SelectedIndex = 0;
                SingleVersionSelector.IsEnabled = true;
                SinglePremiumPurchaseButton.IsEnabled = true;
                SingleTopPurchaseButton.IsEnabled = true;
                SingleVersionStatusText.Text = "单版本权益只作用于所选游戏版本，不增加月卡时长。";
            }
            catch (AccountServiceException ex)
            {
                // On either failure the selector and buttons keep the disabled state set at the
                // start of this method.
                SingleVersionStatusText.Text = ex.Message;
            }
            catch (Exception)
            {
                SingleVersionStatusText.Text = "已绑定游戏版本读取失败，请稍后重试。";
            }
        }

        private void SelfServiceRecharge_Click(object sender, RoutedEventArgs e)
        {
            ConfirmAndOpenSelfService();
        }

        private async void RedeemCdKey_Click(object sender, RoutedEventArgs e)
        {
            if (_cdKeyBusy)
            {
                return;
            }
            // Trimmed first, so surrounding whitespace is neither sent nor counted as input.
            var code = CdKeyInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                ShowCdKeyStatus("请输入CDKEY", true);
                return;
            }
            // The dialog shows only the masked code.
            var confirm = PlatformDialog.Show(
                "即将兑换 CDKEY：" + MaskCdKey(code) + "\n兑换结果会立即写入当前账号，确定继续吗？",
                "确认CDKEY兑换",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK)
            {
                return;
            }

            // The busy flag and disabled controls are set only after confirmation; finally clears
            // them on every outcome.
            _cdKeyBusy = true;
            CdKeyInput.IsEnabled = false;
            RedeemCdKeyButton.IsEnabled = false;
            RedeemCdKeyButton.Content = "兑换中...";
            try
            {
                var result = await _accountService.RedeemCdKeyAsync(code);
                _user = result.User;
                UpdateBalance();
                UpdateMembershipSummary();
                AccountUpdated?.Invoke(_user);
                // The input is cleared only on success, so a rejected code can be corrected and
                // sent again.
                CdKeyInput.Clear();
                ShowCdKeyStatus(
                    $"兑换成功：{result.TierName}，正常到账 ￥{result.CreditedAmount:0.00}，赠送到账 ￥{result.GiftCreditedAmount:0.00}",
                    false);
            }
            catch (AccountServiceException ex)
            {
                ShowCdKeyStatus(ex.Message, true);
            }
            catch (HttpRequestException)
            {
                // Only service, HTTP and timeout errors are turned into status text here.
                ShowCdKeyStatus("连接账号服务器失败，请稍后重试", true);
            }
            catch (TaskCanceledException)
            {
                ShowCdKeyStatus("账号服务器响应超时，请稍后重试", true);
            }
            finally
            {
                _cdKeyBusy = false;
                CdKeyInput.IsEnabled = true;
                RedeemCdKeyButton.IsEnabled = true;
                RedeemCdKeyButton.Content = "立即兑换";
            }
        }

        private void CdKeyInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }
            // KeyEventArgs derives from RoutedEventArgs, so the click handler can take it;
            // _cdKeyBusy blocks a second request.
            RedeemCdKey_Click(sender, e);
            e.Handled = true;
        }

        private void ShowCdKeyStatus(string message, bool isError)
        {
            CdKeyStatusText.Text = message;
            // A new brush is created on each call; error and success messages get different fixed
            // colours.
            CdKeyStatusText.Foreground = isError
                ? new SolidColorBrush(Color.FromRgb(255, 138, 148))
                : new SolidColorBrush(Color.FromRgb(231, 200, 116));
        }

        private bool ConfirmPurchase(string productKey, SingleVersionOption selectedVersion)
        {
            // Names and amounts feed only the confirmation text; the charge itself is made by
            // PurchaseWalletAsync. An unknown key gets a generic name and 0, which hides the
            // amount line.
            var (name, payAmount) = productKey switch
            {
                "premium-monthly" => ("尊享月卡（30天）", 88m),
                "top-monthly" => ("顶赞月卡（30天）", 288m),
                "single-premium" => ("单版本尊享权益", 20m),
                "single-top" => ("单版本顶赞权益", 200m),
                _ => ("钱包商品", 0m)
            };
            var versionSuffix = selectedVersion is null ? string.Empty : "\n充值版本：" + selectedVersion.DisplayName;
            // The 0.## format drops zero decimals, so 88m shows as 88.
            var amountSuffix = payAmount > 0 ? $"\n支付金额：￥{payAmount:0.##}（仅使用正常余额）" : string.Empty;
            var result = PlatformDialog.Show(
                name + versionSuffix + amountSuffix + "\n确定继续购买吗？",
                "确认购买",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);
            return result == MessageBoxResult.OK;
        }

        private void ConfirmAndOpenSelfService()
        {
            var result = PlatformDialog.Show(
                "即将打开自助发卡网页。\n确定继续吗？",
                "打开自助发卡",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);
            if (result != MessageBoxResult.OK)
            {
                return;
            }
            // The URL is only handed to subscribers; this control does not open it.
            SelfServiceRechargeRequested?.Invoke(_selfServiceUrl);
        }

        private static string MaskCdKey(string code)
        {
            // Codes longer than 8 characters keep their first and last four characters, so
            // ABCD1234WXYZ becomes ABCD****WXYZ; codes of 8 or fewer are shown whole.
            return code.Length > 8 ? code[..4] + "****" + code[^4..] : code;
        }

        private void UpdateBalance()
        {
            BalanceText.Text = $"￥{_user.TotalWalletBalance:0.00}";
            NormalBalanceText.Text = $"正常余额 ￥{_user.WalletBalance:0.00}";
            GiftBalanceText.Text = $"赠送余额 ￥{_user.GiftWalletBalance:0.00}";
        }

        private void UpdateMembershipSummary()
        {
            // A null tier falls to the default case. A known tier counts only while
            // IsMonthlyMember is true, so a user with tier top but no current membership shows as
            // an ordinary user.
            var displayTier = _user.MonthlyTier?.Trim().ToLowerInvariant() switch
            {
                "top" when _user.IsMonthlyMember => "顶赞月卡用户",
                "premium" when _user.IsMonthlyMember => "尊享月卡用户",
                _ => "普通用户"
            };
            CurrentMembershipText.Text = displayTier;
            // The colour follows the prefix of the chosen text, so it always matches the tier
            // mapping above.
            CurrentMembershipText.Foreground = displayTier.StartsWith("顶赞", StringComparison.Ordinal)
                ? new SolidColorBrush(Color.FromRgb(231, 200, 116))
                : displayTier.StartsWith("尊享", StringComparison.Ordinal)
                    ? new SolidColorBrush(Color.FromRgb(116, 185, 255))
                    : new SolidColorBrush(Color.FromRgb(240, 228, 195));
            // Expiry is converted to local time and shown only for a current member with a date;
            // otherwise the no-card message appears.
            MembershipExpiryText.Text = _user.IsMonthlyMember && _user.MonthlyExpiresAt.HasValue
                ? $"有效至 {_user.MonthlyExpiresAt.Value.ToLocalTime():yyyy-MM-dd HH:mm}"
                : "未开通月卡";
        }
    }
}
