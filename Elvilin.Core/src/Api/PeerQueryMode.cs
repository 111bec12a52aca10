/*
 * Names the two string values, free and all, for peer query mode.
 */
namespace Elvilin.Core.Api;

public static class PeerQueryMode
{
    public const string Free = "free";
    public const string All = "all";
}
