namespace Elvilin.Core.Api;

/// <summary>
/// String values rather than an enum so they pass through to SetUploadModeAsync and the server
/// unchanged.
/// </summary>
public static class UploadMode
{
    /// <summary>No upload to free connections or paid peers.</summary>
    public const string Disabled = "disabled";

    /// <summary>Upload only to free clientPeers.</summary>
    public const string Free = "free";

    /// <summary>Free clientPeers first; paid peers only after acceleration activation.</summary>
    public const string Paid = "paid";
}
