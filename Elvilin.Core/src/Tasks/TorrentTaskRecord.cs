/*
 * Holds one task's identity, live transfer figures and currency totals, and turns its status,
 * check state, acceleration and upload mode into display text and color keys for a data-bound
 * view. Every mutable property goes through SetField, which raises PropertyChanged only on a real
 * change. Setters whose field feeds a computed property also announce that property by name.
 * UpdateLiveProgress pushes a batch of live figures through the same setters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Elvilin.Core.Tasks;

/// <summary>
/// As a record, value equality compares every instance field, mutable private fields included, so
/// equality changes as live figures change.
/// </summary>
public sealed record TorrentTaskRecord : INotifyPropertyChanged
{
    private string _status = "paused";
    private long _totalSize;
    private double _progress;
    private string _notes = string.Empty;
    private bool _accelerateEnabled;
    private string _uploadModeValue = "paid";
    private double _currencyEarned;
    private double _currencySpent;
    private double _currencyEarnedConfirmed;
    private double _currencySpentConfirmed;
    private double _downloadRateBytesPerSec;
    private double _uploadRateBytesPerSec;
    private int _peerCount;
    private string _checkState = string.Empty;
    public required string InfoHash { get; init; }
    public string Name { get; init; } = string.Empty;
    public string DisplayName
    {
        get => GetDisplayName();
    }
    /// <summary>
    /// Only torrent-type tasks pass the name through TaskDisplayName.Clean; other download types
    /// show Name unchanged. DisplayName never needs a change event because Name and
    /// DownloadTypeValue are init-only.
    /// </summary>
    public string GetDisplayName()
    {
        if (DownloadTypeValue != "torrent")
        {
            return Name;
        }

        return TaskDisplayName.Clean(Name);
    }
    public string MagnetUri { get; init; }
    public long AddedDate { get; init; }
    public string Status
    {
        get => _status;
        set
        {
            // Status feeds StateText, StateColorKey, upload activity and ShowAccelerateButton, so
            // a real change re-announces all of them.
            if (SetField(ref _status, value))
            {
                RaiseDerivedDisplayChanged();
            }
        }
    }
    public long TotalSize
    {
        get => _totalSize;
        set => SetField(ref _totalSize, value);
    }
    public double Progress
    {
        get => _progress;
        set
        {
            if (SetField(ref _progress, value))
            {
                // Progress decides whether a paused task can upload part of its data.
                OnPropertyChanged(nameof(UploadActivityText));
                OnPropertyChanged(nameof(UploadActivityColorKey));
            }
        }
    }
    public string Category { get; init; } = string.Empty;
    public string Notes
    {
        get => _notes;
        set => SetField(ref _notes, value);
    }
    public string DownloadUrl { get; init; }
    public string LocalTorrentPath { get; init; }
    public string DownloadTypeValue { get; init; } = "torrent";
    public string OwnerUserId { get; init; }
    public string LocalSavePath { get; init; }
    public bool AccelerateEnabled
    {
        get => _accelerateEnabled;
        set
        {
            if (SetField(ref _accelerateEnabled, value))
            {
                RaiseDerivedDisplayChanged();
            }
        }
    }
    public string UploadModeValue
    {
        get => _uploadModeValue;
        set
        {
            if (SetField(ref _uploadModeValue, value))
            {
                OnPropertyChanged(nameof(UploadActivityText));
                OnPropertyChanged(nameof(UploadActivityColorKey));
            }
        }
    }
    public double CurrencyEarned
    {
        get => _currencyEarned;
        set
        {
            if (SetField(ref _currencyEarned, value))
            {
                // CurrencyNet is computed, so both the earned and spent setters must announce it;
                // the confirmed totals never feed it.
                OnPropertyChanged(nameof(CurrencyNet));
            }
        }
    }
    public double CurrencySpent
    {
        get => _currencySpent;
        set
        {
            if (SetField(ref _currencySpent, value))
            {
                OnPropertyChanged(nameof(CurrencyNet));
            }
        }
    }
    public double CurrencyEarnedConfirmed
    {
        get => _currencyEarnedConfirmed;
        set => SetField(ref _currencyEarnedConfirmed, value);
    }
    public double CurrencySpentConfirmed
    {
        get => _currencySpentConfirmed;
        set => SetField(ref _currencySpentConfirmed, value);
    }
    /// <summary>
    /// For example, earned 5.0 and spent 2.0 give 3.0; a negative result means more was spent than
    /// earned.
    /// </summary>
    public double CurrencyNet => CurrencyEarned - CurrencySpent;
    public double DownloadRateBytesPerSec
    {
        get => _downloadRateBytesPerSec;
        set => SetField(ref _downloadRateBytesPerSec, value);
    }
    public double UploadRateBytesPerSec
    {
        get => _uploadRateBytesPerSec;
        set => SetField(ref _uploadRateBytesPerSec, value);
    }
    public int PeerCount
    {
        get => _peerCount;
        set => SetField(ref _peerCount, value);
    }
    public string CheckState
    {
        get => _checkState;
        set
        {
            if (SetField(ref _checkState, value))
            {
                // A check state of checking or pending takes priority over Status in StateText and
                // StateColorKey.
                RaiseDerivedDisplayChanged();
            }
        }
    }
    public IReadOnlyList<TaskFileRecord> Files { get; init; } = Array.Empty<TaskFileRecord>();
    /// <summary>
    /// Checked top down: check state, then completed, then accelerated download, then plain
    /// download, then the remaining statuses. In the accelerate test the or pattern binds to
    /// Status, so it reads AccelerateEnabled &amp;&amp; (Status is downloading or
    /// fetchingMetadata), and a completed task never shows the accelerated text.
    /// </summary>
    public string StateText => CheckState is "checking"
        ? "正在校验"
        : CheckState is "pending"
            ? "等待校验"
        : Status == "completed"
            ? "完成"
        : AccelerateEnabled && Status is "downloading" or "fetchingMetadata"
                ? "加速下载"
                : Status is "downloading" or "fetchingMetadata"
                    ? "下载中"
                    : Status switch
                    {
                        "paused" => "已暂停",
                        "seeding" => "做种中",
                        "error" => "出错",
                        _ => "未知",
                    };
    /// <summary>
    /// Unlike StateText, accel is tested before completed, which changes nothing because it needs
    /// an active download status.
    /// </summary>
    public string StateColorKey => CheckState is "checking"
        ? "checking"
        : CheckState is "pending"
            ? "pending-check"
        : AccelerateEnabled && Status is "downloading" or "fetchingMetadata"
            ? "accel"
            : Status switch
            {
                "completed" => "completed",
                "downloading" or "fetchingMetadata" => "downloading",
                "paused" => "paused",
                "seeding" => "seeding",
                "error" => "error",
                _ => "unknown",
            };
    /// <summary>
    /// Example: paused with Progress 0.4 gives partial-upload, paused with Progress 0 gives
    /// download, and error also falls through to download.
    /// </summary>
    private string UploadActivityKind => Status is "completed" or "seeding"
        ? "seed"
        : (Status == "paused" && Progress > 0)
            ? "partial-upload"
            : (Status is "downloading" or "fetchingMetadata")
                ? "download-upload"
                : "download";
    /// <summary>
    /// A disabled upload mode hides the activity kind; any other mode value, including the default
    /// paid, shows it.
    /// </summary>
    public string UploadActivityText => UploadModeValue == "disabled"
        ? "上传已关闭"
        : UploadActivityKind switch
        {
            "seed" => "做种上传",
            "partial-upload" => "可上传部分",
            "download-upload" => "边下边传",
            _ => "下载",
        };
    public string UploadActivityColorKey => UploadModeValue == "disabled" ? "off" : UploadActivityKind;
    /// <summary>
    /// Hidden for non-torrent types, once acceleration is on, and outside the two active statuses.
    /// </summary>
    public bool ShowAccelerateButton => DownloadTypeValue == "torrent"
        && AccelerateEnabled is false
        && Status is "downloading" or "fetchingMetadata";
    /// <summary>
    /// Each setter compares before raising, so a tick where only the rates change fires just the
    /// rate events.
    /// </summary>
    public void UpdateLiveProgress(double progress, long totalSize, double downloadRate, double uploadRate, int peerCount)
    {
        Progress = progress;
        TotalSize = totalSize;
        DownloadRateBytesPerSec = downloadRate;
        UploadRateBytesPerSec = uploadRate;
        PeerCount = peerCount;
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void RaiseDerivedDisplayChanged()
    {
        // CurrencyNet and DisplayName are left out because they depend on other fields.
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(StateColorKey));
        OnPropertyChanged(nameof(UploadActivityText));
        OnPropertyChanged(nameof(UploadActivityColorKey));
        OnPropertyChanged(nameof(ShowAccelerateButton));
    }
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the type's default comparer, so an unchanged assignment returns false and raises
        // nothing, letting callers skip their dependent events too.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        // CallerMemberName supplies the calling property's name, so SetField must be called from
        // inside the setter it reports.
        OnPropertyChanged(propertyName!);
        return true;
    }
}
