/*
 * Holds two reserved user strings, each wrapped in double underscores.
 */
namespace Elvilin.Core.Api;

public static class MagSentinel
{
    public const string PublicBTUser = "__public_bt__";

    public const string ServerSeedUser = "__server_seed__";
}
