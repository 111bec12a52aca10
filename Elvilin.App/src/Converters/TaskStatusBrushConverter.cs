/*
 * WinUI value converters that turn torrent task records, status strings and numbers into display
 * text, brushes and visibility for one-way bindings. Every ConvertBack throws
 * NotSupportedException. Statuses are matched as exact, case-sensitive string literals, and
 * anything unmatched falls to a neutral default. The upload brush reuses
 * UploadActivityTextConverter.UploadActivityKind, so an upload label and its colour are always
 * derived from the same rules.
 */
using System;
using Elvilin.Core.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace Elvilin.App.Converters;

/// <summary>
/// A status matches only when the bound value is a string equal to one of the literals. A record,
/// null or unknown text falls to DimGray.
/// </summary>
public sealed class TaskStatusBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        var brush = value switch
        {
            "fetchingMetadata" => Colors.DarkOrange,
            "downloading" => Colors.RoyalBlue,
            "paused" => Colors.Gray,
            "seeding" => Colors.Teal,
            "completed" => Colors.ForestGreen,
            "error" => Colors.Firebrick,
            _ => Colors.DimGray
        };
        // A new brush is created on every conversion; none is cached or shared.
        return new SolidColorBrush(brush);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class BytesTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Unsupported types become 0 and show as 大小未知; a double is truncated toward zero.
        var bytes = value switch
        {
            long l => l,
            int i => i,
            double d => (long)d,
            _ => 0L
        };

        if (bytes <= 0) return "大小未知";

        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        var idx = 0;
        // Divides by 1024 until below 1024 or at TB, e.g. 1536 bytes gives "1.5 KB" and 5 PB stays
        // in TB as "5120.0 TB".
        while (size >= 1024 && idx < units.Length - 1)
        {
            size /= 1024;
            idx++;
        }

        // Whole bytes get no decimals, e.g. "512 B"; larger units get one.
        return idx == 0 ? $"{size:F0} {units[idx]}" : $"{size:F1} {units[idx]}";
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class BytesPerSecondTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Unlike BytesTextConverter, a double keeps its fraction here. For example, 1536.0 gives
        // "1.5 KB/s".
        var bps = value switch
        {
            long l => l,
            int i => i,
            double d => d,
            _ => 0d
        };

        // Negative or unsupported values show as zero speed rather than an error.
        if (bps <= 0) return "0 B/s";

        string[] units = { "B/s", "KB/s", "MB/s", "GB/s" };
        double speed = bps;
        var idx = 0;
        // GB/s is the largest unit; higher rates stay in GB/s.
        while (speed >= 1024 && idx < units.Length - 1)
        {
            speed /= 1024;
            idx++;
        }

        // Rounding happens after the unit is chosen. So 1023.6 stays in B/s and shows as "1024
        // B/s", and 1048575 gives "1024.0 KB/s".
        return idx == 0 ? $"{speed:F0} {units[idx]}" : $"{speed:F1} {units[idx]}";
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class AccelerateButtonVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // A bool is passed straight through. A record shows the button only while acceleration is
        // off and the task is downloading or fetching metadata, so it collapses once acceleration
        // is enabled.
        var visible = value switch
        {
            bool b => b,
            TorrentTaskRecord t => !t.AccelerateEnabled && (t.Status == "downloading" || t.Status == "fetchingMetadata"),
            _ => false
        };
        return visible ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class DownloadListStateTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Only a TorrentTaskRecord is read; a bare status string or null shows 未知.
        if (value is not TorrentTaskRecord t)
            return "未知";

        if (t.Status == "completed") return "完成";
        // Acceleration is checked before the plain downloading text, so an accelerated task never
        // shows 下载中.
        if (t.AccelerateEnabled && (t.Status == "downloading" || t.Status == "fetchingMetadata"))
            return "加速下载";
        if (t.Status == "downloading" || t.Status == "fetchingMetadata") return "下载中";
        // Any other status, including an empty one, ends at 未知.
        return t.Status switch
        {
            "paused" => "已暂停",
            "seeding" => "做种中",
            "error" => "出错",
            _ => "未知"
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class DownloadListStateBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // A string is used as the colour key as is. A record supplies its StateColorKey, whose
        // value comes from the record itself and not from the status mapping above.
        var key = value switch
        {
            string s => s,
            TorrentTaskRecord t => t.StateColorKey,
            _ => "unknown"
        };

        // Keys are case-sensitive. "paused" and "pending-check" share Gray, and any unlisted key
        // gets DimGray.
        var brush = key switch
        {
            "accel" => Colors.DarkOrange,
            "completed" => Colors.ForestGreen,
            "downloading" => Colors.RoyalBlue,
            "paused" => Colors.Gray,
            "seeding" => Colors.Teal,
            "error" => Colors.Firebrick,
            "checking" => Colors.Goldenrod,
            "pending-check" => Colors.Gray,
            _ => Colors.DimGray
        };
        return new SolidColorBrush(brush);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class UploadActivityTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is not TorrentTaskRecord t)
            return "未知";

        // Disabled upload wins over every status.
        if (t.UploadModeValue == "disabled")
            return "上传已关闭";

        // The switch maps the kinds UploadActivityKind returns; the last arm, "下载", covers
        // "download".
        return UploadActivityKind(t) switch
        {
            "seed" => "做种上传",
            "partial-upload" => "可上传部分",
            "download-upload" => "边下边传",
            _ => "下载"
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();

    /// <summary>
    /// Shared by the text and brush converters. Checks run in order: completed or seeding gives
    /// "seed", then a paused task with progress gives "partial-upload", then an active download
    /// gives "download-upload". Everything else, such as error or a paused task at Progress 0,
    /// gives "download".
    /// </summary>
    internal static string UploadActivityKind(TorrentTaskRecord task)
    {
        if (task.Status == "completed" || task.Status == "seeding")
            return "seed";
        // A paused task with some progress can still serve the pieces it has; with zero progress
        // it falls to plain download.
        if (task.Status == "paused" && task.Progress > 0)
            return "partial-upload";
        if (task.Status == "downloading" || task.Status == "fetchingMetadata")
            return "download-upload";
        return "download";
    }
}

public sealed class UploadActivityBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // A record with disabled upload becomes "off" before its status is looked at, mirroring
        // the text converter. A string key skips that check, and any other value yields an empty
        // key.
        var key = value switch
        {
            string s => s,
            TorrentTaskRecord t => t.UploadModeValue == "disabled" ? "off" : UploadActivityTextConverter.UploadActivityKind(t),
            _ => ""
        };

        // Both upload-while-incomplete kinds share ForestGreen. "off" and plain "download" share
        // Gray, so they cannot be told apart by colour alone.
        var brush = key switch
        {
            "seed" => Colors.DarkOrange,
            "partial-upload" => Colors.ForestGreen,
            "download-upload" => Colors.ForestGreen,
            "off" => Colors.Gray,
            "download" => Colors.Gray,
            _ => Colors.DimGray
        };
        return new SolidColorBrush(brush);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>Shows an element (the download tab's badge) only while its count is above 0.</summary>
public sealed class CountToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed int is counted. A long, a string or null collapses the element even when its
    /// value is positive.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is int count && count > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
