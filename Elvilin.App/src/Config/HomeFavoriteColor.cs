/*
 * Validates raw favorite color text: after trimming, only a listed lowercase name or six hex
 * digits is accepted, and anything else, including null or empty input, returns null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Web;

namespace Elvilin.App.Config;

/// <summary>
/// 首页收藏标签颜色的已验证值。空值表示使用旧界面默认样式。
/// </summary>
public sealed record HomeFavoriteColor(string Value)
{
    private static readonly HashSet<string> NamedColors = new(StringComparer.Ordinal)
    {
        "red", "green", "blue", "orange", "gray", "black", "white", "clear"
    };

    public static HomeFavoriteColor Parse(string raw)
    {
        string value = raw?.Trim() ?? "";
        if (value.Length == 0)
            return null;
        if (NamedColors.Contains(value))
            return new HomeFavoriteColor(value);

        // Example: "a1b2c3" and "#a1b2c3" both become "#A1B2C3", while "Red" misses the
        // case-sensitive name set and then fails the hex check.
        string hex = value.StartsWith('#') ? value[1..] : value;
        if (hex.Length != 6 || !hex.All(Uri.IsHexDigit))
            return null;
        return new HomeFavoriteColor("#" + hex.ToUpperInvariant());
    }
}
