/*
 * Gives each test a fresh temporary directory, deleted recursively on disposal with IO errors
 * ignored.
 */
namespace Elvilin.Tests;

internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("elvilin-test-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
