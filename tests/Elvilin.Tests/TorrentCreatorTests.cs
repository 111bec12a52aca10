/*
 * Checks that building a torrent from a two-file folder counts all bytes, yields a lowercase hex
 * info hash carried in the magnet link, and writes the torrent file. It also checks that a
 * trailing separator on the folder path gives the same hash and seed root.
 */
using System.Security.Cryptography;
using Elvilin.Core.Publish;

namespace Elvilin.Tests;

public class TorrentCreatorTests
{
    [Fact]
    public async Task CreateAsync_HashesPiecesAndGivesAMagnetForTheFolder()
    {
        using var dir = new TempDir();
        var folder = Directory.CreateDirectory(Path.Combine(dir.Path, "album")).FullName;
        // One default piece plus ten bytes, so the data spills past a single piece.
        var data = RandomNumberGenerator.GetBytes(ElvilinTorrentCreator.DefaultPieceLength + 10);
        File.WriteAllBytes(Path.Combine(folder, "a.bin"), data);
        File.WriteAllText(Path.Combine(folder, "b.txt"), "hello");

        var created = await ElvilinTorrentCreator.CreateAsync(folder, Path.Combine(dir.Path, "out"));

        Assert.Equal(data.Length + 5, created.Metadata.TotalSize);
        Assert.Equal(2, created.Metadata.Files.Count);
        Assert.Matches("^[0-9a-f]{40}$", created.Metadata.InfoHash);
        Assert.Contains("xt=urn:btih:" + created.Metadata.InfoHash, created.MagnetUri);
        // The seed root is the folder's parent directory, compared without a trailing separator.
        Assert.Equal(dir.Path, created.SeedRoot.TrimEnd(Path.DirectorySeparatorChar));
        Assert.True(File.Exists(created.TorrentPath));
        var again = await ElvilinTorrentCreator.CreateAsync(folder + Path.DirectorySeparatorChar, Path.Combine(dir.Path, "out2"));
        Assert.Equal((created.Metadata.InfoHash, created.SeedRoot), (again.Metadata.InfoHash, again.SeedRoot));
    }
}
