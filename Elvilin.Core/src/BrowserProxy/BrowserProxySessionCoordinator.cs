/*
 * Runs one metered browser-proxy session at a time. StartAsync checks credentials and stops any
 * earlier run. It then opens a billing session, seeds the metering baselines from its snapshot,
 * fetches a ticket, launches the process and starts a state-polling loop and a ticket-renewal
 * loop. Traffic is reported by live local stats events and by server snapshots, and both feed the
 * same rising watermarks under _meteringGate, so overlapping reports don't add the same bytes
 * twice. Start, stop and exit recovery each hold the _lifecycle semaphore.
 */
using Elvilin.Core.Api;
using Elvilin.Core.Diagnostics;
using Elvilin.Core.Network;

namespace Elvilin.Core.BrowserProxy;

/// <summary>
/// BrowserProxySessionCoordinator 编排计费会话、票据刷新与代理进程监督。
///
/// 它先检查登录凭据，再创建计费会话，然后启动代理进程；启动、停止与进程退出恢复在同一生命周期锁下串行执行。
/// </summary>
public sealed class BrowserProxySessionCoordinator : IAsyncDisposable
{
    /// <summary>
    /// 成员变量 `_client` 保存服务通信客户端。
    /// </summary>
    private readonly MagServiceClient _client;
    /// <summary>
    /// 成员变量 `_process` 保存代理进程。
    /// </summary>
    private readonly IBrowserProxyProcess _process;
    /// <summary>
    /// 成员变量 `_tickets` 保存票据提供器。
    /// </summary>
    private readonly BrowserProxyTicketProvider _tickets;
    /// <summary>
    /// 成员变量 `_wallet` 保存钱包展示投影。
    /// </summary>
    private readonly WalletDisplayProjection _wallet;
    /// <summary>
    /// 成员变量 `_dailyUsage` 保存每日用量计数器。
    /// </summary>
    private readonly BrowserDailyUsageCounter _dailyUsage;
    /// <summary>
    /// 成员变量 `_lifecycle` 保存生命周期锁，串行化启动、停止与恢复。
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// 成员变量 `_meteringGate` 保存计费门控，避免并发访问共享状态。
    /// </summary>
    private readonly object _meteringGate = new();
    /// <summary>
    /// 成员变量 `_runCts` 用于管理异步任务、请求或进程的取消。
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// 成员变量 `_ticketCts` 用于管理异步任务、请求或进程的取消。
    /// </summary>
    private CancellationTokenSource? _ticketCts;
    /// <summary>
    /// 成员变量 `_stateLoop` 保存状态轮询任务。
    /// </summary>
    private Task? _stateLoop;
    /// <summary>
    /// 成员变量 `_ticketLoop` 保存票据续期任务。
    /// </summary>
    private Task? _ticketLoop;
    /// <summary>
    /// 成员变量 `_endpoint` 保存当前代理端点。
    /// </summary>
    private BrowserProxyEndpoint? _endpoint;
    /// <summary>
    /// 成员变量 `_sessionId` 保存计费会话的标识。
    /// </summary>
    private string? _sessionId;
    /// <summary>
    /// 成员变量 `_owner` 保存会话所属账户。
    /// </summary>
    private string _owner = "";
    /// <summary>
    /// 成员变量 `_lastRawBytes` 保存最近的原始下载字节数。
    /// </summary>
    private long _lastRawBytes;
    /// <summary>
    /// 成员变量 `_lastPaidBytes` 保存最近的付费字节数。
    /// </summary>
    private long _lastPaidBytes;
    /// <summary>
    /// 成员变量 `_rawBaseline` 保存会话开始时的原始字节基线。
    /// </summary>
    private long _rawBaseline;
    /// <summary>
    /// 成员变量 `_lastDisplayedRawBytes` 保存已计入每日用量的原始字节数。
    /// </summary>
    private long _lastDisplayedRawBytes;
    /// <summary>
    /// 成员变量 `_lastLocalRawBytes` 保存本地进程最近上报的原始字节数。
    /// </summary>
    private long _lastLocalRawBytes;
    /// <summary>
    /// 成员变量 `_localRawOffset` 保存本地计数器重置后累计的偏移。
    /// </summary>
    private long _localRawOffset;
    /// <summary>
    /// 成员变量 `_paidBaseline` 保存付费基线。
    /// </summary>
    private double _paidBaseline;
    /// <summary>
    /// 成员变量 `_localEstimatedPaidBytes` 保存本地估算付费字节数。
    /// </summary>
    private double _localEstimatedPaidBytes;
    /// <summary>
    /// 成员变量 `_latestBytesPerMgc` 保存每 MagCoin 对应的字节数。
    /// </summary>
    private long _latestBytesPerMgc;
    /// <summary>
    /// 成员变量 `_latestUsageFactor` 保存最新用量倍率。
    /// </summary>
    private double _latestUsageFactor = 1;
    /// <summary>
    /// 成员变量 `_latestSettlementStage` 保存最新结算阶段。
    /// </summary>
    private string _latestSettlementStage = "";
    /// <summary>
    /// 成员变量 `_lastProjectedPaidBytes` 保存已投影到钱包的付费字节数。
    /// </summary>
    private double _lastProjectedPaidBytes;
    /// <summary>
    /// 成员变量 `_finishSequence` 保存结束会话请求的序号。
    /// </summary>
    private long _finishSequence;
    /// <summary>
    /// 成员变量 `_stateRefreshSeconds` 保存状态刷新间隔秒数。
    /// </summary>
    private int _stateRefreshSeconds = 12;

