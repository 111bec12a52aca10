/*
 * Interprets the title of a member web page to log the local account in or out. The title is
 * classified against configurable markers. A logout marker clears and saves an empty account
 * state. A login marker has its key/value fields parsed, copied into AppData and saved. An
 * optional callback lets the caller release resources tied to the previous account before the
 * change.
 */
namespace Elvilin.App.Composition;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Elvilin.Core;
using Elvilin.Core.Diagnostics;
using Elvilin.App.Config;

internal static partial class MemberTitleSync
{
    /// <summary>
    /// Blocks the caller until the async version completes.
    /// </summary>
    public static bool ApplyTitle(string title, AppData appData, MacConfig config)
        => ApplyTitleAsync(title, appData, config).GetAwaiter().GetResult();

    public static async Task<bool> ApplyTitleAsync(
        string title,
        AppData appData,
        MacConfig config,
        Func<Task>? prepareForAccountLogout = null)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return false;
        }

        // Index 0 is treated as logout, any index of 1 or higher as login, and -1 as unrecognized.
        // With the default markers, a title containing the first marker gives 0 and one containing
        // the second gives 1.
        var successIndex = WebSuccessIndex(title, config);
        AppLog.Info("账号登录", $"会员网页标题：{title}，识别结果={successIndex}");
        if (successIndex == 0)
        {
            var oldVip = appData.VipName;
            AppLog.Info("账号退出", $"识别到会员退出标题，开始清空本地账号，当前vipName={oldVip}");

            // 退出前先释放旧账号可能占用的资源（会员下载链接等），再清空保存账号状态。
            if (!string.IsNullOrWhiteSpace(oldVip) && prepareForAccountLogout is not null)
            {
                try
                {
                    AppLog.Info("账号退出", "账号保存后开始释放旧账号的下载资源");
                    await prepareForAccountLogout().ConfigureAwait(false);
                    AppLog.Info("账号退出", "账号保存后释放下载资源完成");
                }
                catch (Exception ex)
                {
                    AppLog.Error("账号退出", "释放旧账号下载资源失败，但本地账号已清空保存", ex);
                }
            }

            // Clearing happens even if the callback threw. The in-memory data is reset before the
            // empty state is persisted.
            AccountState.ApplyTo(appData, AccountState.Empty());
            AccountState.Save(AccountState.Empty());
            AppLog.Info("账号退出", $"本地账号已清空并保存，原vipName={oldVip}，当前vipName={appData.VipName}");
            return true;
        }

        if (successIndex < 0)
        {
            return false;
        }

        var fields = ParseFields(title);
        if (!fields.TryGetValue("vipName", out var vipName) || string.IsNullOrWhiteSpace(vipName))
        {
            return false;
        }

        // Resources are released only when switching to a different account name, compared
        // case-insensitively. Unlike the logout path, an exception here is not caught and aborts
        // before any field is saved.
        if (appData.IsConfigured
            && !string.Equals(appData.VipName, vipName, StringComparison.OrdinalIgnoreCase)
            && prepareForAccountLogout is not null)
        {
            await prepareForAccountLogout().ConfigureAwait(false);
        }

        appData.VipName = vipName;
        appData.Password = appData.DeviceId;
        // Rights fields that are missing from the title, blank, or equal to the sentinel keep
        // their previous values.
        SetIfPresent(fields, "bookRight", value => appData.BookRight = value);
        SetIfPresent(fields, "movieRight", value => appData.MovieRight = value);
        SetIfPresent(fields, "funcRight", value => appData.FuncRight = value);
        SetIfPresent(fields, "bindDevice", value => appData.BindDevice = value);
        SetIfPresent(fields, "developRight", value => appData.DevelopRight = value);
        AccountState.Save(AccountState.From(appData));
        AppLog.Info("账号登录", $"本地账号已保存，vipName={appData.VipName}");
        return true;
    }

    /// <summary>
    /// Configured markers are checked first, in order, so the first matching marker's position
    /// wins. The built-in logout and login phrases are fallbacks used only when no configured
    /// marker matches.
    /// </summary>
    private static int WebSuccessIndex(string title, MacConfig config)
    {
        var markers = config.Get("Web", "webSuccess", "退出成功,登录成功")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var index = 0; index < markers.Length; index++)
        {
            if (title.Contains(markers[index], StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        if (title.Contains("logout", StringComparison.OrdinalIgnoreCase)
            || title.Contains("退出成功", StringComparison.OrdinalIgnoreCase)
            || title.Contains("会员退出成功", StringComparison.OrdinalIgnoreCase)
            || title.Contains("登出成功", StringComparison.OrdinalIgnoreCase)
            || title.Contains("已退出", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (title.Contains("login_success", StringComparison.OrdinalIgnoreCase)
            || title.Contains("login success", StringComparison.OrdinalIgnoreCase)
            || title.Contains("登录成功", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        return -1;
    }

    private static Dictionary<string, string> ParseFields(string title)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in FieldRegex().Matches(title))
        {
            var key = match.Groups["key"].Value;
            // Plus signs are turned into spaces before percent-decoding, so "a+b%21" becomes "a
            // b!". A repeated key keeps its last value.
            var value = Uri.UnescapeDataString(match.Groups["value"].Value.Replace("+", "%20"));
            values[key] = value;
        }

        return values;
    }

    private static void SetIfPresent(IReadOnlyDictionary<string, string> fields, string key, Action<string> set)
    {
        if (fields.TryGetValue(key, out var value)
            && !string.IsNullOrWhiteSpace(value)
            && !string.Equals(value, "noch", StringComparison.OrdinalIgnoreCase))
        {
            set(value);
        }
    }

    /// <summary>
    /// A value stops at the first separator character, whitespace, comma or line break, so
    /// "vipName=abc|bookRight=1" yields two fields.
    /// </summary>
    [GeneratedRegex(@"(?<key>vipName|bookRight|movieRight|funcRight|bindDevice|developRight)\s*[:=]\s*(?<value>[^|&;\s,\r\n]+)", RegexOptions.IgnoreCase)]
    private static partial Regex FieldRegex();
}
