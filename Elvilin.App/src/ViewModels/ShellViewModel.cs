/*
 * Builds the shell's tab list from the configured home tabs and keeps a badge on the download tab
 * counting active download tasks. The chat tab shows only when the signed-in user's vipName is a
 * key in the TalkSupport serviceList. A myResources tab is added when config lacks one, and so is
 * a chat tab for service users, and icon names map to glyph strings. The badge is recounted when
 * the task collection changes or a task's Status changes. RefreshTabs must run again to pick up a
 * changed user or config.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvilin.App.Config;
using Elvilin.Core;
using Elvilin.Core.Download;
using Elvilin.Core.Tasks;

namespace Elvilin.App.ViewModels;

public sealed partial class TabItemVm : ObservableObject
{
    /// <summary>
    /// The generated BadgeCount property raises change notifications, so a bound view updates when
    /// RecomputeBadge sets it.
    /// </summary>
    [ObservableProperty] private int _badgeCount;

    public string Name { get; }
    public string Text { get; }
    public string Glyph { get; }
    public override string ToString() => Text;

    public TabItemVm(string name, string text, string glyph)
    {
        Name = name;
        Text = text;
        Glyph = glyph;
    }
}

public sealed class ShellViewModel
{
    private readonly MacConfig _config;
    private readonly AppData _appData;
    private readonly ReadOnlyObservableCollection<TorrentTaskRecord> _tasks;
    /// <summary>
    /// Holds the tab that shows the badge; while it is null, RecomputeBadge does nothing.
    /// </summary>
    private TabItemVm? _downloadTab;

    public ObservableCollection<TabItemVm> Tabs { get; } = new();

    public ShellViewModel(MacConfig config, DownloadManager downloadManager, AppData appData)
    {
        _config = config;
        _appData = appData;
        _tasks = downloadManager.Tasks;
        ((INotifyCollectionChanged)_tasks).CollectionChanged += (_, _) => RecomputeBadge();
        RefreshTabs();
    }

    public bool CanShowChatTab => IsCurrentUserSupportService();

    public void RefreshTabs()
    {
        // Clearing the tabs and the badge target first makes repeated calls rebuild the list from
        // scratch.
        Tabs.Clear();
        _downloadTab = null;

        var isService = IsCurrentUserSupportService();
        var homeTabs = _config.GetHomeTabs();
        // These flags, matched case-insensitively, record whether config already lists myResources
        // or chat, so the defaults are inserted only when absent.
        var hasMyResources = homeTabs.Any(t => t.Name.Equals("myResources", StringComparison.OrdinalIgnoreCase));
        var hasChat = homeTabs.Any(t => t.Name.Equals("chat", StringComparison.OrdinalIgnoreCase));
        var myResourcesAdded = false;

        foreach (var d in homeTabs)
        {
            // 隐藏聊天标签，除非用户是客服
            if (d.Name.Equals("chat", StringComparison.OrdinalIgnoreCase) && !isService)
                continue;

            // The download tab always gets a fixed label; other tabs keep their configured text.
            var text = d.Name.Equals("download", StringComparison.OrdinalIgnoreCase) ? "下载任务" : d.Text;
            var vm = new TabItemVm(d.Name, text, SfToFluentGlyph(d.Icon, d.Name));
            Tabs.Add(vm);
            if (d.Name.Equals("download", StringComparison.OrdinalIgnoreCase))
            {
                _downloadTab = vm;
                // Missing defaults go right after the download tab: config home, download, set
                // gives home, download, myResources, set.
                if (!hasMyResources)
                {
                    Tabs.Add(new TabItemVm("myResources", "我的资源", SfToFluentGlyph("tray.full", "myResources")));
                    myResourcesAdded = true;
                }
                if (!hasChat && isService)
                {
                    Tabs.Add(new TabItemVm("chat", "聊天", SfToFluentGlyph("message", "chat")));
                }
            }
        }
        // When config has no download tab, the default myResources tab goes at the end instead.
        if (!myResourcesAdded && !hasMyResources)
        {
            Tabs.Add(new TabItemVm("myResources", "我的资源", SfToFluentGlyph("tray.full", "myResources")));
        }

        // 客服用户：如果配置文件中没有聊天标签，自动添加
        if (!hasChat && isService)
        {
            // Skips the add when the download branch already placed chat after the download tab.
            if (Tabs.All(t => !t.Name.Equals("chat", StringComparison.OrdinalIgnoreCase)))
            {
                Tabs.Add(new TabItemVm("chat", "聊天", SfToFluentGlyph("message", "chat")));
            }
        }

        _downloadTab ??= Tabs.FirstOrDefault(t => t.Name.Equals("download", StringComparison.OrdinalIgnoreCase));
        // The rebuilt download tab starts at zero, so the count is applied now rather than waiting
        // for a task change.
        RecomputeBadge();
    }

    /// <summary>
    /// 检查当前登录用户是否为客服人员（serviceList 中 vipName 在前的条目）。
    /// </summary>
    private bool IsCurrentUserSupportService()
    {
        // Unconfigured app data or a blank vipName means not a service user, and no list lookup
        // happens.
        if (!_appData.IsConfigured || string.IsNullOrWhiteSpace(_appData.VipName))
            return false;
        var serviceList = _config.Get("TalkSupport", "serviceList", "");
        return IsServiceUser(_appData.VipName, serviceList);
    }

    /// <summary>
    /// 判断 vipName 是否为 serviceList 中的客服账户（vipName 在前的条目）。
    /// serviceList 格式："vipName:supportName|vipName2:name2"
    /// </summary>
    public static bool IsServiceUser(string vipName, string serviceList)
    {
        var trimmed = vipName.Trim();
        if (trimmed.Length == 0 || string.IsNullOrWhiteSpace(serviceList))
            return false;
        // With vipName " VIP1 " and list "vip2:a | vip1:b", the entries are "vip2:a" and "vip1:b".
        // The key "vip1" matches case-insensitively, so the result is true.
        var pairs = serviceList.Split('|',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var pair in pairs)
        {
            // A split count of two keeps later colons in the second part. An entry without a colon
            // uses the whole entry as its key, and index 0 exists because empty entries were
            // dropped.
            var key = pair.Split(':', 2, StringSplitOptions.TrimEntries)[0].Trim();
            if (string.Equals(key, trimmed, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private void RecomputeBadge()
    {
        // Without a download tab there is nowhere to show the count, so task status hooks are not
        // attached either.
        if (_downloadTab is null) return;
        var count = 0;
        foreach (var task in _tasks)
        {
            // A task's status change recomputes the badge too; at most one handler per task.
            task.PropertyChanged -= OnTaskPropertyChanged;
            task.PropertyChanged += OnTaskPropertyChanged;
            // Only these three statuses count: tasks that are downloading, paused and in any other
            // status give a badge of 2.
            if (task.Status == "downloading" || task.Status == "fetchingMetadata" || task.Status == "paused")
                count++;
        }
        _downloadTab.BadgeCount = count;
    }

    private void OnTaskPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes are ignored, so only status updates trigger a full recount over
        // all tasks.
        if (e.PropertyName == nameof(TorrentTaskRecord.Status)) RecomputeBadge();
    }

    /// <summary>
    /// Unlisted icon names fall back to a glyph chosen by tab name, and unlisted names get one
    /// default glyph. For example, icon "gear" maps directly, while an unlisted icon on tab "set"
    /// reaches the same glyph through the name fallback.
    /// </summary>
    private static string SfToFluentGlyph(string sf, string name) => sf switch
    {
        "house" or "house.fill" => "\uE80F",
        "magnifyingglass" => "\uE721",
        "arrow.down.circle" or "arrow.down.circle.fill" => "\uE896",
        "shippingbox" or "tray.full" => "\uE7B8",
        "person.fill" or "person" or "person.crop.circle" => "\uE77B",
        "message" or "message.fill" => "\uE8BD",
        "gearshape" or "gear" => "\uE713",
        "info.circle" => "\uE946",
        _ => name switch
        {
            "download" => "\uE896",
            "myResources" => "\uE7B8",
            "set" => "\uE713",
            "about" => "\uE77B",
            "home" => "\uE80F",
            "search" => "\uE721",
            "chat" => "\uE8BD",
            _ => "\uE774"
        }
    };
}