    /// <summary>
    /// 构造函数接收 `MagServiceClient client`, `IBrowserProxyProcess process`, `BrowserProxyTicketProvider tickets`, `WalletDisplayProjection wallet`, `BrowserDailyUsageCounter dailyUsage`，把依赖保存为组件字段并订阅进程事件。
    /// </summary>
    /// <param name="client">`client` 是服务通信客户端。</param>
    /// <param name="process">`process` 是代理进程。</param>
    /// <param name="tickets">`tickets` 是票据提供器。</param>
    /// <param name="wallet">`wallet` 是钱包展示投影。</param>
    /// <param name="dailyUsage">`dailyUsage` 是每日用量计数器。</param>
    public BrowserProxySessionCoordinator(MagServiceClient client, IBrowserProxyProcess process, BrowserProxyTicketProvider tickets, WalletDisplayProjection wallet, BrowserDailyUsageCounter dailyUsage)
    {
        _client = client;
        _process = process;
        _tickets = tickets;
        _wallet = wallet;
        _dailyUsage = dailyUsage;
        // Subscribing at construction means events can arrive before any session exists.
        // OnLocalStatsChanged ignores them while _sessionId is empty, and RecoverProcessAsync
        // returns when there is no session or endpoint.
        _process.StatsChanged += OnLocalStatsChanged;
        _process.Exited += OnProcessExited;
    }

    /// <summary>
    /// 属性 `State` 用于封装状态，外部代码应通过它访问相关数据而不是直接使用内部字段。
    /// </summary>
    public BrowserProxySessionState State { get; private set; } = new(false, null, null, null, BrowserProxyFailureKind.None, false);

    /// <summary>
    /// StateChanged 事件在会话状态变化时通知订阅者。
    /// </summary>
    public event Action<BrowserProxySessionState>? StateChanged;

