/*
 * Fixed build identity constants: code version, version string, bundle id, terminal type.
 */
namespace Elvilin.App.Composition;

internal static class AppVersionInfo
{
    public const int CodeVer = 4;
    public const string SoftVersion = "1.0";
    public const string BundleId = "melmeno.windows";
    public const string TermType = "windows";
}
