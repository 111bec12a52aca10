/*
 * Decides whether to show an update prompt by comparing the compiled version with the configured
 * NewVer and Type in the Update section, and returns it in one record. Each call to Check rereads
 * the config, so the result follows any config change.
 */
using Elvilin.App.Composition;
using Elvilin.App.Config;

namespace Elvilin.App.Update;

public sealed record UpdateDecision(
    bool ShouldPrompt,
    int Type,
    int NewVersion,
    string Title,
    string Text,
    string Url,
    bool IsLatest);

public sealed class UpdateService
{
    private readonly MacConfig _config;

    public UpdateService(MacConfig config)
    {
        _config = config;
    }

    public UpdateDecision Check(bool manual = false)
    {
        const int localVersion = AppVersionInfo.CodeVer;

        var newVersion = _config.GetInt("Update", "NewVer", localVersion);
        var type = _config.GetInt("Update", "Type", 0);

        // An unasked prompt needs both a newer version and a positive Type; Type 0 or less means no
        // unasked prompt. A manual check always answers.
        var shouldPrompt = localVersion < newVersion && type > 0;
        var isLatest = localVersion >= newVersion;

        var title = _config.Get("Update", "Title", "更新提示");
        var text = _config.Get("Update", "Text", "");
        if (string.IsNullOrWhiteSpace(text))
        {
            // Blank or whitespace text gets a generated message: local 5 and new 7 gives the
            // new-version line; local 7 and new 5 gives the up-to-date line.
            text = !isLatest
                ? $"发现新版本 {newVersion}，当前版本 {localVersion}。"
                : "当前已是最新版本。";
        }

        // The link falls back from Update/URL to downUrl, then siteUrl; each later lookup runs
        // only when the earlier result is blank.
        var url = _config.Get("Update", "URL", "");
        if (string.IsNullOrWhiteSpace(url))
            url = _config.GetUrl("downUrl", "");
        if (string.IsNullOrWhiteSpace(url))
            url = _config.GetUrl("siteUrl", "");

        return new UpdateDecision(
            ShouldPrompt: shouldPrompt || manual,
            Type: type,
            NewVersion: newVersion,
            Title: title,
            Text: text,
            Url: url,
            IsLatest: isLatest);
    }
}