    /// <summary>
    /// StartAsync 检查登录凭据，创建计费会话并启动代理进程。
    /// </summary>
    /// <param name="endpoint">`endpoint` 是要启动的代理端点。</param>
    /// <param name="stateRefreshSeconds">`stateRefreshSeconds` 是状态轮询间隔秒数，最小为 5。</param>
    /// <param name="ct">ct 是取消请求的令牌，保证等待中的操作可以按要求停止。</param>
    /// <returns>StartAsync 返回一个异步任务；调用方可以等待它完成。</returns>
    public async Task<BrowserProxySessionState> StartAsync(
        BrowserProxyEndpoint endpoint,
        int stateRefreshSeconds,
        CancellationToken ct = default)
    {
        // This check runs before the lock is taken and outside the try below, so a logged-out
        // caller fails at once, and this exception skips the LogStage calls in the catch blocks.
        if (!_client.AppData.HasBrowserProxyCredentials)
            throw new BrowserProxyException(
                401,
                "请先登录会员账号。",
                stage: BrowserProxyStage.Account);

        // The wait sits outside the try, so a cancelled wait neither releases a lock it never took
        // nor gets wrapped below.
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var owner = _client.AppData.VipName;
            // An active session with an endpoint that compares equal through Equals, owned by the
            // same account, is returned unchanged. This makes repeated starts idempotent.
            if (State.IsActive
                && Equals(_endpoint, endpoint)
                && string.Equals(_owner, owner, StringComparison.Ordinal))
                return State;

            // Any other case, including a different account or an inactive session left by a
            // failed recovery, tears the old run down first. CancellationToken.None keeps the
            // caller's token from leaving that teardown half done.
            await StopCoreAsync(CancellationToken.None).ConfigureAwait(false);
            _endpoint = endpoint;
            _owner = owner;
            // The interval is clamped, so a request of 3 becomes 5 and 12 stays 12.
            _stateRefreshSeconds = Math.Max(5, stateRefreshSeconds);

            // StopCoreAsync has already cleared _sessionId, so a failure here leaves no session to
            // finish.
            var started = await _client.StartBrowserProxySessionAsync(ct).ConfigureAwait(false);
            if (!started.IsSuccess || started.Value is null)
                throw new BrowserProxyException(
                    started.Error?.StatusCode ?? 0,
                    started.Error?.Message ?? "代理计费会话创建失败。",
                    stage: BrowserProxyStage.SessionStart,
                    apiPath: "/api/browser-vpn/session/start");
            var snapshot = started.Value;
            _sessionId = snapshot.SessionId;
            // The server's starting count becomes the raw baseline. Local counts from the new
            // process start at zero and are added on top of it. For example, if the server reports
            // 1,000 at start and the process later reports 300, the effective raw count is 1,300
            // and 300 bytes are metered.
            _lastRawBytes = EffectiveRawBytes(snapshot);
            _lastPaidBytes = snapshot.PaidDownloadBytes;
            // Local stats events read and write these fields under the same gate, so the reset
            // happens as one step relative to them.
            lock (_meteringGate)
            {
                _rawBaseline = _lastRawBytes;
                _lastDisplayedRawBytes = _rawBaseline;
                _lastLocalRawBytes = 0;
                _localRawOffset = 0;
                _paidBaseline = snapshot.PaidDownloadBytes;
                _localEstimatedPaidBytes = 0;
                _lastProjectedPaidBytes = _paidBaseline;
                UpdateMeteringConfig(snapshot);
            }
            // Finish requests for this session are numbered again from 1.
            _finishSequence = 0;
            _wallet.BeginSession(owner, snapshot.SessionId, snapshot.QuotaDateCn);
            _wallet.ApplyAuthoritative(owner, snapshot.WalletBalance, snapshot.TodaySpent, snapshot.QuotaDateCn);

            // If the ticket fetch or the process launch fails, the billing session just created is
            // finished and the wallet session ended before the error propagates.
            try
            {
                var ticket = await _tickets.GetAsync(true, ct).ConfigureAwait(false);
                var socks = await _process.StartAsync(endpoint, ticket, ct).ConfigureAwait(false);
                // _runCts is created only once the process is running. The ticket source is linked
                // to it, so cancelling the run also stops ticket renewal, while exit handling can
                // cancel the ticket loop alone.
                _runCts = new CancellationTokenSource();
                var ticketCts = CancellationTokenSource.CreateLinkedTokenSource(_runCts.Token);
                _ticketCts = ticketCts;
                State = new BrowserProxySessionState(true, socks, snapshot);
                StateChanged?.Invoke(State);
                LogStage(BrowserProxyStage.CoreStart, "/api/browser-vpn/session/start", 200, BrowserProxyFailureKind.None);
                _stateLoop = Task.Run(() => StateLoopAsync(_runCts.Token));
                // The renewal loop starts from the ticket already installed, so its first wait
                // uses that ticket's refresh hint.
                _ticketLoop = Task.Run(() => TicketLoopAsync(ticket, ticketCts.Token));
                return State;
            }
            catch
            {
                // CancellationToken.None lets the finish request go out even when the caller's
                // token caused the failure.
                await FinishSessionBestEffortAsync(CancellationToken.None).ConfigureAwait(false);
                _wallet.EndSession(snapshot.SessionId);
                _sessionId = null;
                throw;
            }
        }
        catch (BrowserProxyException bex)
        {
            // The inner catch has already cleared _sessionId by this point, so a failed start logs
            // session=none.
            LogStage(bex.Stage, bex.ApiPath, bex.StatusCode, bex.Kind);
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, including cancellation of the caller's token during session
            // creation, reaches the caller as a BrowserProxyException tagged CoreStart with status
            // 0.
            var wrapped = new BrowserProxyException(0, ex.Message, ex, BrowserProxyStage.CoreStart, "");
            LogStage(wrapped.Stage, wrapped.ApiPath, wrapped.StatusCode, wrapped.Kind);
            throw wrapped;
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// StopAsync 处理 `StopAsync`，使进程、连接或监督任务按顺序脱离现有状态。
    /// </summary>
    /// <param name="ct">ct 是取消请求的令牌，保证等待中的操作可以按要求停止。</param>
    /// <returns>StopAsync 返回一个异步任务；调用方可以等待它完成。</returns>
    public async Task StopAsync(CancellationToken ct = default)
    {
        // Cancel the run token before waiting for the lifecycle lock. A RecoverProcessAsync that
        // holds the lock is then cut short in its retry delays and returns early. Without this,
        // Stop would wait for the whole 1, 2, 5 second retry sequence. A source that an
        // overlapping stop has already disposed was cancelled by it.
        try { _runCts?.Cancel(); } catch (ObjectDisposedException) { }
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        // The caller's token flows into the finish request and the process stop inside
        // StopCoreAsync.
        try { await StopCoreAsync(ct).ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// RefreshStateAsync 读取服务端会话状态并应用到本地。
    /// </summary>
    /// <param name="ct">ct 是取消请求的令牌，保证等待中的操作可以按要求停止。</param>
    /// <returns>RefreshStateAsync 返回一个异步任务；调用方可以等待它完成。</returns>
    public async Task RefreshStateAsync(CancellationToken ct = default)
    {
        // The id is copied once, so a concurrent stop that clears the field can't change which
        // session this call asks about. With no session the method returns without a request.
        var id = _sessionId;
        if (string.IsNullOrWhiteSpace(id)) return;
        var result = await _client.GetBrowserProxySessionStateAsync(id, ct).ConfigureAwait(false);
        // When StateLoopAsync makes this call, a thrown failure here ends that loop.
        if (!result.IsSuccess || result.Value is null)
            throw new BrowserProxyException(
                result.Error?.StatusCode ?? 0,
                result.Error?.Message ?? "代理状态读取失败。",
                stage: BrowserProxyStage.StateRefresh,
                apiPath: "/api/browser-vpn/session/state");
        ApplySnapshot(result.Value);
    }

    /// <summary>
    /// DisposeAsync 停止会话，退订进程事件并释放生命周期锁。
    /// </summary>
    /// <returns>DisposeAsync 返回一个异步任务；调用方可以等待它完成。</returns>
    public async ValueTask DisposeAsync()
    {
        // The stop runs while the event handlers are still attached. The semaphore is disposed
        // last because StopAsync needs it.
        await StopAsync().ConfigureAwait(false);
        _process.StatsChanged -= OnLocalStatsChanged;
        _process.Exited -= OnProcessExited;
        _lifecycle.Dispose();
    }

    /// <summary>
    /// StateLoopAsync 周期性刷新会话状态；出错时记录日志并更新状态后结束。
    /// </summary>
    /// <param name="ct">ct 是取消请求的令牌，保证等待中的操作可以按要求停止。</param>
    /// <returns>StateLoopAsync 返回一个异步任务；调用方可以等待它完成。</returns>
    private async Task StateLoopAsync(CancellationToken ct)
    {
        // The interval is read once when the loop starts. The first refresh happens one interval
        // after start, not immediately.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_stateRefreshSeconds));
        try
        {
            // Only cancellation of this loop's own token ends it quietly. Any other failure,
            // including a single failed refresh, stops polling for good, because
            // RecoverProcessAsync restarts only the ticket loop.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await RefreshStateAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Errors that are not already BrowserProxyException are tagged with the state-refresh
            // stage and path.
            var bex = ex as BrowserProxyException
                ?? new BrowserProxyException(0, ex.Message, ex, BrowserProxyStage.StateRefresh, "/api/browser-vpn/session/state");
            LogStage(bex.Stage, bex.ApiPath, bex.StatusCode, bex.Kind);
            lock (_meteringGate)
                State = State with
                {
                    Error = bex.Message,
                    FailureKind = bex.Kind
                };
            StateChanged?.Invoke(State);
        }
    }

    /// <summary>
    /// TicketLoopAsync 按票据建议的间隔续期并安装票据；出错时记录日志并更新状态后结束。
    /// </summary>
    /// <param name="current">`current` 是当前已安装的票据。</param>
    /// <param name="ct">ct 是取消请求的令牌，保证等待中的操作可以按要求停止。</param>
    /// <returns>TicketLoopAsync 返回一个异步任务；调用方可以等待它完成。</returns>
    private async Task TicketLoopAsync(BrowserProxyTicket current, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The wait has a floor of 30 seconds, so a RefreshAfterSeconds of 10 waits 30 and
                // 300 waits 300.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(30, current.RefreshAfterSeconds)), ct).ConfigureAwait(false);
                current = await _tickets.GetAsync(true, ct).ConfigureAwait(false);
                // Each renewed ticket is handed to the running process, and the next wait uses
                // that ticket's own refresh hint.
                await _process.InstallTicketAsync(current, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            var bex = ex as BrowserProxyException
                ?? new BrowserProxyException(0, ex.Message, ex, BrowserProxyStage.TicketRefresh, "/api/vpn/ticket");
            // The log always records the ticket-refresh stage and path, even when the exception
            // carried a different stage.
            LogStage(BrowserProxyStage.TicketRefresh, "/api/vpn/ticket", bex.StatusCode, bex.Kind);
            // Only Error and FailureKind change. IsActive stays true, because the process may
            // still be serving on its old ticket.
            lock (_meteringGate)
                State = State with
                {
                    Error = "代理票据续期失败：" + bex.Message,
                    FailureKind = bex.Kind
                };
            StateChanged?.Invoke(State);
        }
    }

    /// <summary>
    /// ApplySnapshot 处理 `ApplySnapshot`，把外部状态转换成当前界面或存储需要的数据。
    /// </summary>
    /// <param name="snapshot">`snapshot` 是 BrowserProxySessionSnapshot 本次处理需要应用或转换的主对象。</param>
    /// <returns>不返回值。</returns>
    private void ApplySnapshot(BrowserProxySessionSnapshot snapshot)
    {
        var raw = EffectiveRawBytes(snapshot);
        long locallyMetered;
        double locallyProjectedPaid;
        double factor;
        lock (_meteringGate)
        {
            // Max keeps the server-side counters from moving backwards when a snapshot is stale or
            // arrives out of order.
            _lastRawBytes = Math.Max(_lastRawBytes, raw);
            _lastPaidBytes = Math.Max(_lastPaidBytes, snapshot.PaidDownloadBytes);
            UpdateMeteringConfig(snapshot);
            factor = _latestUsageFactor;
            // The larger of the server count and the local estimate wins, and only the part above
            // the watermark is metered. For example, with the watermark at 1,300 from local stats,
            // a server count of 1,250 meters 0, and a later 1,500 meters 200.
            var effectiveRaw = Math.Max(_lastRawBytes, _rawBaseline + _localRawOffset + _lastLocalRawBytes);
            locallyMetered = Math.Max(0, effectiveRaw - _lastDisplayedRawBytes);
            _lastDisplayedRawBytes = Math.Max(_lastDisplayedRawBytes, effectiveRaw);
            // Paid bytes follow the same rule. The server's paid count competes with the baseline
            // plus the local paid estimate, so spend already estimated locally is not estimated
            // again.
            var effectivePaid = Math.Max(snapshot.PaidDownloadBytes, _paidBaseline + _localEstimatedPaidBytes);
            locallyProjectedPaid = Math.Max(0, effectivePaid - _lastProjectedPaidBytes);
            _lastProjectedPaidBytes = Math.Max(_lastProjectedPaidBytes, effectivePaid);
        }
        // This call is made even when the increment is zero.
        _dailyUsage.Add(locallyMetered, factor);
        var session = _sessionId;
        // The projected paid bytes are converted with this snapshot's rate. For example, 2,000,000
        // bytes at 1,000,000 bytes per MagCoin gives an estimated spend of 2.
        if (session is not null && snapshot.BytesPerMgc > 0 && locallyProjectedPaid > 0)
            _wallet.AddEstimatedSpend(
                _owner,
                session,
                locallyProjectedPaid / snapshot.BytesPerMgc);
        // The server's wallet figures are applied after the estimate.
        _wallet.ApplyAuthoritative(
            _owner,
            snapshot.WalletBalance,
            snapshot.TodaySpent,
            snapshot.QuotaDateCn);
        // A poll changes only the billing, so the error of a failed recovery or ticket renewal
        // stays shown. State changes from the loops and recovery are made under the gate.
        lock (_meteringGate)
            State = State with
            {
                Billing = snapshot
            };
        StateChanged?.Invoke(State);
    }

    /// <summary>
    /// OnProcessExited 取消票据续期并在后台尝试恢复代理进程。
    /// </summary>
    /// <param name="exit">`exit` 是代理进程的退出信息。</param>
    /// <returns>不返回值。</returns>
    private void OnProcessExited(BrowserProxyProcessExit exit)
    {
        // The ticket loop is cancelled right away, so it does not try to install a ticket into a
        // process that has exited.
        _ticketCts?.Cancel();
        // Recovery runs on the thread pool because this handler is synchronous and recovery has to
        // wait for the lifecycle lock.
        _ = Task.Run(() => RecoverProcessAsync(exit));
    }

    /// <summary>
    /// RecoverProcessAsync 按 1、2、5 秒的间隔重试启动代理进程；全部失败时把状态标记为恢复失败。
    /// </summary>
    /// <param name="exit">`exit` 是代理进程的退出信息。</param>
    /// <returns>RecoverProcessAsync 返回一个异步任务；调用方可以等待它完成。</returns>
    private async Task RecoverProcessAsync(BrowserProxyProcessExit exit)
    {
        // No token is used in this wait. If a stop holds the lock, recovery waits for it, then
        // sees the cleared session and returns.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            var endpoint = _endpoint;
            var runToken = _runCts?.Token ?? CancellationToken.None;
            // This covers exits caused by StopCoreAsync itself. That path stops the process after
            // cancelling the run, and it clears _sessionId before releasing the lock, so the
            // recovery queued by that exit returns here.
            if (endpoint is null || string.IsNullOrWhiteSpace(_sessionId) || runToken.IsCancellationRequested) return;

            // The old ticket loop is awaited and its source disposed before a new one replaces it,
            // and the loop's own errors are ignored.
            _ticketCts?.Cancel();
            var oldTicketLoop = _ticketLoop;
            _ticketLoop = null;
            if (oldTicketLoop is not null)
            {
                try { await oldTicketLoop.ConfigureAwait(false); } catch { }
            }
            _ticketCts?.Dispose();
            _ticketCts = null;

            // IsRecovering lets listeners tell a retrying line from a failed one, while Error
            // carries the exit message.
            lock (_meteringGate)
                State = State with
                {
                    IsActive = false,
                    SocksAddress = null,
                    Error = exit.Message,
                    FailureKind = exit.Kind,
                    IsRecovering = true
                };
            StateChanged?.Invoke(State);
            LogStage(BrowserProxyStage.CoreReconnect, "", 0, exit.Kind);

            Exception? lastError = null;
            // Each attempt is preceded by a wait of 1, 2 and then 5 seconds, so three failed
            // attempts take about 8 seconds plus their own duration.
            foreach (var delay in new[] { 1, 2, 5 })
            {
                try
                {
                    // runToken is the token StopAsync cancels before it takes the lock, so a stop
                    // cuts these waits and starts short.
                    await Task.Delay(TimeSpan.FromSeconds(delay), runToken).ConfigureAwait(false);
                    var ticket = await _tickets.GetAsync(true, runToken).ConfigureAwait(false);
                    var socks = await _process.StartAsync(endpoint, ticket, runToken).ConfigureAwait(false);
                    lock (_meteringGate)
                        State = State with
                        {
                            IsActive = true,
                            SocksAddress = socks,
                            Error = null,
                            FailureKind = BrowserProxyFailureKind.None,
                            IsRecovering = false
                        };
                    StateChanged?.Invoke(State);
                    LogStage(BrowserProxyStage.CoreReconnect, "/api/vpn/ticket", 200, BrowserProxyFailureKind.None);
                    // The new ticket source is linked to the run token, so a later stop that
                    // cancels _runCts also ends this loop.
                    var ticketCts = CancellationTokenSource.CreateLinkedTokenSource(runToken);
                    _ticketCts = ticketCts;
                    _ticketLoop = Task.Run(() => TicketLoopAsync(ticket, ticketCts.Token));
                    return;
                }
                catch (OperationCanceledException) when (runToken.IsCancellationRequested)
                {
                    // On cancellation the method returns without touching State, and StopCoreAsync
                    // then sets the final state.
                    return;
                }
                catch (Exception ex)
                {
                    // Only the last failure is kept, and it is what gets classified after the
                    // attempts run out.
                    lastError = ex;
                }
            }

            var kind = BrowserProxyFailureClassifier.Classify(0, lastError, lastError?.Message);
            // IsActive stays false and SocksAddress null, since no attempt left a running process.
            lock (_meteringGate)
                State = State with
                {
                    Error = "代理线路自动恢复失败。",
                    FailureKind = kind,
                    IsRecovering = false
                };
            StateChanged?.Invoke(State);
            LogStage(BrowserProxyStage.CoreReconnect, "/api/vpn/ticket", 0, kind);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// LogStage 处理生产直连阶段日志，但不记录票据、令牌或会话地址原文。
    /// </summary>
    /// <param name="stage">当前失败或成功阶段。</param>
    /// <param name="apiPath">请求路径。</param>
    /// <param name="status">HTTP 或进程退出状态码。</param>
    /// <param name="kind">已经分类的失败类型。</param>
    /// <returns>不返回值。</returns>
    private void LogStage(BrowserProxyStage stage, string apiPath, int status, BrowserProxyFailureKind kind)
    {
        const string tag = "home-proxy";
        // The session field reads "none" once a session has been cleared.
        AppLog.Info(tag,
            $"stage={stage} base={LogSanitizer.DescribeUrl(_client.AppData.MagserverUrl, false)} " +
            $"path={apiPath} status={status} kind={kind} session={_sessionId ?? "none"}");
    }

    /// <summary>
    /// OnLocalStatsChanged 将代理进程实时 RAW 增量即时投影到每日用量与钱包。
    /// </summary>
    /// <param name="stats">代理RAW下载字节数统计。</param>
    /// <returns>不返回值。</returns>
    private void OnLocalStatsChanged(BrowserProxyLocalStats stats)
    {
        long locallyMetered;
        double locallyProjectedPaid = 0;
        double factor;
        long bytesPerMgc;
        string? session;
        string owner;
        lock (_meteringGate)
        {
            session = _sessionId;
            owner = _owner;
            // Stats that arrive with no session, before a start or after a stop, are dropped.
            if (string.IsNullOrWhiteSpace(session)) return;
            // A count lower than the last one is treated as a counter restart, and the previous
            // total moves into the offset. For example, last 500 and now 120: the offset grows by
            // 500 and delta is 0 for this report, while effectiveRaw becomes baseline + 500 + 120.
            if (stats.RawDownloadBytes < _lastLocalRawBytes)
                _localRawOffset += _lastLocalRawBytes;
            var delta = Math.Max(0, stats.RawDownloadBytes - _lastLocalRawBytes);
            _lastLocalRawBytes = stats.RawDownloadBytes;
            factor = _latestUsageFactor;
            bytesPerMgc = _latestBytesPerMgc;
            var effectiveRaw = _rawBaseline + _localRawOffset + _lastLocalRawBytes;
            locallyMetered = Math.Max(0, effectiveRaw - _lastDisplayedRawBytes);
            _lastDisplayedRawBytes = Math.Max(_lastDisplayedRawBytes, effectiveRaw);
            // The paid estimate grows only while the server's settlement stage is "magcoin". Raw
            // bytes are scaled by the usage factor, so 1,000 bytes at a factor of 1.5 add 1,500
            // paid bytes.
            if (string.Equals(_latestSettlementStage, "magcoin", StringComparison.Ordinal) && delta > 0)
            {
                _localEstimatedPaidBytes += delta * factor;
                var effectivePaid = _paidBaseline + _localEstimatedPaidBytes;
                locallyProjectedPaid = Math.Max(0, effectivePaid - _lastProjectedPaidBytes);
                _lastProjectedPaidBytes = Math.Max(_lastProjectedPaidBytes, effectivePaid);
            }
        }
        _dailyUsage.Add(locallyMetered, factor);
        // The cached rate is used here, so no spend is estimated until some snapshot has supplied
        // a positive BytesPerMgc.
        if (locallyProjectedPaid > 0 && bytesPerMgc > 0)
            _wallet.AddEstimatedSpend(owner, session!, locallyProjectedPaid / bytesPerMgc);
    }

    /// <summary>
    /// UpdateMeteringConfig 保存服务端权威倍率与结算阶段，用于后续真实代理流量的本地估算。
    /// </summary>
    /// <param name="snapshot">代理计费会话快照。</param>
    /// <returns>不返回值。</returns>
    private void UpdateMeteringConfig(BrowserProxySessionSnapshot snapshot)
    {
        // A factor that is zero, negative, NaN or infinite falls back to 1 instead of keeping the
        // previous value. BytesPerMgc and the stage keep their previous values when a snapshot
        // lacks them. Both callers hold _meteringGate.
        _latestUsageFactor = snapshot.UsageFactor > 0 && double.IsFinite(snapshot.UsageFactor)
            ? snapshot.UsageFactor
            : 1;
        if (snapshot.BytesPerMgc > 0)
            _latestBytesPerMgc = snapshot.BytesPerMgc;
        if (!string.IsNullOrWhiteSpace(snapshot.SettlementStage))
            _latestSettlementStage = snapshot.SettlementStage;
    }

    /// <summary>
    /// StopCoreAsync 停止后台循环，结束计费会话，停止代理进程并重置本地计量状态。
    /// </summary>
    /// <param name="ct">ct 是取消请求的令牌，保证等待中的操作可以按要求停止。</param>
    /// <returns>StopCoreAsync 返回一个异步任务；调用方可以等待它完成。</returns>
    private async Task StopCoreAsync(CancellationToken ct)
    {
        // The id is captured first because the wallet session is ended after _sessionId has been
        // read by the finish request.
        var sessionId = _sessionId;
        _runCts?.Cancel();
        _ticketCts?.Cancel();
        var stateLoop = _stateLoop;
        var ticketLoop = _ticketLoop;
        _stateLoop = null;
        _ticketLoop = null;
        // Comparing Task.CurrentId keeps a loop from awaiting its own task. Loop errors are
        // swallowed because the loops report them through State.
        if (stateLoop is not null && Task.CurrentId != stateLoop.Id)
            try { await stateLoop.ConfigureAwait(false); } catch { }
        if (ticketLoop is not null && Task.CurrentId != ticketLoop.Id)
            try { await ticketLoop.ConfigureAwait(false); } catch { }
        // The sources are disposed only after both loops have finished with their tokens.
        _ticketCts?.Dispose();
        _ticketCts = null;
        _runCts?.Dispose();
        _runCts = null;

        // The finish request goes out while _sessionId is still set and before the process stops.
        // Its returned snapshot passes through ApplySnapshot and can add final usage and spend.
        await FinishSessionBestEffortAsync(ct).ConfigureAwait(false);
        await _process.StopAsync(ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(sessionId))
            _wallet.EndSession(sessionId);
        _sessionId = null;
        _endpoint = null;
        _owner = "";
        // Only the local counters and the settlement stage are reset here. StartAsync resets the
        // baselines and watermarks for the next session.
        lock (_meteringGate)
        {
            _lastLocalRawBytes = 0;
            _localRawOffset = 0;
            _localEstimatedPaidBytes = 0;
            _latestSettlementStage = "";
        }
        // The last Billing snapshot is kept so listeners can still show the final figures after
        // the stop.
        State = new BrowserProxySessionState(false, null, State.Billing);
        StateChanged?.Invoke(State);
    }

    /// <summary>
    /// FinishSessionBestEffortAsync 尽力提交结束会话请求并应用返回的快照；任何失败都被忽略。
    /// </summary>
    /// <param name="ct">ct 是取消请求的令牌，保证等待中的操作可以按要求停止。</param>
    /// <returns>FinishSessionBestEffortAsync 返回一个异步任务；调用方可以等待它完成。</returns>
    private async Task FinishSessionBestEffortAsync(CancellationToken ct)
    {
        var id = _sessionId;
        if (string.IsNullOrWhiteSpace(id)) return;
        try
        {
            // The sequence is incremented before sending, so the first finish of a session carries
            // 1. It reports _lastRawBytes, the highest server-side raw count, not the local
            // estimate.
            var finish = await _client.FinishBrowserProxySessionAsync(
                id, ++_finishSequence, _lastRawBytes, ct).ConfigureAwait(false);
            // Failures of ApplySnapshot here are swallowed along with request failures.
            if (finish.IsSuccess && finish.Value is not null)
                ApplySnapshot(finish.Value);
        }
        catch
        {
        }
    }

    /// <summary>
    /// EffectiveRawBytes 取快照中原始下载字节数与总下载字节数的较大值。
    /// </summary>
    /// <param name="snapshot">`snapshot` 是 BrowserProxySessionSnapshot 本次处理需要读取或更新的状态数据。</param>
    /// <returns>返回这次查询得到的 `long` 值；调用方可以用它继续判断、展示或保存。</returns>
    private static long EffectiveRawBytes(BrowserProxySessionSnapshot snapshot)
        => Math.Max(snapshot.RawDownloadBytes, snapshot.TotalDownloadBytes);

    /// <summary>
    /// 将计费字节数按每 MagCoin 对应的字节数换算为 MagCoin 费用。
    /// </summary>
    /// <param name="paidBytes">计费字节数。</param>
    /// <param name="bytesPerMgc">1 MagCoin 对应的原始字节容量。</param>
    /// <returns>近似 MagCoin 费用；参数无效时为零。</returns>
    internal static double EstimatedSpendForPaidBytes(long paidBytes, long bytesPerMgc)
        => paidBytes > 0 && bytesPerMgc > 0 ? (double)paidBytes / bytesPerMgc : 0;
}
