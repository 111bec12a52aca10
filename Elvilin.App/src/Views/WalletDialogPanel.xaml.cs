/*
 * Shows the user's wallet in a dialog: the balance figures, pending settlements and paged
 * transaction history, plus actions to settle, transfer, recharge and withdraw. ReloadAsync first
 * refreshes the balance through the download manager, then fetches the pending breakdown and the
 * first transaction page in parallel, and turns each into display rows through the nested records.
 * A single busy flag keeps actions from overlapping: each handler sets it, leaves early if it is
 * already set, and clears it in a finally block. Recharge and withdraw swap the main panel for an
 * embedded web page, and that page's events decide when the page closes and whether the wallet
 * reloads afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Elvilin.App.Config;
using Elvilin.Core;
using Elvilin.Core.Api;
using Elvilin.Core.BrowserProxy;
using Elvilin.Core.Download;
using Elvilin.Core.Network;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace Elvilin.App.Views;

/// <summary>
/// Wallet dialog page content.
/// Uses WebTabPage for recharge/withdraw.
/// </summary>
public sealed partial class WalletDialogPanel : UserControl
{
    private readonly DownloadManager _downloadManager;
    private readonly MagServiceClient _client;
    private readonly MacConfig _config;
    private readonly AppData _appData;
    private readonly DispatcherQueue _dispatcher;
    private readonly WalletDisplayProjection _walletProjection;
    /// <summary>
    /// Tracks whether the Changed handler is attached, so repeated Loaded events never attach it
    /// twice.
    /// </summary>
    private bool _projectionSubscribed;
    /// <summary>
    /// Busy flag shared by every action; while true, reloads, settle, transfer and load-more all
    /// return without doing anything.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set by qualifying web page events and read when the web sheet closes, to decide whether the
    /// wallet needs a refresh.
    /// </summary>
    private bool _webShouldReload;
    /// <summary>
    /// Number of the last transaction page appended to the list; page 1 is loaded by every reset.
    /// </summary>
    private int _txPage = 1;
    private const int TxPageSize = 30;
    /// <summary>
    /// Total transaction count reported by the server, compared against the loaded row count to
    /// show or hide the load-more button.
    /// </summary>
    private long _txTotal;
    private readonly List<WalletTransactionRow> _txRows = new();

    public WalletDialogPanel()
    {
        InitializeComponent();
        _downloadManager = App.Services.GetRequiredService<DownloadManager>();
        _client = App.Services.GetRequiredService<MagServiceClient>();
        _config = App.Services.GetRequiredService<MacConfig>();
        _appData = App.Services.GetRequiredService<AppData>();
        _dispatcher = DispatcherQueue;
        _walletProjection = App.Services.GetRequiredService<WalletDisplayProjection>();

        // Loaded can fire each time the control enters the visual tree, so every appearance
        // subscribes if needed and reloads the wallet.
        Loaded += async (_, _) =>
        {
            if (!_projectionSubscribed)
            {
                _walletProjection.Changed += WalletProjection_Changed;
                _projectionSubscribed = true;
            }
            await ReloadAsync();
        };
        // Detaching on Unloaded keeps the shared projection from holding a reference to a panel
        // that is no longer shown.
        Unloaded += (_, _) =>
        {
            if (_projectionSubscribed)
            {
                _walletProjection.Changed -= WalletProjection_Changed;
                _projectionSubscribed = false;
            }
        };
    }

    /// <summary>
    /// Raised only after a reload finishes successfully, so listeners see refreshed data.
    /// </summary>
    public event EventHandler? WalletChanged;

    /// <summary>
    /// The snapshot argument is not used; rendering is queued on the panel's dispatcher and reads
    /// the current figures from the download manager instead.
    /// </summary>
    private void WalletProjection_Changed(WalletDisplaySnapshot snapshot)
    {
        _dispatcher.TryEnqueue(RenderBalance);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async void Settle_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        try
        {
            SetBusy(true, "正在结算 pending...");
            var result = await _client.WalletSettleAsync();
            // A null result means the settle call failed; the busy flag is still cleared by the
            // finally block.
            if (result is null)
            {
                StatusText.Text = "结算失败，请检查服务端或登录状态。";
                return;
            }
            StatusText.Text = $"已结算 {result.SettledEdges} 条 pending，余额 {Coin(result.WalletBalance)}";
            // The reload returns at once while this operation still holds the busy flag.
            SetBusy(false);
            await ReloadAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Recharge_Click(object sender, RoutedEventArgs e)
    {
        await ShowWalletWebSheetAsync("充值", "rechargeUrl", "recharge", "wallet");
    }

    private async void Withdraw_Click(object sender, RoutedEventArgs e)
    {
        await ShowWalletWebSheetAsync("提现", "withdrawUrl", "withdraw", "wallet");
    }

    private async void Transfer_Click(object sender, RoutedEventArgs e)
    {
        // The guard runs before the dialog opens, so a transfer cannot start while a reload or
        // another action is in progress.
        if (_loading) return;

        var toUserBox = new TextBox { PlaceholderText = "收款方 user_id" };
        var amountBox = new TextBox
        {
            PlaceholderText = "0.00",
            InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.Number) } }
        };
        var noteBox = new TextBox { PlaceholderText = "备注（可选）" };
        var panel = new StackPanel { Spacing = 10, MinWidth = 420 };
        panel.Children.Add(new TextBlock { Text = "转账会由服务端先结算双方 pending，再执行钱包扣转。", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "收款方", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(toUserBox);
        panel.Children.Add(new TextBlock { Text = "金额", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(amountBox);
        panel.Children.Add(new TextBlock { Text = "备注", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(noteBox);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "转账给其他用户",
            Content = panel,
            PrimaryButtonText = "确认转账",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };
        // Any result other than the primary button, including closing the dialog, cancels the
        // transfer without a status message.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var toUser = toUserBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(toUser))
        {
            StatusText.Text = "转账失败：请填写收款方 user_id。";
            return;
        }
        // Parsing uses the invariant culture, so the decimal separator must be "."; for example
        // "1.5" is accepted, while "0" and "-3" are rejected by the range check.
        if (!double.TryParse(amountBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var amount) ||
            amount <= 0)
        {
            StatusText.Text = "转账失败：金额必须大于 0。";
            return;
        }

        try
        {
            SetBusy(true, "正在转账...");
            var resp = await _client.WalletTransferAsync(new WalletTransferRequest
            {
                ToUser = toUser,
                Amount = amount,
                Note = string.IsNullOrWhiteSpace(noteBox.Text) ? null : noteBox.Text.Trim()
            });
            if (!resp.IsSuccess)
            {
                StatusText.Text = "转账失败：" + (resp.Error?.Message ?? "未知错误");
                return;
            }
            StatusText.Text = $"转账成功，余额 {Coin(resp.Value?.WalletBalance ?? 0)}";
            // Cleared here so that the following ReloadAsync is not stopped by its own busy guard;
            // the finally block clears it again on the error and early-return paths.
            SetBusy(false);
            await ReloadAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void CloseWeb_Click(object sender, RoutedEventArgs e)
    {
        await CloseWebAsync();
    }

    private async Task ReloadAsync()
    {
        if (_loading) return;
        try
        {
            SetBusy(true, "正在刷新钱包...");
            // The balance is refreshed and rendered before the list calls start, so the top
            // figures update even if the later calls throw.
            await _downloadManager.RefreshBalanceAsync();
            RenderBalance();

            // Launch pending + transactions in parallel (don't await yet)
            var pendingTask = _client.WalletPendingAsync();
            var txTask = _client.WalletTransactionsAsync(page: 1, pageSize: TxPageSize);
            // Awaiting both tasks together means reading Result below does not block, and an
            // exception from either call reaches the catch block.
            await Task.WhenAll(pendingTask, txTask);

            RenderPending(pendingTask.Result);
            RenderTransactions(txTask.Result, reset: true);

            StatusText.Text = "钱包已刷新";
            WalletChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Any failure in the refresh chain is shown as a status message instead of propagating
            // out of the event handlers that await this method.
            StatusText.Text = $"刷新失败：{ex.Message}";
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Every value comes from the download manager's current state, so this can be called at any
    /// time, including from projection change events.
    /// </summary>
    private void RenderBalance()
    {
        BalanceText.Text = $"{Coin(_downloadManager.DisplayedWalletBalance)} 磁力币";
        ConfirmedText.Text = Coin(_downloadManager.WalletBalanceConfirmed);
        PendingText.Text = SignedCoin(_downloadManager.WalletPendingNet);
        WithdrawableText.Text = Coin(_downloadManager.WithdrawableBalance);
    }

    private void RenderPending(WalletPendingBreakdown? pending)
    {
        if (pending is null)
        {
            PendingSummaryText.Text = "pending：读取失败";
            PendingList.ItemsSource = Array.Empty<WalletPendingRow>();
            return;
        }

        PendingSummaryText.Text = $"pending：待扣 {Coin(pending.TotalSpent)}，待入 {Coin(pending.TotalEarned)}，净值 {SignedCoin(pending.NetPending)}";
        // Outgoing items are listed before incoming ones; when both are empty, a single
        // placeholder row keeps the list from appearing blank.
        var rows = pending.Out.Select(WalletPendingRow.FromOut)
            .Concat(pending.In.Select(WalletPendingRow.FromIn))
            .ToList();
        PendingList.ItemsSource = rows.Count > 0
            ? rows
            : new[] { WalletPendingRow.Empty("当前没有进行中的 pending") };
    }

    private void RenderTransactions(WalletTransactionsPage? page, bool reset)
    {
        if (page is null)
        {
            // On a reset, a failed fetch replaces the list with an error row; on an append, the
            // existing rows are left untouched.
            if (reset)
            {
                TransactionList.ItemsSource = new[] { WalletTransactionRow.Empty("交易历史读取失败") };
                LoadMoreTransactionsButton.Visibility = Visibility.Collapsed;
            }
            return;
        }

        if (reset)
        {
            _txRows.Clear();
            _txPage = 1;
        }
        _txRows.AddRange(page.Items.Select(WalletTransactionRow.From));
        _txTotal = page.Total;
        // The list receives a new array on every call rather than the live _txRows collection.
        TransactionList.ItemsSource = _txRows.Count > 0 ? _txRows.ToArray() : new[] { WalletTransactionRow.Empty("暂无交易") };
        // For example, 30 rows loaded with a total of 45 shows the button; after the next page
        // adds 15 rows, 45 is not less than 45, so it hides.
        LoadMoreTransactionsButton.Visibility =
            _txRows.Count < _txTotal ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void LoadMoreTransactions_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        try
        {
            SetBusy(true, "正在加载更多交易...");
            var next = _txPage + 1;
            var page = await _client.WalletTransactionsAsync(page: next, pageSize: TxPageSize);
            if (page is null)
            {
                StatusText.Text = "加载更多交易失败。";
                return;
            }
            // The page counter advances only after a successful fetch, so after a failure the next
            // click requests the same page again.
            _txPage = next;
            RenderTransactions(page, reset: false);
            StatusText.Text = $"已加载 {_txRows.Count}/{_txTotal} 条交易";
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task ShowWalletWebSheetAsync(string title, string urlName, string page, string groupId)
    {
        // A blank result means no URL is configured for this action, and a dialog tells the user
        // which setting to add.
        var url = _config.GetVipUrl(urlName, _appData, page, "", "magcoin", groupId, 0);
        if (string.IsNullOrWhiteSpace(url))
        {
            await new ContentDialog { XamlRoot = XamlRoot, Title = $"{title}页面未配置", Content = $"请先在 main.txt 的 [Url] 中配置 {urlName}。", CloseButtonText = "好" }.ShowAsync();
            return;
        }

        // Cleared at the start of each web session, so only events from this page can trigger a
        // reload on close.
        _webShouldReload = false;
        // WalletEvent is passed in as the callback that receives the page's JSON messages.
        var tab = new WebTabPage(url, false, WalletEvent, null, null, false);
        MainPanel.Visibility = Visibility.Collapsed;
        WebPanel.Visibility = Visibility.Visible;
        WebTitleText.Text = title;
        WebHost.Content = tab;
        await Task.CompletedTask;
    }

    private async Task CloseWebAsync()
    {
        // Removing the WebTabPage from the host takes it out of the visual tree before the main
        // panel is shown again.
        WebHost.Content = null;
        WebPanel.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Visible;
        if (_webShouldReload)
        {
            _webShouldReload = false;
            // Waits 800 ms after the web sheet closes before refreshing the wallet.
            await Task.Delay(800);
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Every listed success or submission type marks the wallet for a reload; those same types,
    /// plus "close", close the sheet. Other types, including the empty string returned for
    /// unreadable messages, are ignored.
    /// </summary>
    private void WalletEvent(string json)
    {
        var type = WalletEventType(json);
        if (type is "recharge_success" or "purchase_success" or "recharge_submitted" or "withdraw_submitted"
            or "withdraw_reviewed")
        {
            _webShouldReload = true;
        }
        if (type is "recharge_success" or "purchase_success" or "recharge_submitted" or "withdraw_submitted"
            or "withdraw_reviewed" or "close")
        {
            // Closing is queued on the panel's dispatcher instead of running inside the callback.
            _dispatcher.TryEnqueue(async () => await CloseWebAsync());
        }
    }

    /// <summary>
    /// The status text changes only when a non-blank message is given, so SetBusy(false) in the
    /// finally blocks keeps the result message already shown.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _loading = busy;
        if (!string.IsNullOrWhiteSpace(status)) StatusText.Text = status;
    }

    /// <summary>
    /// Returns an empty string when the JSON cannot be parsed or has no string "type" property, so
    /// bad messages never cause an exception.
    /// </summary>
    private static string WalletEventType(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.String
                ? typeEl.GetString() ?? ""
                : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Shows up to eight decimals and drops trailing zeros: 2.0 becomes "2" and 1.25 becomes
    /// "1.25".
    /// </summary>
    private static string Coin(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);
    /// <summary>
    /// Only positive values get an explicit "+"; negative values already carry "-" from formatting,
    /// and zero shows as "0".
    /// </summary>
    private static string SignedCoin(double value) => value > 0 ? "+" + Coin(value) : Coin(value);
    /// <summary>
    /// Keeps the first eight characters, or the whole string when it is shorter, and returns an
    /// empty string for null or blank input.
    /// </summary>
    private static string ShortHash(string? hash) => string.IsNullOrWhiteSpace(hash) ? "" : hash[..Math.Min(8, hash.Length)];

    /// <summary>
    /// Reserved account ids are mapped to readable names; any other peer id is shown unchanged.
    /// </summary>
    private static string FriendlyPeer(string peer) => peer switch
    {
        "__platform__" => "平台账户",
        "__public_bt__" => "公共 BT 网络",
        "__mint__" => "充值/销毁账户",
        _ => peer
    };

    /// <summary>
    /// Values that cannot be parsed as dates are shown unchanged.
    /// </summary>
    private static string ShortDate(string value) =>
        DateTimeOffset.TryParse(value, out var dt)
            ? dt.ToLocalTime().ToString("MM-dd HH:mm", CultureInfo.CurrentCulture)
            : value;

    /// <summary>
    /// For transfers, the direction decides which side is shown: the sender for incoming transfers
    /// and the recipient otherwise. Unknown types show their raw code.
    /// </summary>
    private static string TxTitle(WalletTransaction tx) => tx.TxType switch
    {
        "download_cost" => "下载扣费",
        "upload_earn" => "上传收益",
        "relay_cost" => "Relay 扣费",
        "relay_earn" => "Relay 收益",
        "transfer" => tx.Direction == "in" ? $"收款：{FriendlyPeer(tx.FromUser)}" : $"转账：{FriendlyPeer(tx.ToUser)}",
        "recharge" => "充值",
        "recharge_reversal" => "充值扣回",
        "withdraw_freeze" => "提现冻结",
        "withdraw_reject" => "提现退回",
        "withdraw_fee" => "提现手续费",
        "burn" => "销毁",
        _ => tx.TxType
    };

    /// <summary>
    /// Thresholds are checked from largest to smallest; for example 1536 bytes becomes "1.5 KB",
    /// and anything under 1024 is shown in whole bytes.
    /// </summary>
    private static string Bytes(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024d / 1024 / 1024:0.##} GB",
        >= 1024L * 1024 => $"{bytes / 1024d / 1024:0.##} MB",
        >= 1024L => $"{bytes / 1024d:0.##} KB",
        _ => $"{bytes} B"
    };

    /// <summary>
    /// A display row for one pending item; the brush colours the amount as a cost, an income or a
    /// neutral placeholder.
    /// </summary>
    public sealed record WalletPendingRow(string Title, string Amount, string Detail, Brush AmountBrush)
    {
        private static readonly SolidColorBrush IncomeBrush = new(Colors.ForestGreen);
        private static readonly SolidColorBrush CostBrush = new(Colors.DarkOrange);
        private static readonly SolidColorBrush NeutralBrush = new(Colors.Gray);

        /// <summary>
        /// Outgoing items show the spent amount with the downloader's byte count. Math.Abs plus an
        /// explicit sign ensures the shown sign depends only on which list the item came from.
        /// </summary>
        public static WalletPendingRow FromOut(WalletPendingItem item) => new(
            $"待扣：{FriendlyPeer(item.Peer)}",
            "-" + Coin(Math.Abs(item.PendingSpent)),
            $"{item.TxType.ToUpperInvariant()} · {ShortHash(item.InfoHash)} · {Bytes(item.DownloaderBytes)} · {ShortDate(item.UpdatedAt)}",
            CostBrush);

        /// <summary>
        /// Incoming items show the earned amount with the uploader's byte count and the income
        /// colour.
        /// </summary>
        public static WalletPendingRow FromIn(WalletPendingItem item) => new(
            $"待入：{FriendlyPeer(item.Peer)}",
            "+" + Coin(Math.Abs(item.PendingEarned)),
            $"{item.TxType.ToUpperInvariant()} · {ShortHash(item.InfoHash)} · {Bytes(item.UploaderBytes)} · {ShortDate(item.UpdatedAt)}",
            IncomeBrush);

        public static WalletPendingRow Empty(string text) => new(text, "", "", NeutralBrush);
    }

    /// <summary>
    /// A display row for one transaction, built the same way as the pending rows so both lists can
    /// share a template shape.
    /// </summary>
    public sealed record WalletTransactionRow(string Title, string Amount, string Detail, Brush AmountBrush)
    {
        private static readonly SolidColorBrush IncomeBrush = new(Colors.ForestGreen);
        private static readonly SolidColorBrush CostBrush = new(Colors.DarkOrange);
        private static readonly SolidColorBrush NeutralBrush = new(Colors.Gray);

        public static WalletTransactionRow From(WalletTransaction tx)
        {
            // Any direction other than "in" is treated as outgoing and shown with "-" in the cost
            // colour.
            var income = tx.Direction == "in";
            var sign = income ? "+" : "-";
            var hash = ShortHash(tx.InfoHash);
            // The hash part is left out of the detail line when the transaction has no info hash.
            var detail = string.IsNullOrEmpty(hash)
                ? $"{tx.TxType} · {ShortDate(tx.CreatedAt)}"
                : $"{tx.TxType} · {hash} · {ShortDate(tx.CreatedAt)}";
            return new(
                TxTitle(tx),
                sign + Coin(Math.Abs(tx.Amount)),
                detail,
                income ? IncomeBrush : CostBrush);
        }

        public static WalletTransactionRow Empty(string text) => new(text, "", "", NeutralBrush);
    }
}
