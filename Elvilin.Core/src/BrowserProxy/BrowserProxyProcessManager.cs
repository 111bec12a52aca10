/*
 * Starts, talks to and stops one external proxy core process at a time. StartAsync, under a
 * one-slot semaphore, stops any earlier core and launches the new one with redirected stdin and
 * stdout. It then reads the two handshake lines, sends the first ticket and leaves a background
 * loop turning stats lines into StatsChanged. StopCoreAsync clears _process before asking the core
 * to quit, so OnExited can tell a requested stop from an unexpected exit and raises Exited only
 * for the latter. Handshake failures surface as NotSupportedException or InvalidDataException,
 * which BrowserProxyFailureClassifier maps to failure kinds.
 */
using System.Diagnostics;
using Elvilin.Core.Diagnostics;

namespace Elvilin.Core.BrowserProxy;

/// <summary>
/// Runs the proxy core program (elvilin-proxy-core next to the app, or the path in the
/// ELVILIN_PROXY_CORE setting). The core is told the endpoint on its command line and the PSK in
/// its environment; tickets go to its stdin ("ticket …", "quit" ends it). It answers on stdout
/// with its protocol version, "ready &lt;host:port&gt;" for its local SOCKS5 listener, and
/// "stats &lt;bytes&gt;" with the cumulative bytes it has received.
/// </summary>
public sealed class BrowserProxyProcessManager : IBrowserProxyProcess
{
    /// <summary>
    /// The first stdout line must equal this text exactly.
    /// </summary>
    private const string ProtocolLine = "elvilin-proxy-core 1";
    /// <summary>
    /// One budget for both handshake lines together, on top of the caller's token.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);
    private readonly string _corePath;
    /// <summary>
    /// Serializes StartAsync and StopAsync; InstallTicketAsync writes without taking it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;

