/*
 * Builds an AppData from a JSON file with snake_case keys for the server URL, member name and
 * password, adding the device id the caller passes in. Missing or null keys become empty strings,
 * so the result may not be configured; a document that is the JSON literal null raises
 * InvalidDataException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elvilin.Core;

/// <summary>从 JSON 文件读取 <see cref="AppData"/>。</summary>
public static class AppDataLoader
{
    public static async Task<AppData> LoadAsync(string jsonFilePath, string deviceId, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(jsonFilePath);
        var shape = await JsonSerializer.DeserializeAsync<FileShape>(stream, (JsonSerializerOptions?)null, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("empty / invalid app data file: " + jsonFilePath);
        return new AppData
        {
            MagserverUrl = shape.MagserverUrl ?? "",
            VipName = shape.VipName ?? "",
            Password = shape.Password ?? "",
            DeviceId = deviceId,
        };
    }

    /// <summary>
    /// Mirrors the file layout only; keys not declared here are ignored by the default serializer
    /// options.
    /// </summary>
    private sealed record FileShape
    {
        [JsonPropertyName("magserver_url")]
        public string? MagserverUrl { get; init; }

        [JsonPropertyName("vip_name")]
        public string? VipName { get; init; }

        [JsonPropertyName("password")]
        public string? Password { get; init; }
    }
}
