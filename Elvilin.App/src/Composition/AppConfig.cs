/*
 * Compile-time fallback connection and account values for the app's service setup.
 */
namespace Elvilin.App.Composition;

internal static class AppConfig
{
    public const string MagserverUrl = "http://203.0.113.10:8003";
    public const string VipName = "";
    public const string Password = "";
}
