using Elvilin.Core.Devices;

namespace Elvilin.App.Composition;

/// <summary>
/// One random id per installation, kept in %LocalAppData%\Elvilin\device.id. Synchronous, so the
/// blocking wait at start captures no context.
/// </summary>
public sealed class WindowsDeviceIdProvider : IDeviceIdProvider
{
    private static readonly string IdPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elvilin", "device.id");

    public Task<string> GetDeviceIdAsync(CancellationToken ct = default)
    {
        var id = File.Exists(IdPath) ? File.ReadAllText(IdPath).Trim() : "";
        if (id.Length == 0)
        {
            id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(IdPath)!);
            File.WriteAllText(IdPath, id);
        }
        return Task.FromResult(id);
    }
}
