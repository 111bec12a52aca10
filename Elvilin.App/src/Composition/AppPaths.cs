namespace Elvilin.App.Composition;


/// <summary>
/// 兼容层：委托至 AppSettings。
/// </summary>
internal static class AppPaths
{
    /// <summary>
    /// This reads settings.json on every call, so it always reflects the last saved download
    /// directory.
    /// </summary>
    public static string DefaultDownloadDir() =>
        AppSettings.Load().DownloadDirectory;
}
