namespace Elvilin.Core.Devices;

/// <summary>
/// Stable per-installation Elvilin device id used as JWT <c>did</c> marker.
/// </summary>
public interface IDeviceIdProvider
{
    /// <summary>
    /// Should return the same id on every call for one installation, since it marks the JWT.
    /// </summary>
    Task<string> GetDeviceIdAsync(CancellationToken ct = default);
}
