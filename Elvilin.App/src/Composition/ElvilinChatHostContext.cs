/*
 * Supplies the chat component with identity, version and connection details drawn from account
 * data, version constants and config. Account values are read from AppData on each access. The
 * WebSocket address is rebuilt from config each time WebSocketUrl is read.
 */
namespace Elvilin.App.Composition;

using System;
using System.IO;
using Elvilin.Chat.Core.Contracts;
using Elvilin.Core;
using Elvilin.App.Config;

internal sealed class ElvilinChatHostContext : IChatHostContext
{
    private readonly AppData _appData;
    private readonly MacConfig _config;

    public ElvilinChatHostContext(AppData appData, MacConfig config)
    {
        _appData = appData;
        _config = config;
    }

    public string CurrentUserId => _appData.VipName;
    public string DisplayName => _appData.VipName;
    /// <summary>
    /// The device id doubles as the password token.
    /// </summary>
    public string PasswordOrDeviceToken => _appData.DeviceId;
    public string DeviceId => _appData.DeviceId;
    public string BundleId => AppVersionInfo.BundleId;
    public string TermType => AppVersionInfo.TermType;
    public string SoftVersion => AppVersionInfo.SoftVersion;
    public int CodeVersion => AppVersionInfo.CodeVer;
    public Uri WebSocketUrl => new(BuildWebSocketUrl());
    public string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Elvilin");

    private string BuildWebSocketUrl()
    {
        // An explicit ChatWSUrl takes precedence outright. Otherwise the host is looked up under
        // two key spellings and then a built-in fallback host, and the port defaults to 8020.
        var webSocketUrl = _config.Get("TalkSupport", "ChatWSUrl", "");
        if (!string.IsNullOrWhiteSpace(webSocketUrl))
        {
            return webSocketUrl;
        }

        var host = _config.Get("TalkSupport", "ChatServer", "");
        if (string.IsNullOrWhiteSpace(host))
        {
            host = _config.Get("TalkSupport", "chatServer", "");
        }

        if (string.IsNullOrWhiteSpace(host))
        {
            host = "203.0.113.10";
        }

        var port = _config.Get("TalkSupport", "port", "8020");
        // 旧配置中的端口 8010 强制改成 8020。
        if (port == "8010")
        {
            port = "8020";
        }
        return $"ws://{host}:{port}/ws";
    }
}
