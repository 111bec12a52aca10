/*
 * Gives resource status string values; leeching_seeding is its own value, distinct from leeching
 * and seeding.
 */
namespace Elvilin.Core.Api;

public static class ResourceStatus
{
    public const string Offline = "offline";
    public const string Leeching = "leeching";
    public const string LeechingSeeding = "leeching_seeding";
    public const string Seeding = "seeding";
}