    public BrowserProxyProcessManager(string? corePath = null)
    {
        // Precedence is the constructor argument, then the environment variable, then the
        // executable beside the app, with .exe on Windows.
        _corePath = corePath
                    ?? Environment.GetEnvironmentVariable("ELVILIN_PROXY_CORE")
                    ?? Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "elvilin-proxy-core.exe" : "elvilin-proxy-core");
    }

    public BrowserProxyRuntimeState State { get; private set; } = BrowserProxyRuntimeState.Stopped;

    internal int? ProcessId => _process?.Id;

    public event Action<BrowserProxyLocalStats>? StatsChanged;
    public event Action<BrowserProxyProcessExit>? Exited;

    public async Task<string> StartAsync(BrowserProxyEndpoint endpoint, BrowserProxyTicket ticket, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Any running core is stopped first, so a start with a new endpoint replaces the old
            // process instead of adding another.
            await StopCoreAsync().ConfigureAwait(false);
            if (!File.Exists(_corePath)) throw new FileNotFoundException("代理组件缺失。", _corePath);
            State = BrowserProxyRuntimeState.Starting;
            var info = new ProcessStartInfo(_corePath)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each value as its own argument, so addresses and names need no
            // quoting.
            foreach (var arg in new[] { "--server", endpoint.ServerAddress, "--server-name", endpoint.ServerName }) info.ArgumentList.Add(arg);
            if (endpoint.InsecureSkipVerify) info.ArgumentList.Add("--insecure");
            // The PSK travels in the child's environment rather than on its command line.
            info.Environment["ELVILIN_PROXY_PSK"] = endpoint.PskBase64;
            // A null result is raised as FileNotFoundException, so the classifier reports it as a
            // missing component.
            var process = Process.Start(info) ?? throw new FileNotFoundException("代理组件无法启动。", _corePath);
            // Stored before the handshake so that StopCoreAsync in the catch below can stop a core
            // that fails it.
            _process = process;
            try
            {
                var address = await HandshakeAsync(process, ct).ConfigureAwait(false);
                await process.StandardInput.WriteLineAsync("ticket " + ticket.Ticket).ConfigureAwait(false);
                // Exit watching and the stats loop begin only after a successful handshake; a
                // failed start is reported through the thrown exception instead of Exited.
                process.EnableRaisingEvents = true;
                process.Exited += (_, _) => OnExited(process);
                // Shares stdout with the handshake and so reads only the lines that follow it,
                // until the stream ends.
                _ = Task.Run(() => ReadStatsAsync(process));
                State = BrowserProxyRuntimeState.Running;
                AppLog.Info("home-proxy", $"core ready pid={process.Id} socks={address}");
                return address;
            }
            catch
            {
                // Any failure after launch, including cancellation, stops and disposes the new
                // core before the exception goes on.
                await StopCoreAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task InstallTicketAsync(BrowserProxyTicket ticket, CancellationToken ct = default)
    {
        // Throws when no core is stored or it has exited; ct applies only to the write.
        if (_process is not { HasExited: false } process) throw new InvalidOperationException("代理组件未运行。");
        await process.StandardInput.WriteLineAsync(("ticket " + ticket.Ticket).AsMemory(), ct).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { await StopCoreAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the core before disposing the semaphore that StopAsync waits on.
        await StopAsync().ConfigureAwait(false);
        _gate.Dispose();
    }

    /// <summary>The core's first lines: its protocol version, then the address it listens on.</summary>
    private static async Task<string> HandshakeAsync(Process process, CancellationToken ct)
    {
        // Linked to ct, so either the caller or the timeout can end the read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(HandshakeTimeout);
        string? version, ready;
        try
        {
            version = await process.StandardOutput.ReadLineAsync(timeout.Token).ConfigureAwait(false);
            // The second line is read only when the first one matches the protocol line.
            ready = version == ProtocolLine ? await process.StandardOutput.ReadLineAsync(timeout.Token).ConfigureAwait(false) : null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new InvalidDataException("代理组件握手超时。");
        }
        // A null version means stdout closed before any line; ready is then null too, and the next
        // check reports a failed handshake.
        if (version is not null && version != ProtocolLine) throw new NotSupportedException($"代理组件版本不兼容：{version}");
        if (ready is null || !ready.StartsWith("ready ", StringComparison.Ordinal)) throw new InvalidDataException("代理组件握手失败。");
        return ready[6..].Trim();
    }

    private async Task ReadStatsAsync(Process process)
    {
        // Lines that are not stats or do not parse as a number are skipped; the loop ends when the
        // core closes stdout.
        while (await process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
            if (line.StartsWith("stats ", StringComparison.Ordinal) && long.TryParse(line[6..], out var bytes))
                StatsChanged?.Invoke(new BrowserProxyLocalStats(bytes));
    }

    private void OnExited(Process process)
    {
        // Only an exit that StopAsync didn't ask for is reported.
        if (!ReferenceEquals(process, _process)) return;
        // Clearing the field makes a later StopAsync a no-op for this process.
        _process = null;
        State = BrowserProxyRuntimeState.Stopped;
        AppLog.Warn("home-proxy", $"core exited code={process.ExitCode}");
        Exited?.Invoke(new BrowserProxyProcessExit(process.ExitCode, BrowserProxyFailureKind.ProcessExited, "代理组件已退出。"));
    }

    private async Task StopCoreAsync()
    {
        // The field is cleared before the process is told to quit, so the Exited event this stop
        // causes is ignored by OnExited.
        var process = _process;
        _process = null;
        State = BrowserProxyRuntimeState.Stopped;
        if (process is null) return;
        try
        {
            if (!process.HasExited)
            {
                // Asks for a clean exit, waits up to two seconds, then kills the process and its
                // children.
                await process.StandardInput.WriteLineAsync("quit").ConfigureAwait(false);
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try { await process.WaitForExitAsync(wait.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { process.Kill(true); }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
        }
        finally
        {
            // The process object is disposed whether the quit worked, failed or was skipped.
            process.Dispose();
        }
    }
}
